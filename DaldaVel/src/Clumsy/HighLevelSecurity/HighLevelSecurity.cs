/*
 * Decides whether a mission may start and watches two localization signals: the status of a
 * downward camera plus an oldness value from a local HTTP service, and the l_step of
 * DetourInterface.getCartLocation(). When either degrades, it asks that service to relocalize. The
 * loss counters are fields, so the two checks act only after several bad calls in a row. Every
 * call sleeps, and acting calls may block for many seconds while waiting for the cart to slow
 * below 0.1 or for l_step to fall.
 */
using ClumsyCore;
using static ClumsyCore.Configuration;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors;
using Foundation;
using DaldaVel.Commons;
using Newtonsoft.Json.Linq;
using ClumsyCore.Sensors.Camera;
using System;
using System.Linq;
using System.Threading;
using System.Net.Http;

namespace DaldaVel.Clumsy.HighLevelSecurity
{
    public class HighLevelSecurity
    {
        /// <summary>
        /// One HttpClient serves every request, and each call blocks on its result.
        /// </summary>
        private readonly HttpClient _hc = new();
        /// <summary>
        /// Consecutive-bad-call counters, reset to 0 by any call that does not qualify or after
        /// acting.
        /// </summary>
        private int _groundLoseCount;
        private int _slamLoseCount;

        public Func<float> ActualSpeed;
        public Func<int> ChassisMode;

        /// <summary>
        /// Allowed only with lift position -1, chassis mode 0 and no fault. The other overload
        /// checks for no goods instead of lift position.
        /// </summary>
        public bool MissionAbility(int liftPos, int chassisMode, bool cartFault)
        {
            return liftPos == -1 && chassisMode == 0 && !cartFault;
        }

        public bool MissionAbility(bool haveGood, int chassisMode, bool cartFault)
        {
            return !haveGood && chassisMode == 0 && !cartFault;
        }

