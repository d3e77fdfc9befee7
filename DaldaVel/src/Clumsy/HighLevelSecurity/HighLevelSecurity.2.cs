/*
 * Decides whether the vehicle may take a mission and watches localization health.
 * GroundLoseLocation combines the down camera's timestamp with an "oldness" value from a local
 * HTTP status service and the cart's l_step, and it asks that service to relocalize when the cart
 * is nearly still. SlamLoseLocation does the same from l_step alone. Both methods return after a
 * single pass of their loop. Their streak counters are instance fields, so counts carry across
 * calls. ActualSpeed and ChassisMode must be set before either method runs, and both methods block
 * the caller with sleeps and synchronous HTTP calls.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Camera;
using FundamentalLib;
using DaldaVel.Commons;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace DaldaVel.Clumsy.HighLevelSecurity {
    public class HighLevelSecurity {
        /// <summary>
        /// True only when liftPos is -1, chassisMode is 0 and there is no cart fault.
        /// </summary>
        public bool MissionAbility(int liftPos, int chassisMode, bool cartFault) {
            return liftPos == -1 && chassisMode == 0 && !cartFault ;
        }

        public bool MissionAbility(bool haveGood,int chassisMode, bool cartFault) {
            return !haveGood && chassisMode == 0 && !cartFault;
        }

        /// <summary>
        /// One HttpClient is shared by both monitoring methods for every status and relocalize
        /// request.
        /// </summary>
        private readonly HttpClient _hc = new HttpClient();
        private int _groundStreak = 0;
        private int _slamStreak = 0;

        public Func<float> ActualSpeed = null;
        public Func<int> ChassisMode = null;
        public (bool,bool) GroundLoseLocation(string camName = "maincam") {
            CameraStat stat = null ;
            // The ref local aliases the field, so increments here persist to the next call.
            ref int streak = ref _groundStreak;
            bool regret = false;
            bool isRelocalize = false;
            int oldness = 0;
            bool forceRelocal = false;
            float actualSpeed = 0;
            int chassisMode = 0;
            // A failed camera lookup is only written to the console and is not rethrown.
            try {
                var camera = Configuration.conf.layout.FindByName<DownCamera>(camName);
                stat = (CameraStat)camera.getStatus();
            }
            catch (Exception e) {

                Console.WriteLine(e);
            }

            while (true) {
                Thread.Sleep(200);
                actualSpeed = ActualSpeed();
                chassisMode = ChassisMode();

                // The camera counts as offline when its last timestamp lags G.watch by more than
                // 500 ms: watch 10000 with ts 9300 gives 700.
                if (G.watch.ElapsedMilliseconds - stat.ts > 500) {//相机掉线
                    regret = true;
                    Hedingben.ToastText($"地纹相机掉线，掉线时间{G.watch.ElapsedMilliseconds - stat.ts}", "camError");
                }
                else
                    regret = false;


                // .Result blocks until the request completes, and a failed request throws out of
                // this method.
                var response = _hc.GetStringAsync($"http://127.0.0.1:4321/getStat").Result;

                // 解析 JSON 字符串为 JObject
                JObject jsonObject = JObject.Parse(response);

                // 递归查找名为 "oldness" 的属性
                var oldnessProperty = jsonObject.DescendantsAndSelf()
                    .OfType<JProperty>()
                    .FirstOrDefault(p => p.Name == "oldness");

                // 检查是否找到属性并且是否为整数
                if (oldnessProperty != null && oldnessProperty.Value.Type == JTokenType.Integer) {
                    // If the property is missing or not an integer, oldness stays at 0 for this
                    // call.
                    oldness = oldnessProperty.Value.Value<int>();
                }
                else {
                    Console.WriteLine("Failed to get the oldness value.");
                }

                LadderLogic.TriggerOnce(!regret || oldness > 6, 100, () => {
                    isRelocalize = true;
                    // Retries until l_step is 6 or less. It relocalizes only while |speed| is
                    // under 0.1 and waits 5 s after each request; an l_step of 7 to 10 after a
                    // request also ends the loop.
                    while (DetourInterface.getCartLocation().l_step > 6) {
                        actualSpeed = ActualSpeed();
                        if (Math.Abs(actualSpeed) < 0.1) {
                            _hc.GetStringAsync($"http://127.0.0.1:4321/relocalize").Wait();
                            Thread.Sleep(5000);
                            Hedingben.ToastText("等待重定位结束");
                            if (DetourInterface.getCartLocation().l_step <= 10)
                                break;
                            else
                                Thread.Sleep(5000);
                        }
                        else
                            Hedingben.ToastText("等待停车后重定位");

                        Thread.Sleep(500);
                    }

                    isRelocalize = false;
                });

                // Captured before the forced branch below, so relocalization started there does
                // not change the returned first value.
                var localizing = isRelocalize && chassisMode == 0;
                // Forced relocalization needs more than 3 consecutive calls with a jumpy laser
                // fix; streak persists across calls. It also needs chassisMode 0.
                if (((oldness > 15 && DetourInterface.getCartLocation().l_step > 5) || DetourInterface.getCartLocation().l_step > 8888) && chassisMode == 0) {//这里是激光跳定位
                    streak++;
                    Hedingben.ToastText($"Lastlocation.lstep={DetourInterface.getCartLocation().l_step}, oldness:{oldness},streak={streak}");
                    if (streak > 3) {
                        isRelocalize = true;
                        forceRelocal = true;
                        Hedingben.ToastText($"Lastlocation.lstep={DetourInterface.getCartLocation().l_step}, oldness:{oldness},streak={streak}, reset location");

                        while (DetourInterface.getCartLocation().l_step > 6) {
                            isRelocalize = true;
                            if (Math.Abs(actualSpeed) < 0.1) {
                                _hc.GetStringAsync($"http://127.0.0.1:4321/relocalize").Wait();
                                Thread.Sleep(5000);
                                Hedingben.ToastText("等待重定位结束");
                                if (DetourInterface.getCartLocation().l_step <= 10)
                                    break;
                                else
                                    Thread.Sleep(5000);
                            }
                            else
                                Hedingben.ToastText("等待停车后重定位");

                            Thread.Sleep(500);
                        }

                        isRelocalize = false;
                        // After the 5 s pause the streak restarts from 0, so another forced
                        // relocalization needs four fresh qualifying calls; forceRelocal stays
                        // true in this call's result.
                        Thread.Sleep(5000);
                        streak = 0;
                    }
                }
                else {
                    // Any call that does not qualify clears forceRelocal and the streak.
                    forceRelocal = false;
                    streak = 0;
                    if (isRelocalize && oldness < 10)
                        isRelocalize = false;
                }
                // Returning inside the loop means exactly one pass runs per call.
                return (localizing , forceRelocal);

            }
        }

        /// <summary>
        /// Also returns after one pass. streak persists across calls, so regret turns true after
        /// more than 7 consecutive calls with l_step above 20.
        /// </summary>
        public (bool, bool) SlamLoseLocation() {
            ref int streak = ref _slamStreak;
            bool regret = false;
            bool isRelocalize = false;
            float actualSpeed = 0;
            int chassisMode = 0;

            while (true) {
                Thread.Sleep(300);
                    actualSpeed = ActualSpeed();
                    chassisMode = ChassisMode();
                
                // While l_step stays above 20 in chassis mode 0, isRelocalize is true on every
                // call.
                if (DetourInterface.getCartLocation().l_step> 20 && chassisMode == 0) {//这里是激光跳定位
                    streak++;
                    isRelocalize = true;
                    // Because the streak resets here and regret is local, regret is true only on
                    // every eighth consecutive qualifying call: the 8th returns true, and the 9th
                    // starts again at 1.
                    if (streak > 7) {
                        regret = true;
                        streak = 0;
                    }
                }
                else {
                    regret = false;
                    isRelocalize = false;
                    streak = 0;
                }

                LadderLogic.TriggerOnce(isRelocalize, 100, () => {
                    // Requests relocalization only when |speed| is under 0.1 and then waits 5 s;
                    // otherwise it only shows a toast.
                    if (Math.Abs(actualSpeed) < 0.1) {
                        _hc.GetStringAsync($"http://127.0.0.1:4321/relocalize").Wait();
                        Thread.Sleep(5000);
                        Hedingben.ToastText("Waiting for Relocalize ");
                    }
                    else
                        Hedingben.ToastText("Waiting for stop");

                });
                return (isRelocalize, regret);
            }
        }

    }
}
