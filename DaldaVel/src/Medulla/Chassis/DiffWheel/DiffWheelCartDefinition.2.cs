/*
 * Declares the differential cart's data: wheel commands, speed, position, error and status
 * feedback, odometry pose and tuning factors, tagged with attributes from CartActivator and
 * Medulla. ChassisInit builds the DifferentialChassis and hands it setters for SpeedLeft and
 * SpeedRight and getters for the actual speeds. ManualControl turns stick values into chassis
 * commands, zeroed while AlarmLevel is 2 or WaitStart or PreparaStart is set.
 */
using DaldaVel.Commons;
using DaldaVel.Medulla.Chassis.MultiWheel;
using CommonUsage.Chassis;
using CartActivator;
using System;

namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public abstract class DiffWheelCartDefinition : BasicCartDefinition
    {
        /// <summary>
        /// Multiplies only the right wheel command in the motor routine; SetRight stores a new
        /// value and calls SaveParams.
        /// </summary>
        [AsLowerIO]
        [AsInitParam(desc = "右轮速度补偿")]
        public float SpeedRightFac = 1.0f;

        [AsUpperIO(desc = "左轮下发速度", timeOutReset = true)]
        public float SpeedLeft;
        [AsUpperIO(desc = "右轮下发速度", timeOutReset = true)]
        public float SpeedRight;

        /// <summary>
        /// Init params whose names embed ActualSpeedLeft and GhostPIDUpdater, the field and type
        /// named by the GhostComponent attribute below.
        /// </summary>
        [AsInitParam(desc = "ghost左轮PID：P系数。")]
        public float Ghost_ActualSpeedLeft_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost左轮PID：限幅。")]
        public float Ghost_ActualSpeedLeft_GhostPIDUpdater_threshold = 0.5f;
        [GhostComponent("SpeedLeft", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc="左轮速度反馈")]
        public float ActualSpeedLeft;


        [AsInitParam(desc = "ghost右轮PID：P系数。")]
        public float Ghost_ActualSpeedRight_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost右轮PID：限幅。")]
        public float Ghost_ActualSpeedRight_GhostPIDUpdater_threshold = 0.5f;
        [GhostComponent("SpeedRight", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右轮速度反馈")]
        public float ActualSpeedRight;

        [AsLowerIO(desc = "左轮实际位置")]
        public float ActualPosLeft;
        [AsLowerIO(desc = "右轮实际位置")]
        public float ActualPosRight;


        [AsLowerIO(desc = "左轮错误字")]
        public int LeftErrorCode;
        [AsLowerIO(desc = "右轮错误字")]
        public int RightErrorCode;

        [AsLowerIO(desc = "左轮错误代码")]
        public int LeftErrorBitCode;
        [AsLowerIO(desc = "右轮错误代码")]
        public int RightErrorBitCode;

        [AsLowerIO(desc = "左轮状态字")]
        public int LeftStatusCode;
        [AsLowerIO(desc = "右轮状态字")]
        public int RightStatusCode;


        /// <summary>
        /// Gates wheel odometry and its posting in the motor routine.
        /// </summary>
        [CartActivator.AsInitParam(desc = "使用轮里程计")]
        public bool UseWheelOdom = false;
        [global::Medulla.Types.IOObjectMonitor(desc="惯导里程坐标X")]
        public float InertialNavigationX;
        [global::Medulla.Types.IOObjectMonitor(desc = "惯导里程坐标Y")]
        public float InertialNavigationY;
        [global::Medulla.Types.IOObjectMonitor(desc = "惯导里程坐标Th")]
        public float InertialNavigationTh;
        /// <summary>
        /// When this is 1, the motor routine posts the odometry pose on every pass.
        /// </summary>
        [global::Medulla.Types.IOObjectMonitor(desc = "是否处于里程计运行状态")]
        public int NavigationMode = 1;


        /// <summary>
        /// Scales encoder-derived positions.
        /// </summary>
        [AsLowerIO]
        [AsInitParam(desc = "轮里程计系数")]
        public float WheelEncoderFac = 1;

        [global::Medulla.Types.IOObjectMonitor(desc="遥控模式")]
        public float ManualMode = -1.0f;
        internal ManualControlMode GamepadControlMode = ManualControlMode.Normal;
        /// <summary>
        /// Gamepad steps keep this within 0 to 10; it reaches ManualControl in tenths.
        /// </summary>
        [global::Medulla.Types.IOObjectMonitor]
        public int GamepadSpeedThreshold = 3;

        public DifferentialChassis Chassis;

        public DiffWheelComponentAdapter DiffWheelComponentAdapter;

        public void SetRight(float value)
        {
            SpeedRightFac = value;
            SaveParams();
        }

        public override void ChassisInit()
        {
            new ChassisInitializers.DiffWheelChassisInitializer()
                .Initialize(Chassis = new DifferentialChassis(),
                    speed => SpeedLeft = speed, () => ActualSpeedLeft,
                    speed => SpeedRight = speed, () => ActualSpeedRight);

            // Copied from the chassis so the motor routine can compare its speed ceiling against
            // it.
            ChassisMaxSpeed = Chassis.MaxSpeed;
        }

        internal void ManualControl(ManualControlMode mode, float y, float x, float frontDirection, float speedThreshold, TimeSpan? interval = null)
        {
            if (this.Chassis is null)
                return;

            // Example: y 0.5, threshold 0.3, GamepadRotateSpeed 1 and x 0.2 give linear 0.15 and
            // angular -0.06, so a positive x turns negative.
            var linearSpeed = y * speedThreshold;
            var angularSpeed = -x * speedThreshold * GamepadRotateSpeed;

            // Zero unless AlarmLevel is not 2 and neither WaitStart nor PreparaStart is set; in
            // Normal mode the zeros are still sent.
            if (!(AlarmLevel != 2 && !WaitStart && !PreparaStart))
            {
                linearSpeed = 0;
                angularSpeed = 0;
            }
            System.Console.WriteLine("x: " + x + "  y: " + y);
            System.Console.WriteLine("linearSpeed: " + linearSpeed + "  angularSpeed: " + angularSpeed);
            // Only Normal is handled; other modes send nothing.
            switch (mode)
            {
                case ManualControlMode.Normal:
                    ManualMode = 0.0f;
                    Chassis.DirectionAngle = frontDirection;
                    Chassis.SendSpeed(linearSpeed, angularSpeed);
                    break;
            }
        }
    }
}
