/*
 * Defines the fields of a single-steer-wheel cart: commanded Speed and Angle, their measured
 * counterparts, drive status words, error codes and currents, and tuning parameters. ActualSpeed
 * and ActualAngle carry GhostComponent with GhostPIDUpdater, so in simulation they follow Speed
 * and Angle. The Ghost_ActualSpeed and Ghost_ActualAngle parameter fields have exactly the names
 * GhostPIDUpdater builds for its kp and threshold lookups. Renaming one of those fields turns that
 * value into 0 without any error.
 */
using CartActivator;
using CommonUsage.CartIO.SteerWheel;
using CommonUsage.Chassis;
using DaldaVel.Commons;
using DaldaVel.Commons.ChassisInitializers;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    public abstract class SteerWheelCartDefinition : BasicCartDefinition
    {
        #region 上层IO定义

        /// <summary>
        /// 下发速度
        /// </summary>
        [AsUpperIO(desc = "下发速度", timeOutReset = true)]
        public float Speed;

        /// <summary> 实际速度 </summary>
        [GhostComponent("Speed", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "实际速度")]
        public float ActualSpeed;

        /// <summary>
        /// 下发角度
        /// </summary>
        [AsUpperIO(desc = "下发角度", timeOutReset = true)]
        public float Angle;

        /// <summary> 实际角度 </summary>
        [GhostComponent("Angle", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "实际角度")]
        public float ActualAngle;

        /// <summary>
        /// 实际角度方向
        /// </summary>
        [AsInitParam(desc = "实际角度方向")]
        public int ActualAngleDir;
        #endregion

        #region 下层IO定义

        /// <summary>
        /// 轮编码器
        /// </summary>
        [AsLowerIO(desc = "轮编码器")]
        public float WheelEncoder;

        /// <summary>
        /// 行驶驱动状态字
        /// </summary>
        [AsLowerIO(desc = "行驶驱动状态字")]
        public int SpeedMotorStateCode;

        /// <summary>
        /// 行驶驱动错误码
        /// </summary>
        [AsLowerIO(desc = "行驶驱动错误码")]
        public int SpeedMotorErrorCode;

        /// <summary>
        /// 行驶电机电流
        /// </summary>
        [AsLowerIO(desc = "行驶电机电流")]
        public float SpeedMotorElectircCurrent;

        /// <summary>
        /// 转向驱动状态字
        /// </summary>
        [AsLowerIO(desc = "转向驱动状态字")]
        public int AngleMotorStateCode;

        /// <summary>
        /// 转向驱动错误码
        /// </summary>
        [AsLowerIO(desc = "转向驱动错误码")]
        public int AngleMotorErrorCode;

        /// <summary>
        /// 转向电机电流
        /// </summary>
        [AsLowerIO(desc = "转向电机电流")]
        public float AngleMotorElectircCurrent;
        #endregion
        #region 参数定义
        /// <summary>
        /// 舵轮角度补偿量
        /// </summary>
        [AsLowerIO]
        [AsInitParam(desc = "舵轮角度补偿量")]
        public float AngleBias = 0f;
        /// <summary>
        /// The motor routine adds AngleBias to every written angle and subtracts it from every read
        /// one, so a bias of 2 turns a command of 10 into 12 at the drive. SaveParams is called
        /// right after the assignment.
        /// </summary>
        public void SetAngleBias(float value)
        {
            this.AngleBias = value;
            SaveParams();
        }

        /// <summary>
        /// ghost舵轮到定轮距离
        /// </summary>
        [AsLowerIO]
        [AsInitParam(desc = "ghost舵轮到定轮距离")]
        public float GhostTailLength = 1500f;

        /// <summary>
        /// ghost舵轮速度PID：P系数
        /// </summary>
        [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
        public float Ghost_ActualSpeed_GhostPIDUpdater_kp = 0.5f;

        /// <summary>
        /// ghost舵轮速度PID：限幅
        /// </summary>
        [AsInitParam(desc = "ghost舵轮速度PID：限幅")]
        public float Ghost_ActualSpeed_GhostPIDUpdater_threshold = 200;

        /// <summary>
        /// ghost舵轮角度PID：P系数
        /// </summary>
        [AsInitParam(desc = "ghost舵轮角度PID：P系数")]
        public float Ghost_ActualAngle_GhostPIDUpdater_kp = 0.5f;

        /// <summary>
        /// ghost舵轮角度PID：限幅
        /// </summary>
        [AsInitParam(desc = "ghost舵轮角度PID：限幅")]
        public float Ghost_ActualAngle_GhostPIDUpdater_threshold = 5;

        /// <summary>
        /// 舵轮角度变化限制
        /// </summary>
        [AsInitParam(desc = "舵轮角度变化限制")]
        public float WheelAngleCHangeLimit = 20;
        #endregion

        #region 类

        /// <summary>
        /// 小车底盘逆解算
        /// </summary>
        public SingleSteerChassis Chassis;

        #endregion

        /// <summary>
        /// Creates a fresh SingleSteerChassis on each call, replacing any earlier one held in
        /// Chassis.
        /// </summary>
        public override void ChassisInit()
        {
            SteerWheelChassisInitializer i = new SteerWheelChassisInitializer();
            this.Chassis = new SingleSteerChassis();
            
            // The initializer is given setters into Speed and Angle and getters from ActualSpeed
            // and ActualAngle. These tie the solver to the fields that SteerWheelMotorRoutine
            // writes to and reads from the drives.
            i.Initialize(Chassis,
                speed => this.Speed = speed,
                () => this.ActualSpeed,
                angle => this.Angle = angle,
                () => this.ActualAngle);

        }

        /// <summary>
        /// SteerWheelMotorRoutine dereferences this adapter on every read and write, so it must be
        /// assigned before those routines run.
        /// </summary>
        public SteerWheelComponentAdapter SteerWheelComponentAdapter;
    }
}
