/*
 * Tracks the vehicle pose on a dedicated thread that runs about every 10 ms. In QR mode it
 * dead-reckons from speed and gyro deltas, or from steer-wheel kinematics on a multi-wheel
 * chassis. Whenever a visible tag is listed in QrMap, it replaces that estimate with an absolute
 * pose. It publishes the pose through LocGetter, which it installs into DetourInterface, and
 * through UpdateLocation. Outside QR mode, and when ghost mode is off, it removes that getter and
 * copies the cart location from DetourInterface instead. The tag map is loaded from a JSON file,
 * and GetUpdateQrMap can download and save it first. GetGyroscopeThFuc, GetQrModeFuc,
 * GetGhostModeFuc, GetSpeedFuc and GetTagFunc must be set before Start.
 */
using CommonUsage.Chassis;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Numerics;
using System.IO;
using ClumsyCore.Utilities;
using ClumsyCore;
using System.Threading;
using System.Drawing;
using Foundation;
using Newtonsoft.Json;
using System.Net.Http;
using CommonUsage.Mathematics;
using DaldaVel.Clumsy.Pilot;

namespace DaldaVel.Clumsy.Movements
{
    /// <summary>
    /// 二维码定位类
    /// </summary>
    public class QrPosition
    {
        /// <summary>
        /// 存储路标的路径
        /// </summary>
        public string QrFilePath = "./QrMap.json";

        /// <summary>
        /// 获取tag坐标的函数
        /// </summary>
        public Func<(bool, float, float, float, int)> GetTagFunc;

        /// <summary>
        /// 获取陀螺仪角度的函数
        /// </summary>
        public Func<float> GetGyroscopeThFuc;

        /// <summary>
        /// Scaled into vth, which only appears in the log message.
        /// </summary>
        public Func<float> GetWFuc = () => 0;

        public Func<bool> GetQrModeFuc;

        public Func<bool> GetMagModeFuc;

        public Func<bool> GetGhostModeFuc;

        public Func<bool> GetUseDetourOdomFuc = () => false;

        /// <summary>
        /// 获取当前车速
        /// </summary>
        public Func<float> GetSpeedFuc;

        /// <summary>
        /// 地图保存
        /// </summary>
        public MyDict<int, (float, float, float)> QrMap;

        /// <summary>
        /// 绘图类
        /// </summary>
        public Painter QrPainter = UI.GetPainter("QrPainter");

        /// <summary>
        /// 打印函数
        /// </summary>
        public Action<string> print = s => Console.WriteLine(@"QrPosition|" + s);

        public Action<string> log = s => Console.WriteLine(@"QrPositions| " + s);

        public Action<float, float, float> UpdateLocation;

        /// <summary>
        /// 局部坐标
        /// </summary>
        private float _x, _y, _th;

        /// <summary>
        /// Gyro heading sampled in the latest QR-mode pass.
        /// </summary>
        private float _gth;

        /// <summary>
        /// Gyro heading minus the tag-derived world heading at the last fix; it is only shown in a
        /// toast.
        /// </summary>
        private float _relateTh;

        public int CurTag = -1;

        public int LastTag = -1;

        /// <summary>
        /// Snapshot of the pose together with its validity tick.
        /// </summary>
        public Location LocGetter()
        {
            return new Location() { x = _x, y = _y, th = _th, tick = tick };
        }

        /// <summary>
        /// Set to the update time plus 10,000,000 ticks, which is one second.
        /// </summary>
        long tick;

        /// <summary>
        /// Latest tag result from GetTagFunc: whether a tag is seen, and the tag's pose in the car
        /// frame.
        /// </summary>
        public bool HaveQr = false;
        public float posTagX, posTagY, posTagTh;

        public CommonUsage.Chassis.AbstractChassis Chassis;

