/*
 * Defines the shared base for cart chassis definitions. Its many public fields form one state
 * block: attributes mark each as lower IO, upper IO, init parameter or monitored value, and
 * reflection and background threads read and write them. The sealed Init registers an HTTP GET
 * handler that sets any field by name, then builds ghost updaters from fields tagged with
 * GhostComponentAttribute. It then starts background loops for ghost updates, the IO watch scan,
 * gamepad polling on Windows, log recording and zip dumps, and remote speed forwarding. It calls
 * ChassisInit, and outside ghost mode CommunicationInit, CustomStartTasks and ExecutePreparation;
 * only _zipping is guarded by a lock, and every other field is shared across threads without one.
 */
using CartActivator;
using FundamentalLib;
using FundamentalLib.Utilities;
using MedullaCore;
using Medulla.Core;
using Medulla.Types;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using SharpDX.XInput;

namespace DaldaVel.Medulla.Chassis
{
    public abstract class BasicCartDefinition : CartDefinition
    {
        /// <summary>
        /// The fields are public so reflection can reach them: the setCartProperty handler can
        /// write any of them by name at runtime, and the attribute on each one marks its role.
        /// </summary>
        [AsLowerIO(desc = "载货状态")]
        public bool GoodDetector = false;

        [AsLowerIO(desc = "GPS经度")]
        public float GPSLongitude = 0.0f;

        [AsLowerIO(desc = "GPS纬度")]
        public float Latitude = 0.0f;

        [AsLowerIO(desc = "GPS经纬度时间戳")]
        public DateTime GPSLongiLatiTime;

        [AsLowerIO(desc = "GPS经纬度数据有效性")]
        public bool GPSLongiLatiValid;

        [AsLowerIO(desc = "GP航向角")]
        public float GPSHeading = 0.0f;

        [AsLowerIO(desc = "GPS航向角时间戳")]
        public DateTime GPSHeadingTime;

        [AsLowerIO(desc = "GPS航向角数据有效性")]
        public bool GPSHeadingValid;

        [AsInitParam(desc = "是否post GPS to Detour")]
        public bool PostGPSToDetour = false;

        /// <summary>
        /// -1 is the resting value; only a value above 0 counts as a recording trigger in the
        /// recorder loop, so 0 and -1 never start a dump.
        /// </summary>
        [AsLowerIO(desc = "报警等级。")]
        public int AlarmLevel = -1;

        [AsLowerIO(desc = "报警内容。")]
        public string AlarmInfo = "";

        [AsLowerIO(desc = "车辆状态。")]
        public string CarStatu = "正常运行";

        /// <summary>
        /// Any value other than 0 does two things in Init's threads: it counts as a recording
        /// trigger, and it makes the remote speed thread forward RemoteSpeedX/Y/W about every 30
        /// ms.
        /// </summary>
        [AsLowerIO(desc = "车辆底盘运行模式。0自动，1手动，2移车。")]
        public int ChassisMode = 0;

        [AsLowerIO(desc = "设备超时信息")]
        public string TimeOutInfo = "";

        /// <summary>
        /// Rebuilt about every 200 ms by the check-out-time-IO thread: each script object with a
        /// watched member off its watch value adds its name followed by "; ". The value is an empty
        /// string when no object qualifies.
        /// </summary>
        [IOObjectMonitor(desc = "IO超时信息")]
        public string IOTimeOutInfo = "";

        [AsUpperIO(desc = "交管管控中")]
        public bool TrafficControl = false;

        [AsUpperIO(desc = "车辆限速", timeOutReset = true)]
        public float ThresSpeed = 1.0f;

        [IOObjectMonitor(desc = "避障车辆限速")]
        public float AvoidanceThresSpeed = 1.0f;

        [AsLowerIO(desc = "平滑车辆限速")]
        public float SendThresSpeed = 1.0f;

        [AsLowerIO(desc = "启动中")]
        public bool Starting = false;

        [AsUpperIO(desc = "启动中")]
        public bool StartingMission;

        [AsLowerIO(desc = "车辆停止")]
        public bool CarStop = false;

        [AsUpperIO(desc = "车辆其他限速", timeOutReset=true)]
        public float OtherSpeedFac = 1.0f;

        [IOObjectMonitor(desc = "抱闸使能。")]
        public bool BrakeEnable = false;

        [AsLowerIO(desc = "电量数值，范围0~100。")]
        public float Soc = 100.0f;

        [AsLowerIO(desc = "启动/暂停")]
        public bool Start;

        [AsLowerIO(desc = "暂停")]
        public bool Stop;

        [AsInitParam(desc = "AGV编号")]
        public float AgvID = 0.0f;

        [AsInitParam(desc = "车身编码")]
        public string BodyCode = "000";

        [AsInitParam(desc = "停止启动是否分开。")]
        public bool StartAndStop = false;

        [AsInitParam(desc = "低电量报警阈值。")]
        public float LowBatteryAlarmThreshold = 30.0f;

        [AsInitParam(desc = "低电量停车阈值。")]
        public float LowBatteryStopThreshold = 10.0f;

        /// <summary>
        /// Read once in Init to decide whether CommunicationInit, CustomStartTasks and
        /// ExecutePreparation run at all. After that, only the ghost updater loop re-reads it on
        /// every pass.
        /// </summary>
        [AsLowerIO]
        [AsInitParam(desc = "是否以ghost模式运行。")]
        public bool GhostMode = true;

        [AsLowerIO]
        [AsInitParam(desc = "是否以纯二维码模式运行。")]
        public bool QrMode = false;

        [AsInitParam(desc = "ghost是否启用模拟电量。")]
        public bool GhostEnableSimBattery = false;

        [AsInitParam(desc = "ghost每1%的电量，可供小车待机多少秒。")]
        public float GhostTimeBatteryFac = 600.0f;

