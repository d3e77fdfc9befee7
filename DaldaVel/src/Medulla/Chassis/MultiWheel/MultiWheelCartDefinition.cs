/*
 * Declares the shared fields and setup for a cart whose chassis has four steerable wheel modules,
 * each with either one drive wheel or a left/right pair of sub-wheels. Upper-IO fields hold
 * commanded speeds and steering angles, lower-IO fields hold feedback, status and error words, and
 * init parameters hold tuning values. ChassisInit must run first: it builds the MultiWheelChassis
 * and wires it to these fields through setter and getter lambdas, creates four steering PID
 * controllers, and starts a background thread that clears ManualMode. ManualControl then turns a
 * stick-style input into chassis motion calls, and SyncGhostWheelSpeeds folds sub-wheel speeds
 * into module speeds when IsDiffSteer is set.
 */
namespace DaldaVel.Medulla.Chassis.MultiWheel
{
    using DaldaVel.Commons;
    using Commons = DaldaVel.Commons;
    using Ghost;
    using DaldaVel;
    using DaldaVel.Commons.ChassisInitializers;
    using DaldaVel.Commons.Controllers;
    using CartActivator;
    using CommonUsage.Chassis;
    using Foundation;
    using global::Medulla.Types;
    using System;
    using System.Numerics;
    using System.IO.Ports;
    using System.Runtime.Serialization.Json;
    using System.Security.Cryptography;    
    using System.Threading;

    /// <summary>
    /// Abstract base for multi-wheel carts; it adds fields and chassis wiring on top of
    /// BasicCartDefinition and overrides its ghost speed sync.
    /// </summary>
    public abstract class MultiWheelCartDefinition : BasicCartDefinition
    {
        [AsInitParam(desc = "转向梯形速度")]
        public float TurnAccSpeed = 1000;

        /* UpperIO*/
        [AsUpperIO(desc = "启用Remote的多车联动遥控", timeOutReset = true)]
        public bool MultiVehicleRemoteManualEnabled;
        /// <summary>
        /// Commanded module speeds, in the order left front, left rear, right front, right rear.
        /// The chassis writes them through the setters passed in ChassisInit, and
        /// SyncGhostWheelSpeeds overwrites them in differential mode.
        /// </summary>
        [AsUpperIO(desc = "左前轮速度", timeOutReset = true)]
        public float SpeedLeftFront;
        [AsUpperIO(desc = "左后轮速度", timeOutReset = true)]
        public float SpeedLeftRear;
        [AsUpperIO(desc = "右前轮速度", timeOutReset = true)]
        public float SpeedRightFront;
        [AsUpperIO(desc = "右后轮速度", timeOutReset = true)]
        public float SpeedRightRear;