        public void Start()
        {
            new Thread(() =>
            {
                DateTime lastTime = DateTime.Now;
                // Seeded before the loop so that the first heading delta measures only one cycle.
                var lastGth = GetGyroscopeThFuc();

                Console.WriteLine(@"二维码定位线程启动");
                // If loading fails, QrMap stays null and every tag fix is skipped by the map
                // check.
                UpdateQrMap();
                while (true)
                {
                    Thread.Sleep(10);
                    var curTime = DateTime.Now;
                    if (GetQrModeFuc())
                    {
                        DetourInterface.locationGetter = LocGetter;
                        Chronicle.Toast($"qr set qrLocGetter",$"DetourInterface");
                        _gth = GetGyroscopeThFuc();
                        // dt is in milliseconds despite the seconds conversion; for example, 10 ms
                        // at speed 0.5 gives dx = 5.
                        var dt = (float)(curTime - lastTime).TotalSeconds * 1000f;
                        float dx = GetSpeedFuc() * dt;
                        float dy = 0;
                        float dth = LessMath.ThDiff(_gth, lastGth);
                        float vth = GetWFuc() * dt / 1000f;

                        
                        // On a multi-wheel chassis, each pair of steer wheels gives one estimate
                        // of the center velocity (4 wheels give 6), and the averages replace the
                        // speed and gyro deltas. Positions are divided by 1000 and angles are
                        // turned from degrees into radians.
                        if (Chassis is CommonUsage.Chassis.MultiWheelChassis multiWheelChassis)
                        {
                            var steerWheels = multiWheelChassis.GetSteerWheels();

                            List<float> vxList = new List<float>();
                            List<float> vyList = new List<float>();
                            List<float> vthList = new List<float>();
                            for (int i = 0; i < steerWheels.Count; i++)
                            {
                                var w0 = steerWheels[i];
                                var pos0 = w0.Position / 1000f;
                                var ang0 = w0.ReadAngle() / 180f*(float)Math.PI;
                                var speed0 = w0.ReadSpeed();
                                var v0 = new Vector2(speed0 * (float)Math.Cos(ang0), speed0 * (float)Math.Sin(ang0));
                                for (int j = i + 1; j < steerWheels.Count; j++)
                                {
                                    var w1 = steerWheels[j];
                                    var pos1 = w1.Position / 1000f;
                                    var ang1 = w1.ReadAngle() / 180f * (float)Math.PI;
                                    var speed1 = w1.ReadSpeed();
                                    var v1 = new Vector2(speed1 * (float)Math.Cos(ang1), speed1 * (float)Math.Sin(ang1));

                                    (var vx, var vy, var vth0) = BasicPilotBase.CenterVelocityFromPoints(pos0, v0, pos1, v1);
  
                                    Chronicle.Toast($"{vx:f2} {vy:f2} {vth0 / Math.PI * 180:f2} ", $"{i}_{j}");

                                    vxList.Add(vx);
                                    vyList.Add(vy);
                                    vthList.Add(vth0);
                                }
                            }
                            dx = vxList.Average()*dt;
                            dy = vyList.Average()*dt;

                            // vth0 is treated as radians per second: it is scaled to the step in
                            // seconds and then to degrees, for example 0.5 over 10 ms gives about
                            // 0.29 degrees.
                            dth  = (vthList.Average()* dt/1000 / (float)Math.PI *180);
                        }
                        // A jump above 5 degrees in one step, about 500 degrees per second at 10
                        // ms, is treated as a glitch and ignored.
                        if (Math.Abs(dth) > 5)
                        {
                            Chronicle.Toast($"strange vth:{dth} gth:{_gth:f2},_lastGth:{lastGth:f2} dt:{dt:f2}", $"strangeGth");
                            log.Invoke($"qrp log: strange vth:{dth} gth:{_gth:f2},_lastGth:{lastGth:f2} dt:{dt:f2}");
                            dth = 0;
                        }

                        // Updated in both branches so that gyro deltas never span more than one
                        // pass.
                        lastGth = _gth;
                        
                        // Prediction: the car-frame step is composed onto the current pose.
                        var (nx, ny, nth) = CommonMath.Transform2D(Tuple.Create(_x, _y, _th), Tuple.Create(dx, dy, dth));

                        (HaveQr, posTagX, posTagY, posTagTh, CurTag) = GetTagFunc();

                        // LastTag keeps the most recent tag id that is not -1.
                        if (CurTag != -1)
                        {
                            LastTag = CurTag;
                        }
                        
                        Chronicle.Toast($"have:{HaveQr} x:{posTagX:f2} y:{posTagY:f2} th:{posTagTh:f2} tag:{CurTag}",$"QrLocation-tag2car");
                        if (HaveQr)
                        {
                            // Inverts the tag-in-car pose to give the car pose in the tag frame.
                            var (xx, yy, thh)=LessMath.SolveTransform2D(Tuple.Create(posTagX, posTagY, posTagTh), Tuple.Create(0f, 0f, 0f));
                            

                            Chronicle.Toast($"x:{xx:f2} y:{yy:f2} th:{thh:f2}", $"QrLocation-car2tag");
                            float tagX, tagY, tagTh;
                            if (QrMap != null && QrMap.ContainsKey(CurTag))
                            {
                                (tagX, tagY, tagTh) = QrMap[CurTag];
                            }
                            else
                            {
                                Chronicle.Toast($"!没有码:{CurTag}",$"error-tag");
                                log.Invoke($"qrp log !没有码:{CurTag}");
                                // Skipping here leaves the pose, tick and lastTime unchanged, so
                                // the next pass's dt also covers this interval.
                                continue;
                            }
                            // The car's world pose is the tag's map pose composed with the
                            // car-in-tag pose; it replaces the dead-reckoned pose outright, with
                            // no blending.
                            var (wx, wy, wth)= LessMath.Transform2D(Tuple.Create(tagX, tagY, tagTh), Tuple.Create(xx, yy, thh));
                            _relateTh = LessMath.ThDiff(_gth, wth);

                            Chronicle.Toast($"_relateTh:{_relateTh:f2}",$"QrLocation-relateTh");

                            (nx, ny, nth) = Tuple.Create(wx, wy, wth);
                            log.Invoke($"qrp log: x:{_x:f2} y:{_y:f2} th:{_th:f2} is null:{DetourInterface.locationGetter == null} " +
                                       $"qrInfo:{HaveQr} {posTagX:f2} {posTagY:f2} {posTagTh:f2} {CurTag} gth:{_gth:f2} vTh;{dth:f2} vThCar:{vth:f2}");
                        }

                        _x = nx;
                        _y = ny;
                        _th = nth;
                        tick = curTime.Ticks + 10000000;
                        UpdateLocation?.Invoke(_x, _y, _th);
                        // Advanced only after a publish, so ghost-mode passes, which update
                        // nothing, make the first QR-mode dt afterwards span the whole gap.
                        lastTime = curTime;
                    }
                    //如果不用视觉
                    else if (!GetGhostModeFuc())
                    {
                        try
                        {
                            // Removing the getter lets DetourInterface use its own location, which
                            // is then mirrored here.
                            DetourInterface.locationGetter = null;
                            Chronicle.Toast($"qr set DetourInterface null", $"DetourInterface");
                            var cartloc = DetourInterface.getCartLocation();

                            _x = (float)cartloc.x;
                            _y = (float)cartloc.y;
                            _th = (float)cartloc.th;
                            UpdateLocation?.Invoke(_x, _y, _th);
                            lastTime = curTime;
                        }
                        catch(Exception e)
                        {
                            Console.WriteLine(e);
                        }
                    }
                }
            })
            {
                Name = @"QrLocation-update"
            }.Start();
        }