        [IOObjectMonitor(desc = "休眠模式")]
        public bool SleepMode = false;

        [IOObjectMonitor(desc = "断电关机")]
        public bool ShutDownMode = false;

        [AsInitParam(desc = "电机减速比")]
        public float ReductionRatio = 20.0f;

        [AsInitParam(desc = "车轮直径(mm)")]
        public float WheelDiameter = 150f;

        [AsInitParam(desc = "关闭音乐")]
        public bool CloseMusic = false;

        [AsInitParam(desc = "IO避障减速区系数")]
        public float IOObstaclSlowFac = 0.5f;

        [IOObjectMonitor(desc = "车辆X方向线速度")]
        public float SpeedX = 0f;

        [IOObjectMonitor(desc = "车辆Y方向线速度")]
        public float SpeedY = 0f;

        [IOObjectMonitor(desc = "车辆角速度")]
        public float SpeedW = 0f;

        [AsUpperIO(desc = "车辆Clumsy-X方向线速度")]
        public float ClumsySpeedX = 0.0f;

        [AsUpperIO(desc = "车辆Clumsy-Y方向线速度")]
        public float ClumsySpeedY = 0.0f;

        [AsUpperIO(desc = "车辆Clumsy-W角速度")]
        public float ClumsySpeedW = 0.0f;

        [AsLowerIO(desc = "是否运动中")]
        public bool IsMoving = false;

        [AsInitParam(desc = "底盘手动速度")]
        public float ManualSpeed = 0.2f;

        [AsInitParam(desc = "底盘手动旋转速度")]
        public float ManualRotateSpeed = 10.0f;

        [AsInitParam(desc = "底盘遥控旋转速度")]
        public float GamepadRotateSpeed = 1.0f;
        
        [IOObjectMonitor(desc = "速度系数")]
        public float SpeedFac = 1f;

        [AsUpperIO(desc = "IO避障区域选择")]
        public int IOObstacleArea = 63;

        [AsUpperIO(desc = "Clumsy打开充电口")]
        public bool OpenChargeByClumsy = false;

        [IOObjectMonitor(desc = "屏蔽触边")]
        public bool ShieldBumper = false;

        /// <summary>
        /// Stays -1 until ExecutePreparation sees PrepareOnStartup succeed and sets it to 0. In
        /// ghost mode that thread never starts, so nothing shown here moves it off -1.
        /// </summary>
        [AsLowerIO(desc = "初始化完成")]
        public int State = -1;

        [AsLowerIO(desc = "车辆上下线命令(0:不触发 1：触发下线 2:触发上线)")]
        public int SendOnlineCommand = 0;

        [AsLowerIO(desc = "故障待启动")]
        public bool WaitStart = false;

        [IOObjectMonitor(desc = "启动准备中")]
        public bool PreparaStart = false;

        [AsInitParam(desc = "故障后启动时间")]
        public float RecoveryTime = 2000f;

        [AsInitParam(desc = "IO减速SpeedFac加速度")]
        public float IOSpeedFacAcc = 0.03f;

        [AsInitParam(desc = "IO减速SpeedFac减速度")]
        public float IOSpeedFacDeAcc = 0.05f;

        [AsLowerIO(desc = "前IO急停报警")]
        public bool FrontIOError = false;

        [AsLowerIO(desc = "后IO急停报警")]
        public bool BackIOError = false;

        [AsLowerIO(desc = "前IO避障减速区触发")]
        public bool FrontIOSlow;

        [AsLowerIO(desc = "前IO避障停止区触发")]
        public bool FrontIOStop;

        [AsLowerIO(desc = "前IO避障急停区触发")]
        public bool FrontIOEmergency;

        [AsLowerIO(desc = "后IO避障减速区触发")]
        public bool BackIOSlow;

        [AsLowerIO(desc = "后IO避障停止区触发")]
        public bool BackIOStop;

        [AsLowerIO(desc = "后IO避障急停区触发")]
        public bool BackIOEmergency;

        [IOObjectMonitor(desc = "IO避障恢复中")]
        public bool IOObstacleRecovery;

        [AsUpperIO(desc = "二维码丢失报警", timeOutReset=true)]
        public bool LoseQr = false;

        [AsUpperIO(desc = "磁条丢失报警", timeOutReset = true)]
        public bool LoseMag = false;

        [AsUpperIO(desc = "打滑报警", timeOutReset = true)]
        public bool SkidError = false;

        [AsUpperIO(desc = "定位不安全暂停")]
        public bool RiskPositionPause = false;

        [AsUpperIO(desc = "定位不安全报警")]
        public bool RiskPositionAlarm = false;

        [AsUpperIO(desc = "定位不安全减速")]
        public bool RiskPositionSlow = false;

        [AsLowerIO(desc = "上读码器tag:下位信息")]
        public int TopQrTagLower = -1;

        [AsLowerIO(desc = "上读码器x")]
        public float TopQrX = -1;

        [AsLowerIO(desc = "上读码器y")]
        public float TopQrY = -1;

        [AsLowerIO(desc = "上读码器th")]
        public float TopQrTh = -1;

        [AsLowerIO(desc = "下读码器tag:下位信息")]
        public int DownQrTagLower = -1;

        [AsLowerIO(desc = "下读码器x")]
        public float DownQrX = -1;

        [AsLowerIO(desc = "下读码器y")]
        public float DownQrY = -1;

        [AsLowerIO(desc = "下读码器th")]
        public float DownQrTh = -1;

        [AsLowerIO(desc = "手动前进")]
        public bool ManualForward = false;

        [AsLowerIO(desc = "手动后退")]
        public bool ManualBack = false;

        [AsLowerIO(desc = "手动左移")]
        public bool ManualLeft = false;

        [AsLowerIO(desc = "手动右移")]
        public bool ManualRight = false;

