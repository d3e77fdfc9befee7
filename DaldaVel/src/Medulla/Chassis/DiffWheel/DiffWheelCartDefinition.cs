/*
 * Declares a differential cart's signals and settings, tagged by attributes as upper IO, lower IO,
 * init parameters or monitored values. These cover commanded and reported wheel speeds and
 * positions, error words, the gyro angle, an odometry pose and tuning values. ChassisInit binds a
 * DifferentialChassis to setters for SpeedLeft/SpeedRight and getters for ActualSpeedLeft/Right,
 * so the chassis reads and writes the wheels through these fields. ManualControl turns joystick
 * axes into linear and angular speeds for that chassis. The motor routine reads these fields and
 * writes the final DiverSpeed values.
 */
using DaldaVel.Commons;
using DaldaVel.Medulla.Chassis.MultiWheel;
using Medulla.Types;
using Medulla.Config;
using CartActivator;
using System;
using System.Timers;
using CommonUsage.RobotControllers;
using CommonUsage.Chassis;
using ChassisInitializer = DaldaVel.Commons.ChassisInitializers.DiffWheelChassisInitializer;
namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public abstract class DiffWheelCartDefinition : BasicCartDefinition
    {
        [AsUpperIO(desc = "左轮下发速度", timeOutReset = true)]
        public float SpeedLeft;

        [AsUpperIO(desc = "右轮下发速度", timeOutReset = true)]
        public float SpeedRight;

        [AsUpperIO(desc = "左轮DIVER下发速度")]
        public float DiverSpeedLeft;

        [AsUpperIO(desc = "右轮DIVER下发速度")]
        public float DiverSpeedRight;

        [AsLowerIO]
        [AsInitParam(desc = "右轮速度补偿")]
        public float SpeedRightFac = 1;

        [AsLowerIO(desc = "左轮速度反馈")]
        [GhostComponent("SpeedLeft", typeof(GhostPIDUpdater))]
        public float ActualSpeedLeft;

        [AsLowerIO(desc = "右轮速度反馈")]
        [GhostComponent("SpeedRight", typeof(GhostPIDUpdater))]
        public float ActualSpeedRight;

        [AsLowerIO(desc = "左轮实际位置")]
        public float ActualPosLeft;

        [AsLowerIO(desc = "右轮实际位置")]
        public float ActualPosRight;

        [AsLowerIO(desc = "左轮错误字")]
        public int LeftErrorCode;

        [AsLowerIO(desc = "右轮错误字")]
        public int RightErrorCode;

        [AsLowerIO(desc = "陀螺仪角度")]
        public float GyrosTh;

        [AsInitParam(desc = "ghost左轮PID：P系数。")]
        public float Ghost_ActualSpeedLeft_GhostPIDUpdater_kp = 0.5f;

        [AsInitParam(desc = "ghost左轮PID：限幅。")]
        public float Ghost_ActualSpeedLeft_GhostPIDUpdater_threshold = 0.5f;

        [AsInitParam(desc = "ghost右轮PID：P系数。")]
        public float Ghost_ActualSpeedRight_GhostPIDUpdater_kp = 0.5f;

        [AsInitParam(desc = "ghost右轮PID：限幅。")]
        public float Ghost_ActualSpeedRight_GhostPIDUpdater_threshold = 0.5f;

        [AsInitParam(desc = "避障反向")]
        public bool AvoidanceReverse = true;

        [AsInitParam(desc = "避障给反向速度")]
        public float AvoidanceReverseSpeed = -0.2f;

        [AsInitParam(desc = "避障给反向速度时间")]
        public float AvoidanceReverseDuration = 500f;

        [AsInitParam(desc = "使用轮里程计")]
        public bool UseWheelOdom;

        /// <summary>
        /// The motor routine posts wheel odometry only while this is 1. When it changes to 1, the
        /// routine restarts its start tick and sample counter.
        /// </summary>
        [IOObjectMonitor(desc = "是否处于里程计运行状态")]
        public int NavigationMode = 1;

        /// <summary>
        /// Dead-reckoned pose that the motor routine updates on each read while UseWheelOdom is
        /// set.
        /// </summary>
        [IOObjectMonitor(desc = "惯导里程坐标X")]
        public float InertialNavigationX;

        [IOObjectMonitor(desc = "惯导里程坐标Y")]
        public float InertialNavigationY;

        [IOObjectMonitor(desc = "惯导里程坐标Th")]
        public float InertialNavigationTh;

        [AsLowerIO]
        [AsInitParam(desc = "轮里程计系数")]
        public float WheelEncoderFac = 1;

        public CommonUsage.Chassis.DifferentialChassis Chassis;

        internal ManualControlMode GamepadControlMode = ManualControlMode.Normal;

        [IOObjectMonitor]
        public int GamepadSpeedThreshold=3;
        public void SetRight(float value) { SpeedRightFac = value; SaveParams(); }

        public override void ChassisInit()
        {
            // Chassis is assigned while the arguments are evaluated, so it is already set when
            // Initialize runs. ChassisMaxSpeed is copied only after Initialize returns.
            new ChassisInitializer().Initialize(
                Chassis = new CommonUsage.Chassis.DifferentialChassis(),
                speed => SpeedLeft = speed, () => ActualSpeedLeft,
                speed => SpeedRight = speed, () => ActualSpeedRight);
            ChassisMaxSpeed = Chassis.MaxSpeed;
        }
        /// <summary>
        /// Example: y = 1, x = 0.5 and speedThreshold = 0.3 give a linear speed of 0.3 and an
        /// angular speed of -0.15 times GamepadRotateSpeed. Speeds are zeroed, but still sent,
        /// while AlarmLevel is 2 or WaitStart or PreparaStart is set. Only Normal mode sends
        /// anything, and interval is not used.
        /// </summary>
        internal void ManualControl(ManualControlMode mode, float y, float x, float frontDirection, float speedThreshold, TimeSpan? interval = null)
        {
            // Does nothing until ChassisInit has created the chassis.
            if (Chassis is null) return;
            var linearSpeed = y * speedThreshold;
            var angularSpeed = -x * speedThreshold * GamepadRotateSpeed;
            if (AlarmLevel == 2 || WaitStart || PreparaStart)
            {
                linearSpeed = 0;
                angularSpeed = 0;
            }

            Console.WriteLine("x: " + x + "  y: " + y);
            Console.WriteLine("linearSpeed: " + linearSpeed + "  angularSpeed: " + angularSpeed);

            // Normal mode speed and direction
            if (mode == ManualControlMode.Normal)
            {
                Chassis.DirectionAngle = frontDirection;
                Chassis.SendSpeed(linearSpeed, angularSpeed);
            }
        }
    }
}
