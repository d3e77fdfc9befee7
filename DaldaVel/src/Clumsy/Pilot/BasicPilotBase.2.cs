/*
 * Abstract pilot base that turns a vehicle's IO fields into running background loops. Init is
 * sealed: it calls the subclass hooks and loads conf through AutoAvoidance. It then starts threads
 * that publish the ghost pose through DetourInterface.locationGetter, mirror the chassis speed
 * into ClumsySpeedX/Y/W with dead bands, reload conf every 50 ms, and refresh both QR readers
 * every 20 ms. When the config enables them, it also starts lidar and camera avoidance,
 * relocalization, heartbeat, skid and gyro checks. These loops share the public fields and the
 * static Chassis without locks, each reading whatever the others last wrote.
 */
using System;
using System.Net.Http;
using System.Numerics;
using System.Reflection;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using CommonUsage;
using CommonUsage.Chassis;
using FundamentalLib;
using FundamentalLib.Utilities;
using DaldaVel.Clumsy.HighLevelSecurity;
using static DaldaVel.Commons.LadderLogic;
using Medulla;

namespace DaldaVel.Clumsy.Pilot
{
    /// <summary>
    /// Subclasses supply the config, chassis layout, ghost motion model and QR handling through the
    /// abstract members; the attributed public fields are the shared state that every loop below
    /// reads and writes.
    /// </summary>
    public abstract class BasicPilotBase : PilotBase
    {
        #region basic io
        /// <summary>
        /// Defaults to true, so unless it is switched off the ghost loop in Init publishes x, y, th
        /// as the cart location from the start.
        /// </summary>
        [AsLowerIO(desc = "是否启用幽灵模式")] public bool GhostMode = true;
        [AsLowerIO(desc = "是否启用纯二维码模式")] public bool QrMode = false;
        [FieldMember(desc = "是否在二维码路径中", upload = true)] public bool InQrTrack = false;
        [FieldMember(desc = "是否在磁条路径中", upload = true)] public bool InMagTrack = false;
        /// <summary>
        /// x, y, th form the ghost pose: every 50 ms the ghost loop passes them to DefineGhostLogic
        /// and stores the returned pose, and the built-in locationGetter returns them.
        /// </summary>
        [FieldMember(desc = "幽灵车/二维码车x", upload = true)] public float x;
        [FieldMember(desc = "幽灵车/二维码车y", upload = true)] public float y;
        [FieldMember(desc = "幽灵车/二维码车th", upload = true)] public float th;
        [AsUpperIO(desc = "交管管控中")] public bool TrafficControl = false;
        /// <summary>
        /// Passed by reference into LidarAvoidance, so the lidar loop writes the speed limit
        /// straight into this field; the manual-avoidance loop sends its value to a local HTTP
        /// endpoint.
        /// </summary>
        [AsUpperIO(desc = "车辆限速", upload = true)] public float ThresSpeed = 1f;
        [AsLowerIO(desc = "平滑车辆限速")] public float SendThresSpeed = 1f;
        [AsLowerIO(desc = "电流。", upload = true)] public float ElectricCurrent;
        [AsLowerIO(desc = "电压。", upload = true)] public float Voltage;
        [AsLowerIO(desc = "报警等级。", upload = true)] public int AlarmLevel = -1;
        [AsLowerIO(desc = "报警内容。", upload = true)] public string AlarmInfo = "";
        [AsLowerIO(desc = "车辆底盘运行模式。0自动，1手动，2移车。", upload = true)] public int ChassisMode;
        [AsUpperIO(desc = "当前避障区域选择")] public int AreaChoose = 0;
        [AsUpperIO(desc = "IO避障区域选择")] public int IOObstacleArea = 63;
        [AsUpperIO(desc = "Clumsy打开充电口", upload = true)] public bool OpenChargeByClumsy = false;
        [AsLowerIO(desc = "载货状态")] public bool GoodDetector;
        [AsUpperIO(desc = "屏蔽IO避障")] public bool ShieldIOObstacle;
        [AsLowerIO(desc = "复位按钮。")] public bool ResetPressed;
        [AsLowerIO(desc = "电量数值，范围0~100。", upload = true)] public float Soc = 100;
        [AsLowerIO(desc = "启动/暂停", upload = true)] public bool Start;
        [AsLowerIO(desc = "使用lessTag")] public bool UseLessTag;
        [AsLowerIO(desc = "屏蔽避障")] public bool ShieldObstacle;
        /// <summary>
        /// CarLength, CarWidth, StopDistance and SlowDistance use -1 to mean "not set"; the
        /// avoidance lambdas then fall back to the matching conf values, e.g. CarLength -1 yields
        /// conf.EmptyCartLength.
        /// </summary>
        [FieldMember(desc = "车体长度")] public float CarLength = -1;
        [FieldMember(desc = "车体宽度")] public float CarWidth = -1;
        [AsUpperIO(desc = "二维码丢失报警")] public bool LoseQr;
        [AsUpperIO(desc = "磁条丢失报警")] public bool LoseMag;
        [AsUpperIO(desc = "偏离路径报警", timeOutReset = true)] public bool LargeTrackingErr;
        [AsLowerIO(desc = "初始化完成")] public int State = -1;
        [AsUpperIO(desc = "调度暂停", upload = true)] public int ISRelease;
        [AsLowerIO(desc = "车辆上下线命令", upload = true)] public int SendOnlineCommand = 0;
        [AsUpperIO(desc = "定位不安全暂停", upload = true)] public bool RiskPositionPause;
        [AsUpperIO(desc = "定位不安全报警", upload = true)] public bool RiskPositionAlarm;
        [AsUpperIO(desc = "定位不安全减速")] public bool RiskPositionSlow;
        [AsLowerIO(desc = "车辆手动X线速度")] public float ManualSpeedX;
        [AsLowerIO(desc = "车辆手动Y线速度")] public float ManualSpeedY;
        [AsLowerIO(desc = "车辆手动W角速度")] public float ManualSpeedW;
        [AsLowerIO(desc = "是否Clumsy控制")] public bool ClumsyControl;
        /// <summary>
        /// ActualSpeedX/Y/W are assigned directly only in SkidDetect, rounded to one decimal, so
        /// they stay 0 unless UseSkidDetector starts that thread; the relocalization IsMoving check
        /// depends on them.
        /// </summary>
        [FieldMember(desc = "车辆实际X方向线速度")] public float ActualSpeedX;
        [FieldMember(desc = "车辆实际Y方向线速度")] public float ActualSpeedY;
        [FieldMember(desc = "车辆实际W角速度")] public float ActualSpeedW;
        [FieldMember(desc = "遥控车辆实际X方向线速度")] public float RemoteSpeedX;
        [FieldMember(desc = "遥控车辆实际Y方向线速度")] public float RemoteSpeedY;
        [FieldMember(desc = "遥控车辆实际W角速度")] public float RemoteSpeedW;
        [AsUpperIO(desc = "上读码器tag")] public int TopQrTag = -1;
        [AsLowerIO(desc = "上读码器tag:下位信息")] public int TopQrTagLower = -1;
        [AsLowerIO(desc = "上读码器x")] public float TopQrX = -1;
        [AsLowerIO(desc = "上读码器y")] public float TopQrY = -1;
        [AsLowerIO(desc = "下读码器th")] public float TopQrTh = -1;
        [AsUpperIO(desc = "下读码器tag", upload = true)] public int DownQrTag = -1;
        [AsLowerIO(desc = "下读码器tag:下位信息")] public int DownQrTagLower = -1;
        [AsLowerIO(desc = "下读码器x")] public float DownQrX = -1;
        [AsLowerIO(desc = "下读码器y")] public float DownQrY = -1;
        [AsLowerIO(desc = "下读码器th")] public float DownQrTh = -1;
        [AsUpperIO(desc = "下二维码数据有效", upload = true)] public bool DownQrValid = false;
        [AsUpperIO(desc = "下二维码坐标x(车体坐标系)", upload = true)] public float DownQrXInCar = -1;
        [AsUpperIO(desc = "下二维码坐标y(车体坐标系)", upload = true)] public float DownQrYInCar = -1;
        [AsUpperIO(desc = "下二维码坐标th(车体坐标系)", upload = true)] public float DownQrThInCar = -1;
        [AsUpperIO(desc = "上二维码数据有效", upload = true)] public bool TopQrValid = false;
        [AsUpperIO(desc = "上二维码坐标x(车体坐标系)", upload = true)] public float TopQrXInCar = -1;
        [AsUpperIO(desc = "上二维码坐标y(车体坐标系)", upload = true)] public float TopQrYInCar = -1;
        [AsUpperIO(desc = "上二维码坐标th(车体坐标系)", upload = true)] public float TopQrThInCar = -1;
        [AsLowerIO(desc = "使用lessTag")] public bool UseQr = false;
        [AsLowerIO(desc = "是否运动中")] public bool IsMoving = false;
        [AsLowerIO(desc = "手动屏蔽避障")] public bool ManualShieldObstacle = false;
        [AsUpperIO(desc = "小车上下线状态,1上线，2 掉线", upload = true)] public int CarSchedule = 0;
        public bool GroundCameraDisconnectAlarm = false; //地感相机掉线报警。
        [AsUpperIO(desc="打滑报警")]public bool SkidError;
        [FieldMember(desc="磁导航分岔")]public int MagnetChoose;
        /// <summary>
        /// Filled every 50 ms from Chassis.GetCarSpeed(false), with small values zeroed; the
        /// avoidance loops use these as the command speed while ClumsyControl is true.
        /// </summary>
        [AsUpperIO(desc = "车辆Clumsy-X方向线速度")] public float ClumsySpeedX = 0;
        [AsUpperIO(desc = "车辆Clumsy-Y方向线速度")] public float ClumsySpeedY = 0;
        [AsUpperIO(desc = "车辆Clumsy-W角速度")] public float ClumsySpeedW = 0;
        [FieldMember(desc="避障停止区")]public float StopDistance = -1;
        [FieldMember(desc="避障减速区")]public float SlowDistance = -1;
        /// <summary>
        /// Once heartbeat checking has started, ProcessHeartBeat writes this back to 0 on every
        /// pass, so a value of 1 seen later means a fresh beat written since the previous pass.
        /// </summary>
        [AsUpperIO(desc="调度系统心跳", timeOutReset = true)]public int SimpleSignal = 0;
        [AsUpperIO(desc="调度失联")]public bool LoseSimpleConnection = false;
        [AsUpperIO(desc="打断动作", upload = true)]public bool InterruptAction = false;
        [AsLowerIO(desc="手动模式激光避障区域")]public int ManualModeArea = 0;
        [AsUpperIO(desc="启动中")]public bool StartingMission = false;
        [AsLowerIO(desc="底盘最大速度")]public float ChassisMaxSpeed;
        [AsLowerIO(desc="陀螺仪角度")]public float GyrosTh = 0f;
        [AsUpperIO(desc="陀螺仪数据报警")]public bool GyrosError;
        [AsUpperIO(desc = "运控报警: 距离偏离报警阈值")] public float BaisAlarmValue = 100f;
        [AsUpperIO(desc = "运控报警: 角度偏离报警阈值")] public float DthAlarmValue = 5f;
        /// <summary>
        /// Passed by reference to the camera avoidance loop, which writes its slowdown factor here.
        /// </summary>
        [AsUpperIO(desc = "车辆其他限速", upload = true)] public float OtherSpeedFac = 1f;
        /// <summary>
        /// Only appended to by the camera avoidance callback; a status already contained in the
        /// string, even as a substring, is not appended again.
        /// </summary>
        [AsUpperIO(desc = "避障状态")] public string AvoidanceStatus = "";
        [AsLowerIO(desc="屏蔽相机避障")]public bool ShieldCameraObstacle;
        [AsUpperIO(desc = "当前相机避障区域选择")] public int CameraAreaChoose = 0;
        #endregion

