/*
 * Defines a multi-wheel cart. Its attributes register three ladder-logic routines, each with its
 * own scan interval, and a manual controller, and its public fields are exposed as upper or lower
 * IO, init parameters or monitored values. CommunicationInit opens a serial bridge to an MCU,
 * resets it, reads its version and state, and configures one CAN port and three serial ports.
 * ManualControl turns a stick pair into a body twist for one of three motion modes, but only after
 * EnsureManualModeReady reports that the wheels are aligned for that mode. Both manual-control
 * methods get the chassis through GetChassisAdapter, which caches one adapter per CarNum, and they
 * share the mode state held in _pendingManualMode and _activeManualMode.
 */
using CartActivator;
using MCUSerialBridgeCLR;
using DaldaVel.Medulla;
using DaldaVel.Medulla.Chassis.MultiWheel;
using Medulla.Types;
using System;
using System.Collections.Generic;

namespace MedullaAdapter;

/// <summary>
/// The MCU routine is scanned at interval 20, while the alarm and motor routines use 50.
/// </summary>
[UseLadderLogic(logic = typeof(AlarmRoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(MotorRoutine), scanInterval = 50)]
[UseLadderLogic(logic = typeof(MCURoutine), scanInterval = 20)]
[UseManualController(manualController = typeof(Remote))]
public class DiverCartDefinition: MultiWheelCartDefinition
{
    /// <summary>
    /// Created only in CommunicationInit, so it stays unassigned here when GhostMode makes that
    /// method return early.
    /// </summary>
    public MCUSerialBridge Bridge;
    /// <summary>实体遥控器运动模式，始终等于0/1/2。</summary>
    internal ManualControlMode TransmitterControlMode = ManualControlMode.Normal;
    /// <summary>已经发给底盘、等待舵轮对齐的新模式。</summary>
    private ManualControlMode? _pendingManualMode;
    /// <summary>底盘确认已经切换完成的运动模式。</summary>
    private ManualControlMode? _activeManualMode;

    [AsLowerIO]
    [AsInitParam(desc = "车号")]
    public int CarNum = 1;

    [AsLowerIO(desc = "驱动轮使能状态")]
    public bool WheelAbleState = true;

    /// <summary>
    /// WheelReset sets this to true, and nothing in this class clears it.
    /// </summary>
    [IOObjectMonitor(desc = "从M上复位")]
    public bool ResetFromM;

    [AsUpperIO(desc = "从C上复位")]
    public bool ResetFromC;

    /// <summary>
    /// WheelDisable sets this to true, and nothing in this class clears it.
    /// </summary>
    [IOObjectMonitor(desc = "从M将驱动轮下使能")]
    public bool DisableFromM;

    [AsUpperIO(desc = "从C将驱动轮下使能")]
    public bool DisableFromC;

    [IOObjectMonitor(desc = "左前左轮PID修正后速度")]
    public float SpeedLFL;

    [IOObjectMonitor(desc = "左前右轮PID修正后速度")]
    public float SpeedLFR;

    [IOObjectMonitor(desc = "右前左轮PID修正后速度")]
    public float SpeedRFL;

    [IOObjectMonitor(desc = "右前右轮PID修正后速度")]
    public float SpeedRFR;

    [IOObjectMonitor(desc = "左后左轮PID修正后速度")]
    public float SpeedLRL;

    [IOObjectMonitor(desc = "左后右轮PID修正后速度")]
    public float SpeedLRR;

    [IOObjectMonitor(desc = "右后左轮PID修正后速度")]
    public float SpeedRRL;

    [IOObjectMonitor(desc = "右后右轮PID修正后速度")]
    public float SpeedRRR;

    [AsInitParam(desc = "差速转舵目标角速度前馈增益")]
    public float DiffSteerRateFeedforwardGain = 0.9f;

    [AsInitParam(desc = "差速舵轮左右轮间距，单位mm")]
    public float DiffSteerWheelDistanceMillimeters = 85f;

    [AsInitParam(desc = "差速转舵前馈最大速度，单位m/s")]
    public float DiffSteerRateFeedforwardMaximumSpeed = 0.03f;

    [IOObjectMonitor(desc = "左前舵轮转向PID输出")]
    public float DiffSteerOutputLeftFront;

    [IOObjectMonitor(desc = "左后舵轮转向PID输出")]
    public float DiffSteerOutputLeftRear;

    [IOObjectMonitor(desc = "右前舵轮转向PID输出")]
    public float DiffSteerOutputRightFront;

    [IOObjectMonitor(desc = "右后舵轮转向PID输出")]
    public float DiffSteerOutputRightRear;

    [IOObjectMonitor(desc = "左前舵轮目标角速度前馈输出")]
    public float DiffSteerRateFeedforwardLeftFront;

    [IOObjectMonitor(desc = "左后舵轮目标角速度前馈输出")]
    public float DiffSteerRateFeedforwardLeftRear;

    [IOObjectMonitor(desc = "右前舵轮目标角速度前馈输出")]
    public float DiffSteerRateFeedforwardRightFront;

    [IOObjectMonitor(desc = "右后舵轮目标角速度前馈输出")]
    public float DiffSteerRateFeedforwardRightRear;

    [IOObjectMonitor(desc = "左前舵轮转向合成差速输出")]
    public float DiffSteerTotalOutputLeftFront;

    [IOObjectMonitor(desc = "左后舵轮转向合成差速输出")]
    public float DiffSteerTotalOutputLeftRear;

    [IOObjectMonitor(desc = "右前舵轮转向合成差速输出")]
    public float DiffSteerTotalOutputRightFront;

    [IOObjectMonitor(desc = "右后舵轮转向合成差速输出")]
    public float DiffSteerTotalOutputRightRear;

    [AsLowerIO(desc = "左前左轮实际位置")]
    public float LFLActualPos;

    [AsLowerIO(desc = "左前右轮实际位置")]
    public float LFRActualPos;

    [AsLowerIO(desc = "右前左轮实际位置")]
    public float RFLActualPos;

    [AsLowerIO(desc = "右前右轮实际位置")]
    public float RFRActualPos;

    [AsLowerIO(desc = "左后左轮实际位置")]
    public float LRLActualPos;

    [AsLowerIO(desc = "左后右轮实际位置")]
    public float LRRActualPos;

    [AsLowerIO(desc = "右后左轮实际位置")]
    public float RRLActualPos;

    [AsLowerIO(desc = "右后右轮实际位置")]
    public float RRRActualPos;

    [AsLowerIO(desc = "左夹臂实际速度")]
    public float ActualSpeedLeftArm;

    [AsLowerIO(desc = "右夹臂实际速度")]
    public float ActualSpeedRightArm;

    [AsLowerIO(desc = "左夹臂状态字")]
    public int LeftArmStateCode;

    [AsLowerIO(desc = "右夹臂状态字")]
    public int RightArmStateCode;

    [AsLowerIO(desc = "左夹臂错误字")]
    public int LeftArmErrorCode;

    [AsLowerIO(desc = "右夹臂错误字")]
    public int RightArmErrorCode;

    [AsLowerIO(desc = "左夹臂电流")]
    public float LeftArmElectric;

    [AsLowerIO(desc = "右夹臂电流")]
    public float RightArmElectric;

    [AsLowerIO(desc = "左夹臂实际位置")]
    public float ActualPosLeftArm;

    [AsLowerIO(desc = "右夹臂实际位置")]
    public float ActualPosRightArm;

    [AsUpperIO(desc = "左夹臂下发速度", timeOutReset = true)]
    public float SpeedLeftArm;

    [AsUpperIO(desc = "右夹臂下发速度", timeOutReset = true)]
    public float SpeedRightArm;

    [AsLowerIO]
    [AsInitParam(desc = "左夹臂低限位")]
    public int LeftArmLowerPos = -10000;

    [AsLowerIO]
    [AsInitParam(desc = "左夹臂高限位")]
    public int LeftArmUpperPos = 5927610;

    [AsLowerIO]
    [AsInitParam(desc = "右夹臂低限位")]
    public int RightArmLowerPos = -17295;

    [AsLowerIO]
    [AsInitParam(desc = "右夹臂高限位")]
    public int RightArmUpperPos = 5927610;

    [AsUpperIO(desc = "夹臂不同步报警")]
    public bool ClampOutOfSync;

    [AsLowerIO(desc = "电池健康状态")]
    public float SOH;

    [IOObjectMonitor(desc = "灯光模式")]
    public int LightMode;

    [AsUpperIO(desc = "多车灯光同步兼容值，-1使用本车灯光")]
    public int MultiVehicleLightSync = -1;

    [IOObjectMonitor(desc = "实体遥控器当前速度倍率")]
    public float TransmitterSpeed = 0.3f;

    [AsInitParam(desc = "遥控器速度下限")]
    public float TransmitterSpeedLowerLimit = 0f;

    [AsInitParam(desc = "遥控器速度上限")]
    public float TransmitterSpeedUpperLimit = 1f;

    [AsInitParam(desc = "实体遥控器SB模式防抖时间，单位ms")]
    public int TransmitterModeDebounceMilliseconds = 200;

    internal DateTime TransmitterLastTime = DateTime.Now;

    [AsInitParam(desc = "手动控制夹臂速度系数")]
    public float ManualArmSpeedFac = 1f;

    /// <summary>
    /// GetChassisAdapter copies this to the adapter on every call with a floor of 0.1, so a value
    /// of 0 or a negative value becomes 0.1.
    /// </summary>
    [AsInitParam(desc = "遥控转弯舵角同步限速宽度，单位为度")]
    public float ManualSteeringAlignmentSigmaDegrees = 8f;

    /// <summary>
    /// Spin mode treats a negative value as 0, which clamps omega to zero. The default of 30 deg/s
    /// limits omega to about 0.5236 rad/s.
    /// </summary>
    [AsInitParam(desc = "自转最大角速度，单位deg/s")]
    public float MaxSpinAngularSpeedDegreesPerSecond = 30f;

    [AsInitParam(desc = "轮速诊断日志相对目录")]
    public string WheelSpeedDiagnosticDirectory = "logs\\wheel-speed";

    [IOObjectMonitor(desc = "轮速诊断记录已启用")]
    public bool WheelSpeedDiagnosticEnabled;

    [IOObjectMonitor(desc = "轮速诊断记录状态")]
    public string WheelSpeedDiagnosticStatus = "未启动";

    [IOObjectMonitor(desc = "左前左驱动器远程帧701")]
    public byte LFLRemoteCode;
    [IOObjectMonitor(desc = "左前右驱动器远程帧702")]
    public byte LFRRemoteCode;
    [IOObjectMonitor(desc = "右前左驱动器远程帧703")]
    public byte RFLRemoteCode;
    [IOObjectMonitor(desc = "右前右驱动器远程帧704")]
    public byte RFRRemoteCode;
    [IOObjectMonitor(desc = "左后左驱动器远程帧705")]
    public byte LRLRemoteCode;
    [IOObjectMonitor(desc = "左后右驱动器远程帧706")]
    public byte LRRRemoteCode;
    [IOObjectMonitor(desc = "右后左驱动器远程帧707")]
    public byte RRLRemoteCode;
    [IOObjectMonitor(desc = "右后右驱动器远程帧708")]
    public byte RRRRemoteCode;

    [IOObjectMonitor(desc = "左夹臂驱动器远程帧709")]
    public byte LArmRemoteCode;
    [IOObjectMonitor(desc = "右夹臂驱动器远程帧70A")]
    public byte RArmRemoteCode;
    /// <summary>
    /// Built lazily by GetChassisAdapter and replaced whenever its VehicleId no longer matches
    /// CarNum.
    /// </summary>
    private GallaZa.Shared.MultiWheelChassisAdapter _chassisAdapter;

    [AsInitParam(desc = "MCU端口号")]
    public string MCUPort = "COM4";

    [AsLowerIO(desc = "MCU原始输入字节")]
    public float test;

    [IOObjectUtility]
    public void WheelReset()
    {
        ResetFromM = true;
    }

    [IOObjectUtility]
    public void WheelDisable()
    {
        DisableFromM = true;
    }

    [IOObjectUtility]
    /// <summary>
    /// 从远程控制软件启动轮速诊断录制。
    /// </summary>
    public void StartWheelSpeedDiagnostic()
    {
        // Only the flag and the status text change here, and no log file is opened in this method.
        WheelSpeedDiagnosticEnabled = true;
        WheelSpeedDiagnosticStatus = "等待创建日志文件";
    }

    [IOObjectUtility]
    /// <summary>
    /// 从远程控制软件停止轮速诊断录制，并请求刷新日志文件。
    /// </summary>
    public void StopWheelSpeedDiagnostic()
    {
        // Only the flag and the status text change here, and no file is flushed in this method.
        WheelSpeedDiagnosticEnabled = false;
        WheelSpeedDiagnosticStatus = "等待停止并刷新日志";
    }

    public override void CommunicationInit()
    {
        // In ghost mode no bridge is created and State keeps whatever value it already had.
        if (GhostMode)
        {
            return;
        }
        // State is -1 for the whole setup, and every failure path returns with it still at -1.
        // Only a full run through configuration reaches the State = 0 at the end.
        State = -1;
        Bridge = new MCUSerialBridge();
        // The port is opened at 1,000,000 baud, and Open's result decides whether any further MCU
        // call is made.
        var err = Bridge.Open(MCUPort, 1000000);

        if (err != MCUSerialBridgeError.Ok)
        {
            Console.WriteLine($"MCU Open FAILED: {err.ToDescription()}");
            return;
        }
        Console.WriteLine("MCU Open OK");

        err = Bridge.Reset();
        if (err != MCUSerialBridgeError.Ok)
        {
            Console.WriteLine($"MCU Reset FAILED: {err.ToDescription()}");
            return;
        }
        // Blocks the calling thread for 500 ms after a successful reset, before the version is
        // queried.
        System.Threading.Thread.Sleep(500);
        Console.WriteLine("MCU Reset OK");

        err = Bridge.GetVersion(out var version);
        if (err != MCUSerialBridgeError.Ok)
        {
            Console.WriteLine($"MCU GetVersion FAILED: {err.ToDescription()}");
            return;
        }
        Console.WriteLine($"MCU GetVersion OK: {version}");

        err = Bridge.GetState(out var mcuState);
        if (err != MCUSerialBridgeError.Ok)
        {
            Console.WriteLine($"MCU GetState FAILED: {err.ToDescription()}");
            return;
        }
        Console.WriteLine($"MCU GetState OK: {mcuState}");

        try
        {
            // List order sets the port index: index 0 is CAN at 500000 baud with a 10 ms retry,
            // and indices 1 to 3 are serial at 9600 baud with a 10 ms receive frame.
            var portConfigs = new List<PortConfig>();

            // 1 CAN + 3 Serial
            for (int i = 0; i < 1; i++)
                portConfigs.Add(new CANPortConfig(500000, 10));

            for (int i = 0; i < 3; i++)
                portConfigs.Add(new SerialPortConfig(9600, 10));

            Console.WriteLine("=== Port Configuration ===");
            for (int i = 0; i < portConfigs.Count; i++)
            {
                switch (portConfigs[i])
                {
                    case SerialPortConfig sp:
                        Console.WriteLine(
                            $"Port {i}: Serial, Baud={sp.Baud}, ReceiveFrameMs={sp.ReceiveFrameMs}");
                        break;

                    case CANPortConfig cp:
                        Console.WriteLine(
                            $"Port {i}: CAN, Baud={cp.Baud}, RetryTimeMs={cp.RetryTimeMs}");
                        break;
                }
            }
            err = Bridge.Configure(portConfigs);
            if (err != MCUSerialBridgeError.Ok)
            {
                Console.WriteLine($"MCU Configure FAILED: {err.ToDescription()}");
                return;
            }
            Console.WriteLine("MCU Configure OK");

            Console.WriteLine("MCU Configure {0}",
                err == MCUSerialBridgeError.Ok ? "OK" : $"FAILED: 0x{err:X8}");
        }
        catch (Exception ex)
        {
            // An exception while building or applying the port list is logged, and State stays at
            // -1.
            Console.WriteLine("Configure Exception: " + ex.Message);
            return;
        }

        State = 0;

    }

    /// <summary>
    /// The numeric values are what ManualControl casts into ManualMode, and they match the 0/1/2
    /// range stated for TransmitterControlMode.
    /// </summary>
    internal enum ManualControlMode
    {
        Normal = 0,
        Crab = 1,
        Spin = 2
    }

    /// <summary>
    /// Executes a manual command in the given motion mode using the supervised multi-wheel adapter.
    /// </summary>
    internal void ManualControl(ManualControlMode mode, float x, float y, float frontDirection, float speedThreshold, TimeSpan? interval = null)
    {
        // With no chassis the method returns without stopping anything.
        if (Chassis == null)
        {
            return;
        }

        var chassis = GetChassisAdapter();
        if (chassis == null)
        {
            return;
        }
        // While a switch is pending or not yet aligned, every call stops the chassis and sends no
        // motion.
        if (!EnsureManualModeReady(mode, interval))
        {
            chassis.StopImmediately();
            return;
        }
        // Forward speed scales linearly with y. For example, speedThreshold 0.5 and y 0.6 give LX
        // = 0.3.
        float LX = speedThreshold * y;
        // The steering angle follows a power curve of |x| and keeps the sign of x, then is
        // negated. For example, with ManualThetaPow 2 and MaxManualTheta 30, x = -0.5 gives Theta
        // = 7.5 degrees.
        float Theta = -(float)(Math.Pow(Math.Abs(x), ManualThetaPow) * Math.Sign(x)) * MaxManualTheta;
        // ManualMode is published before dispatch, and only the default branch overwrites it with
        // -1.
        ManualMode = (int)mode;

        switch (mode)
        {
            case ManualControlMode.Normal:
                {
                    // Yaw rate follows the bicycle relation omega = LX·tan(Theta)/R. LX 0.3 and
                    // Theta 7.5° (tan ≈ 0.1317) with R = 0.5 m give about 0.079 rad/s.
                    double omegaRadiansPerSecond = LX * Math.Tan(GallaZa.Shared.AngleMath.DegreesToRadians(Theta))
                        / chassis.ControlPointRadiusMeters;
                    if (!chassis.SendBodyTwist(new GallaZa.Shared.Twist2D(LX, 0d, omegaRadiansPerSecond), interval))
                    {
                        chassis.StopImmediately();
                        Console.WriteLine("Normal SendMotion decomposition failed: " + chassis.LastFailureReason);
                    }
                    break;
                }
            case ManualControlMode.Crab:
                {
                    double steeringAngle = GallaZa.Shared.AngleMath.DegreesToRadians(Theta);
                    // Theta is remapped through the half-track to half-wheelbase ratio and clamped
                    // to ±30°. With a ratio of 1, 7.5° stays 7.5°, while 40° would clamp to 30°.
                    double absoluteSteerAngle = Math.Atan(chassis.HalfTrackWidthMeters / chassis.HalfWheelBaseMeters
                        * Math.Tan(steeringAngle));
                    double maximumSteerAngle = GallaZa.Shared.AngleMath.DegreesToRadians(30d);
                    absoluteSteerAngle = Math.Max(-maximumSteerAngle, Math.Min(maximumSteerAngle, absoluteSteerAngle));
                    double omegaRadiansPerSecond = LX * Math.Tan(absoluteSteerAngle) / chassis.ControlPointRadiusMeters;
                    // In crab mode the speed goes along the body y axis, since the motion frame
                    // was rotated by π/2 during the mode switch.
                    if (!chassis.SendBodyTwist(new GallaZa.Shared.Twist2D(0d, LX, omegaRadiansPerSecond), interval))
                    {
                        chassis.StopImmediately();
                        Console.WriteLine("蟹行SendMotion命令分解失败，车辆已经停车：" + chassis.LastFailureReason);
                    }
                    break;
                }
            case ManualControlMode.Spin:
                {
                    // A near-zero command stops the drive but keeps the steering state, so the
                    // wheels stay in the spin pose and the next command needs no realignment.
                    if (Math.Abs(LX) < 1e-6f)
                    {
                        chassis.StopXYThDrivePreserveSteeringState();
                        break;
                    }
                    // Omega is linear speed divided by the largest wheel radius. For example, LX
                    // 0.3 over 0.6 m gives 0.5 rad/s, which is just under the 0.5236 rad/s limit
                    // at 30 deg/s.
                    double speedRatioPerSecond = LX / chassis.MaximumWheelRadiusMeters;
                    double maximumSpeedRad = GallaZa.Shared.AngleMath.DegreesToRadians(
                        Math.Max(0f, MaxSpinAngularSpeedDegreesPerSecond));
                    double omegaRadiansPerSecond = Math.Max(-maximumSpeedRad, Math.Min(maximumSpeedRad, speedRatioPerSecond));
                    if (!chassis.SendBodyTwist(new GallaZa.Shared.Twist2D(0d, 0d, omegaRadiansPerSecond), interval))
                    {
                        chassis.StopImmediately();
                        Console.WriteLine("SendXYThSpeed原地自转命令分解失败，车辆已经停车：" + chassis.LastFailureReason);
                    }
                    break;
                }
            default:
                // Reached only for values outside the three named members. Here the chassis is
                // stopped and ManualMode is marked -1.
                ManualMode = -1;
                chassis.StopImmediately();
                break;
        }
    }

    /// <summary>
    /// Prepares a real mode switch by preserving the supervised old state and enabling only the target state machine.
    /// </summary>
    private bool EnsureManualModeReady(ManualControlMode mode, TimeSpan? interval)
    {
        var chassis = GetChassisAdapter();
        if (chassis == null)
        {
            return false;
        }
        // Fast path: the mode is already active and no switch is in progress.
        if (_activeManualMode == mode && _pendingManualMode == null)
        {
            return true;
        }
        // This branch handles a new request, or a request that differs from the one pending. It
        // stops the chassis, returns to the body frame and clears the active mode, then asks the
        // wheels to turn to 0 rad, to π/2 rad, or into the spin pose. It returns false even when
        // the request succeeds, so motion waits for a later call.
        if (_pendingManualMode != mode)
        {
            chassis.StopImmediately();
            chassis.ResetToBodyFrame();
            _activeManualMode = null;
            bool requested = mode switch
            {
                ManualControlMode.Normal => chassis.PrepareParallelDirection(0d),
                ManualControlMode.Crab => chassis.PrepareParallelDirection(Math.PI / 2d),
                ManualControlMode.Spin => chassis.PrepareSpin(interval, 2d),
                _ => false
            };
            if (!requested)
            {
                // A rejected preparation leaves no pending mode, so the next call issues the
                // request again.
                _pendingManualMode = null;
                return false;
            }
            _pendingManualMode = mode;
            return false;
        }
        // The same mode is pending, so the chassis stays stopped while wheel alignment is checked
        // against a 2° threshold. Spin repeats PrepareSpin before it reads AreSpinWheelsAligned.
        chassis.StopImmediately();
        double alignmentThreshold = GallaZa.Shared.AngleMath.DegreesToRadians(2d);
        bool aligned = mode == ManualControlMode.Spin
            ? chassis.PrepareSpin(interval, 2d) && chassis.AreSpinWheelsAligned
            : chassis.AreParallelWheelsAligned(mode == ManualControlMode.Crab ? Math.PI / 2d : 0d, alignmentThreshold);
        if (!aligned)
        {
            return false;
        }
        // The frame is committed only after alignment. Spin adopts the prepared spin, crab
        // activates the π/2 motion frame, and normal resets to the body frame. If adoption fails,
        // the pending mode is kept, so the next call retries.
        if (mode == ManualControlMode.Spin)
        {
            if (!chassis.AdoptPreparedSpinForXYTh(alignmentThreshold))
            {
                return false;
            }
        }
        else if (mode == ManualControlMode.Crab)
        {
            chassis.ActivateMotionFrame(Math.PI / 2d);
        }
        else
        {
            chassis.ResetToBodyFrame();
        }
        // This is the only place that sets an active mode, and it also ends the pending switch.
        _activeManualMode = mode;
        _pendingManualMode = null;
        return true;
    }

    /// <summary>
    /// Returns one supervised multi-wheel adapter for this vehicle.
    /// </summary>
    private GallaZa.Shared.MultiWheelChassisAdapter GetChassisAdapter()
    {
        if (Chassis == null)
        {
            return null;
        }
        // The adapter is rebuilt when CarNum changes, so commands never go to an adapter made for
        // another vehicle ID.
        if (_chassisAdapter == null || _chassisAdapter.VehicleId != CarNum)
        {
            _chassisAdapter = new GallaZa.Shared.MultiWheelChassisAdapter(Chassis, CarNum);
        }
        // Runs on every call, so a changed init parameter takes effect without rebuilding the
        // adapter.
        _chassisAdapter.SteeringAlignmentSigmaDegrees = Math.Max(ManualSteeringAlignmentSigmaDegrees, 0.1f);
        return _chassisAdapter;
    }
}
