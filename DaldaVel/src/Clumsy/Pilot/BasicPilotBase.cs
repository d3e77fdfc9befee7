/*
 * Abstract pilot base that wires a vehicle's IO fields to background loops. Init is sealed: it
 * calls the subclass hooks, loads conf through AutoAvoidance, then starts threads that publish the
 * ghost pose through DetourInterface.locationGetter, mirror chassis speed into ClumsySpeedX/Y/W,
 * reload conf every 50 ms and refresh both QR readers every 20 ms. When the config enables them,
 * it also runs lidar avoidance, relocalization, heartbeat and skid checks. The loops exchange data
 * only through the public fields and the static Chassis. A /setValue HTTP handler lets any
 * instance field be set by name at runtime.
 */
using System;
using System.Numerics;
using System.Reflection;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using FundamentalLib;
using Foundation;
using DaldaVel.Clumsy.HighLevelSecurity;
using DaldaVel.Commons;
namespace DaldaVel.Clumsy.Pilot
{
    /// <summary>
    /// Subclasses supply the config, chassis layout, ghost motion model and QR handling through the
    /// abstract members; the attributed fields are the shared state every loop reads and writes.
    /// </summary>
    public abstract class BasicPilotBase : PilotBase
    #region ini参数
    {
        #region 功能变量


        [AsLowerIO(desc = "是否启用纯二维码模式")]
        public bool QrMode;
        [AsLowerIO(desc = "是否启用幽灵模式")]
        public bool GhostMode = true;

        [FieldMember(desc = "是否在二维码路径中", upload = true)]
        public bool InQrTrack;

        [FieldMember(desc = "是否在磁条路径中", upload = true)]
        public bool InMagTrack;

        [FieldMember(desc = "幽灵车/二维码车x", upload = true)]
        public float x;
        [FieldMember(desc = "幽灵车/二维码车y", upload = true)]
        public float y;
        [FieldMember(desc = "幽灵车/二维码车th", upload = true)]
        public float th;


        [AsLowerIO(desc = "电流。", upload = true)]
        public float ElectricCurrent;
        [AsLowerIO(desc = "电压。", upload = true)]
        public float Voltage;

        [AsLowerIO(desc = "载货状态")]
        public bool GoodDetector;

        [AsLowerIO(desc = "报警等级。", upload = true)]
        public int AlarmLevel = -1;
        [AsLowerIO(desc = "报警内容。", upload = true)]
        public string AlarmInfo = "";

        [AsLowerIO(desc = "是否运动中")]
        public bool IsMoving;

        [AsUpperIO(desc = "Clumsy打开充电口", upload = true)]
        public bool OpenChargeByClumsy;

        [AsUpperIO(desc = "当前避障区域选择")]
        public int AreaChoose;
        [AsUpperIO(desc = "IO避障区域选择")]
        public int IOObstacleArea = 1;
        [AsLowerIO(desc = "车辆底盘运行模式。0自动，1手动，2移车。", upload = true)]
        public int ChassisMode;
        [AsUpperIO(desc = "屏蔽IO避障")]
        public bool ShieldIOObstacle;
        [AsLowerIO(desc = "车辆上下线命令", upload = true)]
        public int SendOnlineCommand;
        [AsLowerIO(desc = "复位按钮。")]
        public bool ResetPressed;
        [AsLowerIO(desc = "屏蔽避障")]
        public bool ShieldObstacle;
        [AsLowerIO(desc = "电量数值，范围0~100。", upload = true)]
        public float Soc = 100;
        [AsUpperIO(desc = "下二维码数据有效", upload = true)]
        public bool DownQrValid;
        [AsUpperIO(desc = "上二维码数据有效", upload = true)]
        public bool TopQrValid;

        [AsLowerIO(desc = "使用lessTag")]
        public bool UseLessTag;

        [AsUpperIO(desc = "二维码丢失报警")]
        public bool LoseQr;

        [AsUpperIO(desc = "偏离路径报警")]
        public bool LargeTrackingErr;

        [AsUpperIO(desc = "磁条丢失报警")]
        public bool LoseMag;

        [AsUpperIO(desc = "小车上下线状态,1上线，2 掉线", upload = true)]
        public int CarSchedule;

        [AsUpperIO(desc = "调度暂停", upload = true)]
        public int ISRelease;
        /// <summary>
        /// 临时标记，下位机调用Clumsy的临时接口
        /// </summary>
        [AsUpperIO(desc = "定位不安全暂停", upload = true)]
        public bool RiskPositionPause;

        /// <summary>
        /// RiskPositionAlarm, RiskPositionSlow and RiskPositionPause are written by the
        /// relocalization callbacks when OutMapEnable is set.
        /// </summary>
        [AsUpperIO(desc = "定位不安全报警", upload = true)]
        public bool RiskPositionAlarm;

        [AsUpperIO(desc = "定位不安全减速")]
        public bool RiskPositionSlow;
        public bool GroundCameraDisconnectAlarm;

        /// <summary>
        /// 车辆实际发给底盘的速度
        /// </summary>
        [AsUpperIO(desc = "车辆Clumsy-X方向线速度")]
        public float ClumsySpeedX;

        /// <summary>
        /// 车辆实际发给底盘的速度
        /// </summary>
        [AsUpperIO(desc = "车辆Clumsy-Y方向线速度")]
        public float ClumsySpeedY;

        /// <summary>
        /// 车辆实际发给底盘的速度
        /// </summary>
        [AsUpperIO(desc = "车辆Clumsy-W角速度")]
        public float ClumsySpeedW;

        [AsLowerIO(desc = "车辆手动X线速度")]
        public float ManualSpeedX;

        /// <summary>
        /// 车辆实际发给底盘的速度
        /// </summary>
        [AsLowerIO(desc = "车辆手动Y线速度")]
        public float ManualSpeedY;

        /// <summary>
        /// 车辆实际发给底盘的速度
        /// </summary>
        [AsLowerIO(desc = "车辆手动W角速度")]
        public float ManualSpeedW;

        [AsLowerIO(desc = "是否Clumsy控制")]
        public bool ClumsyControl;

        //全局变量（用于前进后退纠偏）

        [FieldMember(desc = "车辆实际X方向线速度")]
        public float ActualSpeedX;

        //全局变量（用于前进后退纠偏）

        [FieldMember(desc = "车辆实际Y方向线速度")]
        public float ActualSpeedY;

        //全局变量（用于前进后退纠偏）

        [FieldMember(desc = "车辆实际W角速度")]
        public float ActualSpeedW;

        /// <summary>
        /// CarLength, CarWidth, StopDistance and SlowDistance use -1 as "not set"; the avoidance
        /// lambdas then substitute the matching conf values.
        /// </summary>
        [FieldMember(desc = "车体长度")]
        public float CarLength = -1;

        [FieldMember(desc = "车体宽度")]
        public float CarWidth = -1;
        [FieldMember(desc = "避障停止区")]
        public float StopDistance = -1;
        [FieldMember(desc = "避障减速区")]
        public float SlowDistance = -1;

        /// <summary>
        /// Raised by SkidDetect, and cleared either there once skidding stops or by CAlarmReset
        /// while reset is pressed.
        /// </summary>
        [AsUpperIO(desc = "打滑报警")]
        public bool SkidError;

        [AsLowerIO(desc = "初始化完成")]
        public int State = -1;

        [FieldMember(desc = "磁导航分岔")]
        public int MagnetChoose;

        /// <summary>
        /// Once monitoring has started, ProcessHeartBeat resets this to 0 on every pass, so a 1
        /// seen later means a new beat.
        /// </summary>
        [AsUpperIO(desc = "调度系统心跳", timeOutReset = true)]
        public Int32 SimpleSignal;
        [AsUpperIO(desc = "调度失联")]
        public bool LoseSimpleConnection;
        [AsUpperIO(desc = "打断动作", upload = true)]
        public bool InterruptAction;
        [AsLowerIO(desc = "手动模式激光避障区域")]
        public int ManualModeArea;
        [AsUpperIO(desc = "启动中")]
        public bool StartingMission;

        [AsUpperIO(desc = "上读码器tag")]
        public int TopQrTag = -1;
        [AsLowerIO(desc = "上读码器tag:下位信息")]
        public int TopQrTagLower = -1;
        [AsLowerIO(desc = "上读码器x")]
        public float TopQrX = -1;
        [AsLowerIO(desc = "上读码器y")]
        public float TopQrY = -1;
        [AsLowerIO(desc = "下读码器th")]
        public float TopQrTh = -1;

        [AsUpperIO(desc = "下读码器tag", upload = true)]
        public int DownQrTag = -1;
        [AsLowerIO(desc = "下读码器tag:下位信息")]
        public int DownQrTagLower = -1;
        [AsLowerIO(desc = "下读码器x")]
        public float DownQrX = -1;
        [AsLowerIO(desc = "下读码器y")]
        public float DownQrY = -1;
        [AsLowerIO(desc = "下读码器th")]
        public float DownQrTh = -1;

        [AsUpperIO(desc = "下二维码坐标x(车体坐标系)", upload = true)]
        public float DownQrXInCar = -1;
        [AsUpperIO(desc = "下二维码坐标y(车体坐标系)", upload = true)]
        public float DownQrYInCar = -1;
        [AsUpperIO(desc = "下二维码坐标th(车体坐标系)", upload = true)]
        public float DownQrThInCar = -1;

        [AsUpperIO(desc = "上二维码坐标x(车体坐标系)", upload = true)]
        public float TopQrXInCar = -1;
        [AsUpperIO(desc = "上二维码坐标y(车体坐标系)", upload = true)]
        public float TopQrYInCar = -1;
        [AsUpperIO(desc = "上二维码坐标th(车体坐标系)", upload = true)]
        public float TopQrThInCar = -1;


        [AsLowerIO(desc = "底盘最大速度")]
        public float ChassisMaxSpeed;

        /// <summary>
        /// Passed by reference into LidarAvoidance, so the lidar loop writes the speed limit
        /// directly into this field.
        /// </summary>
        [AsUpperIO(desc = "车辆限速", upload = true)]
        public float ThresSpeed = 1;

        [AsLowerIO(desc = "平滑车辆限速")]
        public float SendThresSpeed = 1;
        #endregion

        /// <summary>
        /// The LastMoveTime that SecurityCheck last acted on; it limits the DriveStop toast to once
        /// per new move timestamp.
        /// </summary>
        private DateTime _chassisLastMoveTime = DateTime.MinValue;
        /// <summary>
        /// 底盘模块。
        /// </summary>
        public static CommonUsage.Chassis.AbstractChassis Chassis;

        /// <summary>
        /// 返回配置文件
        /// </summary>
        /// <returns></returns>
        public abstract BasicPilotConfig GetConfig();

        /// <summary>
        /// Ticks taken right after each ghost update and returned with the ghost Location.
        /// </summary>
        private long _tick;

        /// <summary>
        /// First assigned in AutoAvoidance, then reloaded every 50 ms by the speed loop; lambdas
        /// read it at call time.
        /// </summary>
        private BasicPilotConfig conf;

        /// <summary>
        /// Runs once for the type, before its first use, and copies the two named assemblies out of
        /// the embedded resources.
        /// </summary>
        static BasicPilotBase()
        {
            Utilities.CopyFileFromEmbeddedResources("MathNet.Numerics.dll", "");
            Utilities.CopyFileFromEmbeddedResources("NetTopologySuite.dll", "");
        }

        /// <summary>
        /// 激光避障设置。
        /// </summary>
        private void AutoAvoidance()
        {
            // This is the first assignment of conf, so Init must call AutoAvoidance before any
            // step that reads conf.
            conf = GetConfig();
            if (conf.UseAutoAvoidance)
            {
                Thread avoid = new Thread(() =>
                {
                    // Delegates are evaluated by the avoidance loop, so they see live fields. The
                    // command speed is ClumsySpeed under ClumsyControl and ManualSpeed otherwise,
                    // the stop deceleration is fixed at 0.1, and only ShieldObstacle shields
                    // avoidance.
                    MultiWheelAutoAvoidance auto = new MultiWheelAutoAvoidance
                    {
                        SendVx = () => ClumsyControl ? ClumsySpeedX : ManualSpeedX,
                        SendVy = () => ClumsyControl ? ClumsySpeedY : ManualSpeedY,
                        SendW = () => ClumsyControl ? ClumsySpeedW : ManualSpeedW,
                        AreaChoose = () => ChassisMode == 1 ? ManualModeArea : AreaChoose,
                        CartLength = () => CarLength == -1 ? conf.EmptyCartLength : CarLength,
                        CartWidth = () => CarWidth == -1 ? conf.EmptyCartWidth : CarWidth,
                        SlowDistance = () => SlowDistance == -1 ? conf.ObstacleSlowDistance : SlowDistance,
                        StopDistance = () => StopDistance == -1 ? conf.ObstacleStopDistance : StopDistance,
                        TargetSpeed = () => conf.TargetSpeed,
                        InflationFactor = () => conf.CoefficientOfExpansion,
                        RotateSlowFac = () => conf.RotateSlowFac,
                        RotateStopFac = () => conf.RotateStopFac,
                        ShieldObstacle = () => ShieldObstacle,
                        SlowPow = () => conf.SlowPow,
                        ObstacleStopDec = () => 0.1f,
                        GhostMode = () => GhostMode,
                        RecoveryTime = () => conf.ObstacleRecoveryTime,
                        Starting = (starting) => StartingMission = starting,
                        MaxSpeed = () => Chassis.MaxSpeed,
                    };
                    // Runs on this thread; the result is written into ThresSpeed through the
                    // reference.
                    auto.LidarAvoidance(conf.LidarName, ref ThresSpeed);
                });
                avoid.Start();
            }
        }

        /// <summary>
        /// Empty virtual hooks that Init calls in the order EnableVDA5050, EnableQrPosition,
        /// StandardInit, before any background loop starts.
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
        /// 用调度的心跳信号判断调度系统健康度
        /// </summary>
        public void ProcessHeartBeat()
        {
            // Monitoring starts only after SimpleSignal has been seen as 1. The second TriggerOnce
            // gets SimpleSignal == 0 with conf.LoseConnectionTime, and its callback is the only
            // direct assignment of true to LoseSimpleConnection.
            LadderLogic.TriggerOnce(SimpleSignal == 1 && !_heartBeatRunning, 100, () => { _heartBeatRunning = true; });
            if (_heartBeatRunning)
            {
                LadderLogic.TriggerOnce(SimpleSignal == 0, conf.LoseConnectionTime, () =>
                {
                    LoseSimpleConnection = true;
                });
                // Cleared after the check, so the next pass counts a beat only if SimpleSignal was
                // written to 1 again.
                SimpleSignal = 0;
            }
        }

        /// <summary>
        /// No direct assignment resets this, so once monitoring has started it continues for the
        /// life of the instance.
        /// </summary>
        bool _heartBeatRunning;

        /// <summary>
        /// 自动化系统初始化接口
        /// </summary>
        public sealed override void Init()
        {
            // Hooks run first; AutoAvoidance must come before every conf read further down,
            // because it performs the first load.
            ClumsyLib.Capture();
            DefineChassisLayout();
            AutoAvoidance();
            CAlarmReset();
            EnableVDA5050();
            EnableQrPosition();
            StandardInit();
            //启动幽灵模式画图线程
            new Thread(() =>
            {
                var painter = UI.GetPainter("Ghost-Painter");
                while (true)
                {
                    // In QR mode or on a QR track the loop idles every 50 ms and leaves
                    // locationGetter as it was.
                    if (QrMode || InQrTrack)
                    {
                        Thread.Sleep(50);
                        continue;
                    }
                    if (GhostMode)
                    {
                        // Reinstalled on every pass; the lambda reads x, y, th and _tick when
                        // called, so it returns the latest ghost pose.
                        DetourInterface.locationGetter = () => new Location
                        {
                            x = x,
                            y = y,
                            th = th,
                            tick = _tick,
                        };
                        painter.Clear();
                        var (cx, cy, cth) = this.DefineGhostLogic(painter, x, y, th);
                        x = cx;
                        y = cy;
                        th = cth;
                        // Stamped after the pose update, so the tick matches the pose just stored.
                        _tick = DateTime.Now.Ticks;
                        Thread.Sleep(50);
                    }
                    else
                    {
                        // Ghost off: the getter is removed so the location no longer comes from
                        // this class, and the loop checks again once a second.
                        painter.Clear();
                        DetourInterface.locationGetter = null;
                        Thread.Sleep(1000);
                    }
                }
            }) { Name = "Ghost-Location-Update" }.Start();

            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(50);
                    var speed = Chassis.GetCarSpeed();
                    ClumsySpeedX = speed.Vx;
                    ClumsySpeedY = speed.Vy;
                    ClumsySpeedW = speed.Vw;
                    // Dead bands: W below 0.1, Y below 0.05 and X below 0.01 in magnitude become
                    // 0; e.g. Vw 0.08 becomes 0 while Vw 0.15 is kept.
                    if (Math.Abs(ClumsySpeedW) < 0.1)
                    {
                        ClumsySpeedW = 0;
                    }
                    if (Math.Abs(ClumsySpeedY) < 0.05)
                    {
                        ClumsySpeedY = 0;
                    }
                    if (Math.Abs(ClumsySpeedX) < 0.01)
                    {
                        ClumsySpeedX = 0;
                    }
                    conf = GetConfig(); //每50ms更新一次配置文件
                }
            })
            { Name = "Car-SendSpeed-Update" }.Start();




            //读写用户变量方法
            RegisterGetHandlers();

            //启动地图外定位
            if (conf.OutMapEnable)
            {
                // Enabled only in ChassisMode 0; motion is judged from the IsMoving field, and the
                // three callbacks set the RiskPosition flags.
                RelocalizationManager relocalizationManager = new RelocalizationManager()
                {
                    Enable = () => ChassisMode == 0,
                    RiskValueStopThreshold = () => conf.GroundLossThreshold,
                    RiskValueSlowThreshold = () => conf.RiskSlowdownThreshold,
                    LastLocationSetpErrorValue = () => conf.LaserLossThreshold,
                    IsMoving = () => IsMoving,
                    IsPositionRisk = (risk) => RiskPositionAlarm = risk,
                    IsRiskSlow = (risk_slow) => RiskPositionSlow = risk_slow,
                    IsRelocalizing = (ir) => RiskPositionPause = ir,
                };
                relocalizationManager.StartRelocalization();
            }

            // Heartbeat thread: every 500 ms it clears LoseSimpleConnection when a beat is
            // present, and does so before ProcessHeartBeat zeroes SimpleSignal.
            if (conf.UseSimpleDetector)
            {
                new Thread((() =>
                {
                    while (true)
                    {
                        Thread.Sleep(500);
                        if (SimpleSignal == 1 && LoseSimpleConnection)
                        {
                            LoseSimpleConnection = false;
                        }
                        ProcessHeartBeat();
                    }
                })).Start();
            }

            // QR refresh every 20 ms. Results deconstruct straight into the fields, so a throw in
            // the bottom call still leaves the fresh top values in place.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(20);
                    try
                    {
                        (TopQrValid, TopQrXInCar, TopQrYInCar, TopQrThInCar, TopQrTag) = UpdateTagFunc(true);
                        (DownQrValid, DownQrXInCar, DownQrYInCar, DownQrThInCar, DownQrTag) = UpdateTagFunc(false);
                    }
                    catch (Exception e)
                    {
                        // The failure is written to the console and the log, and the loop
                        // continues on its next pass.
                        var text = $"Qr-update-err：{e}";
                        Console.WriteLine(e);
                        Foundation.Chronicle.Log(text);
                    }

                }
            })
            { Name = "QR-Update" }.Start();

            // Starts only if the config loaded at this point enables it; later reloads do not
            // start or stop the thread.
            if (conf.UseSkidDetector)
            {
                new Thread(SkidDetect).Start();
            }
        }

        public sealed override void DriveStop()
        {  //底盘驱动方法，此方法运行完毕后将会进行底盘的安全检查，30ms内未设置速度底盘将安全刹车。一般将每个底盘设有的SetVelocity写入即可。
        }

        /// <summary>
        /// Stops the chassis once LastMoveTime is older than DriveTaskTimeout, e.g. a last move 45
        /// ms ago with a 30 ms timeout. DriveStop repeats on every check until a newer move, but
        /// the toast fires once per LastMoveTime.
        /// </summary>
        public sealed override void SecurityCheck()
        {
            if (Chassis != null && Chassis.LastMoveTime.AddMilliseconds(Configuration.conf.DriveTaskTimeout) < DateTime.Now)
            {
                if (_chassisLastMoveTime < Chassis.LastMoveTime)
                {
                    var text = $"* DriveStop, last move is {(DateTime.Now - Chassis.LastMoveTime).TotalMilliseconds:0.0}ms before";

                    Foundation.Chronicle.Toast(text);
                }

                _chassisLastMoveTime = Chassis.LastMoveTime;
                driveStatus = $"DriveStop@{Chassis.LastMoveTime}";
                Chassis.DriveStop();
            }
        }

        /// <summary>
        /// 底盘警报消除
        /// </summary>
        public void CAlarmReset()
        {
            // Polls every 500 ms and, while ResetPressed is true, clears the latched QR, tracking,
            // magnet and skid alarms; a press shorter than the poll can be missed.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    if (ResetPressed && this.LoseQr)
                    {
                        LoseQr = false;
                    }

                    if (ResetPressed && this.LargeTrackingErr)
                    {
                        LargeTrackingErr = false;
                    }
                    if (ResetPressed && this.LoseMag)
                    {
                        LoseMag = false;
                    }
                    if (ResetPressed)
                    {
                        if (this.SkidError)
                        {
                            SkidError = false;
                        }
                    }

                }
            }).Start();
        }

        /// <summary>
        /// 幽灵模式-定位建模方法，每50ms运行一次
        /// </summary>
        /// <param name="painter">画板</param>
        /// <param name="x">车辆中心x坐标</param>
        /// <param name="y">车辆中心y坐标</param>
        /// <param name="th">车辆中心th朝向</param>
        /// <returns></returns>
        public abstract (float, float, float) DefineGhostLogic(Painter painter, float x, float y, float th);


        /// <summary>
        /// 底盘布局声明，用户可以直接在此方法中定义底盘布局
        /// </summary>
        public abstract void DefineChassisLayout();

        /// <summary>
        /// 幽灵模式用，或气泡等其他用处
        /// </summary>
        /// <param name="a">点1</param>
        /// <param name="va">点1速度</param>
        /// <param name="b">点2</param>
        /// <param name="vb">点2速度</param>
        /// <returns>车辆中心速度</returns>
        public  static (float vx, float vy, float vth) CenterVelocityFromPoints(Vector2 a, Vector2 va, Vector2 b, Vector2 vb)
        {
            // Rigid-body relation: a point p moves at (vx - vth·p.Y, vy + vth·p.X), so
            // differencing the two points' X or Y velocities yields vth; each quotient is skipped
            // when its divisor is near zero.
            float vx;
            float vy;
            float vth, vth1 = 0, vth2 = 0;
            double delta = 0.0000001;
            if (Math.Abs(a.Y - b.Y) > delta) vth1 = (va.X - vb.X) / (b.Y - a.Y);
            if (Math.Abs(a.X - b.X) > delta) vth2 = (va.Y - vb.Y) / (a.X - b.X);
            Chronicle.Toast($"vth1:{vth1:f2},vth2:{vth2:f2}", "vtherr");
            vth = vth1 == 0 ? vth2 : vth1; //vth1和vth2在合理范围应该相等，都为vth，但是由于误差存在，另外如果有一个vth趋于无穷大，则得到的vth1无穷大但是vth2是vth
            // Example: a=(1,0), va=(0.2,0.5), b=(-1,0), vb=(0.2,-0.5) gives vth1 0 and vth2 0.5,
            // so vx = 0.2 + 0.5·0 = 0.2 and vy = 0.5 - 0.5·1 = 0.
            vx = va.X + vth * a.Y;
            vy = va.Y - vth * a.X;
            return (vx, vy, vth);
        }

        /// <summary>
        /// 获得二维码信息后需要实现的功能，如对QrPositioning的处理
        /// </summary>
        /// <returns></returns>
        public abstract (bool tagReady, float x, float y, float th, int id) UpdateTagFunc(bool isUp, bool setCamCenter = false);

        /// <summary>
        /// Returns the cached values written by the QR-Update thread without calling UpdateTagFunc;
        /// isUp selects the top reader.
        /// </summary>
        public (bool, float, float, float, int) GetTagFunc(bool isUp, bool setCamCenter = false)
        {
            if (isUp)
            {
                return (TopQrValid, TopQrXInCar, TopQrYInCar, TopQrThInCar, TopQrTag);
            }
            else
            {
                return (DownQrValid, DownQrXInCar, DownQrYInCar, DownQrThInCar, DownQrTag);
            }
        }
        /// <summary>
        /// Query shape for /setValue; RegisterGetHandlers passes an instance built with ChargePort
        /// and true.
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
        public void RegisterGetHandlers()
        {

            // Looks up an instance field by exact, case-sensitive name, non-public ones included,
            // converts the string with Convert.ChangeType and assigns it; e.g. FieldName=QrMode,
            // Value=true sets that bool. Properties are not found, and every failure returns a
            // message rather than throwing.
            PicoHttpServer.AddGetHandler("/setValue", new CartPropertyChangeRequest("ChargePort", "true"), query =>
                {
                    Foundation.Chronicle.Toast("收到setCartProperty：" + query.FieldName + "  = " + query.Value, "httpHandler");
                    var fieldName = query.FieldName;
                    var value = query.Value;

                    if (string.IsNullOrEmpty(fieldName) || string.IsNullOrEmpty(value))
                    {
                        return "Missing fieldName or value";
                    }

                    FieldInfo field = this.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    if (field == null)
                    {
                        return $"Property '{fieldName}' not found in class '{this.GetType().Name}'";
                    }

                    try
                    {
                        // ChangeType uses the current culture and throws for types it cannot build
                        // from a string; the catch returns that as text.
                        var convertedValue = Convert.ChangeType(value, field.FieldType);
                        field.SetValue(this, convertedValue);
                        return $"Property '{fieldName}' was successfully updated to '{value}'";
                    }
                    catch (Exception ex)
                    {
                        return $"Failed to update property '{fieldName}': {ex.Message}";
                    }

                });

        }

        public void SkidDetect()
        {
            // Every 200 ms compares the chassis-reported speed with the speed derived from
            // successive cart locations, whose deltas are divided by 1000 and by elapsed seconds.
            // Squares are compared: reported 0.5 gives 0.25, derived 0.2 gives 0.04, and with
            // SkidFacThreshold 2, 0.25 > 0.08 marks a skid.
            double lastX = 0;
            double lastY = 0;
            DateTime lastTime = DateTime.Now;
            bool skid = false;
            while (true)
            {
                Thread.Sleep(200);
                var speed = Chassis.GetCarSpeed(true);
                ActualSpeedX = (float)Math.Round(speed.Vx, 1);
                ActualSpeedY = (float)Math.Round(speed.Vy, 1);
                var location = DetourInterface.getCartLocation();
                var vx = (location.x - lastX) / 1000 / ((DateTime.Now - lastTime).TotalMilliseconds * 0.001f);
                var vy = (location.y - lastY) / 1000 / ((DateTime.Now - lastTime).TotalMilliseconds * 0.001f);
                vx = Math.Round(vx, 1);
                vy = Math.Round(vy, 1);
                float speedSquare = ActualSpeedX * ActualSpeedX + ActualSpeedY * ActualSpeedY;
                var vSquare = (double)(vx * vx + vy * vy);
                lastX = location.x;
                lastY = location.y;
                lastTime = DateTime.Now;
                if (speedSquare > vSquare * conf.SkidFacThreshold)
                {
                    skid = true;
                }
                else
                {
                    skid = false;
                }
                // A held reset forces the flag off, so SkidError cannot be raised while the button
                // is pressed.
                if (ResetPressed)
                {
                    skid = false;
                }
                // This call, with conf.SkidTimeThreshold, sets SkidError; the next one clears it
                // once skidding has stopped.
                LadderLogic.TriggerOnce(skid, conf.SkidTimeThreshold, () =>
                {
                    SkidError = true;
                });
                LadderLogic.TriggerOnce(skid == false && SkidError, 100, () =>
                {
                    SkidError = false;
                });
            }
        }
    }
    #endregion
}
