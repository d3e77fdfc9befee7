/*
 * Keeps a vehicle pose up to date from dead reckoning and QR tag fixes, and reads tag poses from a
 * network camera. QrPosition starts a worker thread that runs about every 10 ms. In QR mode it
 * advances the pose from the gyroscope heading change and the speed, or from steer-wheel
 * velocities on a multi-wheel chassis, then swaps in a pose derived from the tag map when a mapped
 * tag is seen and accepted. Outside QR and ghost mode it copies the cart location instead, and it
 * saves the pose to a text file that Start reads back on the next run. Huaray3051Camera parses tag
 * tuples from TCP text, smooths them over short windows and raises OnPoseChanged. TwoSoursePos,
 * MovingAverage and MyDict are small helpers for fallback positioning, windowed averaging and a
 * JSON-backed tag map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using FundamentalLib;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using ClumsyCore.Interfaces;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Sockets;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Drawing;
using static FundamentalLib.Hedingben;

namespace DaldaVel.Clumsy.Movements
{

    /// <summary>
    /// 移动平均
    /// </summary>
    public class MovingAverage
    {
        /// <summary>
        /// Holds the most recent values, oldest first; addNum trims from the front so the list
        /// never grows past windowSize.
        /// </summary>
        List<float> m_Average = new List<float>();

        /// <summary>
        /// A change takes effect on the next addNum, which trims any extra entries; with 0 the list
        /// ends empty after every add, so Get returns 0.
        /// </summary>
        public int windowSize = 5;
        public MovingAverage() { }

        /// <summary>
        /// Returns 0 when empty. In circular mode each sample's ThDiff against the newest sample is
        /// averaged and added back to the newest, then wrapped. A plain mean of 179 and -179 would
        /// give 0, the opposite heading.
        /// </summary>
        public float Get(bool circular = false)
        {
            if (m_Average.Count == 0)
                return 0;
            else
            {
                float lastAngle = m_Average[m_Average.Count - 1];

                if (circular)
                    return rangeAngle(lastAngle + m_Average.Average(h => h.ThDiff(lastAngle))); //circular avg
                else
                    return m_Average.Average();
            }
        }

        /// <summary>
        /// Appends first and trims afterwards, so the newest value is never the one dropped.
        /// </summary>
        public void addNum(float n)
        {
            m_Average.Add(n);
            while (m_Average.Count > windowSize)
                m_Average.RemoveAt(0);
        }

        /// <summary>
        /// Subtracts the nearest multiple of 360. For example 190 gives 190 - 1*360 = -170, and 540
        /// gives 540 - 2*360 = -180, because Math.Round rounds 1.5 to the even 2.
        /// </summary>
        float rangeAngle(float theta) //将角度映射到-180 - 180范围
        {
            return (float)(theta - Math.Round(theta / 360f) * 360);
        }

        public void Clear()
        {
            m_Average.Clear();
        }
    }

    /// <summary>
    /// 双源位置
    /// </summary>
    public class TwoSoursePos
    {
        /// <summary>
        /// Tag source: validity flag, pose and tag id.
        /// </summary>
        public Func<(bool, float, float, float, int)> TagFunc;
        /// <summary>
        /// Odometry source: presence flag and pose.
        /// </summary>
        public Func<(bool, float, float, float)> DFunc;

        /// <summary>
        /// Cache of the last getPos result, returned as-is when neither source gives a pose.
        /// </summary>
        bool valid;
        float tempX, tempY, tempTh;
        /// <summary>
        /// Reference pose built once in the constructor by composing the odometry pose with the tag
        /// reading; later odometry readings are solved against it.
        /// </summary>
        float wordX, wordY, wordTh;
        /// <summary>
        /// Set only in the constructor. If the first tag or odometry reading is missing, getPos
        /// never falls back to odometry.
        /// </summary>
        bool haveGetWorld = false;
        int tag;
        float targetX, targetY, targetTh;
        int targetTag;

        /// <summary>
        /// 双源位置
        /// </summary>
        /// <param name="TagF">二维码设备</param>
        /// <param name="DF">里程计设备</param>
        public TwoSoursePos(Func<(bool, float, float, float, int)> TagF, Func<(bool, float, float, float)> DF)
        {
            TagFunc = TagF;
            DFunc = DF;
            (valid, tempX, tempY, tempTh, tag) = TagFunc();
            if (valid)
            {
                (bool haveD, float dx, float dy, float dth) = DFunc();
                if (haveD)
                {
                    haveGetWorld = true;
                    (float x, float y, float th) = LessMath.Transform2D(Tuple.Create(dx, dy, dth), Tuple.Create(tempX, tempY, tempTh));
                    wordX = x;
                    wordY = y;
                    wordTh = th;
                }
            }

            string succeed = haveGetWorld ? "成功" : "失败";
            Console.WriteLine($"双源初始化{succeed}");
        }
        /// <summary>
        /// 对外提供的接口
        /// </summary>
        /// <returns></returns>
        public (bool valid, float x, float y, float th, int tag) getPos()
        {
            // Tries the tag source first. Only when it is invalid, and both odometry and the
            // reference exist, is the pose solved from odometry with SolveTransform2D. The tag id
            // returned is always the one from this call's tag reading, even on the fallback path.
            var res = TagFunc();
            valid = res.Item1;
            tempX = res.Item2;
            tempY = res.Item3;
            tempTh = res.Item4;
            tag = res.Item5;
            if (!valid)
            {
                var dRes = DFunc();
                bool haveD = dRes.Item1;
                float dx = dRes.Item2;
                float dy = dRes.Item3;
                float dth = dRes.Item4;
                if (haveD && haveGetWorld)
                {
                    (float x, float y, float th) = LessMath.SolveTransform2D(Tuple.Create(dx, dy, dth), Tuple.Create(wordX, wordY, wordTh));
                    valid = true;

                    tempX = x;
                    tempY = y;
                    tempTh = th;
                }
            }
            return (valid, tempX, tempY, tempTh, tag);
        }
    }
    /// <summary>
    /// 车内二维码识别信息
    /// </summary>
    public class TagInCarInfo
    {
        /// <summary>
        /// The defaults describe "no tag": invalid with id -1.
        /// </summary>
        public bool valid = false;
        public int Id = -1;
        public float X = 0;
        public float Y = 0;
        public float Th = 0;

        public TagInCarInfo(bool valid = false, int id = -1, float x = 0, float y = 0, float th = 0)
        {
            this.valid = valid;
            Id = id; X = x; Y = y; Th = th;
        }

    }
    /// <summary>
    /// 二维码定位
    /// </summary>
    public class QrPosition
    {



        /// <summary>
        /// Tag id mapped to the tag's (x, y, th) in the world. It stays null until UpdateQrMap
        /// loads it and is replaced whole on each reload.
        /// </summary>
        public MyDict<int, (float, float, float)> QrMap; //二维码坐标
        /// <summary>
        /// Shared by UpdateQrMap, which reads it, and GetUpdateQrMap, which writes it.
        /// </summary>
        public string QrFilePath = "./QrMap.json";

        /// <summary>
        /// Tag pose relative to the car; id -1 is treated as "no tag" when LastTag is tracked.
        /// </summary>
        public Func<(bool valid, float x, float y, float th, int id)> GetTagFunc;

        /// <summary>
        /// The worker thread calls this before its loop, so it must be assigned before Start.
        /// </summary>
        public Func<float> GetGyroscopeThFuc; //陀螺仪角度
        /// <summary>
        /// Polled every cycle; true selects dead reckoning with tag correction.
        /// </summary>
        public Func<bool> GetQrModeFuc; //是否为二维码定位
        public Func<bool> GetMagModeFuc; //是否为磁条定位
        /// <summary>
        /// When QR mode is off and this is true, the loop does nothing and the pose stays frozen.
        /// </summary>
        public Func<bool> GetGhostModeFuc; //是否为幽灵模式(彻底脱离其他设备的模式)
        /// <summary>
        /// Multiplied by elapsed milliseconds to give the forward step, unless a multi-wheel
        /// chassis supplies velocities.
        /// </summary>
        public Func<float> GetSpeedFuc; //速度大小
        /// <summary>
        /// Optional; it is invoked with ?. after every pose change and after the pose loads from
        /// file.
        /// </summary>
        public Action<float, float, float> UpdateLocation;

        /// <summary>
        /// Host used by GetUpdateQrMap on port 8222.
        /// </summary>
        public string SimpleIp = "127.0.0.1";
        public ClumsyCore.DTools.Painter QrPainter = UI.GetPainter("QrPainter", true);
        /// <summary>
        /// Current pose, written only by the worker thread and by Start's file load, and read by
        /// LocGetter.
        /// </summary>
        float _x, _y, _th;
        public int CurTag = -1;
        /// <summary>
        /// Gyroscope heading from the current QR-mode cycle.
        /// </summary>
        float _gth;
        /// <summary>
        /// Keeps the last id other than -1, so it survives cycles in which no tag is reported.
        /// </summary>
        public int LastTag = -1;
        /// <summary>
        /// When it returns true, tag fixes far from the dead-reckoned pose are rejected. The
        /// default false accepts every mapped fix.
        /// </summary>
        public Func<bool> ClumsyControl = () => false;

        /// <summary>
        /// Only feeds the logged vThCar value.
        /// </summary>
        public Func<float> GetWFuc = () => 0;

        public Func<bool> GetUseDetourOdomFuc = () => false;
        /// <summary>
        /// Offset between the gyroscope heading and the heading derived from the last mapped tag.
        /// </summary>
        float _relateTh;

        public Action<string> print = (s) => Console.WriteLine("QrPosition|" + s);
        public Action<string> log = (s) => Console.WriteLine("QrPositions|" + s);


        /// <summary>
        /// Raw reading from the latest QR-mode cycle, exposed for other readers.
        /// </summary>
        public bool HaveQr = false;
        public float posTagX, posTagY, posTagTh;

        /// <summary>
        /// Set to one second past the last update time, in DateTime ticks.
        /// </summary>
        long tick = 0;
        /// <summary>
        /// Installed as DetourInterface.locationGetter during QR mode, so other components read
        /// this pose through it.
        /// </summary>
        public Location LocGetter()
        {
            return new Location() { x = this._x, y = this._y, th = this._th, tick = this.tick };
        }


        /// <summary>
        /// If it is a MultiWheelChassis, steer-wheel velocities replace GetSpeedFuc for the
        /// translation step.
        /// </summary>
        public AbstractChassis Chassis = null;

        /// <summary>
        /// Restores the pose from the "x,y,th" file, then starts the update thread; each call
        /// starts another endless loop.
        /// </summary>
        public void Start()
        {
            try
            {
                if (File.Exists(posWritePath))
                {
                    var readPos = File.ReadAllText(posWritePath);
                    // A missing field or a bad number throws; the catch below then leaves the pose
                    // at its previous values.
                    var readPosList = readPos.Split(',').Select(p => float.Parse(p)).ToList();
                    (float _rx, float _ry, float _rth)= (readPosList[0], readPosList[1], readPosList[2]); 
                    _x = _rx;
                    _y = _ry;
                    _th = _rth;
                    UpdateLocation?.Invoke(_x, _y, _th);
                    Console.WriteLine($"qrp load init_pos:{readPos}");
                    log($"qrp load init_pos:{readPos}");
                }
            }
            catch (Exception ex)
            {

                Console.WriteLine("qrp initpos read ex:"+ex.ToString());
            }

            // The loop has no exit condition and runs for the life of the process.
            var qrupdate = new Thread(() =>
            {
                DateTime lastTick = DateTime.Now;
                DateTime lastThTick = DateTime.MinValue;


                (float writex, float writey, float writeth) cu;
                // The last pose written to disk; pm compares against it to decide whether to write
                // again.
                cu.writex = _x;
                cu.writey = _y;
                cu.writeth = _th;

                DateTime lastPrint = DateTime.MinValue;
                // Baseline so that the first heading step measures from the moment the thread
                // starts.
                float lastGth = GetGyroscopeThFuc();

                Location loc = new Location();

                Console.WriteLine("二维码定位线程启动");
                // The map is loaded on the worker thread before the loop. If loading fails, QrMap
                // stays null, and tags seen in QR mode are treated as unmapped.
                UpdateQrMap();
                while (true)
                {
                    // Fixes the cycle at roughly 10 ms plus the work done.
                    Thread.Sleep(10);
                    DateTime nowTick = DateTime.Now;

                    if (GetQrModeFuc())
                    {
                        // Reassigned on every QR-mode cycle, undoing the null set by the
                        // cart-location branch.
                        ClumsyCore.Interfaces.DetourInterface.locationGetter = LocGetter;
                        ToastText($"qr set qrLocGetter", "DetourInterface");
                        _gth = GetGyroscopeThFuc();
                        // Elapsed time in milliseconds; for a 10 ms cycle dt = 10. lastTick is not
                        // updated in ghost mode, so the first QR cycle after ghost mode covers the
                        // whole gap.
                        float dt = (float)(nowTick - lastTick).TotalSeconds * 1000;
                        // Forward step for this cycle, in GetSpeedFuc's distance unit per
                        // millisecond times dt.
                        float vRelate = GetSpeedFuc() * dt; //距离 

                        float vRelateTh = 0;
                        // Heading change from the gyroscope since the previous QR-mode cycle.
                        float vth = _gth.ThDiff(lastGth);
                        // Angular rate times seconds; logged only.
                        float vThCar = GetWFuc() * dt / 1000;
                        var cw = Chassis as MultiWheelChassis;

                        if (cw != null)
                        {
                            var wheels = cw.GetSteerWheels();

                            List<float> vxList = new List<float>();
                            List<float> vyList = new List<float>();
                            List<float> wList = new List<float>();

                            // Each unordered pair of steer wheels gives one estimate of the centre
                            // velocity, so 4 wheels give 6 estimates.
                            for (int i = 0; i < wheels.Count; i++)
                            {
                                var wheel1 = wheels[i];
                                // Wheel position converted from millimetres to metres, angle from
                                // degrees to radians, and the scalar speed turned into a velocity
                                // vector in the chassis frame.
                                Vector2 p1 = wheel1.Position / 1e3f; //mm -> m
                                float theta1 = wheel1.ReadAngle() / 180f * (float)Math.PI; //degree -> rad
                                float speed1_scalar = wheel1.ReadSpeed(); //This is a scalar!! in meters per second!
                                Vector2 speed1 = new Vector2(speed1_scalar * (float)Math.Cos(theta1), speed1_scalar * (float)Math.Sin(theta1));

                                for (int j = i + 1; j < wheels.Count; j++)
                                {
                                    var wheel2 = wheels[j];
                                    Vector2 p2 = wheel2.Position / 1e3f; //mm -> m
                                    float theta2 = wheel2.ReadAngle() / 180f * (float)Math.PI; //degree -> rad
                                    float speed2_scalar = wheel2.ReadSpeed(); //This is a scalar!! in meters per second!
                                    Vector2 speed2 = new Vector2(speed2_scalar * (float)Math.Cos(theta2), speed2_scalar * (float)Math.Sin(theta2));

                                    // Pair estimate of (vx, vy, w); each is shown on screen keyed
                                    // by the wheel indices.
                                    var (vx, vy, w) = Pilot.BasicPilotBase.CenterVelocityFromPoints(p1, speed1, p2, speed2);

                                    ToastText(string.Format("{0:f2} {1:f2} {2:f2} ", vx, vy, w / Math.PI * 180), $"{i}_{j}");
                                    vxList.Add(vx);
                                    vyList.Add(vy);
                                    wList.Add(w);
                                }
                            }

                            // The mean forward velocity gives the forward step, and the mean
                            // lateral velocity is stored in vRelateTh, the lateral part of the
                            // step; the heading step still comes from the gyroscope.
                            vRelate = vxList.Average() * dt;
                            vRelateTh = vyList.Average() * dt;
                        }

                        // A heading step over 5 per cycle, or a gyroscope value beyond ±360,
                        // counts as a glitch and is dropped. For example a jump from 0 to 90 in
                        // one cycle is zeroed.
                        if (Math.Abs(vth) > 5 || _gth > 360 || _gth < -360)
                        {
                            ToastText($"strange vth:{vth} gth:{_gth:f2},_lastGth:{lastGth:f2} dt:{dt:f2}",
                                "strangeGth");
                            log($"qrp log: strange vth:{vth} gth:{_gth:f2},_lastGth:{lastGth:f2} dt:{dt:f2}");
                            vth = 0;
                        }

                        // Updated even when the step was dropped, so the jump is absorbed and is
                        // not applied on the next cycle.
                        lastGth = _gth;
                        // Dead-reckoned candidate: the step (forward, lateral, heading) composed
                        // onto the current pose.
                        var loc1 = CommonMath.Transform2D(Tuple.Create(_x, _y, _th), Tuple.Create(vRelate, vRelateTh, vth));

                        var (qv, qx, qy, qth, qid) = GetTagFunc();

                        HaveQr = qv;
                        posTagX = qx;
                        posTagY = qy;
                        posTagTh = qth;
                        CurTag = qid;


                        if (CurTag != -1)
                            LastTag = CurTag; //sometimes no qr found

                        ToastText(
                            $"have:{HaveQr} x:{posTagX:f2} y:{posTagY:f2} th:{posTagTh:f2} tag:{CurTag}",
                            "QrLocation-tag2car");


                        if (HaveQr)
                        {

                            /*car2tag*/
                            var (xip, yip, thip) = LessMath.SolveTransform2D(Tuple.Create(posTagX, posTagY, posTagTh), Tuple.Create(0f, 0f, 0f));
                            ToastText($"x:{xip:f2} y:{yip:f2} th:{thip:f2}", "QrLocation-car2tag");


                            // An unmapped id or an unloaded map keeps the dead-reckoned pose and
                            // only logs.
                            if (QrMap != null && QrMap.ContainsKey(CurTag))
                            {
                                var tarLoc = QrMap[CurTag];
                                (float txTag, float tyTag, float tthTag) = tarLoc;
                                //tag2world
                                (float x, float y, float th) = LessMath.Transform2D(Tuple.Create(txTag, tyTag, tthTag), Tuple.Create(xip, yip, thip));


                                _relateTh = _gth.ThDiff(th); //根据码的角度来校正陀螺仪

                                ToastText($"_relateTh:{_relateTh:f2}", "QrLocation-relateTh");
                                // Position gap between the dead-reckoned and tag-derived poses,
                                // tested against 5 * 100 = 500; the heading gap is tested against
                                // 10.
                                var err = LessMath.dist((double)loc1.Item1, (double)loc1.Item2, (double)x, (double)y);

                                var matchThErr = Math.Abs(th.ThDiff(loc1.Item3)) > 10;

                                // Rejection happens only under ClumsyControl. For example an err
                                // of 620 keeps loc1, while an err of 80 with a heading gap of 3
                                // takes the tag pose.
                                if (ClumsyControl() && (err > 5 * 100 || matchThErr))
                                {
                                    log($"cannot match,err:{err:f2} have:{HaveQr} x:{posTagX:f2} y:{posTagY:f2} th:{posTagTh:f2} tag:{CurTag} gth:{_gth:f2},matchThErr?{matchThErr},thf:{th},targetTh:{loc1.Item3}");
                                }
                                else
                                {
                                    loc1 = Tuple.Create(x, y, th);
                                }
                            }
                            else
                            {
                                ToastText($"!没有码:{CurTag}", "error-tag");
                                log($"qrp log !没有码:{CurTag}");
                            }

                            // Logged only when a tag is seen, and it shows the pose from before
                            // this cycle's update.
                            this.log($"qrp log: x:{_x:f2} y:{_y:f2} th:{_th:f2} is null:{ClumsyCore.Interfaces.DetourInterface.locationGetter == null} " +
                                                     $"qrInfo:{HaveQr} {posTagX:f2} {posTagY:f2} {posTagTh:f2} {CurTag} gth:{_gth:f2} vTh;{vth:f2} vThCar:{vThCar:f2}");





                        }



                        // Commits the pose whether or not a tag fix was applied.
                        _x = loc1.Item1;
                        _y = loc1.Item2;
                        _th = loc1.Item3;

                        // Marks the location as current for one second from now.
                        tick = nowTick.Ticks + TimeSpan.TicksPerSecond;
                        UpdateLocation?.Invoke(_x, _y, _th);

                    
                        lastTick = nowTick;
                        // Persists the pose if it moved past pm's thresholds.
                        pm(ref cu);
                    }
                    else if (!GetGhostModeFuc())
                    {
                        try
                        {
                            // Cleared before reading getCartLocation, so that call does not route
                            // back to this object's own LocGetter.
                            ClumsyCore.Interfaces.DetourInterface.locationGetter = null;
                            ToastText($"qr set DetourInterface null", "DetourInterface");
                            var cartLoc = ClumsyCore.Interfaces.DetourInterface.getCartLocation();
                            (_x, _y, _th) = ((float)cartLoc.x, (float)cartLoc.y, (float)cartLoc.th);
                            UpdateLocation?.Invoke(_x, _y, _th);
                            // Kept current here so the next QR-mode cycle integrates only from
                            // this moment.
                            lastTick = nowTick;
                            pm(ref cu);
                        }
                        catch (Exception ee)
                        {
                            // Any failure in cart-location mode is printed and the loop goes on.
                            Console.WriteLine(ee);

                        }

                    }
                }
            })
            { Name = "QrLocation-update" };
            // A Thread is foreground by default, so this loop keeps the process alive.
            qrupdate.Start();
        }

        /// <summary>
        /// 添加qrmap
        /// </summary>
        public void UpdateQrMap()
        {
            // Loads the file and then replaces QrMap. If loading throws, the assignment does not
            // happen and the previous map stays in place.
            try
            {
                QrMap = MyDict<int, (float x, float y, float th)>.LoadFromFile(QrFilePath);
                QrPainter.Clear();
                //画出站点
                foreach (var point in QrMap)
                {
                    // Draws each tag's id above it, its heading below it, and a 200-unit line
                    // pointing along its heading.
                    var stationName = point.Key.ToString();
                    var (px, py, pth) = point.Value;
                    QrPainter.DrawText(Color.Lime, stationName, px, py - 100);
                    QrPainter.DrawText(Color.Lime, $"{pth:f2}", px, py + 100);
                    // End point of the heading line: a point 200 units ahead in the tag's own
                    // frame.
                    var (hx, hy, hth) = CommonMath.Transform2D(Tuple.Create(px, py, pth), Tuple.Create(200f, 0f, 0f));
                    QrPainter.DrawLine(Color.Lime, px, py, hx, hy, false);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载二维码地图失败");
                ToastText(ex.ToString(), "UpdateQrMapEx");
            }
        }

        /// <summary>
        /// 添加qrmap2.0
        /// 从服务器获取
        /// </summary>
        public async void GetUpdateQrMap()
        {

            // async void, so callers cannot await it. The map download, the file write and the
            // reload finish some time after the call returns.
            HttpClient hc = new HttpClient();
            try
            {
                var response = await hc.GetAsync($"http://{SimpleIp}:8222/api/QrMap");
                Console.WriteLine("get map :"+ $"http://{SimpleIp}:8222/api/QrMap");
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    MyDict<int, (float x, float y, float th)> map = JsonConvert.DeserializeObject<MyDict<int, (float x, float y, float th)>>(responseBody);
                    // Saved to QrFilePath first because UpdateQrMap reads only from that file.
                    map.SaveToFile(QrFilePath);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("get map ex:" + ex.ToString());
            }

            // Runs even after a failed download, so the map is reloaded from whatever file is on
            // disk.
            UpdateQrMap(); //最后更新一次

        }

        HttpClient _httpClient = new HttpClient();

        string posWritePath = "./init_pos.txt";

        /// <summary>
        /// Writes the pose when the heading moved more than 3, or x or y moved more than 10, since
        /// the last write. For example, from a saved (0,0,0), a pose of (12,0,1) triggers a write
        /// because of x.
        /// </summary>
        private void pm(ref (float writex, float writey, float writeth) cu)
        {
            if (
                Math.Abs(cu.writeth - _th) > 3 ||
                Math.Abs(cu.writex - _x) > 10 ||
                Math.Abs(cu.writey - _y) > 10
                )
            {
                //保存
                File.WriteAllText(posWritePath, $"{_x},{_y},{_th}");
                (cu.writex, cu.writey, cu.writeth) = (_x, _y, _th);
            }

        }

    }



    /// <summary>
    /// 设置位置的返回值
    /// </summary>
    public class SetLocationResult
    {
        #region 参数
        /// <summary>
        /// 绝对坐标系下的 x 坐标值
        /// </summary>
        public float x;
        /// <summary>
        /// 绝对坐标系下的 y 坐标值
        /// </summary>
        public float y;
        /// <summary>
        /// 绝对坐标系下的 th 角度值
        /// </summary>
        public float th;
        /// <summary>
        /// 当前坐标所在的大步伐
        /// </summary>
        public int l_step;

        /// <summary>
        /// 当前坐标的戳 时间  以ticks 为单位
        /// </summary>
        public long tick;
        #endregion
        /// <summary>
        /// 是否有错误
        /// </summary>
        public string error;
    }


    /// <summary>
    /// Tag map type: a concurrent dictionary whose own indexer throws a descriptive error for a
    /// missing key, with JSON save and load.
    /// </summary>
    public class MyDict<T1, T2> : ConcurrentDictionary<T1, T2>
    {
        public string filePath = "./QrMap.json";
        /// <summary>
        /// Declared with new, so it applies only when the object is accessed as MyDict; through a
        /// ConcurrentDictionary reference the base indexer runs.
        /// </summary>
        public new T2 this[T1 key]
        {
            get
            {
                if (this.ContainsKey(key))
                    return base[key];
                else
                    throw new Exception($"QrMap doesn't contain {typeof(T1).Name} {key}");
            }
            set => base[key] = value;
        }
        /// <summary>
        /// Overwrites the file with indented JSON. ValueTuple values serialize by their Item
        /// fields, so tuple element names do not appear in it.
        /// </summary>
        public void SaveToFile(string filePath)
        {
            // Serialize dictionary to JSON string
            string serializedDict = JsonConvert.SerializeObject(this, Formatting.Indented);

            // Save JSON string to specified file
            File.WriteAllText(filePath, serializedDict);
        }
        /// <summary>
        /// Read and parse errors reach the caller; UpdateQrMap catches them.
        /// </summary>
        public static MyDict<T1, T2> LoadFromFile(string filePath)
        {
            // Read JSON string from file
            string serializedDict = File.ReadAllText(filePath);

            // Deserialize JSON string to MyDict<T1, T2> instance
            return JsonConvert.DeserializeObject<MyDict<T1, T2>>(serializedDict);
        }

    }
    /// <summary>
    /// Huaray3051 camera.
    /// </summary>
    public class Huaray3051Camera
    {
        /// <summary>
        /// found is 1 for a decoded tag. It is 0 for a lost tag, sent with x, y and theta of -1,
        /// tag -2 and the time of the last good tag.
        /// </summary>
        public delegate void PoseChanged(double x, double y, double theta, int tagNum, int found, DateTime dataTime);

        /// <summary>
        /// Occurs when on pose changed.
        /// </summary>
        public event PoseChanged OnPoseChanged;

        private readonly string ip;
        private readonly int port;
        private readonly string name;
        /// <summary>
        /// volatile so that Stop, called from another thread, ends the read loop.
        /// </summary>
        private volatile bool running = true;
        /// <summary>
        /// null means disconnected; tryConnect creates a new client on the next pass.
        /// </summary>
        private TcpClient connection;

        /// <summary>
        /// Time of the last decoded tag, reused in the lost-tag event.
        /// </summary>
        public DateTime tagTime;
        private int readErrors = 0;
        /// <summary>
        /// Counts consecutive reads that held no tag tuple.
        /// </summary>
        private int dataErrors = 0;

        /// <summary>
        /// Smoothing windows, each capped at WindowSize entries and cleared when the tag is lost.
        /// </summary>
        private List<double> thetaWindow = new List<double>();
        private List<double> xWindow = new List<double>();
        private List<double> yWindow = new List<double>();

        /// <summary>
        /// Matches "(" followed by three signed integers, each ending in ";", then an unsigned
        /// integer and ")", such as "(123;-45;900;17)".
        /// </summary>
        private Regex qrPattern = new Regex(@"\((-?\d+;){3}\d+\)");
        /// <summary>
        /// A value of 1 keeps only the newest sample, so no smoothing is applied.
        /// </summary>
        public int WindowSize = 1;
        public Huaray3051Camera(string ip, int port, string name)
        {
            this.ip = ip;
            this.port = port;
            this.name = name;


            // An empty handler keeps the event non-null when Decode invokes it directly.
            OnPoseChanged += (x, y, theta, tagNum, found, dataTime) =>
            {
            };
        }

        /// <summary>
        /// Start camera.
        /// </summary>
        public void Start()
        {
            // Loops on a task: connect if needed, read up to 200 bytes, then decode that chunk
            // alone.
            Task.Factory.StartNew(() =>
            {
                DLog.Log("Huaray3051:" + name + " start");
                Console.WriteLine("Huaray3051:" + name + " start");

                byte[] buf = new byte[200];
                while (running)
                {
                    if (tryConnect())
                    {
                        int bytesRead = receive(ref buf);
                        if (bytesRead > 0)
                        {
                            Decode(buf, bytesRead); //解码并激活事件
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Stop camera.
        /// </summary>
        public void Stop()
        {
            running = false;
        }

        #region private function

        /// <summary>
        /// try to connect to camera.
        /// </summary>
        /// <returns>true if connect success, otherwise false. </returns>
        private bool tryConnect()
        {
            // Returns true when a connection already exists or was just made. On failure the
            // client is dropped and the next pass tries again.
            bool ret = true;
            try
            {
                if (connection == null)
                {
                    DLog.Log($"Huaray3051:connecting to {name}@{ip}:{port}");
                    Console.WriteLine($"Huaray3051:connecting to {name}@{ip}:{port}");
                    connection = new TcpClient();
                    // A camera that sends nothing for 3 seconds makes Read throw, which closes the
                    // connection and reconnects.
                    connection.ReceiveTimeout = 3000;
                    connection.Connect(ip, port);
                    DLog.Log("Huaray3051:" + name + " connected");
                    Console.WriteLine("Huaray3051:" + name + " connected");
                }
            }
            catch (Exception ex)
            {
                DLog.Log("Huaray3051:connect " + name + " fail:" + ex);
                Console.WriteLine("Huaray3051:connect " + name + " fail:" + ex);
                connection = null;
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// make sure angle within range [-180, 180].
        /// </summary>
        /// <param name="theta">Theta.</param>
        /// <returns>Theta in range.</returns>
        private double rangeAngle(double theta)
        {
            // Wraps to [-180, 180] by subtracting the nearest multiple of 360.
            return theta - Math.Round(theta / 360.0) * 360.0;
        }

        /// <summary>
        /// diff of two angle. Range [-180, 180]
        /// </summary>
        /// <returns>The differ.</returns>
        /// <param name="th1">Th1.</param>
        /// <param name="th2">Th2.</param>
        private double thetaDiff(double th1, double th2)
        {
            // Wrapped difference: for th1 = 170 and th2 = -170, 340 - 1*360 = -20.
            return (th1 - th2 - Math.Round((th1 - th2) / 360.0) * 360.0);
        }

        /// <summary>
        /// Returns 0 on a read error or a closed stream, after dropping the connection so that
        /// tryConnect reconnects.
        /// </summary>
        private int receive(ref byte[] buf)
        {
            int bytesRead;
            try
            {
                bytesRead = connection.GetStream().Read(buf, 0, 200);

                if (bytesRead == 0)
                    throw new IOException(name + " closed connection");
            }
            catch (Exception ex)
            {
                bytesRead = 0;
                DLog.Log(string.Format("Huaray3051:fail to read {0} data: readError={1}", name, readErrors) + ex);
                Console.WriteLine(string.Format("Huaray3051:fail to read {0} data: readError={1}", name, readErrors) + ex);
                connection.Close();
                connection = null;
            }
            return bytesRead;
        }
        #endregion

        #region public function
        /// <summary>
        /// Decode the specified data and len.
        /// </summary>
        /// <param name="data">Data.</param>
        /// <param name="len">Length.</param>
        public void Decode(byte[] data, int len)
        {
            // must done as fast as it can.

            try
            {
                // Several tuples can arrive in one read; each match is handled in order and raises
                // its own event.
                string text = Encoding.Default.GetString(data, 0, len);
                Hedingben.ToastText(text, "rawQr_"+name);

                MatchCollection qrMatches = qrPattern.Matches(text);
                
                if (qrMatches.Count > 0)
                {
                    foreach(Match match in qrMatches)
                    {
                        
                        string qrChars = match.Value.Replace("(", string.Empty).Replace(")", string.Empty);

                        double x = -1, y = -1, theta = -1;
                        int tagNum = -2;
                        // Any match resets the lost-tag counter.
                        dataErrors = 0;
                        string[] set = qrChars.Split(';');
                        // Raw values are tenths: "(123;-45;900;17)" gives x 12.3 and y -4.5, each
                        // averaged over its window.
                        xWindow.Add((int.Parse(set[0])) / 10f);
                        if (xWindow.Count > WindowSize)
                            xWindow.RemoveAt(0);

                        x = xWindow.Average();


                        yWindow.Add((int.Parse(set[1])) / 10f);
                        if (yWindow.Count > WindowSize)
                            yWindow.RemoveAt(0);

                        y = yWindow.Average();


                        float nowTh = (int.Parse(set[2])) / 10f;

                        thetaWindow.Add(nowTh);
                        if (thetaWindow.Count > WindowSize)
                            thetaWindow.RemoveAt(0);
                        // Circular mean around the newest angle, then negated. Window [179, -179]
                        // with newest -179: the diffs are -2 and 0, the mean is -1,
                        // rangeAngle(-180) is -180, and theta is 180.
                        theta = -rangeAngle(nowTh + thetaWindow.Average(h => thetaDiff(h, nowTh))); //circular avg

                        // A code of 10 or more characters is shortened to its first 4 and last 5
                        // characters, so "1234567890" becomes 123467890.
                        if (set[3].Length >= 10)
                            tagNum = int.Parse(set[3].Substring(0, 4) + set[3].Substring(set[3].Length - 5));
                        else
                            tagNum = int.Parse(set[3]);

                        tagTime = DateTime.Now;

                        OnPoseChanged(x, y, theta, tagNum, 1, tagTime);
                    }

                }
                else
                {
                    dataErrors++;

                    // Two reads in a row with no tuple raise the lost event once, clear the
                    // windows and restart the count.
                    if (dataErrors > 1) //连续两次没有获得，直接认为丢码了
                    {
                        OnPoseChanged(-1, -1, -1, -2, 0, tagTime);
                        xWindow.Clear();
                        yWindow.Clear();
                        thetaWindow.Clear();
                        dataErrors = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse failure stops the remaining matches of this read; the next read is
                // decoded normally.
                DLog.Log("Huaray3051:fail to handle " + name + " data" + ex);
                Console.WriteLine("Huaray3051:fail to handle " + name + " data" + ex);
            }
        }
        #endregion

    }

}
