/*
 * Declares the command, feedback, setting and monitor fields of a cart with four steerable
 * modules, each with a left and a right split wheel, and drives that cart from joystick input.
 * ChassisInit must run first. It starts a background thread that returns ManualMode to -1 whenever
 * control priority is not positive. It then builds a MultiWheelChassis whose delegates read and
 * write this instance's fields, creates eight PID controllers from the current gain fields, and
 * copies the chassis MaxSpeed into ChassisMaxSpeed. ManualControl then shapes the stick values,
 * records the chosen mode in ManualMode, and hands the motion to Chassis through SendMotion or
 * SendRotateMotion.
 */
using System;
using System.Windows;
using DotNut;
using DaldaVel.Commons.Controllers;
using CommonUsage.Chassis;
using DaldaVel.Commons.ChassisInitializers;
using CartActivator;
using Medulla.Types;
using System.Numerics;

namespace DaldaVel.Medulla.Chassis.MultiWheel
{
  /// <summary>
  /// Cart definition for the four-corner steerable chassis. AsUpperIO fields are commands,
  /// AsLowerIO fields are feedback, and AsInitParam fields are settings.
  /// </summary>
  public abstract class MultiWheelCartDefinition : BasicCartDefinition
  {
    #region upper-bound data

    #region 4 wheel canid calibration
    /// <summary>
    /// The direction settings default to 1.
    /// </summary>
    [AsInitParam(desc = "左前轮转向角度反馈方向")]
    public int ActualThLeftFrontDir = (int)1;

    /// <summary>
    /// Like the left-front setting above, each of the other three direction settings starts at 1.
    /// </summary>
    [AsInitParam(desc = "左后轮转向角度反馈")]
    public int ActualThLeftRearDir = (int)1;

    [AsInitParam(desc = "右前轮转向角度反馈")]
    public int ActualThRightFrontDir = (int)1;

    [AsInitParam(desc = "右后轮转向角度反馈")]
    public int ActualThRightRearDir = (int)1;

    #endregion

    #region limit

    /// <summary>
    /// Eight limit flags follow, one for each steering direction of each module. All of them start
    /// false.
    /// </summary>
    [AsLowerIO(desc = "左前轮转向左限位触发")]
    public Boolean LeftFrontLeftAngleLimittriggered = false;

    [AsLowerIO(desc = "左前轮转向右限位触发")]
    public Boolean LeftFrontRightAngleLimitTriggered = false;

    [AsLowerIO(desc = "左后轮转向左限位触发")]
    public Boolean LeftRearLeftAngleLimitTriggered = false;

    [AsLowerIO(desc = "左后轮转向右限位触发")]
    public Boolean LeftRearRightAngleLimitTriggered = false;

    [AsLowerIO(desc = "右前轮转向左限位触发")]
    public Boolean RightFrontLeftAngleLimitTriggered = false;

    [AsLowerIO(desc = "右前轮转向右限位触发")]
    public Boolean RightFrontRightAngleLimitTriggered = false;

    [AsLowerIO(desc = "右前轮转向左限位触发")]
    public Boolean RightRearLeftAngleLimitTriggered = false;

    [AsLowerIO(desc = "右前轮转向右限位触发")]
    public Boolean RightRearRightAngleLimitTriggered = false;
    #endregion
    /// <summary>
    /// These are per-module steering zero offsets, and they default to 0 here.
    /// </summary>
    [AsInitParam(desc = "左前轮零位角度补偿")]
    public float ThBiasLeftFront = (float)0;
    [AsInitParam(desc = "左后轮零位角度补偿")]
    public float ThBiasLeftRear = (float)0;
    [AsInitParam(desc = "右前轮零位角度补偿")]
    public float ThBiasRightFront = (float)0;

    [AsInitParam(desc = "右后轮零位角度补偿")]
    public float ThBiasRightRear = (float)0;

    /// <summary>
    /// Every module speed command sets timeOutReset, unlike the module angle commands further down.
    /// </summary>
    [AsUpperIO(desc = "左前轮速度", timeOutReset = (bool)true)]
    public float SpeedLeftFront;

    [AsUpperIO(desc = "左后轮速度", timeOutReset = (bool)true)]
    public float SpeedLeftRear;

    [AsUpperIO(desc = "右前轮速度", timeOutReset = (bool)true)]
    public float SpeedRightFront;

    [AsUpperIO(desc = "右后轮速度", timeOutReset = (bool)true)]
    public float SpeedRightRear;