        [AsLowerIO(desc = "手动左转")]
        public bool ManualLeftRotate = false;

        [AsLowerIO(desc = "手动右转")]
        public bool ManualRightRotate = false;

        [AsLowerIO]
        [AsInitParam(desc = "手动模式激光避障区域")]
        public int ManualModeArea = 0;

        [AsInitParam(desc = "手动模式IO避障区域")]
        public int ManualModeIOArea = 1;

        [AsLowerIO]
        [AsInitParam(desc = "使用二维码相机")]
        public bool UseQr = false;

        [AsLowerIO]
        [AsInitParam(desc = "使用lessTag")]
        public bool UseLessTag = true;

        [AsUpperIO(desc = "Simple复位信号", timeOutReset=true)]
        public bool SimpleReset = false;

        [AsUpperIO(desc = "调度失联")]
        public bool LoseSimpleConnection = false;

        [IOObjectMonitor(desc = "地纹相机掉线报警")]
        public bool GroundCameraDisconnectAlarm = false;

        [IOObjectMonitor(desc = "前雷达掉线报警")]
        public bool FrontLidarDisconnectAlarm = false;

        [IOObjectMonitor(desc = "后雷达掉线报警")]
        public bool BackLidarDisconnectAlarm = false;
        
        [AsLowerIO(desc = "前安全雷达保护区状态")]
        public bool FrontLidarSafeState = false;

        [AsLowerIO(desc = "后安全雷达保护区状态")]
        public bool BackLidarSafeState = false;

        [AsInitParam(desc = "手动屏蔽避障")]
        [AsLowerIO]
        public bool ManualShieldObstacle = false;

        [AsLowerIO(desc = "屏蔽避障")]
        public bool ShieldObstacle = false;

        [AsUpperIO(desc = "屏蔽IO避障")]
        public bool ShieldIOObstacle = false;

        [AsUpperIO(desc = "偏离路径报警")]
        public bool LargeTrackingErr = false;

        [AsUpperIO(desc = "调度暂停", timeOutReset = true)]
        public int ISRelease = 0;

        [IOObjectMonitor(desc = "低电量预警")]
        public bool LowerSocAlarm = false;

        [IOObjectMonitor(desc = "低电量停车")]
        public bool LowerSocStop = false;

        [AsUpperIO(desc = "小车上下线状态,1上线，2 掉线", timeOutReset = true)]
        public int CarSchedule;

        [AsLowerIO]
        [AsInitParam(desc = "最大角速度限制。")]
        public float MaxAngularSpeed = 5;

        [AsInitParam(desc = "屏蔽安全继电器")]
        public bool SafetyRelayShielded = false;

        [AsInitParam(desc = "屏蔽安全继电器自恢复时间")]
        public int SafetyRelayShieldedRleaseTime = 30;

        [AsInitParam(desc = "旋转IO避障区域")]
        public int RotateIoArea = 16;

        [AsInitParam(desc = "充电最大阈值")]
        public float ChargeMaxThreshold = 95.0f;

        [AsLowerIO(desc = "工控机关机")]
        public bool ShutDownComputer = false;

        /// <summary>
        /// Mirrors the last flag passed to SetAllRecording: false while a dump is being copied and
        /// zipped, true otherwise once the recorder has started.
        /// </summary>
        [AsLowerIO(desc = "录制中")]
        public bool Recording = false;
        
        /// <summary>
        /// Seconds since the last zip attempt, refreshed every 100 ms by the recorder loop. Because
        /// lastZipTime starts at DateTime.MinValue, the first value is huge and the 120 s guard
        /// does not block the first dump.
        /// </summary>
        [AsLowerIO(desc = "上次打包后过了多少时间")]
        public double LastZipTimeElapsed = double.MaxValue;
        
        /// <summary>
        /// A comma-separated list of DObject names to record. Each piece is looked up exactly as
        /// written, with no trimming. An empty string makes the recorder thread exit, either at
        /// start or on its next loop check.
        /// </summary>
        [AsInitParam(desc = "需要录制的DObject对象")]
        public string EnableRecoding = "";

        /// <summary>
        /// One of the three recording triggers. It is reset to false after every zip attempt,
        /// whether the attempt succeeded or failed.
        /// </summary>
        [IOObjectMonitor(desc = "手动触发录制数据")]
        public bool ManualTriggerRecord = false;

        [AsLowerIO(desc = "电压。")]
        public float Voltage = 0;

        [AsLowerIO(desc = "电流。")]
        public float ElectricCurrent = 0;

        /// <summary>
        /// Flipped by ControlChargePort and also writable through setCartProperty.
        /// </summary>
        [IOObjectMonitor(desc = "打开充电口")]
        public bool ChargePort = false;

        [AsLowerIO(desc = "手柄是否连接。")]
        public bool GamepadConnected = false;

        [AsLowerIO(desc = "手柄是否启用。")]
        public bool GamepadControlEnable = false;

        internal DateTime GamepadLastTime = DateTime.MinValue;

        [IOObjectMonitor]
        public bool GamepadStartPressed = false;

        [IOObjectMonitor]
        public bool GamepadSelectPressed = false;

        [IOObjectMonitor]
        public bool GamepadDPadUpPressed = false;

        [IOObjectMonitor]
        public bool GamepadDPadDownPressed = false;

        [IOObjectMonitor]
        public bool GamepadDPadLeftPressed = false;

        [IOObjectMonitor]
        public bool GamepadDPadRightPressed = false;

        [IOObjectMonitor]
        public bool GamepadAPressed = false;

        [IOObjectMonitor]
        public bool GamepadBPressed = false;

        [IOObjectMonitor]
        public bool GamepadXPressed = false;

        [IOObjectMonitor]
        public bool GamepadYPressed = false;