        /// <summary>
        /// Module speed feedback. The first argument of each GhostComponent attribute names the
        /// matching setpoint field above.
        /// </summary>
        [GhostComponent("SpeedLeftFront", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左前轮速度反馈")]
        public float ActualSpeedLeftFront;
        [GhostComponent("SpeedLeftRear", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左后轮速度反馈")]
        public float ActualSpeedLeftRear;
        [GhostComponent("SpeedRightFront", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右前轮速度反馈")]
        public float ActualSpeedRightFront;
        [GhostComponent("SpeedRightRear", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右后轮速度反馈")]
        public float ActualSpeedRightRear;

        /// <summary>
        /// Commanded steering angle for each module, written by the chassis through the angle
        /// setters passed in ChassisInit.
        /// </summary>
        [AsUpperIO(desc = "左前轮转向角度", timeOutReset = true)]
        public float ThLeftFront;
        [AsUpperIO(desc = "左后轮转向角度", timeOutReset = true)]
        public float ThLeftRear;
        [AsUpperIO(desc = "右前轮转向角度", timeOutReset = true)]
        public float ThRightFront;
        [AsUpperIO(desc = "右后轮转向角度", timeOutReset = true)]
        public float ThRightRear;

        /// <summary>
        /// Steering angle feedback. The chassis reads it through getters, and the four PID
        /// controllers built in ChassisInit read it through lambdas, so they always see the current
        /// value.
        /// </summary>
        [GhostComponent("ThLeftFront", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左前轮转向角度反馈")]
        public float ActualThLeftFront;
        [GhostComponent("ThLeftRear", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左后轮转向角度反馈")]
        public float ActualThLeftRear;
        [GhostComponent("ThRightFront", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右前轮转向角度反馈")]
        public float ActualThRightFront;
        [GhostComponent("ThRightRear", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右后轮转向角度反馈")]
        public float ActualThRightRear;

        /// <summary>
        /// Each sub-wheel has three fields: a commanded speed, a monitored value of the speed sent,
        /// and a feedback speed tied by GhostComponent to the commanded field.
        /// </summary>
        [AsUpperIO(desc = "左前左轮速度", timeOutReset = true)]
        public float SpeedLeftFrontLeft;
        [IOObjectMonitor(desc = "左前左轮下发速度")]
        public float ImplementSpeedLeftFrontLeft;
        [GhostComponent("SpeedLeftFrontLeft", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左前左轮速度反馈")]
        public float ActualSpeedLeftFrontLeft;
        [AsUpperIO(desc = "左前右轮速度", timeOutReset = true)]
        public float SpeedLeftFrontRight;
        [IOObjectMonitor(desc = "左前右轮下发速度")]
        public float ImplementSpeedLeftFrontRight;
        [GhostComponent("SpeedLeftFrontRight", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左前右轮速度反馈")]
        public float ActualSpeedLeftFrontRight;

        [AsUpperIO(desc = "左后左轮速度", timeOutReset = true)]
        public float SpeedLeftRearLeft;
        [IOObjectMonitor(desc = "左后左轮下发速度")]
        public float ImplementSpeedLeftRearLeft;
        [GhostComponent("SpeedLeftRearLeft", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左后左轮速度反馈")]
        public float ActualSpeedLeftRearLeft;
        [AsUpperIO(desc = "左后右轮速度", timeOutReset = true)]
        public float SpeedLeftRearRight;
        [IOObjectMonitor(desc = "左后右轮下发速度")]
        public float ImplementSpeedLeftRearRight;
        [GhostComponent("SpeedLeftRearRight", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "左后右轮速度反馈")]
        public float ActualSpeedLeftRearRight;

        [AsUpperIO(desc = "右前左轮速度", timeOutReset = true)]
        public float SpeedRightFrontLeft;
        [IOObjectMonitor(desc = "右前左轮下发速度")]
        public float ImplementSpeedRightFrontLeft;
        [GhostComponent("SpeedRightFrontLeft", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右前左轮速度反馈")]
        public float ActualSpeedRightFrontLeft;
        [AsUpperIO(desc = "右前右轮速度", timeOutReset = true)]
        public float SpeedRightFrontRight;
        [IOObjectMonitor(desc = "右前右轮下发速度")]
        public float ImplementSpeedRightFrontRight;
        [GhostComponent("SpeedRightFrontRight", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右前右轮速度反馈")]
        public float ActualSpeedRightFrontRight;

        [AsUpperIO(desc = "右后左轮速度", timeOutReset = true)]
        public float SpeedRightRearLeft;
        [IOObjectMonitor(desc = "右后左轮下发速度")]
        public float ImplementSpeedRightRearLeft;
        [GhostComponent("SpeedRightRearLeft", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右后左轮速度反馈")]
        public float ActualSpeedRightRearLeft;
        [AsUpperIO(desc = "右后右轮速度", timeOutReset = true)]
        public float SpeedRightRearRight;
        [IOObjectMonitor(desc = "右后右轮下发速度")]
        public float ImplementSpeedRightRearRight;
        [GhostComponent("SpeedRightRearRight", typeof(GhostPIDUpdater))]
        [AsLowerIO(desc = "右后右轮速度反馈")]
        public float ActualSpeedRightRearRight;

        /// <summary>
        /// Steering limit switch flags, two per module, one for each side.
        /// </summary>
        [AsLowerIO(desc = "左前轮转向左限位触发")]
        public bool LeftFrontLeftAngleLimittriggered;
        [AsLowerIO(desc = "左前轮转向右限位触发")]
        public bool LeftFrontRightAngleLimitTriggered;
        [AsLowerIO(desc = "左后轮转向左限位触发")]
        public bool LeftRearLeftAngleLimitTriggered;
        [AsLowerIO(desc = "左后轮转向右限位触发")]
        public bool LeftRearRightAngleLimitTriggered;
        [AsLowerIO(desc = "右前轮转向左限位触发")]
        public bool RightFrontLeftAngleLimitTriggered;
        [AsLowerIO(desc = "右前轮转向右限位触发")]
        public bool RightFrontRightAngleLimitTriggered;
        [AsLowerIO(desc = "右前轮转向左限位触发")]
        public bool RightRearLeftAngleLimitTriggered;
        [AsLowerIO(desc = "右前轮转向右限位触发")]
        public bool RightRearRightAngleLimitTriggered;

        /// <summary>
        /// Drive error words: one for each module's single drive, plus one for each of its left and
        /// right sub-wheels, twelve in all.
        /// </summary>
        [AsLowerIO(desc = "左前驱动轮错误字")]
        public int LeftFrontErrorCode;
        [AsLowerIO(desc = "左前左驱动轮错误字")]
        public int LeftFrontLeftErrorCode;
        [AsLowerIO(desc = "左前右驱动轮错误字")]
        public int LeftFrontRightErrorCode;
        [AsLowerIO(desc = "左后驱动轮错误字")]
        public int LeftRearErrorCode;
        [AsLowerIO(desc = "左后左驱动轮错误字")]
        public int LeftRearLeftErrorCode;
        [AsLowerIO(desc = "左后右驱动轮错误字")]
        public int LeftRearRightErrorCode;
        [AsLowerIO(desc = "右前驱动轮错误字")]
        public int RightFrontErrorCode;
        [AsLowerIO(desc = "右前左驱动轮错误字")]
        public int RightFrontLeftErrorCode;
        [AsLowerIO(desc = "右前右驱动轮错误字")]
        public int RightFrontRightErrorCode;
        [AsLowerIO(desc = "右后驱动轮错误字")]
        public int RightRearErrorCode;
        [AsLowerIO(desc = "右后左驱动轮错误字")]
        public int RightRearLeftErrorCode;
        [AsLowerIO(desc = "右后右驱动轮错误字")]
        public int RightRearRightErrorCode;

        /// <summary>
        /// Drive status words, laid out the same way as the error words above.
        /// </summary>
        [AsLowerIO(desc = "左前驱动轮状态字")]
        public int LeftFrontStateCode;
        [AsLowerIO(desc = "左前左驱动轮状态字")]
        public int LeftFrontLeftStateCode;
        [AsLowerIO(desc = "左前右驱动轮状态字")]
        public int LeftFrontRightStateCode;
        [AsLowerIO(desc = "左后驱动轮状态字")]
        public int LeftRearStateCode;
        [AsLowerIO(desc = "左后左驱动轮状态字")]
        public int LeftRearLeftStateCode;
        [AsLowerIO(desc = "左后右驱动轮状态字")]
        public int LeftRearRightStateCode;
        [AsLowerIO(desc = "右前驱动轮状态字")]
        public int RightFrontStateCode;
        [AsLowerIO(desc = "右前左驱动轮状态字")]
        public int RightFrontLeftStateCode;
        [AsLowerIO(desc = "右前右驱动轮状态字")]
        public int RightFrontRightStateCode;
        [AsLowerIO(desc = "右后驱动轮状态字")]
        public int RightRearStateCode;
        [AsLowerIO(desc = "右后左驱动轮状态字")]
        public int RightRearLeftStateCode;
        [AsLowerIO(desc = "右后右驱动轮状态字")]
        public int RightRearRightStateCode;

        /// <summary>
        /// Error words for the four steering motors, one per module.
        /// </summary>
        [AsLowerIO(desc = "左前转向电机错误字")]
        public int LeftFrontTurnErrorCode;
        [AsLowerIO(desc = "左后转向电机错误字")]
        public int LeftRearTurnErrorCode;
        [AsLowerIO(desc = "右前转向电机错误字")]
        public int RightFrontTurnErrorCode;
        [AsLowerIO(desc = "右后转向电机错误字")]
        public int RightRearTurnErrorCode;

        /// <summary>
        /// Status words for the four steering motors.
        /// </summary>
        [AsLowerIO(desc = "左前转向电机状态字")]
        public int LeftFrontTurnStateCode;
        [AsLowerIO(desc = "左后转向电机状态字")]
        public int LeftRearTurnStateCode;
        [AsLowerIO(desc = "右前转向电机状态字")]
        public int RightFrontTurnStateCode;
        [AsLowerIO(desc = "右后转向电机状态字")]
        public int RightRearTurnStateCode;

        /// <summary>
        /// Zero-position angle offsets for each module, set as init parameters.
        /// </summary>
        [AsInitParam(desc = "左前轮零位角度补偿")]
        public float ThBiasLeftFront;
        [AsInitParam(desc = "左后轮零位角度补偿")]
        public float ThBiasLeftRear;
        [AsInitParam(desc = "右前轮零位角度补偿")]
        public float ThBiasRightFront;
        [AsInitParam(desc = "右后轮零位角度补偿")]
        public float ThBiasRightRear;

        /* 差速舵 */
        [IOObjectMonitor(desc = "遥控模式")]
        public float ManualMode = -1;
        /// <summary>
        /// Steering angle, in the same units as the module angles, that ManualControl produces at
        /// full stick deflection. With x = 1 and the default 45, the angles passed to the chassis
        /// are -45 and 45.
        /// </summary>
        [AsInitParam(desc = "全向车分解前角度上限")]
        public float MaxManualTheta = 45f;
        /// <summary>
        /// Exponent of the stick-to-angle curve in ManualControl. The default of 2 softens small
        /// inputs: x = 0.5 becomes 0.25 before scaling.
        /// </summary>
        [AsInitParam(desc = "遥控角度幂数")]
        public float ManualThetaPow = 2f;
        /// <summary>
        /// Selects differential-steer behaviour. Only SyncGhostWheelSpeeds reads it here.
        /// </summary>
        [AsInitParam(desc = "是否是差速舵")]
        public bool IsDiffSteer = false;
        /* PID */
        [AsInitParam(desc = "差速舵方向PID:P系数")]
        public float DiffSteerKp = 0.1f;
        /// <summary>
        /// These gains, together with MaxI, DeadZone and Thresh, are shared by all four steering
        /// PIDs. They are copied when ChassisInit builds the controllers, so a later change takes
        /// effect only after ChassisInit runs again.
        /// </summary>
        [AsInitParam(desc = "差速舵方向PID:I系数")]
        public float DiffSteerKi = 0f;
        [AsInitParam(desc = "差速舵方向PID:D系数")]
        public float DiffSteerKd = 0f;
        [AsInitParam(desc = "差速舵方向PID:限幅")]
        public float DiffSteerThresh = 0.2f;
        [AsInitParam(desc = "差速舵方向PID:死区")]
        public float DiffSteerDeadZone = 0.2f;
        [AsInitParam(desc = "差速舵方向PID:MaxI")]
        public float DiffSteerMaxI = 0f;
        [AsInitParam(desc = "差速舵方向PID:启动加速度")]
        public float DiffSteerSpeedAcc = 0.1f;

        /// <summary>
        /// Per-wheel ghost PID tuning. Each name repeats a feedback field and the GhostPIDUpdater
        /// type from a GhostComponent attribute above. Speed loops default to a gain of 0.5 and a
        /// limit of 200.
        /// </summary>
        [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
        public float Ghost_ActualSpeedLeftFront_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮速度PID：限幅")]
        public float Ghost_ActualSpeedLeftFront_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
        public float Ghost_ActualSpeedLeftRear_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮速度PID：限幅")]
        public float Ghost_ActualSpeedLeftRear_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
        public float Ghost_ActualSpeedRightFront_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮速度PID：限幅")]
        public float Ghost_ActualSpeedRightFront_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
        public float Ghost_ActualSpeedRightRear_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮速度PID：限幅")]
        public float Ghost_ActualSpeedRightRear_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost左前左轮速度PID：P系数")]
        public float Ghost_ActualSpeedLeftFrontLeft_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost左前左轮速度PID：限幅")]
        public float Ghost_ActualSpeedLeftFrontLeft_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost左前右轮速度PID：P系数")]
        public float Ghost_ActualSpeedLeftFrontRight_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost左前右轮速度PID：限幅")]
        public float Ghost_ActualSpeedLeftFrontRight_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost左后左轮速度PID：P系数")]
        public float Ghost_ActualSpeedLeftRearLeft_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost左后左轮速度PID：限幅")]
        public float Ghost_ActualSpeedLeftRearLeft_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost左后右轮速度PID：P系数")]
        public float Ghost_ActualSpeedLeftRearRight_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost左后右轮速度PID：限幅")]
        public float Ghost_ActualSpeedLeftRearRight_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost右前左轮速度PID：P系数")]
        public float Ghost_ActualSpeedRightFrontLeft_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost右前左轮速度PID：限幅")]
        public float Ghost_ActualSpeedRightFrontLeft_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost右前右轮速度PID：P系数")]
        public float Ghost_ActualSpeedRightFrontRight_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost右前右轮速度PID：限幅")]
        public float Ghost_ActualSpeedRightFrontRight_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost右后左轮速度PID：P系数")]
        public float Ghost_ActualSpeedRightRearLeft_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost右后左轮速度PID：限幅")]
        public float Ghost_ActualSpeedRightRearLeft_GhostPIDUpdater_threshold = 200;
        [AsInitParam(desc = "ghost右后右轮速度PID：P系数")]
        public float Ghost_ActualSpeedRightRearRight_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost右后右轮速度PID：限幅")]
        public float Ghost_ActualSpeedRightRearRight_GhostPIDUpdater_threshold = 200;
        /// <summary>
        /// Steering angle ghost loops use the same gain, but their limit defaults to 5 rather than
        /// the 200 used for speeds.
        /// </summary>
        [AsInitParam(desc = "ghost舵轮角度PID：P系数")]
        public float Ghost_ActualThLeftFront_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮角度PID：限幅")]
        public float Ghost_ActualThLeftFront_GhostPIDUpdater_threshold = 5;
        [AsInitParam(desc = "ghost舵轮角度PID：P系数")]
        public float Ghost_ActualThLeftRear_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮角度PID：限幅")]
        public float Ghost_ActualThLeftRear_GhostPIDUpdater_threshold = 5;
        [AsInitParam(desc = "ghost舵轮角度PID：P系数")]
        public float Ghost_ActualThRightFront_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮角度PID：限幅")]
        public float Ghost_ActualThRightFront_GhostPIDUpdater_threshold = 5;
        [AsInitParam(desc = "ghost舵轮角度PID：P系数")]
        public float Ghost_ActualThRightRear_GhostPIDUpdater_kp = 0.5f;
        [AsInitParam(desc = "ghost舵轮角度PID：限幅")]
        public float Ghost_ActualThRightRear_GhostPIDUpdater_threshold = 5;

        [AsInitParam(desc = "舵轮角度变化限制")]
        public float WheelAngleChangeLimit = 20f;

        /// <summary>
        /// The debug flag and the eight sub-wheel current feedback fields that follow it, one per
        /// sub-wheel.
        /// </summary>
        [AsInitParam(desc = "差速舵debug模式")]
        public bool ElectricDebugMode = false;  // 差速舵电流记录模式
        [AsLowerIO(desc = "左前左轮电流")]
        public float LeftFrontLeftElectric;
        [AsLowerIO(desc = "左前右轮电流")]
        public float LeftFrontRightElectric;
        [AsLowerIO(desc = "右前左轮电流")]
        public float RightFrontLeftElectric;
        [AsLowerIO(desc = "右前右轮电流")]
        public float RightFrontRightElectric;
        [AsLowerIO(desc = "左后左轮电流")]
        public float LeftRearLeftElectric;
        [AsLowerIO(desc = "左后右轮电流")]
        public float LeftRearRightElectric;
        [AsLowerIO(desc = "右后左轮电流")]
        public float RightRearLeftElectric;
        [AsLowerIO(desc = "右后右轮电流")]
        public float RightRearRightElectric;

        [IOObjectMonitor]
        public int GamepadSpeedThreshold = 3;

        /// <summary>
        /// Stays null until ChassisInit assigns it. ManualControl checks for null and returns
        /// early.
        /// </summary>
        public MultiWheelChassis Chassis = null;
        /// <summary>
        /// Holds the ManualMode reset thread so that repeated ChassisInit calls start only one.
        /// </summary>
        private Thread manualModeResetThread;
        /// <summary>
        /// Steering PID controllers, one per module, created in ChassisInit and replaced each time
        /// it runs.
        /// </summary>
        public Commons.Controllers.PIDController LeftFrontPid;
        public Commons.Controllers.PIDController LeftRearPid;
        public Commons.Controllers.PIDController RightFrontPid;
        public Commons.Controllers.PIDController RightRearPid;
        public MultiWheelComponentAdapter MultiWheelComponentAdapter = null;
        /// <summary>
        /// The gamepad mode starts as Normal.
        /// </summary>
        internal ManualControlMode GamepadControlMode = ManualControlMode.Normal;

        /// <summary>
        /// In differential mode each module's speed becomes the mean of its two sub-wheel speeds.
        /// For example, left 100 and right 60 give 80. Outside that mode the module speeds are left
        /// as the chassis set them.
        /// </summary>
        protected override void SyncGhostWheelSpeeds()
        {
            if (IsDiffSteer)
            {
                // Dividing by 2 in float arithmetic keeps fractional results, so 3 and 4 give 3.5.
                SpeedLeftFront = (SpeedLeftFrontLeft + SpeedLeftFrontRight) / 2;
                SpeedLeftRear = (SpeedLeftRearLeft + SpeedLeftRearRight) / 2;
                SpeedRightFront = (SpeedRightFrontLeft + SpeedRightFrontRight) / 2;
                SpeedRightRear = (SpeedRightRearLeft + SpeedRightRearRight) / 2;
            }
        }

        /// <summary>
        /// 初始化车辆配置
        /// </summary>
        public override void ChassisInit()
        {
            // The null check makes thread creation a one-time step per instance, while the chassis
            // and PIDs below are rebuilt on every call.
            if (manualModeResetThread == null)
            {
                manualModeResetThread = new System.Threading.Thread(() =>
                {
                    while (true)
                    {
                        // The loop never exits. IsBackground keeps it from holding the process
                        // open, and the 500 ms sleep bounds how long a stale ManualMode can
                        // remain.
                        Thread.Sleep(500);
                        // A priority of zero or less resets ManualMode to -1, the same value it
                        // starts with. A later ManualControl call sets it again.
                        if (CartActivator.CartDefinition.currentPriority <= 0)
                        {
                            ManualMode = -1;
                        }
                    }
                }) { IsBackground = true };
                // Started before the chassis exists, so a reset can happen while Chassis is still
                // null.
                manualModeResetThread.Start();
            }
            MultiWheelChassisInitializer MultiWheelChassisInitializer = new MultiWheelChassisInitializer();
            // Arguments come in fours per module (left front, left rear, right front, right rear):
            // speed setter, speed getter, angle setter, angle getter. Eight sub-wheel speed
            // setters follow in the order front-left pair, front-right pair, rear-left pair,
            // rear-right pair. Changing this order would route commands to the wrong fields.
            MultiWheelChassisInitializer.Initialize(Chassis = new MultiWheelChassis(), speed => SpeedLeftFront = speed, () => ActualSpeedLeftFront, angle => ThLeftFront = angle, () => ActualThLeftFront,
                speed => SpeedLeftRear = speed, () => ActualSpeedLeftRear, angle => ThLeftRear = angle, () => ActualThLeftRear, speed => SpeedRightFront = speed, () => ActualSpeedRightFront,
                angle => ThRightFront = angle, () => ActualThRightFront, speed => SpeedRightRear = speed, () => ActualSpeedRightRear, angle => ThRightRear = angle, () => ActualThRightRear,
                speed => SpeedLeftFrontLeft = speed, speed => SpeedLeftFrontRight = speed, speed => SpeedRightFrontLeft = speed, speed => SpeedRightFrontRight = speed,
                speed => SpeedLeftRearLeft = speed, speed => SpeedLeftRearRight = speed, speed => SpeedRightRearLeft = speed, speed => SpeedRightRearRight = speed);
            // Each controller measures its own module's angle through a lambda, but the gains and
            // limits are copied now.
            LeftFrontPid = new Commons.Controllers.PIDController(() => ActualThLeftFront, DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh);
            LeftRearPid = new Commons.Controllers.PIDController(() => ActualThLeftRear, DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh);
            RightFrontPid = new Commons.Controllers.PIDController(() => ActualThRightFront, DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh);
            RightRearPid = new Commons.Controllers.PIDController(() => ActualThRightRear, DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh);
        }

        /// <summary>
        /// 遥控控制函数
        /// </summary>
        /// <param name="mode">操控模式</param>
        /// <param name="x">转向输入</param>
        /// <param name="y">速度输入</param>
        /// <param name="frontDirection">朝向角度</param>
        /// <param name="speedThreshold">速度系数</param>
        internal void ManualControl(ManualControlMode mode, float x, float y, float frontDirection, float speedThreshold, TimeSpan? interval = null)
        {
            // Without a chassis the call only shows a debug toast and sends nothing. This guards
            // calls made before ChassisInit.
            if (Chassis == null)
            {
                Foundation.Chronicle.Toast("chassis null", "debug-1");
                return;
            }
            // The speed input is scaled first. With y = 0.5 and speedThreshold = 3, the chassis
            // receives 1.5.
            y = speedThreshold * y;
            // The sign of x is kept while its magnitude is raised to ManualThetaPow. With the
            // default 2, x = -0.5 becomes -0.25.
            float theta = (float)Math.Pow(Math.Abs(x), ManualThetaPow) * Math.Sign(x);
            // Front and rear angles have opposite signs. Continuing x = -0.5 with a limit of 45:
            // leftFront = 11.25 and rightRear = -11.25. For x within -1..1, their magnitudes stay
            // within MaxManualTheta.
            float leftFront = -theta * MaxManualTheta, rightRear = theta * MaxManualTheta;
            switch (mode)
            {
                case ManualControlMode.Normal:
                    {
                        // In Normal mode the heading follows the caller's frontDirection, and
                        // front and rear steer in opposite directions.
                        ManualMode = 0;
                        Chassis.DirectionAngle = frontDirection;
                        Chassis.SendMotion(y, leftFront, rightRear, interval);
                        break;
                    }
                // Sway negates the rear angle, so both ends get the same angle, -theta times
                // MaxManualTheta.
                case ManualControlMode.Sway:
                    {
                        ManualMode = 1;
                        Chassis.DirectionAngle = frontDirection;
                        Chassis.SendMotion(y, leftFront, -rightRear, interval);
                        break;
                    }
                case ManualControlMode.Crab:
                    {
                        ManualMode = 2;
                        // Crab uses the same angle pair as Normal but fixes the heading at 90,
                        // ignoring frontDirection.
                        Chassis.DirectionAngle = 90;
                        Chassis.SendMotion(y, leftFront, rightRear, interval);
                        break;
                    }
                case ManualControlMode.Spin:
                    {
                        ManualMode = 3;
                        // Spin sends only a rotation scaled by MaxAngularSpeed. The stick angles
                        // and DirectionAngle are not used, so DirectionAngle keeps its previous
                        // value.
                        Chassis.SendRotateMotion(y * MaxAngularSpeed, interval);
                        break;
                    }
                // Any other mode sends nothing and leaves ManualMode unchanged.
                default:
                    break;
            }
        }
    }
}