        /// <summary>
        /// First assigned in AutoAvoidance and then reloaded every 50 ms by the speed loop; the
        /// avoidance, relocalization and detector lambdas read conf at call time, so they see the
        /// latest reload.
        /// </summary>
        private BasicPilotConfig conf = null;
        private bool _heartBeatRunning = false;
        /// <summary>
        /// When non-null, the ghost loop installs this delegate as DetourInterface.locationGetter
        /// in place of the built-in getter that returns x, y, th.
        /// </summary>
        public Func<Location> CustomLocationGetter = null; // 自定义取货:  customLocationGetter可重新定义车体的自主位置

        /// <summary>
        /// The LastMoveTime value SecurityCheck last acted on; comparing against it limits the
        /// DriveStop toast to once per new chassis move timestamp.
        /// </summary>
        private DateTime _chassisLastMoveTime = DateTime.MinValue;
        /// <summary>
        /// Static, so one chassis is shared by every instance; the speed, skid and gyro loops
        /// dereference it without a null check, so it must be set before those threads run.
        /// </summary>
        public static AbstractChassis Chassis;
        public abstract BasicPilotConfig GetConfig();
        public abstract void DefineChassisLayout();
        public abstract (float, float, float) DefineGhostLogic(Painter painter, float x, float y, float th);
        /// <summary>
        /// Called every 20 ms by the QR-Update thread, first for the top reader (true) and then for
        /// the bottom one (false); the tuple is stored as valid flag, x, y, th in car coordinates,
        /// and tag.
        /// </summary>
        public abstract (bool, float, float, float, int) UpdateTagFunc(bool isUp, bool setCamCenter = false);
        /// <summary>
        /// Ticks taken right after each ghost update and returned in every Location the built-in
        /// getter creates.
        /// </summary>
        private long _tick;