        [IOObjectMonitor]
        public bool GamepadLeftShoulderPressed = false;

        [IOObjectMonitor]
        public bool GamepadRightShoulderPressed = false;

        /// <summary>
        /// Trigger values are scaled from the 0..255 byte range to 0..1; for example, a raw value
        /// of 128 gives about 0.502.
        /// </summary>
        [IOObjectMonitor]
        public float GamepadLeftTriggerVal = 0f;

        [IOObjectMonitor]
        public float GamepadRightTriggerVal = 0f;

        /// <summary>
        /// Stick axes are scaled to about -1..1 and zeroed inside JoystickDeadZone.
        /// </summary>
        [IOObjectMonitor]
        public float GamepadLeftJoystickValX = 0f;

        [IOObjectMonitor]
        public float GamepadLeftJoystickValY = 0f;

        [IOObjectMonitor]
        public float GamepadRightJoystickValX = 0f;

        [IOObjectMonitor]
        public float GamepadRightJoystickValY = 0f;

        [IOObjectMonitor]
        public bool GamepadLeftJoystickPressed = false;

        [IOObjectMonitor]
        public bool GamepadRightJoystickPressed = false;

        [AsLowerIO(desc = "车辆手动X线速度")]
        public float ManualSpeedX = 0;

        [AsLowerIO(desc = "车辆手动Y线速度")]
        public float ManualSpeedY = 0;

        [AsLowerIO(desc = "车辆手动W线速度")]
        public float ManualSpeedW = 0;

        [AsLowerIO(desc = "急停按钮。")]
        public int EmergencyPressed = 0;

        [AsLowerIO(desc = "触边触发。")]
        public int BumperTriggered = 0;

        [AsLowerIO(desc = "触边保险丝。")]
        public bool BumperFuse = false;

        [AsLowerIO(desc = "复位按钮。")]
        public bool ResetPressed = false;

        [IOObjectMonitor(desc = "位置变化超限")]
        public bool PosChangeError = false;

        [AsLowerIO(desc = "底盘最大速度")]
        public float ChassisMaxSpeed;

        [AsLowerIO(desc = "陀螺仪角度")]
        public float GyrosTh;

        [AsUpperIO(desc = "陀螺仪数据报警")]
        public bool GyrosError;

        [AsLowerIO(desc = "是否Clumsy控制")]
        public bool ClumsyControl;

        /// <summary>
        /// Lock object for _zipping. The zip action sets the flag under it, and the recorder loop
        /// reads the flag under it before each trigger check.
        /// </summary>
        private object _zipSync = new object();

        /// <summary>
        /// True from the moment a zip starts until its cleanup finishes. While it is set, the
        /// recorder loop suppresses the trigger and skips the zip check.
        /// </summary>
        private bool _zipping = false;

        [IOObjectMonitor(desc = "遥控车辆实际X方向线速度")]
        public float RemoteSpeedX = 0;

        [IOObjectMonitor(desc = "遥控车辆实际Y方向线速度")]
        public float RemoteSpeedY = 0;

        [IOObjectMonitor(desc = "遥控车辆实际W角速度")]
        public float RemoteSpeedW = 0;

        /// <summary>
        /// Must be assigned before Init runs outside ghost mode, because ExecutePreparation calls
        /// PrepareOnStartup on it in a loop.
        /// </summary>
        public ComponentAdapter ComponentAdapter = null;

        /// <summary>
        /// Filled by Init before the ghost thread starts. After that the thread only iterates it,
        /// and nothing shown adds to it later.
        /// </summary>
        internal List<GhostComponentUpdater> GhostComponentUpdaters = new List<GhostComponentUpdater>();
        /// <summary>
        /// Example: a raw thumb value of 1000 gives 1000/32767 ≈ 0.0305, which is under 0.05 and
        /// reads as 0. A raw value of 3000 gives ≈ 0.0916 and passes through unchanged.
        /// </summary>
        private const float JoystickDeadZone = 0.05f;
        /// <summary>
        /// Caches the watched members per script object instance, so reflection runs once per
        /// object. It is only touched by the check-out-time-IO thread, and entries are never
        /// removed.
        /// </summary>
        private Dictionary<object,MemberInfo[]> ms = new Dictionary<object, MemberInfo[]>();
        /// <summary>
        /// Called by Init after the ghost, watch and other threads have been started, and in ghost
        /// mode as well.
        /// </summary>
        public abstract void ChassisInit();

        /// <summary>
        /// Called by Init only when GhostMode is false, before CustomStartTasks.
        /// </summary>
        public abstract void CommunicationInit();

        /// <summary>
        /// Sets both reset signals true and clears the emergency, bumper and IO error flags in one
        /// step. It does not clear ResetPressed or SimpleReset itself.
        /// </summary>
        [IOObjectUtility]
        public void Reset()
        {
            ResetPressed = true;
            SimpleReset = true;
            EmergencyPressed = 0;
            BumperTriggered = 0;
            FrontIOError = false;
            BackIOError = false;
            BumperFuse = false;
        }

        [IOObjectUtility]
        public void ControlChargePort()
        {
            ChargePort = !ChargePort;
        }

        /// <summary>
        /// Empty hook. Init calls it right after CommunicationInit and only outside ghost mode.
        /// </summary>
        public virtual void CustomStartTasks()
        {
        }
        
        /// <summary>
        /// Runs once before the type is first used. It copies the bundled DLLs, including SharpDX
        /// and SharpDX.XInput, into the plugins folder before any instance reaches the XInput code
        /// in Init.
        /// </summary>
        static BasicCartDefinition()
        {
            Utilities.CopyFileFromEmbeddedResources("SharpDX.dll", "plugins");
            Utilities.CopyFileFromEmbeddedResources("SharpDX.XInput.dll", "plugins");
            Utilities.CopyFileFromEmbeddedResources("RJCP.SerialPortStream.dll", "plugins");
            Utilities.CopyFileFromEmbeddedResources("Microsoft.Extensions.Logging.Abstractions.dll", "plugins");
        }