        /// <summary>
        /// 远程获取路标
        /// </summary>
        public async void GetUpdateQrMap()
        {
            // Any download or parse failure is only printed; the local file is reloaded in every
            // case.
            var client = new HttpClient();

            try
            {
                // The host comes from SimpleIp; the port and path are fixed.
                var res = await client.GetAsync($@"http://{SimpleIp}:8222/api/QrMap");
                Console.WriteLine("get map :" + $@"http://{SimpleIp}:8222/api/QrMap");
                if(res.IsSuccessStatusCode)
                {
                    var responseBody = await res.Content.ReadAsStringAsync();
                    var map = JsonConvert.DeserializeObject<MyDict<int, (float, float, float)>>(responseBody);
                    map.SaveToFile(QrFilePath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
            UpdateQrMap();
        }

        /// <summary>
        /// 地图加载
        /// </summary>
        public void UpdateQrMap()
        {
            try
            {
                // The map is replaced only when loading succeeds; on an exception the previous
                // QrMap is kept.
                QrMap = MyDict<int, (float, float, float)>.LoadFromFile(QrFilePath);
                QrPainter.Clear();
                foreach (var item in QrMap)
                {
                    string name = item.Key.ToString();
                    (var x, var y, var th) = item.Value;
                    // Each tag's id is drawn 100 units below it and its heading 100 units above
                    // it, with a line to a point 200 units ahead along its heading.
                    QrPainter.DrawText(Color.Lime, name, x, y-100);
                    QrPainter.DrawText(Color.Lime, $"{th:f2}", x, y + 100);
                    var (tx, ty, tth) = CommonMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(200f, 0f, 0f));
                    QrPainter.DrawLine(Color.Lime, x, y, tx, ty, false, true, 1);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(@"加载二维码地图失败");
                Chronicle.Toast(e.ToString(), @"UpdateQrMapEx");
            }
        }
        
        private HttpClient _httpClient = new HttpClient();

        public string SimpleIp = @"127.0.0.1";
    }
    public class SetLocationResult
    {
        public float x;
        public float y;
        public float th;
        public int l_step;
        public long tick;
        public string error;
    }
    /// <summary>
    /// ConcurrentDictionary with JSON file persistence. The hiding indexer throws with the missing
    /// key in its message, but only when accessed through a MyDict reference; a base-type reference
    /// uses the base indexer.
    /// </summary>
    public class MyDict<T1, T2> : ConcurrentDictionary<T1, T2>
    {
        public new T2 this[T1 key]
        {
            get
            {
                if (ContainsKey(key))
                    return base[key];

                throw new Exception(string.Format("QrMap doesn't contain {0} {1}", typeof(T1).Name, key));
            }
            set => base[key] = value;
        }

        public string filePath = @"./QrMap.json";

        /// <summary>
        /// 保存Map到文件中
        /// </summary>
        public void SaveToFile(string filePath)
        {
            // Newtonsoft writes the dictionary as a JSON object, with tuple values stored as Item1
            // to Item3.
            string json = JsonConvert.SerializeObject(this, Formatting.Indented);
            File.WriteAllText(filePath, json);
        }

        public static MyDict<T1, T2> LoadFromFile(string filePath)
        {
            var str = File.ReadAllText(filePath);
            return JsonConvert.DeserializeObject<MyDict<T1, T2>>(str);
        }
    }
}