        /// <summary>
        /// Returns (relocalized, relocalizing). relocalized is captured from isRelocalized together
        /// with chassis mode 0. relocalizing is true only on a call that ran the forced
        /// relocalization loop.
        /// </summary>
        public (bool, bool) GroundLoseLocation(string camName = "maincam")
        {
            ClumsyCore.Sensors.Camera.CameraStat stat = null;
            var isCamStop = false;
            var isRelocalized = false;
            var isRelocalizing = false;
            var actualSpeed = 0f;
            // A missing camera or a failed cast is printed and leaves stat null, which counts as a
            // stopped camera below.
            try { stat = (ClumsyCore.Sensors.Camera.CameraStat)((ClumsyCore.Sensors.Camera.DownCamera)conf.layout.FindByName<ClumsyCore.Sensors.Camera.DownCamera>(camName)).getStatus(); }
            catch (Exception x) { Console.WriteLine(x); }
            Thread.Sleep(200);
            actualSpeed = ActualSpeed();
            var chassisMode = ChassisMode();
            // The camera counts as stopped when its status ts lags G.watch.ElapsedMilliseconds by
            // more than 500.
            if (stat == null || G.watch.ElapsedMilliseconds - stat.ts > 500)
            {
                isCamStop = true;
                Chronicle.Toast($"地纹相机掉线，掉线时间{G.watch.ElapsedMilliseconds - stat?.ts}", "camError");
            }
            else
                isCamStop = false;
            // Blocks on the service's status JSON; a failed request throws out of this method.
            var response = _hc.GetStringAsync("http://127.0.0.1:4321/getStat").Result;

            // Takes the first property named oldness anywhere in the JSON tree. A missing or
            // non-integer value leaves oldness at 0.
            var oldnessProperty = JObject.Parse(response)
             .DescendantsAndSelf()
             .OfType<JProperty>()
             .FirstOrDefault(p => p.Name == "oldness");


            int oldness = 0;
            if (oldnessProperty != null && oldnessProperty.Value.Type == JTokenType.Integer)
            {
                oldness = oldnessProperty.Value.Value<int>();
            }
            else
            {
                Console.WriteLine("Failed to get the oldness value.");
            }
            LadderLogic.TriggerOnce(!isCamStop || oldness > 6, 100, () =>
            {
                isRelocalized = true;
                // actualSpeed is resampled on each pass of this loop. Each request waits 5 s, and the
                // loop ends once l_step is at most 10 after a request or at most 6 on recheck.
                while (DetourInterface.getCartLocation().l_step > 6) {
                    actualSpeed = ActualSpeed();
                    if (Math.Abs(actualSpeed) < 0.1)
                    {
                        _hc.GetStringAsync("http://127.0.0.1:4321/relocalize").Wait();
                        Thread.Sleep(5000);

                        Chronicle.Toast("等待重定位结束");
                        if (DetourInterface.getCartLocation().l_step <= 10)
                        {
                            break;
                        }
                        Thread.Sleep(5000);
                    }
                    else
                    {
                        Chronicle.Toast("等待停车后重定位");
                        Thread.Sleep(500);
                    }
                }

                isRelocalized = false;
            });

            var relocalized = isRelocalized && chassisMode == 0;
            // Precedence makes this (oldness > 15 and l_step > 5) or l_step > 8888. For example,
            // oldness 20 with l_step 7 qualifies, but oldness 10 with l_step 7 does not.
            if (oldness > 15 && DetourInterface.getCartLocation().l_step > 5 || DetourInterface.getCartLocation().l_step > 8888)
            {
                // Only mode 0 counts; a qualifying call in any other mode falls through to the
                // reset below.
                if (chassisMode == 0)
                {
                    _groundLoseCount++;
                    Chronicle.Toast($"Lastlocation.lstep={DetourInterface.getCartLocation().l_step}, oldness:{oldness},streak={_groundLoseCount}");
                    // On the fourth consecutive qualifying call, loops until l_step is at most 6,
                    // or at most 10 right after a request, pausing 500 ms each pass. It requests
                    // relocalization only while speed is below 0.1, then waits another 5 s and
                    // resets the counter.
                    if (_groundLoseCount > 3)
                    {
                        isRelocalized = true;
                        isRelocalizing = true;
                        Chronicle.Toast($"Lastlocation.lstep={DetourInterface.getCartLocation().l_step}, oldness:{oldness},streak={_groundLoseCount}, reset location");
                        while (DetourInterface.getCartLocation().l_step > 6)
                        {
                            isRelocalized = true;
                            actualSpeed = ActualSpeed();
                            if (Math.Abs(actualSpeed) < 0.1)
                            {
                                _hc.GetStringAsync("http://127.0.0.1:4321/relocalize").Wait();
                                Thread.Sleep(5000);

                                Chronicle.Toast("等待重定位结束");
                                if (DetourInterface.getCartLocation().l_step <= 10)
                                {
                                    break;
                                }
                                Thread.Sleep(5000);
                            }
                            else
                            {
                                Chronicle.Toast("等待停车后重定位");
                            }
                            Thread.Sleep(500);
                        }
                        isRelocalized = false;
                        Thread.Sleep(5000);
                        _groundLoseCount = 0;
                    }
                    return (relocalized, isRelocalizing);
                }
            }
            // Any call that does not act clears the counter, so bad readings must be consecutive.
            isRelocalizing = false;
            _groundLoseCount = 0;
            if (isRelocalized && oldness < 10) isRelocalized = false;
            return (relocalized, isRelocalizing);
        }

        /// <summary>
        /// Returns (relocalized, relocalizing). The first is true on any call with l_step above 20
        /// in mode 0. The second is true only on the eighth consecutive such call, which also
        /// restarts the count.
        /// </summary>
        public (bool, bool) SlamLoseLocation()
        {
            var isRelocalized = false;
            var isRelocalizing = false;
            var actualSpeed = 0f;
            var chassisMode = 0;

            Thread.Sleep(300);
            actualSpeed = ActualSpeed();
            chassisMode = ChassisMode();

            if (DetourInterface.getCartLocation().l_step > 20 && chassisMode == 0)
            {
                _slamLoseCount++;
                isRelocalized = true;
                if (_slamLoseCount > 7)
                {
                    isRelocalizing = true;
                    _slamLoseCount = 0;
                }
            }
            else
            {
                isRelocalizing = false;
                isRelocalized = false;
                _slamLoseCount = 0;
            }
            // actualSpeed was sampled once above, so the action requests relocalization only if
            // the cart was already below 0.1 then, and afterwards waits 5 s.
            LadderLogic.TriggerOnce(isRelocalized, 100, () =>
            {
                if (Math.Abs(actualSpeed) < 0.1)
                {
                    _hc.GetStringAsync("http://127.0.0.1:4321/relocalize").Wait();
                    Thread.Sleep(5000);

                    Chronicle.Toast("Waiting for Relocalize ");
                }
                else
                {
                    Chronicle.Toast("Waiting for stop");
                }
            });

            return (isRelocalized, isRelocalizing);
        }
    }
}