        /// <summary>
        /// Runs once for the type, before its first use, and copies the two named assemblies out of
        /// the embedded resources.
        /// </summary>
        static BasicPilotBase()
        {
            Utilities.CopyFileFromEmbeddedResources("MathNet.Numerics.dll");
            Utilities.CopyFileFromEmbeddedResources("NetTopologySuite.dll");
        }
        //安规模块初始化
        private void AutoAvoidance()
        {
            // This is the first assignment of conf in Init, so AutoAvoidance must run before
            // anything that reads conf, including CameraAvoidance and the feature flags.
            conf = GetConfig();
            if (conf.UseAutoAvoidance)
            {
                new Thread(() =>
                {
                    // Each property is a delegate the avoidance loop evaluates, so it sees live
                    // field values. Command speed source: ClumsyControl selects ClumsySpeed;
                    // otherwise ChassisMode 0 selects ManualSpeed and any other mode selects
                    // RemoteSpeed. Avoidance is shielded if any of the three shield flags is set.
                    MultiWheelAutoAvoidance ma = new MultiWheelAutoAvoidance()
                    {
                        SendVx = () => !ClumsyControl ? ChassisMode == 0 ? ManualSpeedX : RemoteSpeedX : ClumsySpeedX,
                        SendVy = () => !ClumsyControl ? ChassisMode == 0 ? ManualSpeedY : RemoteSpeedY : ClumsySpeedY,
                        SendW = () => !ClumsyControl ? ChassisMode == 0 ? ManualSpeedW : RemoteSpeedW : ClumsySpeedW,
                        AreaChoose = () => ChassisMode == 1 ? ManualModeArea : AreaChoose,
                        CartLength = () => CarLength == -1 ? conf.EmptyCartLength : CarLength,
                        CartWidth = () => CarWidth == -1 ? conf.EmptyCartWidth : CarWidth,
                        SlowDistance = () => SlowDistance == -1 ? conf.ObstacleSlowDistance : SlowDistance,
                        StopDistance = () => StopDistance == -1 ? conf.ObstacleStopDistance : StopDistance,
                        TargetSpeed = () => conf.TargetSpeed,
                        InflationFactor = () => conf.CoefficientOfExpansion,
                        RotateSlowFac = () => conf.RotateSlowFac,
                        RotateStopFac = () => conf.RotateStopFac,
                        ShieldObstacle = () => ShieldObstacle || ManualShieldObstacle || conf.ShieldAutoObstacle,
                        SlowPow = () => conf.SlowPow,
                        ObstacleStopDec = () => conf.ObstacleStopDec,
                        GhostMode = () => GhostMode,
                        RecoveryTime = () => conf.ObstacleRecoveryTime,
                        Starting = (starting) => StartingMission = starting,
                        MaxSpeed = ()=>Chassis.MaxSpeed
                    };
                    // Runs on this thread; ThresSpeed is passed by reference so the limit lands in
                    // the field without a return value.
                    ma.LidarAvoidance(conf.LidarName, ref ThresSpeed);
                }).Start();
            }
        }
        private void CameraAvoidance()
        {
            // Depends on conf having been loaded by AutoAvoidance; if conf is null, camera
            // avoidance is simply not started.
            if (conf != null && conf.UseCameraAvoidance)
            {
                new Thread(() =>
                {
                    // Unlike the lidar setup, the command speed never uses RemoteSpeed: it is
                    // manual unless ClumsyControl is set. In ChassisMode 1 the area selector is
                    // -1; otherwise it is CameraAreaChoose.
                    Camera3DAvoidance ca = new Camera3DAvoidance()
                    {
                        SendVx = () => !ClumsyControl ? ManualSpeedX : ClumsySpeedX,
                        SendVy = () => !ClumsyControl ? ManualSpeedY : ClumsySpeedY,
                        SendW = () => !ClumsyControl ? ManualSpeedW : ClumsySpeedW,
                        AreaChoose = () => ChassisMode==1?-1:CameraAreaChoose,
                        TargetSpeed = () => conf.TargetSpeed,
                        ShieldObstacle = () =>
                        {
                            if (ShieldObstacle || ShieldCameraObstacle)
                                return true;
                            else
                                return false;
                        },
                        RecoveryTime = () => conf.ObstacleRecoveryTime,
                        MaxSpeed = () => Chassis.MaxSpeed,
                        AvoidanceStatus = (avoidanceStatus) => AvoidanceStatus += !AvoidanceStatus.Contains(avoidanceStatus)? avoidanceStatus : "",
                    };
                    // OtherSpeedFac is passed by reference, so this loop writes its speed factor
                    // directly into that field.
                    ca.CameraAvoidance(ref OtherSpeedFac);
                }).Start();
            }
        }



