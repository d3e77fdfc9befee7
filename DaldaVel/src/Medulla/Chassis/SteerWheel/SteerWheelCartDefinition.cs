/*
 * Declares the single steer-wheel cart's fields: commanded Speed and Angle are upper IO, measured
 * values and drive status are lower IO, and tuning values are init parameters. ActualSpeed and
 * ActualAngle carry GhostComponent attributes that pair each with its commanded field and
 * GhostPIDUpdater, and the matching kp and threshold defaults are declared below. ChassisInit
 * creates the SingleSteerChassis used by motion code and hands the initializer setters and getters
 * for these four fields.
 */
using CartActivator;
using DaldaVel.Commons.ChassisInitializers;
using CommonUsage.Chassis;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public abstract class SteerWheelCartDefinition : BasicCartDefinition
    {
        [AsUpperIO(desc = "下发速度", timeOutReset = true)]
        public float Speed;
        
        [GhostComponent("Speed", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "实际速度")]
        public float ActualSpeed;

        [AsUpperIO(desc = "下发角度", timeOutReset = true)]
        public float Angle;

        [GhostComponent("Angle", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "实际角度")]
        public float ActualAngle;
        
        /// <summary>
        /// SteerWheelMotorRoutine adds this to the commanded angle on write and subtracts it from
        /// the read angle, so Angle and ActualAngle share one frame.
        /// </summary>
        [AsLowerIO, AsInitParam(desc = "舵轮角度补偿量")]
        public float AngleBias;

        [AsLowerIO][AsInitParam(desc = "ghost舵轮到定轮距离")]
        public float GhostTailLength = 1500;
        
        [AsLowerIO(desc = "轮编码器")]
        public float WheelEncoder;

        [AsLowerIO(desc = "行驶驱动状态字")]
        public int SpeedMotorStateCode;

        [AsLowerIO(desc = "行驶驱动错误码")]
        public int SpeedMotorErrorCode;

        [AsLowerIO(desc = "行驶电机电流")]
        public float SpeedMotorElectircCurrent;

        [AsLowerIO(desc = "转向驱动状态字")]
        public int AngleMotorStateCode;

        [AsLowerIO(desc = "转向驱动错误码")]
        public int AngleMotorErrorCode;

        [AsLowerIO(desc = "转向电机电流")]
        public float AngleMotorElectircCurrent;

        [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
        public float Ghost_ActualSpeed_GhostPIDUpdater_kp = 0.5f;
        
        [AsInitParam(desc = "ghost舵轮速度PID：限幅")]
        public float Ghost_ActualSpeed_GhostPIDUpdater_threshold = 200f;
        
        [AsInitParam(desc = "ghost舵轮角度PID：P系数")]
        public float Ghost_ActualAngle_GhostPIDUpdater_kp = 0.5f;
        
        [AsInitParam(desc = "ghost舵轮角度PID：限幅")]
        public float Ghost_ActualAngle_GhostPIDUpdater_threshold = 5;

        /// <summary>
        /// Largest jump between two raw angle readings before SteerWheelMotorRoutine sets
        /// PosChangeError.
        /// </summary>
        [AsInitParam(desc = "舵轮角度变化限制")] public float WheelAngleCHangeLimit = 20;

        public SingleSteerChassis Chassis;
        public SteerWheelComponentAdapter SteerWheelComponentAdapter;

        /// <summary>
        /// Stores the bias and calls SaveParams right away.
        /// </summary>
        public void SetAngleBias(float value)
        {
            this.AngleBias = value;
            SaveParams();
        }

        public override void ChassisInit()
        {
            SteerWheelChassisInitializer chassisInitializer = new SteerWheelChassisInitializer();
            chassisInitializer.Initialize(Chassis = new SingleSteerChassis(), speed => Speed = speed, () => ActualSpeed, angle => Angle = angle,() =>ActualAngle);
        }
    }
}
