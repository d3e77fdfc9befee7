/*
 * Holds the shared cart state as public fields, each tagged as lower IO, upper IO, init parameter
 * or monitor value, and runs a fixed start-up sequence around that state. The sealed Init first
 * registers an HTTP handler that writes any field by name. It then creates ghost component
 * updaters from attributed fields and starts background threads for ghost simulation and for
 * watching IO objects. It also starts a thread for XInput gamepad polling on Windows and one for a
 * serial transmitter when UseTransmitter is set. Derived classes supply ChassisInit and
 * CommunicationInit and may override CustomInit, CustomStartTasks, SyncGhostWheelSpeeds and
 * TransmitterCustom. Every thread loops forever and writes these fields directly, without locks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CartActivator;
using DetourCore.Basic;
using DetourCore.Debug;
using SharpDX.XInput;
using Foundation;
using FundamentalLib;
using Medulla.Core;
using Medulla.Connector.Manager;
using Medulla.Communication;
using Medulla.Common;
using Medulla.Util.Log;
using SosCore.V1;
using Medulla.Types;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 基础车辆定义。
    /// 完成通用IO的定义，通用模块的实现。
    /// </summary>
    public abstract class BasicCartDefinition : CartDefinition
    {
        #region IO

        #region 定位系统
        [AsLowerIO(desc = "GPS经度")]
        public double GPSLongitude;
        [AsLowerIO(desc = "GPS纬度")]
        public double GPSLatitude;
        [AsLowerIO(desc = "GPS经度delta")]
        public float GPSDeltaLongitude;
        [AsLowerIO(desc = "GPS纬度delta")]
        public float GPSDeltaLatitude;
        [AsLowerIO(desc = "GPS经纬度时间戳")]
        public DateTime GPSLongiLatiTime;
        [AsLowerIO(desc = "GPS经纬度数据有效性")]
        public bool GPSLongiLatiValid;

        [AsLowerIO(desc = "GP航向角")]
        public double GPSHeading;
        [AsLowerIO(desc = "GPSX")]
        public double GPSX;
        [AsLowerIO(desc = "GPSY")]
        public double GPSY;
        [AsLowerIO(desc = "CarXFromGPS")]
        public double CarGPSX;
        [AsLowerIO(desc = "CarYFromGPS")]
        public double CarGPSY;
        [AsLowerIO(desc = "CarThFromGPS")]
        public double CarGPSTh;
        [AsLowerIO(desc = "GPS航向角时间戳")]
        public DateTime GPSHeadingTime;
        [AsLowerIO(desc = "GPS航向角数据有效性")]
        public bool GPSHeadingValid;
        [AsInitParam(desc = "是否post GPS to Detour")]
        public bool PostGPSToDetour;

        /// <summary>
        /// SaveGPSBaseValue treats a base of exactly 0 as unset and fills it from the live fix, so
        /// these two stay 0 until that utility runs or they are configured.
        /// </summary>
        [AsInitParam(desc = "GPS经度基准值")]
        public double GPSBaseLongitude;
        [AsInitParam(desc = "GPS经度维度")]
        public double GPSBaseLatitude;
        /// <summary>
        /// The GPSInCar offsets are init parameters only; nothing in this class applies them to
        /// CarGPSX, CarGPSY or CarGPSTh.
        /// </summary>
        [AsInitParam(desc = "GPS外参X")]
        public double GPSInCarX;
        [AsInitParam(desc = "GPS外参Y")]
        public double GPSInCarY;
        [AsInitParam(desc = "GPS外参th")]
        public double GPSInCarTh;
        #endregion

        #region 采集卡
        [AsLowerIO(desc = "车辆底盘运行模式。0自动，1手动，2移车。")]
        public int ChassisMode;
        [AsLowerIO(desc = "启动/暂停")]
        public bool Start;


        [AsLowerIO(desc = "手柄是否连接。")]
        public bool GamepadConnected;
        [AsLowerIO(desc = "手柄是否启用。")]
        public bool GamepadControlEnable;
        internal DateTime GamepadLastTime;

        [AsLowerIO(desc = "遥控器是否连接。")]
        public bool TransmitterConnected;
        [AsLowerIO(desc = "遥控器是否启用。")]
        public bool TransmitterControlEnable;
        [IOObjectMonitor(desc = "抱闸使能。")]
        public bool BrakeEnable;
        /// <summary>
        /// EmergencyPressed and BumperTriggered are ints rather than bools; Reset sets them back to
        /// 0.
        /// </summary>
        [AsLowerIO(desc = "急停按钮。")]
        public int EmergencyPressed;
        [AsLowerIO(desc = "触边触发。")]
        public int BumperTriggered;
        [AsLowerIO(desc = "复位按钮。")]
        public bool ResetPressed;


        [AsLowerIO(desc = "电压。")]
        public float Voltage;
        [AsLowerIO(desc = "电流。")]
        public float ElectricCurrent;
        #endregion

        #region 业务

        /// <summary>
        /// Carries both AsInitParam and AsLowerIO, so one field serves as an init parameter and a
        /// lower IO value.
        /// </summary>
        [AsInitParam(desc = "是否以纯二维码模式运行。")]
        [AsLowerIO]
        public bool QrMode;

        [AsInitParam(desc = "ghost是否启用模拟电量。")]
        public bool GhostEnableSimBattery;
        [IOObjectMonitor(desc = "打开充电口")]
        public bool ChargePort;
        [AsInitParam(desc = "关闭音乐")]
        public bool CloseMusic;


        [IOObjectMonitor(desc = "车辆X方向线速度")]
        public float SpeedX;
        [IOObjectMonitor(desc = "车辆Y方向线速度")]
        public float SpeedY;
        [IOObjectMonitor(desc = "车辆角速度")]
        public float SpeedW;
        [AsUpperIO(desc = "车辆Clumsy-X方向线速度")]
        public float ClumsySpeedX;
        [AsUpperIO(desc = "车辆Clumsy-Y方向线速度")]
        public float ClumsySpeedY;
        [AsUpperIO(desc = "车辆Clumsy-W角速度")]
        public float ClumsySpeedW;

        [AsLowerIO(desc = "车辆手动X线速度")]
        public float ManualSpeedX;
        [AsLowerIO(desc = "车辆手动Y线速度")]
        public float ManualSpeedY;
        [AsLowerIO(desc = "车辆手动W线速度")]
        public float ManualSpeedW;
        [AsLowerIO(desc = "是否Clumsy控制")]
        public bool ClumsyControl;

        /// <summary>
        /// timeOutReset is also set on LoseQr, LoseMag, SimpleReset, CarSchedule and ThresSpeed;
        /// this class never reads it.
        /// </summary>
        [AsUpperIO(desc = "打滑报警", timeOutReset = true)]
        public bool SkidError;
        [AsUpperIO(desc = "定位不安全暂停")]
        public bool RiskPositionPause;
        [AsUpperIO(desc = "定位不安全报警")]
        public bool RiskPositionAlarm;
        [AsUpperIO(desc = "定位不安全减速")]
        public bool RiskPositionSlow;


        [AsLowerIO(desc = "是否运动中")]
        public bool IsMoving;

        [AsLowerIO(desc = "载货状态")]
        public bool GoodDetector;

        [AsLowerIO(desc="手动前进")]
        public bool ManualForward;
        [AsLowerIO(desc = "手动后退")]
        public bool ManualBack;
        [AsLowerIO(desc = "手动左移")]
        public bool ManualLeft;
        [AsLowerIO(desc = "手动右移")]
        public bool ManualRight;
        [AsLowerIO(desc = "手动左移")]
        public bool ManualLeftRotate;
        [AsLowerIO(desc = "手动右移")]
        public bool ManualRightRotate;

        [AsLowerIO(desc="前IO避障减速区触发")]
        public bool FrontIOSlow;
        [AsLowerIO(desc="前IO避障停止区触发")]
        public bool FrontIOStop;
        [AsLowerIO(desc="前IO避障急停区触发")]
        public bool FrontIOEmergency;


        [AsLowerIO(desc="后IO避障减速区触发")]
        public bool BackIOSlow;
        [AsLowerIO(desc="后IO避障停止区触发")]
        public bool BackIOStop;
        [AsLowerIO(desc="后IO避障急停区触发")]
        public bool BackIOEmergency;

        #region 启动控制
        [AsLowerIO(desc = "车辆上下线命令(0:不触发 1：触发下线 2:触发上线)")]
        public int SendOnlineCommand;//LowerIO
        [AsUpperIO(desc="Clumsy打开充电口")]
        public bool OpenChargeByClumsy;
        [IOObjectMonitor(desc="屏蔽触边")]
        public bool ShieldBumper;
        [AsUpperIO(desc="屏蔽IO避障")]
        public bool ShieldIOObstacle;

        [IOObjectMonitor(desc="故障待启动")]
        public bool WaitStart;
        [IOObjectMonitor(desc="启动准备中")]
        public bool PreparaStart;

        [AsLowerIO(desc="前IO急停报警")]
        public bool FrontIOError;
        [AsLowerIO(desc="后IO急停报警")]
        public bool BackIOError;
        [AsUpperIO(desc="二维码丢失报警",timeOutReset=true)]
        public bool LoseQr;
        [AsUpperIO(desc="磁条丢失报警", timeOutReset = true)]
        public bool LoseMag;
        [AsUpperIO(desc="偏离路径报警")]
        public bool LargeTrackingErr;

        [AsInitParam(desc="手动模式激光避障区域")]
        [AsLowerIO]
        public int ManualModeArea;
        [AsLowerIO(desc="屏蔽避障")]
        public bool ShieldObstacle;
        #endregion

        [AsUpperIO(desc = "调度暂停")]
        public int ISRelease;
        [AsUpperIO(desc="Simple复位信号", timeOutReset = true)]
        public bool SimpleReset;
        [AsUpperIO(desc="调度失联")]
        public bool LoseSimpleConnection;
        [IOObjectMonitor(desc="地纹相机掉线报警")]
        public bool GroundCameraDisconnectAlarm;
        [IOObjectMonitor(desc="前雷达掉线报警")]
        public bool FrontLidarDisconnectAlarm;
        [IOObjectMonitor(desc="后雷达掉线报警")]
        public bool BackLidarDisconnectAlarm;
        [AsUpperIO(desc="小车上下线状态,1上线，2 掉线", timeOutReset = true)]
        public int CarSchedule;
        [AsInitParam(desc="屏蔽安全继电器")]
        public bool SafetyRelayShielded;
        [AsLowerIO(desc="工控机关机")]
        public bool ShutDownComputer;
        [AsUpperIO(desc="启动中")]
        public bool StartingMission;
        [IOObjectMonitor(desc="IO避障恢复中")]
        public bool IOObstacleRecovery;
        [IOObjectMonitor(desc="位置变化超限")]
        public bool PosChangeError;
        [AsLowerIO(desc="底盘最大速度")]
        public float ChassisMaxSpeed;
        [IOObjectMonitor(desc = "灯光代码")]
        public int LightCode;

        /// <summary>
        /// Clears only the emergency, bumper and front/back IO error latches; other alarms such as
        /// SkidError, LoseQr or LargeTrackingErr keep their values.
        /// </summary>
        [IOObjectUtility]
        public void Reset()
        {
            EmergencyPressed = 0;
            BumperTriggered = 0;
            FrontIOError = false;
            BackIOError = false;
        }

        #endregion

        #region 采集卡IO
        /// <summary>
        /// AlarmLevel starts at -1 and the two strings start with the text given; none of the three
        /// is written in this class.
        /// </summary>
        [AsLowerIO(desc = "报警等级。")]
        public int AlarmLevel = -1;
        [AsLowerIO(desc = "报警内容。")]
        public string AlarmInfo = "";
        [AsLowerIO(desc = "车辆状态。")]
        public string CarStatu = "正常运行";
        #endregion

        #region 内部IO
        /// <summary>
        /// TimeOutInfo is not touched here; IOTimeOutInfo below is the string the watch thread in
        /// Init rebuilds every 200 ms.
        /// </summary>
        [AsLowerIO(desc = "设备超时信息")]
        public string TimeOutInfo = "";
        [IOObjectMonitor(desc = "IO超时信息")]
        public string IOTimeOutInfo = "";
        #endregion

        #region 安全IO
        [AsUpperIO(desc = "车辆限速", timeOutReset = true)]
        public float ThresSpeed = 1f;
        [AsLowerIO(desc = "平滑车辆限速")]
        public float SendThresSpeed = 1f;

        [AsLowerIO(desc = "电量数值，范围0~100。")]
        public float Soc = 100f;
        #endregion

        #region 电源管理
        [AsInitParam(desc = "低电量报警阈值。")]
        public float LowBatteryAlarmThreshold = 30;
        [AsInitParam(desc = "低电量停车阈值。")]
        public float LowBatteryStopThreshold = 10;
        /// <summary>
        /// Defaults to true, so unless configured otherwise Init takes the ghost path described at
        /// its GhostMode check.
        /// </summary>
        [AsLowerIO]
        [AsInitParam(desc = "是否以ghost模式运行。")]
        public bool GhostMode = true;

        [AsInitParam(desc = "ghost每1%的电量，可供小车待机多少秒。")]
        public float GhostTimeBatteryFac = 600;

        #endregion

        #region IO备份，为了方便调度IO变更

        [AsInitParam(desc = "电机减速比")]
        public float ReductionRatio = 20;
        [AsInitParam(desc = "车轮直径(mm)")]
        public float WheelDiameter = 150;
        [AsInitParam(desc = "IO避障减速区系数")]
        public float IOObstaclSlowFac = 0.5f;
        [AsInitParam(desc = "底盘手动速度")]
        public float ManualSpeed = 0.2f;
        [AsInitParam(desc = "底盘手动旋转速度")]
        public float ManualRotateSpeed = 10f;
        [AsInitParam(desc = "底盘Gamepad手动旋转速度")]
        public float GamepadRotateSpeed = 1.0f;
        [IOObjectMonitor(desc="速度系数")]
        public float SpeedFac = 1.0f;
        [AsUpperIO(desc="IO避障区域选择")]
        public int IOObstacleArea = 1;

        /// <summary>
        /// Starts at -1; the only change in this class is ExecutePreparation setting it to 0, which
        /// Init calls only outside ghost mode.
        /// </summary>
        [AsLowerIO(desc = "初始化完成")]
        public int State = -1;
        [AsInitParam(desc = "故障后启动时间")]
        public float RecoveryTime = 2000;
        #endregion

        #region 业务需求补充

        #region 双读码器二维码
        /// <summary>
        /// All reader values start at -1; the Tag fields are upper IO while their Lower twins and
        /// the x, y and th values are lower IO.
        /// </summary>
        [AsUpperIO(desc="上读码器tag")]
        public int TopQrTag = -1;
        [AsLowerIO(desc="上读码器tag:下位信息")]
        public int TopQrTagLower = -1;
        [AsLowerIO(desc="上读码器x")]
        public float TopQrX = -1;
        [AsLowerIO(desc="上读码器y")]
        public float TopQrY = -1;
        [AsLowerIO(desc="上读码器th")]
        public float TopQrTh = -1;
        [AsUpperIO(desc="下读码器tag")]
        public int DownQrTag = -1;
        [AsLowerIO(desc="下读码器tag:下位信息")]
        public int DownQrTagLower = -1;
        [AsLowerIO(desc="下读码器x")]
        public float DownQrX = -1;
        [AsLowerIO(desc="下读码器y")]
        public float DownQrY = -1;
        [AsLowerIO(desc="下读码器th")]
        public float DownQrTh = -1;

        #endregion

        [AsInitParam(desc="手动模式IO避障区域")]
        public int ManualModeIOArea = 1;
        [AsLowerIO]
        [AsInitParam(desc="使用lessTag")]
        public bool UseLessTag = true;
        [AsLowerIO]
        [AsInitParam(desc="最大角速度限制。")]
        public float MaxAngularSpeed=5;

        [AsInitParam(desc="屏蔽安全继电器自恢复时间")]
        public int SafetyRelayShieldedRleaseTime = 30;
        [AsInitParam(desc="旋转IO避障区域")]
        public int RotateIoArea = 16;
        [AsInitParam(desc="充电最大阈值")]
        public float ChargeMaxThreshold = 95.0f;
        #endregion

        #region Transmitter

        /// <summary>
        /// Starts at 923 and is overwritten by the first full frame the transmitter thread parses.
        /// </summary>
        [IOObjectMonitor]
        public int Transmitter_T3 = 923;
        [IOObjectMonitor]
        public bool Transmitter_SA;
        /// <summary>
        /// Left, Middle and Right share values with Mode0, Mode1 and Mode2, so either name compares
        /// equal. Unknown (-1) is what the parser stores for an unrecognised byte pair.
        /// </summary>
        public enum TransmitterState
        {
            Mode0=0,//U
            Mode1=1,//中
            Mode2=2,//D
            Unknown=-1,//未知
            Left = Mode0,
            Middle = Mode1,
            Right = Mode2,
        }
        [IOObjectMonitor]
        public TransmitterState Transmitter_SB;
        /// <summary>
        /// A plain int rather than a TransmitterState; the parser stores 1, 2 or 3 for its three
        /// positions and -1 otherwise.
        /// </summary>
        [IOObjectMonitor]
        public int Transmitter_SC;
        [IOObjectMonitor]
        public TransmitterState Transmitter_SD;

        /// <summary>
        /// The Raw fields hold the 16-bit values read from a frame, stored as floats; the fields
        /// without Raw are those values rescaled around 1024 by the transmitter thread.
        /// </summary>
        [IOObjectMonitor]
        public float TransmitterLeftJoystickValXRaw;
        [IOObjectMonitor]
        public float TransmitterRightJoystickValXRaw;
        [IOObjectMonitor]
        public float TransmitterRightJoystickValYRaw;
        [IOObjectMonitor]
        public float TransmitterLeftJoystickValX;
        [IOObjectMonitor]
        public float TransmitterRightJoystickValX;
        [IOObjectMonitor]
        public float TransmitterRightJoystickValY;
        /// <summary>
        /// When false, Init never opens TransmitterCOMNum and all Transmitter fields keep their
        /// initial values.
        /// </summary>
        [AsInitParam(desc = "是否使用天地飞遥控器")]
        public bool UseTransmitter;
        [AsInitParam(desc = "天地飞接收器端口")]
        public string TransmitterCOMNum = "COM4";
        #endregion

        #region Gamepad

        [IOObjectMonitor]
        public bool GamepadStartPressed;
        [IOObjectMonitor]
        public bool GamepadSelectPressed;
        [IOObjectMonitor]
        public bool GamepadDPadUpPressed;
        [IOObjectMonitor]
        public bool GamepadDPadDownPressed;
        [IOObjectMonitor]
        public bool GamepadDPadLeftPressed;
        [IOObjectMonitor]
        public bool GamepadDPadRightPressed;
        [IOObjectMonitor]
        public bool GamepadAPressed;
        /// <summary>
        /// Read-only property views of the A, B, X and Y fields; unlike the fields, they carry no
        /// monitor attribute.
        /// </summary>
        public bool GamepadAPressedProperty => GamepadAPressed;
        [IOObjectMonitor]
        public bool GamepadBPressed;
        public bool GamepadBPressedProperty => GamepadBPressed;
        [IOObjectMonitor]
        public bool GamepadXPressed;
        public bool GamepadXPressedProperty => GamepadXPressed;
        [IOObjectMonitor]
        public bool GamepadYPressed;
        public bool GamepadYPressedProperty => GamepadYPressed;
        [IOObjectMonitor]
        public bool GamepadLeftShoulderPressed;
        [IOObjectMonitor]
        public bool GamepadRightShoulderPressed;
        [IOObjectMonitor]
        public float GamepadLeftTriggerVal;
        [IOObjectMonitor]
        public float GamepadRightTriggerVal;
        [IOObjectMonitor]
        public float GamepadLeftJoystickValX;
        [IOObjectMonitor]
        public float GamepadLeftJoystickValY;
        [IOObjectMonitor]
        public float GamepadRightJoystickValX;
        [IOObjectMonitor]
        public float GamepadRightJoystickValY;
        [IOObjectMonitor]
        public bool GamepadLeftJoystickPressed;
        [IOObjectMonitor]
        public bool GamepadRightJoystickPressed;
        /// <summary>
        /// Fraction of full stick deflection below which a gamepad axis is forced to 0; at 0.05, a
        /// raw thumb value under about 1638 of 32767 reads as 0.
        /// </summary>
        private const float JoystickDeadZone = 0.05f;
        #endregion

        #endregion
        #region Func

        /// <summary>
        /// Each call flips ChargePort, so two calls in a row restore the original value.
        /// </summary>
        [IOObjectUtility]
        public void ControlChargePort()
        {
            ChargePort = !ChargePort;
        }

        /// <summary>
        /// Each axis is handled on its own: a base that is already non-zero is kept. To recapture
        /// it, first write 0 to it, for example through /setCartProperty.
        /// </summary>
        [IOObjectUtility]
        public void SaveGPSBaseValue()
        {
            if (GPSBaseLatitude == 0)
            {
                GPSBaseLatitude = GPSLatitude;
            }

            if (GPSBaseLongitude == 0)
            {
                GPSBaseLongitude = GPSLongitude;
            }
        }

        /// <summary>
        /// 自定义启动任务
        /// </summary>
        public virtual void CustomStartTasks()
        {

        }

        /// <summary>
        /// Hook run by Init right after ChassisInit and before the non-ghost communication steps;
        /// the default does nothing.
        /// </summary>
        public virtual void CustomInit()
        {
            
        }

        /// <summary>
        /// Called by Init after the HTTP handler, the ghost updaters and the ghost and watch
        /// threads are in place, so updaters already exist when it runs.
        /// </summary>
        public abstract void ChassisInit();


        /// <summary>
        /// Called by Init only when GhostMode is false, after State has been set to 0 and before
        /// CustomStartTasks.
        /// </summary>
        public abstract void CommunicationInit();

        /// <summary>
        /// Runs once before the type is first used, so these copies into plugins happen before any
        /// instance exists and before Init reaches the XInput Controller.
        /// </summary>
        static BasicCartDefinition()
        {
            Utilities.CopyFileFromEmbeddedResources("SharpDX.dll", "plugins");
            Utilities.CopyFileFromEmbeddedResources("SharpDX.XInput.dll", "plugins");
            Utilities.CopyFileFromEmbeddedResources("RJCP.SerialPortStream.dll", "plugins");
            Utilities.CopyFileFromEmbeddedResources("Microsoft.Extensions.Logging.Abstractions.dll", "plugins");
        }

        /// <summary>
        /// 用于ghost组件模拟，一般在ghost的派生类定义组件模拟器
        /// </summary>
        internal List<GhostComponentUpdater> GhostComponentUpdaters = new List<GhostComponentUpdater>();

        /// <summary>
        /// 用于检查IOime_out属性的成员对象和属性
        /// key是对象
        /// </summary>
        private Dictionary<object, MemberInfo[]> ms = new Dictionary<object, MemberInfo[]>();

        /// <summary>
        /// Sealed, so derived classes cannot reorder start-up and can only fill in the abstract and
        /// virtual hooks. An exception from any step aborts the rest of Init, including starting
        /// any later thread.
        /// </summary>
        public sealed override void Init()
        {
            // Done first, so the handler is in place before any later step of Init runs.
            RegisterGetHandlers();

            //ghost组件模拟相关
            //注册好依赖接口，方便ghost组件模拟器获取数据
            GhostComponentUpdater.CartDefinition = this;
            // CartDefinition is a static slot holding the cart whose Init ran last, set before the
            // loop so each updater's Init can read it. GetFields without flags scans only public
            // fields.
            foreach (FieldInfo field in GetType().GetFields().Where(ff => ff.IsDefined(typeof(GhostComponentAttribute))))
            {
                var customAttribute = field.GetCustomAttribute<GhostComponentAttribute>();
                if (customAttribute != null)
                {
                    // An updater type that does not derive from GhostComponentUpdater is reported
                    // and skipped instead of failing the cast below.
                    if (!typeof(GhostComponentUpdater).IsAssignableFrom(customAttribute.updaterType))
                    {
                        Chronicle.Toast("fail to add ghost " + field.Name + ", updater type: " + customAttribute.updaterType.Name);
                        continue;
                    }
                    // upperIOName must name a public field of the concrete cart type; a property
                    // or non-public field of that name fails this check and the component is
                    // skipped.
                    if (GetType().GetField(customAttribute.upperIOName) ==null)
                    {
                        Chronicle.Toast("fail to add ghost " + field.Name + ", upperIOName: " + customAttribute.upperIOName);
                        continue;
                    }
                    //初始化update
                    var updater = (GhostComponentUpdater)Activator.CreateInstance(customAttribute.updaterType);
                    // Activator.CreateInstance needs a public parameterless constructor. Both
                    // names are assigned before Init, so the updater's Init can already use them.
                    updater.UpperIOName = customAttribute.upperIOName;
                    updater.ComponentName = field.Name;
                    updater.Init();
                    // Added only after its Init returns; an exception from an updater's Init
                    // propagates out of this Init and stops start-up.
                    GhostComponentUpdaters.Add(updater);
                    Chronicle.Toast(updater.GetType().Name + ", componentName: " + updater.ComponentName + ", upperIOName: " + updater.UpperIOName);
                }
            }

            //该线程用于ghost组件模拟
            new Thread(()=> {
                // emitted makes the start-up toast fire once, on the first pass in ghost mode,
                // instead of every 50 ms.
                bool emitted = false;
                while (true)
                {
                    // GhostMode is re-read every pass, so switching it at runtime starts or stops
                    // simulation. Outside ghost mode the extra 1000 ms below makes each idle pass
                    // about 1.05 s.
                    Thread.Sleep(50);
                    if (!GhostMode)
                    {
                        Thread.Sleep(1000);//ghost才需要完成ghost模拟，非ghost直接小睡一会，在此之前，需要尽可能完成ghost模拟器的初始化
                        continue;
                    }

                    if (!emitted)
                    {
                        emitted = true;
                        Chronicle.Toast(string.Format("ghost_component_update thread running, updaters={0}", GhostComponentUpdaters.Count), "ghost_component_update count");
                    }
                    // Wheel speeds are synced first in every pass; the updaters then run in the
                    // order Init registered them.
                    SyncGhostWheelSpeeds();
                    foreach (var updater in GhostComponentUpdaters)
                    {
                        updater.Update();
                    }
                }
            }){Name = "ghost_component_update"}.Start();


            //该线程用于检查是否存在IOimeout属性的IO对象 和 存在了多长时间
            new Thread(() => {
                // Every 200 ms, this loop lists the IO objects whose watched members differ from
                // their expected values and publishes the list as IOTimeOutInfo.
                while (true)
                {
                    // res is rebuilt from scratch each pass, so an object drops out of the list as
                    // soon as its members return to their watch values.
                    string res = "";

                    foreach (KeyValuePair<string, IOObject> objectPair in MedullaScriptEngine.Objects)
                    {
                        var detail = objectPair.Value;
                        var objectName = objectPair.Key;
                        
                        // ms caches the member list per object, so reflection runs once per object
                        // and later passes only read values; ms is used only by this thread.
                        if (!ms.TryGetValue(detail,out MemberInfo[] members))
                        {
                            // Gathers public static fields (inherited ones included through
                            // FlattenHierarchy), public instance fields and public properties,
                            // keeping only those marked IOObjectWatch.
                            members = (ms[detail] = detail.GetType().GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                                .Concat(detail.GetType().GetFields())
                                .Select(p => (MemberInfo)p)
                                .Concat(detail.GetType().GetProperties().Select(p => (MemberInfo)p))
                                .Where(p => p.IsDefined(typeof(IOObjectWatch)))
                                .ToArray());
                        }


                        // An object is listed when any watched member holds a non-null value that
                        // does not Equals its attribute's watchVal; a null value never flags. For
                        // example, a bool watched with watchVal true that reads false adds the
                        // object's name.
                        if (members.Select(p => new
                        {
                            p,val=((p is FieldInfo)?((FieldInfo)p).GetValue(detail):((PropertyInfo)p).GetValue(detail))
                        }).Where(pck=>pck.val!=null?!pck.val.Equals(pck.p.GetCustomAttribute<IOObjectWatch>().watchVal):false).ToArray().Any())
                        {
                            // Names are appended with a trailing separator, so two flagged objects
                            // A and B give "A; B; ".
                            res += objectName + "; ";
                        }
                    }

                    // Written only when the text differs, so an unchanged list causes no write to
                    // the monitored field.
                    if (IOTimeOutInfo!=res)
                    {
                        IOTimeOutInfo = res;
                    }

                    Thread.Sleep(200);
                }
            }){Name = "check-out-time-IO"}.Start();
            ChassisInit();
            

            CustomInit();
            // In ghost mode the preparation, CommunicationInit and CustomStartTasks steps are
            // skipped entirely and State stays at its previous value.
            if (!GhostMode)
            {
                // Ready is set before the link comes up, so a CommunicationInit that fails can
                // leave State at -1.
                ExecutePreparation();
                // State is already 0 here. The two console lines bracket CommunicationInit and
                // CustomStartTasks, so a missing "finish" line means one of them did not return.
                Console.WriteLine("CommunicationInit start");
                CommunicationInit();
                CustomStartTasks();
                Console.WriteLine("CommunicationInit finish");
            }

            // XInput is used only on Windows; elsewhere no Controller is created, no gamepad
            // thread starts, and the gamepad fields keep their defaults.
            bool useXInput = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            Controller xController = null;
            if (useXInput)
            {
                // Only the first XInput controller slot is polled.
                xController = new Controller(UserIndex.One);
            }

           
            if (useXInput)
            {
                new Thread(() =>
                {
                    if (useXInput)
                    {
                        while (true)
                        {
                            // While no controller is connected, both gamepad flags are cleared and
                            // the slot is rechecked once per second. Button and stick fields keep
                            // their last values from before the disconnect.
                            if (!xController.IsConnected)
                            {
                                GamepadConnected = false;
                                GamepadControlEnable = false;
                                Thread.Sleep(1000);
                                continue;
                            }

                            GamepadConnected = true;
                            // One GetState snapshot per pass, so every button and axis written
                            // below comes from the same reading.
                            var state = xController.GetState();

                            // Each button flag is a bit test on the Buttons mask; the Back button
                            // is reported as Select.
                            GamepadStartPressed = (state.Gamepad.Buttons & GamepadButtonFlags.Start) != 0;
                            GamepadSelectPressed = (state.Gamepad.Buttons & GamepadButtonFlags.Back) != 0;

                            GamepadDPadUpPressed = (state.Gamepad.Buttons & GamepadButtonFlags.DPadUp) != 0;
                            GamepadDPadDownPressed = (state.Gamepad.Buttons & GamepadButtonFlags.DPadDown) != 0;
                            GamepadDPadLeftPressed = (state.Gamepad.Buttons & GamepadButtonFlags.DPadLeft) != 0;
                            GamepadDPadRightPressed = (state.Gamepad.Buttons & GamepadButtonFlags.DPadRight) != 0;

                            GamepadAPressed = (state.Gamepad.Buttons & GamepadButtonFlags.A) != 0;
                            GamepadBPressed = (state.Gamepad.Buttons & GamepadButtonFlags.B) != 0;
                            GamepadXPressed = (state.Gamepad.Buttons & GamepadButtonFlags.X) != 0;
                            GamepadYPressed = (state.Gamepad.Buttons & GamepadButtonFlags.Y) != 0;

                            GamepadLeftShoulderPressed = (state.Gamepad.Buttons & GamepadButtonFlags.LeftShoulder) != 0;
                            GamepadRightShoulderPressed = (state.Gamepad.Buttons & GamepadButtonFlags.RightShoulder) != 0;

                            // Triggers range 0 to 255, so dividing by 255 gives 0.0 to 1.0; a
                            // trigger value of 128 reads about 0.502.
                            GamepadLeftTriggerVal = state.Gamepad.LeftTrigger / 255.0f;
                            GamepadRightTriggerVal = state.Gamepad.RightTrigger / 255.0f;

                            // Thumb axes are signed 16-bit values, so dividing by 32767 gives
                            // about -1.0 to 1.0, with -32768 giving about -1.00003.
                            float stickLX = state.Gamepad.LeftThumbX / 32767.0f;
                            float stickLY = state.Gamepad.LeftThumbY / 32767.0f;
                            float stickRX = state.Gamepad.RightThumbX / 32767.0f;
                            float stickRY = state.Gamepad.RightThumbY / 32767.0f;

                            // Inside the dead zone a value becomes exactly 0, and outside it
                            // passes through unchanged, so output jumps from 0 to 0.05 at the
                            // edge. A raw 3277 reads about 0.1000, while 1500 (0.0458) reads 0.
                            GamepadLeftJoystickValX = Math.Abs(stickLX) < JoystickDeadZone ? 0.0f : stickLX;
                            GamepadLeftJoystickValY = Math.Abs(stickLY) < JoystickDeadZone ? 0.0f : stickLY;
                            GamepadRightJoystickValX = Math.Abs(stickRX) < JoystickDeadZone ? 0.0f : stickRX;
                            GamepadRightJoystickValY = Math.Abs(stickRY) < JoystickDeadZone ? 0.0f : stickRY;

                            GamepadLeftJoystickPressed = (state.Gamepad.Buttons & GamepadButtonFlags.LeftThumb) != 0;
                            GamepadRightJoystickPressed = (state.Gamepad.Buttons & GamepadButtonFlags.RightThumb) != 0;

                            // Polls about every 50 ms while a controller is connected.
                            Thread.Sleep(50);
                        }
                    }
                }){}.Start();
            }


            if (UseTransmitter)
            {
                // This one TransmitterCommunication instance is reused for every pass and
                // reconnect attempt of the thread.
                TransmitterCommunication Transmitter = new TransmitterCommunication();
                new Thread(() =>
                {
                    while (true)
                    {
                        // 检查连接状态，如果未连接则尝试初始化和重连。
                        // Check connection status, if not connected, try to initialize and reconnect.
                        if (!Transmitter.InitializeTransmitter(TransmitterCOMNum, 115200))
                        {
                            // A failure clears both flags and waits 1 s. InitializeTransmitter is
                            // called at the start of every pass at 115200 baud, not only after a
                            // failure.
                            TransmitterConnected = false;
                            TransmitterControlEnable = false;
                            Thread.Sleep(1000);
                            continue;
                        }
                        TransmitterConnected = true;


                        // --- 数据接收与解析部分 ---
                        // --- Data Receiving and Parsing Section ---
                        byte[] stateBytes = Transmitter.ReadCompleteFrame(1000);

                        // The parser reads indices up to 16, so a null read or a frame shorter
                        // than 17 bytes is logged with its length and skipped, retrying after 10
                        // ms.
                        if (stateBytes == null || stateBytes.Length < 17)
                        {
                            Chronicle.Toast("stateBytes: " + (stateBytes?.Length.ToString() ?? "null"), "transmitter");
                            Thread.Sleep(10);
                            continue;
                        }

                        // Passing the later byte first to BitConverter.ToInt16 makes stateBytes[5]
                        // the high byte on a little-endian host; bytes 0x04 and 0x00 give 0x0400,
                        // which is 1024.
                        Transmitter_T3 = BitConverter.ToInt16(new byte[] { stateBytes[6], stateBytes[5] }, 0);
                        // SA is true only for one exact byte pair in bytes 9 and 10; any other
                        // pair, including a half match, reads false.
                        Transmitter_SA = stateBytes[9] == 0x01 && stateBytes[10] == 0x61;
                        // The first byte picks the case and the guard checks the second, so a
                        // matching first byte with the wrong second byte falls through to Unknown.
                        Transmitter_SB = stateBytes[11] switch
                        {
                            0x01 when stateBytes[12] == 0x61 => TransmitterState.Mode0,// SB0
                            0x04 when stateBytes[12] == 0x00 => TransmitterState.Mode1,// SB1
                            0x06 when stateBytes[12] == 0x9E => TransmitterState.Mode2,// SB2
                            _ => TransmitterState.Unknown // 未知状态 未知
                        };
                        // SC stores 1, 2 or 3, one higher than the SC0 to SC2 labels, and -1 for
                        // an unrecognised pair.
                        Transmitter_SC = stateBytes[13] switch
                        {
                            0x01 when stateBytes[14] == 0x61 => 1,// SC0
                            0x04 when stateBytes[14] == 0x00 => 2,// SC1
                            0x06 when stateBytes[14] == 0x9E => 3,// SC2
                            _ => -1 // 未知状态 未知
                        };
                        // SD recognises only two pairs, so it is Mode0, Mode1 or Unknown and never
                        // Mode2.
                        Transmitter_SD = stateBytes[15] switch
                        {
                            0x01 when stateBytes[16] == 0x61 => TransmitterState.Mode0,// SD0
                            0x06 when stateBytes[16] == 0x9E => TransmitterState.Mode1,// SD1
                            _ => TransmitterState.Unknown // 未知状态 未知
                        };

                        // The stick channels use the same high-byte-first layout: left X from
                        // bytes 7 and 8, right Y from 3 and 4, right X from 1 and 2.
                        TransmitterLeftJoystickValXRaw = BitConverter.ToInt16(new byte[] { stateBytes[8], stateBytes[7] }, 0);
                        TransmitterRightJoystickValYRaw = BitConverter.ToInt16(new byte[] { stateBytes[4], stateBytes[3] }, 0);
                        TransmitterRightJoystickValXRaw = BitConverter.ToInt16(new byte[] { stateBytes[2], stateBytes[1] }, 0);

                        // Right-stick values are mapped so raw 1024 gives 0. Above it the result
                        // is negative with divisor 671, below it positive with divisor 670: raw
                        // 1695 gives -1.0 and raw 354 gives 1.0. The raw fields are floats, so
                        // fractions are kept, and nothing clamps values beyond that span.
                        if (TransmitterRightJoystickValYRaw >= 1024)
                        {
                            TransmitterRightJoystickValY = -(TransmitterRightJoystickValYRaw - 1024)/671;
                        }
                        else
                        {
                            TransmitterRightJoystickValY = (1024 - TransmitterRightJoystickValYRaw)/670;
                        }

                        if (TransmitterRightJoystickValXRaw >= 1024)
                        {
                            TransmitterRightJoystickValX = -(TransmitterRightJoystickValXRaw - 1024)/671;
                        }
                        else
                        {
                            TransmitterRightJoystickValX = (1024 - TransmitterRightJoystickValXRaw)/670;
                        }

                        // Left X uses the opposite sign: raw 1360 gives about 0.501 here but about
                        // -0.501 on the right-stick channels.
                        if (TransmitterLeftJoystickValXRaw >= 1024)
                        {
                            TransmitterLeftJoystickValX = (TransmitterLeftJoystickValXRaw - 1024)/671;
                        }
                        else
                        {
                            TransmitterLeftJoystickValX = -(1024 - TransmitterLeftJoystickValXRaw)/670;
                        }

                        // Called after every field of this frame has been updated and before the
                        // log toasts, so an override sees the whole frame at once.
                        TransmitterCustom();

                        // These toasts run for every accepted frame, including a hex dump of the
                        // full frame.
                        Chronicle.Toast($"{TransmitterRightJoystickValYRaw}  {TransmitterRightJoystickValY}", "RightY: ");
                        Chronicle.Toast($"{TransmitterRightJoystickValXRaw}  {TransmitterRightJoystickValX}", "RightX: ");
                        Chronicle.Toast($"{TransmitterLeftJoystickValXRaw}  {TransmitterLeftJoystickValX}", "LeftX: ");
                        Chronicle.Toast($"{Transmitter_T3}", "T3: ");
                        Chronicle.Toast($"{BitConverter.ToString(stateBytes).Replace("-", " ")}", "接收: ");

                        Thread.Sleep(10);
                    }
                }).Start();
            }

            // Printed once all threads have been started; they keep running after Init returns.
            Console.WriteLine("cart Init finish");
        }

        /// <summary>
        /// 控制运行状态至初始化完成。
        /// </summary>
        public void ExecutePreparation()
        {
            //工控备份或服务启动后，工控停过电等情况，运动系统前面的硬件也已上电，就可以不做IO初始化了，直接将车辆状态切到自动初始化完成。
            //为什么这样修改：出问题的原因是工控机和硬件同时上电，工控机启动时间好久，在发送ini参数时，电机模块还没启动完成。
            this.State = 0;
        }



        /// <summary>
        /// The /setCartProperty handler always returns a status string instead of throwing, whether
        /// the update succeeds or not.
        /// </summary>
        public void RegisterGetHandlers()
        {
            PicoHttpServer.AddGetHandler<CartPropertyChangeRequest, string>(
                "/setCartProperty",
                new CartPropertyChangeRequest("ChargePort", "true"),
                query =>
                {
                    Console.WriteLine("收到setCartProperty：" + query.FieldName + "  = " + query.Value);
                    string fieldName = query.FieldName;
                    string value = query.Value;

                    // Both values are required, so no field can be set to an empty string through
                    // this handler.
                    if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(value))
                    {
                        return "Missing fieldName or value";
                    }

                    // 获取 CartActivation 类中与 fieldName 匹配的字段
                    FieldInfo field = GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.Instance);

                    // The lookup is by exact, case-sensitive name over public and non-public
                    // instance fields. Properties are never found, and private fields declared in
                    // a base class such as this one are not returned for the derived type.
                    if (field == null)
                    {
                        return $"Property '{fieldName}' not found in class '{GetType().Name}'";
                    }

                    // Convert.ChangeType parses with the current culture: "true" or "True" set a
                    // bool but "1" does not, and a value like "0.5" depends on the decimal
                    // separator. Enum fields such as Transmitter_SB cannot be converted this way
                    // and end in the catch.
                    try
                    {
                        // 将字符串值转换为字段类型
                        object convertedValue = Convert.ChangeType(value, field.FieldType);

                        // 设置字段的值
                        field.SetValue(this, convertedValue);
                        // The success message echoes the input text, not the converted value.
                        return $"Property '{fieldName}' was successfully updated to '{value}'";
                    }
                    catch (Exception ex)
                    {
                        // Any failure happens before or during SetValue, so the field keeps its
                        // previous value and the exception message is returned.
                        return $"Failed to update property '{fieldName}': {ex.Message}";
                    }
                }
            );
        }

        /// <summary>
        /// Hook called by the ghost thread at the start of every pass in ghost mode, before the
        /// updaters run; the default does nothing.
        /// </summary>
        protected virtual void SyncGhostWheelSpeeds()
        {
            
        }

        /// <summary>
        /// Hook called by the transmitter thread after each accepted frame has been parsed into the
        /// Transmitter fields; the default does nothing.
        /// </summary>
        public virtual void TransmitterCustom()
        {
        }

        #endregion

    }
}