    /// <summary>
    /// The string must name the command field exactly. It pairs this feedback with SpeedLeftFront
    /// through GhostPIDUpdater.
    /// </summary>
    [GhostComponent("SpeedLeftFront", typeof(GhostPIDUpdater))]
    [AsLowerIO(desc = "左前轮速度反馈")]
    public float ActualSpeedLeftFront;

    /// <summary>
    /// Each pairing string must match the command field of the same module, because a mismatch
    /// would link the feedback to the wrong setpoint.
    /// </summary>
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
    /// The angle commands carry no timeOutReset argument, so they take whatever the attribute
    /// defaults to rather than the explicit true given to the speed commands.
    /// </summary>
    [AsUpperIO(desc = "左前轮转向角度")]
    public float ThLeftFront;

    [AsUpperIO(desc = "左后轮转向角度")]
    public float ThLeftRear;

    [AsUpperIO(desc = "右前轮转向角度")]
    public float ThRightFront;

    [AsUpperIO(desc = "右后轮转向角度")]
    public float ThRightRear;

    /// <summary>
    /// Pairs the angle feedback with its command field, ThLeftFront, through GhostPIDUpdater.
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
    /// Default trapezoid rate for steering.
    /// </summary>
    [AsInitParam(desc = "转向梯形速度")]
    public float TurnAccSpeed = 1000;

    /// <summary>
    /// The split-wheel commands set by the pivot motion. timeOutReset is set on every one.
    /// </summary>
    [AsUpperIO(desc = "左前左轮速度", timeOutReset = true)]
    public float SpeedLeftFrontLeft;

    /// <summary>
    /// Each split wheel has three fields: the command above it, this monitored value, and the
    /// feedback below it. The monitored values are not written by this class.
    /// </summary>
    [IOObjectMonitor(desc = "左前左轮下发速度")]
    public float ImplementSpeedLeftFrontLeft;

    /// <summary>
    /// Unlike the module speed and angle feedback, the split-wheel feedback fields carry no
    /// GhostComponent attribute.
    /// </summary>
    [AsLowerIO(desc = "左前左轮速度反馈")]
    public float ActualSpeedLeftFrontLeft;

    [AsUpperIO(desc = "左前右轮速度", timeOutReset = true)]
    public float SpeedLeftFrontRight;

    [IOObjectMonitor(desc = "左前右轮下发速度")]
    public float ImplementSpeedLeftFrontRight;

    [AsLowerIO(desc = "左前右轮速度反馈")]
    public float ActualSpeedLeftFrontRight;

    [AsUpperIO(desc = "左后左轮速度", timeOutReset = true)]
    public float SpeedLeftRearLeft;

    [IOObjectMonitor(desc = "左后左轮下发速度")]
    public float ImplementSpeedLeftRearLeft;

    [AsLowerIO(desc = "左后左轮速度反馈")]
    public float ActualSpeedLeftRearLeft;

    [AsUpperIO(desc = "左后右轮速度", timeOutReset = true)]
    public float SpeedLeftRearRight;

    [IOObjectMonitor(desc = "左后右轮下发速度")]
    public float ImplementSpeedLeftRearRight;

    [AsLowerIO(desc = "左后右轮速度反馈")]
    public float ActualSpeedLeftRearRight;

    [AsUpperIO(desc = "右前左轮速度", timeOutReset = true)]
    public float SpeedRightFrontLeft;

    [IOObjectMonitor(desc = "右前左轮下发速度")]
    public float ImplementSpeedRightFrontLeft;

    [AsLowerIO(desc = "右前左轮速度反馈")]
    public float ActualSpeedRightFrontLeft;

    [AsUpperIO(desc = "右前右轮速度", timeOutReset = true)]
    public float SpeedRightFrontRight;

    [IOObjectMonitor(desc = "右前右轮下发速度")]
    public float ImplementSpeedRightFrontRight;

    [AsLowerIO(desc = "右前右轮速度反馈")]
    public float ActualSpeedRightFrontRight;

    [AsUpperIO(desc = "右后左轮速度", timeOutReset = true)]
    public float SpeedRightRearLeft;

    [IOObjectMonitor(desc = "右后左轮下发速度")]
    public float ImplementSpeedRightRearLeft;

    [AsLowerIO(desc = "右后左轮速度反馈")]
    public float ActualSpeedRightRearLeft;