        /// <summary>
        /// Empty virtual hooks that Init calls in the order EnableVDA5050, EnableQrPosition,
        /// StandardInit, after starting alarm reset and before the background loops.
        /// </summary>
        public virtual void EnableVDA5050()
        {

        }
        public virtual void EnableQrPosition()
        {

        }
        public virtual void StandardInit()
        {
        }
        /// <summary>
        /// Called every 500 ms by the heartbeat thread. Monitoring begins only after SimpleSignal
        /// has been seen as 1, through the first TriggerOnce setting _heartBeatRunning. The second
        /// TriggerOnce gets SimpleSignal == 0 together with conf.LoseConnectionTime; its callback
        /// is the only direct assignment of true to LoseSimpleConnection.
        /// </summary>
        public void ProcessHeartBeat()
        {
            TriggerOnce(SimpleSignal == 1 && !_heartBeatRunning, 100, () => _heartBeatRunning = true); //启用心跳
            if (_heartBeatRunning)
            {
                TriggerOnce(SimpleSignal == 0, conf.LoseConnectionTime, () => LoseSimpleConnection = true);
                // Clearing after the check means a beat counts only if SimpleSignal has been
                // written to 1 again since the previous pass.
                SimpleSignal = 0;
            }
        }
        /// <summary>
        /// Sealed, so subclasses cannot override it and can customise only through the abstract and
        /// virtual hooks it calls; later steps read conf, which earlier steps load.
        /// </summary>
        public sealed override void Init()
        {
            ClumsyLib.Capture();
            DefineChassisLayout();

            #region 安规模块初始化：

            AutoAvoidance();
            // Must follow AutoAvoidance because it tests conf, which AutoAvoidance loads.
            CameraAvoidance();

            #endregion
            CAlarmReset();
            EnableVDA5050();
            EnableQrPosition();
            StandardInit();
            // Ghost loop. While QrMode or InQrTrack is set, it idles every 50 ms without touching
            // locationGetter. With GhostMode on, it republishes the getter and advances the pose
            // every 50 ms. Otherwise it clears the painter, removes the getter and checks again
            // each second.
            new Thread(() =>
            {
                var ghostPainter = UI.GetPainter("Ghost-Painter");
                while (true)
                {
                    if (QrMode || InQrTrack) { Thread.Sleep(50); continue; }
                    if (GhostMode)
                    {
                        // The getter is reinstalled on every pass, so setting or clearing
                        // CustomLocationGetter takes effect within about 50 ms.
                        if(CustomLocationGetter == null)
                            DetourInterface.locationGetter = () =>
                            {
                                return new Location()
                                {
                                    x = x,
                                    y = y,
                                    th = th,
                                    tick = _tick
                                };
                            };
                        else
                        {
                            DetourInterface.locationGetter = CustomLocationGetter;
                        }
                        ghostPainter.Clear();
                        (x, y, th) = DefineGhostLogic(ghostPainter, x, y, th);
                        // Stamped after the pose update, so the tick matches the pose just
                        // written.
                        _tick = DateTime.Now.Ticks;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        ghostPainter.Clear();
                        DetourInterface.locationGetter = null;
                        Thread.Sleep(1000);
                    }
                }
            })
            { Name = "Ghost-Location-Update" }.Start();
            // Speed mirror loop: every 50 ms it copies the chassis speed into ClumsySpeed and
            // applies dead bands of 0.01 for X, 0.05 for Y and 0.1 for W. For example, Vx 0.008
            // becomes 0 while 0.02 is kept.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(50);
                    // Copied to a local so that one read of the static field serves the whole
                    // pass.
                    AbstractChassis chassis = Chassis;
                    AbstractChassis.CarSpeed speed = chassis.GetCarSpeed(false);
                    ClumsySpeedX = speed.Vx;
                    ClumsySpeedY = speed.Vy;
                    ClumsySpeedW = speed.Vw;
                    if (Math.Abs(ClumsySpeedW) < 0.1)
                        ClumsySpeedW = 0;
                    if (Math.Abs(ClumsySpeedY) < 0.05)
                        ClumsySpeedY = 0;
                    if (Math.Abs(ClumsySpeedX) < 0.01)
                        ClumsySpeedX = 0;
                    // This reload is what lets config edits reach the avoidance and detector
                    // lambdas, which read conf on every call.
                    conf = GetConfig();
                }
            })
            { Name = "Car-SendSpeed-Update" }.Start();
            RegisterGetHandlers();

            #region relocateion：
            // Enabled only in ChassisMode 0. The callbacks write RiskPositionAlarm,
            // RiskPositionSlow and RiskPositionPause, and motion is judged from the ActualSpeed
            // fields, which SkidDetect fills.
            if (conf.OutMapEnable)
            {
                new RelocalizationManager()
                {
                    Enable = () => ChassisMode == 0, //手动/移车状态下，认为底图没有影响。
                    RiskValueStopThreshold = () => conf.GroundLossThreshold,//地感导航丢失的风险阈值。
                    RiskValueSlowThreshold = () => conf.RiskSlowdownThreshold,
                    LastLocationSetpErrorValue = () => conf.LaserLossThreshold, //最近两次定位距离大的阈值。
                    IsMoving = () => ActualSpeedX != 0 || ActualSpeedY != 0 || ActualSpeedW != 0,
                    IsPositionRisk = (risk) => RiskPositionAlarm = risk,
                    IsRiskSlow = (risk_slow) => RiskPositionSlow = risk_slow,
                    IsRelocalizing = (ir) => RiskPositionPause = ir
                }.StartRelocalization();
            }
            #endregion

            #region 设置激光雷达的Threshold:

            // Manual avoidance loop, every 100 ms. Outside ClumsyControl it applies the manual
            // stop and slow distances and sends ThresSpeed to a local HTTP endpoint. Under
            // ClumsyControl it copies the current distances into lastStopDistance and
            // lastSlowDistance, which are written back when ClumsyControl becomes true again.
            if (conf.UseManualContorolAvoidance)
            {
                new Thread(() =>
                {
                    HttpClient http = new HttpClient()
                    {
                        Timeout = TimeSpan.FromSeconds(2)
                    };
                    float lastStopDistance = 0;
                    float lastSlowDistance = 0;
                    while (true)
                    {
                        try
                        {
                            // The two TriggerOnce calls get opposite conditions: the first applies
                            // the configured manual distances, the second restores the saved ones.
                            TriggerOnce(!ClumsyControl, 10, () =>
                            {
                                StopDistance = conf.ManualAutoAvoidcaneStopDistance;
                                SlowDistance = conf.ManualAutoAvoidcaneSlowDistance;
                            });
                            TriggerOnce(ClumsyControl, 10, () =>
                            {
                                StopDistance = lastStopDistance;
                                SlowDistance = lastSlowDistance;
                            });
                            if (!ClumsyControl)
                            {
                                // The request task is discarded, so the loop does not wait for the
                                // reply; the client timeout is two seconds.
                                _ = http.GetStringAsync(
                                    $"http://127.0.0.1:8007/setCartProperty?FieldName=AvoidanceThresSpeed&Value={ThresSpeed}");
                            }
                            else
                            {
                                lastStopDistance = StopDistance;
                                lastSlowDistance = SlowDistance;
                            }
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("medulla8007接口调用失败");
                        }
                        Thread.Sleep(100);
                    }
                }).Start();
            }
            #endregion

            #region Simple:调度失联判断
            // Heartbeat thread: every 500 ms it first clears LoseSimpleConnection if a beat is
            // present, then calls ProcessHeartBeat. This order matters because ProcessHeartBeat
            // zeroes SimpleSignal once monitoring is running.
            if (conf.UseSimpleDetector)
            {
                new Thread(() =>
                {
                    while (true)
                    {
                        Thread.Sleep(500);
                        if (SimpleSignal == 1 && LoseSimpleConnection)
                            LoseSimpleConnection = false;
                        ProcessHeartBeat();
                    }
                }).Start();
            }
            #endregion
            #region 二维码更新
            // QR refresh every 20 ms, top reader first and then bottom. Each result goes to locals
            // before being copied, so a throw inside UpdateTagFunc(true) leaves both readers'
            // fields unchanged for that pass, while a throw in the bottom call leaves only the top
            // updated.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(20);
                    try
                    {
                        (bool _TopQrValid, float _TopQrXInCar, float _TopQrYInCar, float _TopQrThInCar, int _TopQrTag) =
                            UpdateTagFunc(true);
                        TopQrValid = _TopQrValid;
                        TopQrXInCar = _TopQrXInCar;
                        TopQrYInCar = _TopQrYInCar;
                        TopQrThInCar = _TopQrThInCar;
                        TopQrTag = _TopQrTag;
                        (bool _DownQrValid, float _DownQrXInCar, float _DownQrYInCar, float _DownQrThInCar, int _DownQrTag) =
                            UpdateTagFunc(false);
                        DownQrValid = _DownQrValid;
                        DownQrXInCar = _DownQrXInCar;
                        DownQrYInCar = _DownQrYInCar;
                        DownQrThInCar = _DownQrThInCar;
                        DownQrTag = _DownQrTag;
                    }
                    catch (Exception err)
                    {
                        // The error goes to the console and the QR log, and the loop continues on
                        // its next 20 ms pass.
                        string exString = $"Qr-update-err：{err.FormatEx()}";
                        Console.WriteLine(err);
                        DLog.Log(exString, "QR");
                    }
                }
            })
            { Name = "QR-Update" }.Start();
            #endregion
            #region 打滑检测
            // The skid and gyro checks start only if enabled in the config loaded at this moment;
            // later reloads neither start nor stop them.
            if (conf.UseSkidDetector)
            {
                new Thread(SkidDetect).Start();
            }
            #endregion
            #region 陀螺仪打滑检测
            if (conf.UseGyrosDetector)
            {
                new Thread(GyrosDetect).Start();
            }
            #endregion
        }
        public sealed override void DriveStop()
        {
        }

        /// <summary>
        /// Stops the chassis once LastMoveTime is older than DriveTaskTimeout. For example, with 30
        /// ms and a last move 45 ms ago, DriveStop is called. It is called on every check until a
        /// newer move is recorded, but the toast fires only for a new LastMoveTime.
        /// </summary>
        public sealed override void SecurityCheck()
        {
            if (Chassis != null && Chassis.LastMoveTime.AddMilliseconds(Configuration.conf.DriveTaskTimeout) < DateTime.Now)
            {
                if(_chassisLastMoveTime < Chassis.LastMoveTime)
                    Hedingben.ToastText($"* DriveStop, last move is {(DateTime.Now - Chassis.LastMoveTime).TotalMilliseconds:0.0}ms before");
                _chassisLastMoveTime = Chassis.LastMoveTime;
                driveStatus = $"DriveStop@{Chassis.LastMoveTime}";
                Chassis.DriveStop();
            }
        }
        /// <summary>
        /// Polls every 500 ms and, while ResetPressed is true, clears the latched QR, tracking,
        /// magnet, skid and gyro alarms; a press shorter than the poll interval can fall between
        /// two polls and be missed.
        /// </summary>
        public void CAlarmReset()
        {
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    if (ResetPressed && LoseQr)
                        LoseQr = false;
                    if (ResetPressed && LargeTrackingErr)
                        LargeTrackingErr = false;
                    if (ResetPressed && LoseMag)
                        LoseMag = false;
                    if (ResetPressed && SkidError)
                        SkidError = false;
                    if (ResetPressed && GyrosError)
                        GyrosError = false;
                }
            }).Start();
        }
        /// <summary>
        /// 根据提供的两个点的位置和位置导数计算出在本坐标系下的瞬时速度v0=(vx，vy，vth)
        /// </summary>
        /// <param name="a">测量点a</param>
        /// <param name="va">测量点a的位置在特定坐标系下的时间导数</param>
        /// <param name="b">测量点b</param>
        /// <param name="vb">测量点b的位置在特定坐标系下的时间导数</param>
        /// <returns>
        /// 瞬时速度v0
        /// </returns>
        public static (float, float, float) CenterVelocityFromPoints(Vector2 a, Vector2 va, Vector2 b, Vector2 vb)
        {
            // Rigid-body relation: a point p moves at (vx - vth·p.Y, vy + vth·p.X). Differencing a
            // and b gives vth from the X velocities (vth1) or the Y velocities (vth2), each
            // skipped when the points nearly share that coordinate and the divisor would be about
            // zero.
            float vth1 = 0;
            float vth2 = 0;
            float vth = 0;
            float vx = 0;
            float vy = 0;
            double err = 0.0000001;
            if (Math.Abs(a.Y - b.Y) > err)
            {
                vth1 = (va.X - vb.X) / (b.Y - a.Y);
            }
            if (Math.Abs(a.X - b.X) > err)
            {
                vth2 = (va.Y - vb.Y) / (a.X - b.X);
            }
            Hedingben.ToastText($"vth1:{vth1:f2},vth2:{vth2:f2}", "vtherr");
            // Example: a=(1,0), va=(0.2,0.5), b=(-1,0), vb=(0.2,-0.5). a.Y equals b.Y, so vth1
            // stays 0; vth2 = 1/2 = 0.5; then vx = 0.2 + 0.5·0 = 0.2 and vy = 0.5 - 0.5·1 = 0.
            vth = vth1 == 0 ? vth2 : vth1;
            // Rearranges the rigid-body relation at point a to get the center velocity; if a and b
            // coincide, vth is 0 and the result equals va.
            vx = va.X + vth * a.Y;
            vy = va.Y - vth * a.X;
            return (vx, vy, vth);
        }
        /// <summary>
        /// Returns the cached values written by the QR-Update thread without calling UpdateTagFunc;
        /// isUp selects the top reader.
        /// </summary>
        public (bool, float, float, float, int) GetTagFunc(bool isUp, bool setCamCenter = false)
        {
            if (isUp)
                return (TopQrValid, TopQrXInCar, TopQrYInCar, TopQrThInCar, TopQrTag);
            else
            {
                return (DownQrValid, DownQrXInCar, DownQrYInCar, DownQrThInCar, DownQrTag);
            }
        }
        /// <summary>
        /// Http-Get相应处理类
        /// </summary>
        public class CartPropertyChangeRequest
        {
            public string FieldName { get; set; }
            public string Value { get; set; }

            public CartPropertyChangeRequest(string fieldName, string value)
            {
                FieldName = fieldName;
                Value = value;
            }
        }


        /// <summary>
        /// 将变化的Field注册进Http-Get接口中
        /// </summary>
        public void RegisterGetHandlers()
        {
            // The handler looks up an instance field by exact, case-sensitive name, non-public
            // ones included. It converts the string with Convert.ChangeType and assigns it; e.g.
            // FieldName=ShieldObstacle, Value=true sets that bool. Only fields are found, not
            // properties, and every failure returns a message rather than throwing.
            PicoHttpServer.AddGetHandler("/setValue", new CartPropertyChangeRequest("ChargePort", "true"),
                (query) =>
                {
                    Hedingben.ToastText("收到setCartProperty：" + query.FieldName + "  = " + query.Value,
                        "httpHandler");
                    var fieldName = query.FieldName;
                    var value = query.Value;

                    // 验证参数
                    if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(value))
                    {
                        return $"Missing fieldName or value";
                    }

                    // 获取类型
                    var field = GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    if (field == null)
                    {
                        return $"Property '{fieldName}' not found in class '{GetType().Name}'";
                    }

                    // 修改实例属性
                    try
                    {
                        // ChangeType parses with the current culture and throws for target types
                        // it cannot build from a string, such as the config object; the catch
                        // turns that into the reply text.
                        var typedValue = Convert.ChangeType(value, field.FieldType);
                        field.SetValue(this, typedValue);

                        return $"Property '{fieldName}' was successfully updated to '{value}'";
                    }
                    catch (Exception ex)
                    {
                        return $"Failed to update property '{fieldName}': {ex.Message}";
                    }
                });
        }
        //打滑监控线程
        public void SkidDetect()
        {
            // Every 200 ms compares the chassis-reported speed with a speed derived from
            // successive cart locations. Location deltas are divided by 1000 and by elapsed
            // seconds, so 100 units in 200 ms gives 0.5. Squares are compared: reported 0.5 gives
            // 0.25, derived 0.2 gives 0.04, and with SkidFacThreshold 2, 0.25 > 0.08 marks a skid.
            double x = 0;
            double y = 0;
            double th = 0;
            DateTime time = DateTime.Now;
            bool skidStart = false;
            while (true)
            {
                Thread.Sleep(200);
                AbstractChassis.CarSpeed speed = Chassis.GetCarSpeed(true);
                ActualSpeedX = (float)Math.Round(speed.Vx, 1);
                ActualSpeedY = (float)Math.Round(speed.Vy, 1);
                ActualSpeedW = (float)Math.Round(speed.Vw, 1);
                Location location = DetourInterface.getCartLocation();
                double vx = (location.x - x) / 1000 / ((DateTime.Now - time).TotalMilliseconds * 0.001f);
                double vy = (location.y - y) / 1000 / ((DateTime.Now - time).TotalMilliseconds * 0.001f);
                vx = Math.Round(vx, 1);
                vy = Math.Round(vy, 1);
                float movespeed = ActualSpeedX * ActualSpeedX + ActualSpeedY * ActualSpeedY;
                double truespeed = vx * vx + vy * vy;
                x = location.x;
                y = location.y;
                time = DateTime.Now;
                if (movespeed > truespeed * conf.SkidFacThreshold)
                {
                    skidStart = true;
                }
                else
                {
                    skidStart = false;
                }
                // A held reset forces the flag off, so SkidError cannot be raised while the button
                // is pressed.
                if (ResetPressed)
                    skidStart = false;
                // The first TriggerOnce, given conf.SkidTimeThreshold, sets SkidError; the second
                // clears it once skidding has stopped.
                TriggerOnce(skidStart, conf.SkidTimeThreshold, () => SkidError = true);
                TriggerOnce(!skidStart && SkidError, 100, () => SkidError = false);
            }
        }
        //陀螺仪检测
        public void GyrosDetect()
        {
            // Every 500 ms compares the gyro heading change with the change predicted from chassis
            // Vw times elapsed seconds. Example: Vw 0.2 over 0.5 s predicts 0.1; with
            // GyrosErrorFac 3 the limit is 0.3, so a gyro change of 2 flags an error, while a
            // change of 1 or less never does.
            float lastTh = GyrosTh;
            DateTime time = DateTime.Now;
            bool gyrosError = false;
            while (true)
            {
                Thread.Sleep(500);
                float v = Chassis.GetCarSpeed(true).Vw;
                float gyrosTh = GyrosTh;
                float predictth = Math.Abs(v * (float)(DateTime.Now - time).TotalSeconds);
                float actualth = Math.Abs(gyrosTh - lastTh);
                lastTh = gyrosTh;
                time = DateTime.Now;
                if (actualth > predictth * conf.GyrosErrorFac && actualth>1)
                    gyrosError = true;
                else
                {
                    gyrosError = false;
                }
                // This loop only raises GyrosError; CAlarmReset clears it while reset is pressed.
                TriggerOnce(gyrosError, conf.GyrosErrorTime, () => GyrosError = true);
            }
        }
    }

}