        /// <summary>
        /// Blocks its calling thread, retrying every 100 ms with a console message, until
        /// PrepareOnStartup returns true; there is no limit on retries. Init runs it on its own
        /// thread, so Init itself does not wait.
        /// </summary>
        public void ExecutePreparation()
        {
            // 在车辆启动后执行一次
            while (!ComponentAdapter.PrepareOnStartup())
            {
                Thread.Sleep(100);
                Console.WriteLine("Waiting for PrepareOnStartup() to success");
            }
            // 初始化完毕
            State = 0;
        }

        /// <summary>
        /// A single client shared by every SetClumsyValue call, with a 1 s timeout on each request.
        /// </summary>
        private HttpClient hc = new HttpClient(){Timeout = TimeSpan.FromMilliseconds(1000)};
        /// <summary>
        /// Sends the key and value as query parameters, concatenated without escaping, and blocks
        /// on Wait until the reply or the 1 s timeout. A failed or timed-out request surfaces as an
        /// exception from Wait, so the caller decides whether to ignore it.
        /// </summary>
        public void SetClumsyValue(string key, string value)
        {
            hc.GetStringAsync("http://127.0.0.1:8008/setValue?FieldName="+key+"&Value="+value).Wait();
        }

        #region startup
        /// <summary>
        /// Sealed, so derived carts customize startup only through ChassisInit, CommunicationInit
        /// and CustomStartTasks. Fields must already hold their init parameters when this runs,
        /// because GhostMode and EnableRecoding steer what starts.
        /// </summary>
        public sealed override void Init()
        {
            // Registered first, so fields can be set over HTTP while the rest of startup is still
            // running.
            RegisterGetHandlers();
            // The updaters reach this cart through a static property, so the last instance to run
            // Init is the one every updater sees.
            GhostComponentUpdater.CartDefinition = this;
            // we find all of the ghost variable
            foreach (var fldInfo in this.GetType().GetFields().Where(ff=>ff.IsDefined(typeof(GhostComponentAttribute))))
            {
                var attr = fldInfo.GetCustomAttribute<GhostComponentAttribute>();
                if (attr == null)
                {
                    continue;
                }
                // An updater type that does not derive from GhostComponentUpdater is reported with
                // a toast and skipped instead of failing Init.
                if (!typeof(GhostComponentUpdater).IsAssignableFrom(attr.updaterType))
                {
                    Hedingben.ToastText("fail to add ghost "+fldInfo.Name+", updater type: "+attr.updaterType.Name);
                    continue;
                }
                // The named upper IO must exist as a public field on the runtime type; otherwise
                // the component is skipped with a toast.
                if(this.GetType().GetField(attr.upperIOName)==null)
                {
                    Hedingben.ToastText("fail to add ghost " + fldInfo.Name + ", upperIOName: " + attr.upperIOName);
                    continue;
                }
                // Requires a public parameterless constructor on the updater type. Init() runs
                // before the updater joins the list, so the ghost thread only sees initialized
                // updaters.
                var updaterInst = (GhostComponentUpdater)Activator.CreateInstance(attr.updaterType);
                updaterInst.UpperIOName = attr.upperIOName;
                updaterInst.ComponentName = fldInfo.Name;
                updaterInst.Init();
                GhostComponentUpdaters.Add(updaterInst);
                Hedingben.ToastText(updaterInst.GetType().Name + ", componentName: " + updaterInst.ComponentName + ", upperIOName: " + updaterInst.UpperIOName);
            }

            // Wakes every 50 ms and calls Update on every ghost updater. When GhostMode is off it
            // sleeps an extra second, so the check happens about every 1.05 s and no updater runs.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(50);
                    if (!GhostMode)
                    {
                        Thread.Sleep(1000);
                        continue;
                    }
                    foreach (var comp in GhostComponentUpdaters)
                    {
                        comp.Update();
                    }
                }
            }){Name = "ghost_component_update"}.Start();
            
            // Scans every object registered in MedullaScriptEngine.Objects, about every 200 ms,
            // and collects the names of those with any watched member away from its expected
            // value.
            new Thread(() =>
            {
                while (true)
                {
                    var timeout = "";
                    foreach (var kvp in MedullaScriptEngine.Objects)
                    {
                        var obj = kvp.Value;
                        var objName = kvp.Key;
                        if (!ms.TryGetValue(obj, out var members))
                        {
                            // Collects public static fields (including inherited ones), public
                            // instance fields and public properties that carry IOObjectWatch. The
                            // result is stored under the object so this happens only once per
                            // object.
                            ms[obj] = members = Enumerable.Concat(
                                obj.GetType()
                                    .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                                    .Concat(obj.GetType().GetFields()).Select(p => (MemberInfo)p),
                                obj.GetType().GetProperties().Select(p => (MemberInfo)p)
                                ).Where(p => p.IsDefined(typeof(IOObjectWatch))).ToArray();
                        }

                        // A member counts when its value is not null and its boxed Equals with the
                        // attribute's watchVal is false. Null values never count, and a boxed
                        // value only equals a watchVal of the same type.
                        var vals = members.Select(p => new
                        {
                            p,
                            val = p is FieldInfo ? ((FieldInfo)p).GetValue(obj) : ((PropertyInfo)p).GetValue(obj)
                        }).Where(pck => pck.val!=null && !pck.val.Equals(pck.p.GetCustomAttribute<IOObjectWatch>().watchVal)).ToArray();

                        if (vals.Any())
                        {
                            timeout += objName + "; ";
                        }
                    }

                    // Assigned only when the text changed, so watchers of the field see a write
                    // only on real changes.
                    if (IOTimeOutInfo != timeout)
                        IOTimeOutInfo = timeout;
                    Thread.Sleep(200);
                }
            }){Name="check-out-time-IO"}.Start();

            ChassisInit();

            if (!GhostMode)
            {
                Console.WriteLine("CommunicationInit start");
                CommunicationInit();// 建立与各设备长连接
                CustomStartTasks();
                Console.WriteLine("CommunicationInit finish");
            }
            
            if (!GhostMode)
            {
                // Runs on a separate thread so Init can finish while PrepareOnStartup is still
                // being retried.
                new Thread(ExecutePreparation).Start();// 在车辆启动后执行一次
            }

            // XInput exists only on Windows. Elsewhere the gamepad fields keep their defaults and
            // only a warning is printed.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Polls the first XInput controller slot only.
                var xController = new SharpDX.XInput.Controller(UserIndex.One);
                new Thread(() =>
                {
                    while (true)
                    {
                        // While no controller is connected, both flags are held false and the slot
                        // is checked once per second. GamepadControlEnable is only ever cleared
                        // here, never set.
                        if (!xController.IsConnected)
                        {
                            GamepadConnected = false;
                            GamepadControlEnable = false;
                            Thread.Sleep(1000);
                            continue;
                        }

                        GamepadConnected = true;
                        var gamepadState = xController.GetState();
                        // Each button is read by masking the Buttons bit flags; a nonzero result
                        // means pressed.
                        GamepadStartPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.Start) != 0;
                        GamepadSelectPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.Back) != 0;
                        GamepadDPadUpPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.DPadUp) != 0;
                        GamepadDPadDownPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.DPadDown) != 0;
                        GamepadDPadLeftPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.DPadLeft) != 0;
                        GamepadDPadRightPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.DPadRight) != 0;
                        GamepadAPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.A) != 0;
                        GamepadBPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.B) != 0;
                        GamepadXPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.X) != 0;
                        GamepadYPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.Y) != 0;
                        GamepadLeftShoulderPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.LeftShoulder) != 0;
                        GamepadRightShoulderPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.RightShoulder) != 0;
                        GamepadLeftTriggerVal = gamepadState.Gamepad.LeftTrigger / 255f;
                        GamepadRightTriggerVal = gamepadState.Gamepad.RightTrigger / 255f;
                        // Thumb axes are signed 16-bit values. Dividing by 32767 maps 32767 to 1,
                        // and -32768 to about -1.00003.
                        var lx = gamepadState.Gamepad.LeftThumbX / 32767f;
                        var ly = gamepadState.Gamepad.LeftThumbY / 32767f;
                        var rx = gamepadState.Gamepad.RightThumbX / 32767f;
                        var ry = gamepadState.Gamepad.RightThumbY / 32767f; 
                        GamepadLeftJoystickValX = Math.Abs(lx) < JoystickDeadZone ? 0 : lx;
                        GamepadLeftJoystickValY = Math.Abs(ly) < JoystickDeadZone ? 0 : ly;
                        GamepadRightJoystickValX = Math.Abs(rx) < JoystickDeadZone ? 0 : rx;
                        GamepadRightJoystickValY = Math.Abs(ry) < JoystickDeadZone ? 0 : ry;
                        GamepadLeftJoystickPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.LeftThumb) != 0;
                        GamepadRightJoystickPressed = (gamepadState.Gamepad.Buttons & GamepadButtonFlags.RightThumb) != 0;
                        // Polls roughly 20 times per second while a controller is connected.
                        Thread.Sleep(50);
                    }
                }).Start();
            }
            else
            {
                Console.WriteLine("========================================");
                Console.WriteLine("  [WARN] SharpDX.XInput 手柄遥控功能已跳过");
                Console.WriteLine("  当前平台不支持 XInput (仅限 Windows)");
                Console.WriteLine("========================================");
            }


            // The recorder thread. It resolves the DObjects to record, keeps dump files and
            // folders pruned, and zips a copy of the dlog folder once a recording trigger has held
            // long enough.
            new Thread(async () =>
            {
                const string DLOG_TAG = "ZipDump";
                // Waits 5 s so that startup can register DObjects before the names are looked up.
                Thread.Sleep(5000);
                if(EnableRecoding=="")
                    return;
                var recordNames = EnableRecoding.Split(',');
                List<DObject> recordDObjects = new List<DObject>();
                foreach (var objName in recordNames)
                {
                    // Retries each name once per second until it appears in DObject.dobjs. Names
                    // are resolved in order, so a missing name holds up every name after it, and
                    // recording has not started yet.
                    while (true)
                    {
                        if (DObject.dobjs.TryGetValue(objName, out var dObj))
                        {
                            recordDObjects.Add(dObj);
                            DLog.Log("successfully add " + objName, DLOG_TAG);
                            break;
                        }
                        else
                        {
                            DLog.Log("failed adding " + objName+ ", retry later", DLOG_TAG);
                        }
                        Thread.Sleep(1000);
                    }

                }

                // Switches recording on every resolved DObject together and mirrors the flag into
                // Recording.
                void SetAllRecording(bool flag)
                {
                    foreach (var dObj in recordDObjects)
                        dObj.Recording = flag;
                    
                    Recording = flag;
                }

                // MinValue makes the first LastZipTimeElapsed enormous, so the 120 s guard does
                // not block the first dump.
                DateTime lastZipTime = DateTime.MinValue;
                
                SetAllRecording(true);

                // Updated on every pass without a trigger. Now minus noRecordTime is therefore how
                // long the trigger has held without a break.
                DateTime noRecordTime = DateTime.Now;
                
                // Exits if EnableRecoding is cleared at runtime. The DObjects are left in their
                // last recording state.
                while (EnableRecoding!="")
                {
                    Thread.Sleep(100);
                    LastZipTimeElapsed = (DateTime.Now - lastZipTime).TotalSeconds;
                    try
                    {
                        // Cleanup runs on every 100 ms pass, before the trigger check, and any
                        // exception in it is logged without stopping the loop.
                        string dir = AppDomain.CurrentDomain.BaseDirectory;

                        var files = Directory.GetFiles(dir, "dump_*.zip");
                        foreach (var file in files)
                        {
                            string name = Path.GetFileNameWithoutExtension(file);
                            // 20 characters is "dump_" (5) plus "yyyyMMdd_HHmmss" (15). For
                            // example, dump_20240101_120000 passes, and anything not in that
                            // pattern is left alone.
                            if (name.Length == 20 && name.StartsWith("dump_"))
                            {
                                string timeStr = name.Substring(5);
                                if (DateTime.TryParseExact(timeStr, "yyyyMMdd_HHmmss", null,
                                        System.Globalization.DateTimeStyles.None, out DateTime fileTime))
                                {
                                    // Zip files older than 24 hours are deleted. A failed delete
                                    // is ignored and tried again on the next pass.
                                    if ((DateTime.Now - fileTime).TotalHours > 24)
                                    {
                                        try
                                        {
                                            File.Delete(file);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }

                        // Staging folders use the same name pattern and are removed once older
                        // than 1 hour, which covers copies left behind by an interrupted zip.
                        var dirs = Directory.GetDirectories(dir, "dump_*");
                        foreach (var folder in dirs)
                        {
                            string name = Path.GetFileName(folder);
                            if (name.Length == 20 && name.StartsWith("dump_"))
                            {
                                string timeStr = name.Substring(5);
                                if (DateTime.TryParseExact(timeStr, "yyyyMMdd_HHmmss", null,
                                        System.Globalization.DateTimeStyles.None, out DateTime folderTime))
                                {
                                    if ((DateTime.Now - folderTime).TotalHours > 1)
                                    {
                                        try
                                        {
                                            Directory.Delete(folder, true);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                        }

                        // Built from the list taken before the age-based deletions, so the Exists
                        // filter drops files that were just removed.
                        var fileInfos = files
                            .Select(f => new FileInfo(f))
                            .Where(f => f.Exists) // 避免并发删除中de文件
                            .ToList();

                        long totalSize = fileInfos.Sum(f => f.Length);

                        // The cap is 50 × 1024³ = 53,687,091,200 bytes of dump zips in total.
                        if (totalSize > 50L * 1024 * 1024 * 1024) // 50GB
                        {
                            // 按生成时间排序（最早的优先删除）
                            var ordered = fileInfos.OrderBy(f =>
                            {
                                string name = Path.GetFileNameWithoutExtension(f.Name);
                                if (name.Length == 20 && name.StartsWith("dump_"))
                                {
                                    string t = name.Substring(5);
                                    if (DateTime.TryParseExact(t, "yyyyMMdd_HHmmss", null,
                                            System.Globalization.DateTimeStyles.None, out DateTime dt))
                                        return dt;
                                }

                                return DateTime.MaxValue;
                            }).ToList();

                            foreach (var fi in ordered)
                            {
                                try
                                {
                                    fi.Delete();
                                }
                                catch
                                {
                                }

                                // The file's length is subtracted even if the delete failed, so
                                // the loop can stop below the cap while that file is still on
                                // disk.
                                totalSize -= fi.Length;

                                if (totalSize <= 50L * 1024 * 1024 * 1024)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (Exception EX)
                    {
                        DLog.Log("清理dump文件异常: " + EX.Message, DLOG_TAG);
                    }

                    // 写入压缩触发器
                    bool recordFlag = ChassisMode != 0 ||
                                      AlarmLevel > 0 || ManualTriggerRecord;
                    // While a zip is in progress the trigger is forced off and lastZipTime keeps
                    // moving forward. This keeps the 120 s guard closed until after the zip has
                    // ended.
                    if (_zipping)
                    {
                        recordFlag = false;
                        lastZipTime = DateTime.Now; // to disable zipping right after last zipping
                    }
                    
                    if (!recordFlag)
                        noRecordTime = DateTime.Now;

                    // 检查是否在压缩
                    lock (_zipSync)
                    {
                        if (_zipping)
                        {
                            continue;
                        }
                    }

                    const int RECORDING_BEFORE_ZIP = 3;
                    
                    // 检查距离上次有没有超过3s
                    VarManipulator.TriggerOnce(((DateTime.Now - noRecordTime).TotalSeconds > RECORDING_BEFORE_ZIP),1000,
                            () =>
                            {
                                // LastZipTimeElapsed is refreshed at the top of each pass. A zip
                                // attempt less than 120 s ago makes the action return without
                                // doing anything.
                                if (LastZipTimeElapsed < 120)
                                    return; // 在2min内重复触发，return （上次录制的压缩文件还没构造完毕）

                                // Set under the lock so the recorder loop stops checking the
                                // trigger until cleanup clears it.
                                lock (_zipSync)
                                {
                                    _zipping = true;
                                }
                                string dir = AppDomain.CurrentDomain.BaseDirectory;
                                string sourceDir = System.IO.Path.Combine(dir, "dlog");
                                // Uses the same dump_yyyyMMdd_HHmmss pattern the cleanup parses,
                                // so the staging folder and the zip both fall under the age and
                                // size pruning.
                                string zipFileName = $"dump_{DateTime.Now:yyyyMMdd_HHmmss}";
                                string destDir = System.IO.Path.Combine(dir, zipFileName);
                                string destZip = destDir + ".zip";

                                try
                                {
                                    DLog.Log("Trigger Zip",DLOG_TAG);
                                    // Stops recording, then waits 2 s before copying the dlog
                                    // folder.
                                    SetAllRecording(false);
                                    Thread.Sleep(2000);
                                    // If there is no dlog folder, nothing is zipped, but "Zip
                                    // done" is still logged and the state resets as after a
                                    // successful zip.
                                    if (Directory.Exists(sourceDir))
                                    {
                                        // Copies recursively, overwriting existing files, and
                                        // skips any subfolder named "volume" at any depth.
                                        void CopyDirectory(string sourceDir, string destDir)// 递归复制一个完整的目录（包括所有子目录和文件）
                                        {
                                            DirectoryInfo dir = new DirectoryInfo(sourceDir);
                                            if (!dir.Exists)
                                                return;

                                            // 创建目标目录
                                            Directory.CreateDirectory(destDir);

                                            // 复制文件
                                            foreach (FileInfo file in dir.GetFiles())
                                            {
                                                string targetFilePath = Path.Combine(destDir, file.Name);
                                                file.CopyTo(targetFilePath, overwrite: true);
                                            }

                                            // 递归复制子目录
                                            foreach (DirectoryInfo subDir in dir.GetDirectories())
                                            {
                                                if (subDir.Name == "volume")
                                                {
                                                    // volume下放图片，属于大文件，不进行复制
                                                    continue;
                                                }
                                                string destSubDir = Path.Combine(destDir, subDir.Name);
                                                CopyDirectory(subDir.FullName, destSubDir);
                                            }
                                        }

                                        CopyDirectory(sourceDir, destDir);
                                        // With includeBaseDirectory set to true, the archive holds
                                        // a top-level dump_... folder, and entries are stored
                                        // without compression.
                                        ZipFile.CreateFromDirectory(destDir, destZip,CompressionLevel.NoCompression,true);
                                        try
                                        {
                                            // The staging copy is only needed to build the zip. A
                                            // failed delete leaves it for the 1-hour folder
                                            // cleanup.
                                            Directory.Delete(destDir, recursive: true);
                                        }
                                        catch
                                        {
                                        }
                                    }
                                    DLog.Log("Zip done",DLOG_TAG);
                                   }
                                catch (Exception EX)
                                {
                                    // On failure, any partial staging folder and zip are removed,
                                    // each in its own try, before the exception is logged.
                                    try
                                    {
                                        if (Directory.Exists(destDir))
                                            Directory.Delete(destDir, recursive: true);
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        if (File.Exists(destZip))
                                            File.Delete(destZip);
                                    }
                                    catch
                                    {
                                    }

                                    DLog.Log(EX.FormatEx(),DLOG_TAG);
                                }

                                // Runs after success or failure alike. It restarts the 120 s guard
                                // through lastZipTime, resumes recording, releases _zipping and
                                // clears the manual trigger.
                                MedullaUtilities.ClearRecordings();
                                lastZipTime = DateTime.Now;
                                SetAllRecording(true);
                                
                                lock (_zipSync)
                                {
                                    _zipping = false;
                                }

                                ManualTriggerRecord = false;
                            });
                }
            }).Start();
            
            // About every 30 ms, while ChassisMode is not 0, sends the three remote speeds. Each
            // send can block for up to 1 s, and every exception is ignored so the loop keeps
            // running.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(30);
                    try
                    {
                        if (ChassisMode != 0)
                        {
                            // The float values are formatted with the current culture by string
                            // interpolation.
                            SetClumsyValue("RemoteSpeedX",$"{RemoteSpeedX}");
                            SetClumsyValue("RemoteSpeedY",$"{RemoteSpeedY}");
                            SetClumsyValue("RemoteSpeedW",$"{RemoteSpeedW}");
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }).Start();
            Console.WriteLine("cart Init finish");
        }


        #endregion

        #region Tool

        /// <summary>
        /// Read-only property views of the A, B, X and Y button fields; each always returns the
        /// field's current value.
        /// </summary>
        public bool GamepadYPressedProperty
        {
            get => GamepadYPressed;
        }
        public bool GamepadXPressedProperty
        {
            get => GamepadXPressed;
        }
        public bool GamepadBPressedProperty
        {
            get => GamepadBPressed;
        }
        public bool GamepadAPressedProperty
        {
            get => GamepadAPressed;
        }

        /// <summary>
        /// Registers the setCartProperty handler, which takes a field name and a string value and
        /// always replies with a text message describing the outcome.
        /// </summary>
        public void RegisterGetHandlers()
        {
            // 设置参数
            PicoHttpServer.AddGetHandler<CartPropertyChangeRequest,string>("/setCartProperty", new CartPropertyChangeRequest("ChargePort","true"),query =>
            {
                Console.WriteLine("收到setCartProperty："+query.FieldName+"  = "+query.Value);
                var fieldName = query.FieldName;
                var value = query.Value;
        
                // A missing name or value is reported back without changing anything.
                if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(value))
                    return ("Missing fieldName or value");
                
                // Looks up an instance field on the runtime type by exact, case-sensitive name.
                // Any field found, including non-public ones, can be overwritten.
                var fieldInfo = this.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                if (fieldInfo == null)
                    return ($"Property '{fieldName}' not found in class '{this.GetType().Name}'");
        
                try
                {
                    // Converts the string to the field's type. For example, FieldName=ThresSpeed
                    // with Value=0.5 stores 0.5f, and Value=true on a bool field stores true. A
                    // value that cannot be converted or assigned returns the failure message, and
                    // the field is left unchanged.
                    var convertedValue = Convert.ChangeType(value, fieldInfo.FieldType);
                    fieldInfo.SetValue(this, convertedValue);
                    return($"Property '{fieldName}' was successfully updated to '{value}'");
                }
                catch (Exception ex)
                {
                    return ($"Failed to update property '{fieldName}': {ex.Message}");
                }
            });
        }
    #endregion


        
    }
}