    [AsUpperIO(desc = "右后右轮速度", timeOutReset = true)]
    public float SpeedRightRearRight;

    [IOObjectMonitor(desc = "右后右轮下发速度")]
    public float ImplementSpeedRightRearRight;

    [AsLowerIO(desc = "右后右轮速度反馈")]
    public float ActualSpeedRightRearRight;

    /// <summary>
    /// There are twelve error codes: each module has one for its single drive and one for each of
    /// its left and right split wheels. The state codes below follow the same layout.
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
    /// The steering motors have one error code and one state code per module, with no split-wheel
    /// entries.
    /// </summary>
    [AsLowerIO(desc = "左前转向电机错误字")]
    public int LeftFrontTurnErrorCode;

    [AsLowerIO(desc = "左后转向电机错误字")]
    public int LeftRearTurnErrorCode;

    [AsLowerIO(desc = "右前转向电机错误字")]
    public int RightFrontTurnErrorCode;

    [AsLowerIO(desc = "右后转向电机错误字")]
    public int RightRearTurnErrorCode;

    [AsLowerIO(desc = "左前转向电机状态字")]
    public int LeftFrontTurnStateCode;

    [AsLowerIO(desc = "左后转向电机状态字")]
    public int LeftRearTurnStateCode;

    [AsLowerIO(desc = "右前转向电机状态字")]
    public int RightFrontTurnStateCode;

    [AsLowerIO(desc = "右后转向电机状态字")]
    public int RightRearTurnStateCode;

    /// <summary>
    /// The currents cover only the eight split wheels. The front modules come before the rear ones,
    /// which differs from the module order of the codes above.
    /// </summary>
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

    #endregion
    
    #region Controller modes

    /// <summary>
    /// Starts in Normal. ManualControl takes the mode as a parameter rather than reading this
    /// field.
    /// </summary>
    internal ManualControlMode GamepadControlMode = ManualControlMode.Normal;

    /// <summary>
    /// ManualControl takes its speed factor as a parameter and does not read this field itself.
    /// This field is only a default of 3 for a caller to pass in.
    /// </summary>
    [IOObjectMonitor]
    public int GamepadSpeedThreshold = 3;

    /// <summary>
    /// -1 means no manual control. Codes 0 to 3 are written by ManualControl for Normal, Sway, Crab
    /// and Spin.
    /// </summary>
    [IOObjectMonitor(desc = "遥控模式")]
    public float ManualMode = -1;

    /// <summary>
    /// The largest angle a full joystick deflection produces, in the units passed to SendMotion.
    /// </summary>
    [AsInitParam(desc = "全向车分解前角度上限")]
    public float MaxManualTheta = 45;

    [AsInitParam(desc = "是否是差速舵")]
    public bool IsDiffSteer = false;


    /// <summary>
    /// The exponent applied to |x|. With 2, half deflection gives 0.25 of MaxManualTheta.
    /// </summary>
    [AsInitParam(desc = "遥控角度幂数")]
    public float ManualThetaPow = 2;

    /// <summary>
    /// The seven DiffSteer settings are shared by all four module controllers LeftFrontPid to
    /// RightRearPid. ChassisInit passes them as Kp, Ki, Kd, MaxI, DeadZone and Thresh.
    /// </summary>
    [AsInitParam(desc = "差速舵方向PID:P系数")]
    public float DiffSteerKp = 0.05f;

    [AsInitParam(desc = "差速舵方向PID:I系数")]
    public float DiffSteerKi = 0f;

    [AsInitParam(desc = "差速舵方向PID:D系数")]
    public float DiffSteerKd = 0f;

    [AsInitParam(desc = "差速舵方向PID:MaxI")]
    public float DiffSteerMaxI = 0f;

    [AsInitParam(desc = "差速舵方向PID:限幅")]
    public float DiffSteerThresh = .1f;

    [AsInitParam(desc = "差速舵方向PID:死区")]
    public float DiffSteerDeadZone = .1f;

    [AsInitParam(desc = "差速舵方向PID:启动加速度")]
    public float DiffSteerSpeedAcc = .1f;


    [AsInitParam(desc = "是否需要角度转速度")]
    public bool WheelThToSpeed = false;

    /// <summary>
    /// Each module has its own group of seven settings. ChassisInit passes them to that module's
    /// *WheelPid in the order Kp, Ki, Kd, MaxI, Zone, Thresh, followed by a fixed -1.
    /// </summary>
    [AsInitParam(desc = "左前舵PID:P系数")]
    public float LeftFrontWheelKp = .1f;

    [AsInitParam(desc = "左前舵PID:I系数")]
    public float LeftFrontWheelKi = 0f;

    [AsInitParam(desc = "左前舵PID:D系数")]
    public float LeftFrontWheelKd = 0f;

    [AsInitParam(desc = "左前舵PID:MaxI")]
    public float LeftFrontWheelMaxI = 0f;

    /// <summary>
    /// This value goes into the dead-zone position of the PIDController constructor at line 743.
    /// </summary>
    [AsInitParam(desc = "左前舵PID:限幅")]
    public float LeftFrontWheelZone = .2f;

    /// <summary>
    /// This value goes into the limit position of the PIDController constructor at line 743.
    /// </summary>
    [AsInitParam(desc = "左前舵PID:死区")]
    public float LeftFrontWheelThresh = .2f;

    [AsInitParam(desc = "左前舵PID:启动加速度")]
    public float LeftFrontWheelSpeedAcc = 0.1f;

    /// <summary>
    /// The left-rear group has the same defaults as the left-front group: Kp 0.1, Zone and Thresh
    /// 0.2, and start acceleration 0.1.
    /// </summary>
    [AsInitParam(desc = "左后舵PID:P系数")]
    public float LeftRearWheelKp = .1f;

    [AsInitParam(desc = "左后舵PID:I系数")]
    public float LeftRearWheelKi = 0f;

    [AsInitParam(desc = "左后舵PID:D系数")]
    public float LeftRearWheelKd = 0f;

    [AsInitParam(desc = "左后舵PID:MaxI")]
    public float LeftRearWheelMaxI = 0f;

    [AsInitParam(desc = "左后舵PID:限幅")]
    public float LeftRearWheelZone = .2f;

    [AsInitParam(desc = "左后舵PID:死区")]
    public float LeftRearWheelThresh = .2f;

    [AsInitParam(desc = "左后舵PID:启动加速度")]
    public float LeftRearWheelSpeedAcc = 0.1f;

    [AsInitParam(desc = "右前舵PID:P系数")]
    public float RightFrontWheelKp = .1f;

    [AsInitParam(desc = "右前舵PID:I系数")]
    public float RightFrontWheelKi = 0f;

    [AsInitParam(desc = "右前舵PID:D系数")]
    public float RightFrontWheelKd = 0f;

    [AsInitParam(desc = "右前舵PID:MaxI")]
    public float RightFrontWheelMaxI = 0f;

    [AsInitParam(desc = "右前舵PID:限幅")]
    public float RightFrontWheelZone = .2f;

    [AsInitParam(desc = "右前舵PID:死区")]
    public float RightFrontWheelThresh = .2f;

    [AsInitParam(desc = "右前舵PID:启动加速度")]
    public float RightFrontWheelSpeedAcc = 0.1f;

    [AsInitParam(desc = "右后舵PID:P系数")]
    public float RightRearWheelKp = .1f;

    [AsInitParam(desc = "右后舵PID:I系数")]
    public float RightRearWheelKi = 0f;

    [AsInitParam(desc = "右后舵PID:D系数")]
    public float RightRearWheelKd = 0f;

    [AsInitParam(desc = "右后舵PID:MaxI")]
    public float RightRearWheelMaxI = 0f;

    [AsInitParam(desc = "右后舵PID:限幅")]
    public float RightRearWheelZone = .2f;

    [AsInitParam(desc = "右后舵PID:死区")]
    public float RightRearWheelThresh = .2f;

    [AsInitParam(desc = "右后舵PID:启动加速度")]
    public float RightRearWheelSpeedAcc = 0.1f;

    /// <summary>
    /// The name repeats the feedback field and the updater type. Keep them consistent when renaming
    /// either.
    /// </summary>
    [AsInitParam(desc = "ghost舵轮速度PID：P系数")]
    public float Ghost_ActualSpeedLeftFront_GhostPIDUpdater_kp = 0.5f;

    /// <summary>
    /// The speed loops default to a limit of 200, while the angle loops below use 5.
    /// </summary>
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

    /// <summary>
    /// The angle-loop gains follow the same naming pattern, with the angle feedback field as the
    /// middle part of the name.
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
    public float WheelAngleChangeLimit = 20;

    [AsInitParam(desc = "差速舵debug模式")]
    public bool ElectricDebugMode = false;

    #endregion

    /// <summary>
    /// Null until ChassisInit runs. ManualControl returns early while it is null.
    /// </summary>
    public CommonUsage.Chassis.MultiWheelChassis Chassis;
    /// <summary>
    /// The four module controllers all share the DiffSteer gains. They stay null until ChassisInit
    /// creates them.
    /// </summary>
    public PIDController LeftFrontPid;
    public PIDController LeftRearPid;
    public PIDController RightFrontPid;
    public PIDController RightRearPid;
    /// <summary>
    /// These four per-module controllers measure the same angles as the controllers above but use
    /// each module's own gain group.
    /// </summary>
    public PIDController LeftFrontWheelPid;
    public PIDController LeftRearWheelPid;
    public PIDController RightFrontWheelPid;
    public PIDController RightRearWheelPid;

    public MultiWheelComponentAdapter MultiWheelComponentAdapter;
    /// <summary>
    /// The flag is false on a new instance. It keeps repeated ChassisInit calls from starting a
    /// second reset thread.
    /// </summary>
    private bool manualModeWatchStarted;
    /// <summary>
    /// The order matters: the reset thread starts first, then the chassis and its delegates are
    /// built, then the PIDs, and finally ChassisMaxSpeed is read from the new chassis. Calling it
    /// again replaces Chassis and all eight controllers, while the thread carries on.
    /// </summary>
    public override void ChassisInit()
    {
      // Every 500 ms this resets ManualMode to idle whenever currentPriority is not positive. The
      // thread is a background thread and is started only once.
      if (!manualModeWatchStarted)
        new System.Threading.Thread(() =>
      {
        // The loop has no exit. Because IsBackground is true, this thread does not keep the
        // process alive at shutdown.
        while (true)
        {
          // With a 500 ms sleep, a mode code set by ManualControl can stay visible for up to about
          // half a second after priority drops.
          System.Threading.Thread.Sleep(500);
          // The check uses a static priority on CartDefinition, so it responds to the cart-wide
          // state rather than to anything stored in this instance.
          if(CartDefinition.currentPriority <= 0)
            ManualMode = -1;
        }
      }) { IsBackground = true }.Start();
      // The flag is set after Start, so only a later call to ChassisInit sees it as true.
      manualModeWatchStarted = true;
      // The initializer is a local variable and is not kept after this method returns. Only the
      // chassis it configures is stored.
      var initializer = new MultiWheelChassisInitializer();
      // Chassis is assigned inline, so the delegates Initialize installs belong to this instance.
      initializer.Initialize(Chassis = new MultiWheelChassis(),
      p => SpeedLeftFront = (float)p, () => ActualSpeedLeftFront, p => ThLeftFront = (float)p, () => ActualThLeftFront,
      p => SpeedLeftRear = (float)p, () => ActualSpeedLeftRear, p => ThLeftRear = (float)p, () => ActualThLeftRear,
      p => SpeedRightFront = (float)p, () => ActualSpeedRightFront, p => ThRightFront = (float)p, () => ActualThRightFront,
      p => SpeedRightRear = (float)p, () => ActualSpeedRightRear, p => ThRightRear = (float)p, () => ActualThRightRear,
      p => SpeedLeftFrontLeft = (float)p, p => SpeedLeftFrontRight = (float)p,
      p => SpeedRightFrontLeft = (float)p, p => SpeedRightFrontRight = (float)p,
      p => SpeedLeftRearLeft = (float)p, p => SpeedLeftRearRight = (float)p,
      p => SpeedRightRearLeft = (float)p, p => SpeedRightRearRight = (float)p);
      // The gains are copied into the controller here. Changing the DiffSteer fields afterwards
      // does not reach these controllers.
      LeftFrontPid = new PIDController(() => ActualThLeftFront,
          DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh, -1);
      // Each feedback lambda reads its field at the moment it is called, so the controller always
      // sees the latest reported angle and not a copy taken here.
      LeftRearPid = new PIDController(() => ActualThLeftRear,
          DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh, -1);
      RightFrontPid = new PIDController(() => ActualThRightFront,
          DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh, -1);
      RightRearPid = new PIDController(() => ActualThRightRear,
          DiffSteerKp, DiffSteerKi, DiffSteerKd, DiffSteerMaxI, DiffSteerDeadZone, DiffSteerThresh, -1);
      // The same measured angle feeds both this controller and LeftFrontPid. They differ only in
      // their parameter sets.
      LeftFrontWheelPid = new PIDController(() => ActualThLeftFront,
          LeftFrontWheelKp, LeftFrontWheelKi, LeftFrontWheelKd, LeftFrontWheelMaxI, LeftFrontWheelZone, LeftFrontWheelThresh, -1);
      // Only the gain groups differ between modules. The fixed final argument -1 is the same for
      // all eight controllers.
      LeftRearWheelPid = new PIDController(() => ActualThLeftRear,
          LeftRearWheelKp, LeftRearWheelKi, LeftRearWheelKd, LeftRearWheelMaxI, LeftRearWheelZone, LeftRearWheelThresh, -1);
      RightFrontWheelPid = new PIDController(() => ActualThRightFront,
          RightFrontWheelKp, RightFrontWheelKi, RightFrontWheelKd, RightFrontWheelMaxI, RightFrontWheelZone, RightFrontWheelThresh, -1);
      // Like the DiffSteer gains, the per-module gains are read once here. Later edits to those
      // fields take effect only after another ChassisInit.
      RightRearWheelPid = new PIDController(() => ActualThRightRear,
          RightRearWheelKp, RightRearWheelKi, RightRearWheelKd, RightRearWheelMaxI, RightRearWheelZone, RightRearWheelThresh, -1);
      // Takes the chassis default once, after initialization.
      ChassisMaxSpeed = Chassis.MaxSpeed;
    }

    /// <summary>
    /// Maps joystick input to a drive mode. y sets speed and x sets the turn angle through
    /// ManualThetaPow and MaxManualTheta.
    /// </summary>
    internal void ManualControl(ManualControlMode mode, float x, float y, float frontDirection, float speedThreshold, TimeSpan? interval = null)
    {
      // The early return leaves ManualMode, DirectionAngle and every command field unchanged.
      if (null == Chassis) return;
      // The stick value is scaled by the caller's factor, so for example 3 × 0.5 gives 1.5. Spin
      // does not use this scaled value.
      var ySpeed = speedThreshold * y;
      // Keeps the sign of x while shaping its size. With x = -0.5 and a power of 2 this gives
      // -0.25.
      var theta = (float)Math.Pow(Math.Abs(x), ManualThetaPow) * Math.Sign(x);
      // With theta = 0.25 and a 45 limit, thetaLeft is -11.25 and thetaRight is 11.25. These are
      // passed as vy and vr.
      var thetaLeft = -theta * MaxManualTheta;
      // If x is 0, then Math.Sign gives 0 and both angles are 0. At full deflection of ±1 they
      // reach ∓MaxManualTheta and ±MaxManualTheta. A NaN x makes Math.Sign throw.
      var thetaRight = theta * MaxManualTheta;
      // No default case exists, so an unmatched mode sends nothing and leaves ManualMode
      // unchanged.
      switch (mode)
      {
        case ManualControlMode.Normal:
          ManualMode = 0;
          // A set heading makes SendMotion skip its Atan2 heading from the joystick.
          Chassis.DirectionAngle = frontDirection;
          // Normal sends the heading given by the caller, with the two angles exactly as computed.
          Chassis.SendMotion(ySpeed, thetaLeft, thetaRight,
            interval, 0, 0, 0, 0);
          break;
        case ManualControlMode.Sway:
          ManualMode = 1;
          Chassis.DirectionAngle = frontDirection;
          // Sway flips the sign of the rotation term, so the two sides swap their speed offsets
          // relative to Normal.
          Chassis.SendMotion(ySpeed, thetaLeft, -thetaRight,
            interval, 0, 0, 0, 0);
          break;
        // Crab ignores frontDirection, and it differs from Normal only in the fixed heading.
        case ManualControlMode.Crab:
          ManualMode = 2;
          // Fixing the heading at 90 makes SendMotion take its vy-based speed branch.
          Chassis.DirectionAngle = 90;
          Chassis.SendMotion(ySpeed, thetaLeft, thetaRight,
            interval, 0, 0, 0, 0);
          break;
        case ManualControlMode.Spin:
          // Spin uses the raw y, so speedThreshold, x and the two computed angles have no effect
          // in this mode.
          ManualMode = 3;
          // DirectionAngle is left unchanged. The spin rate scales y by MaxAngularSpeed.
          Chassis.SendRotateMotion(y * MaxAngularSpeed,
            interval, 0, 0, 0);
          // After Spin, Chassis keeps the DirectionAngle that was last set by Normal, Sway or
          // Crab.
          break;
      }
    }
  }
}
