/*
 * Watches localization quality by polling a service on the local host over HTTP for oldness,
 * out-of-map state and neighbor frames, and combines these with the cart's l_step. Risk is
 * reported through three callback delegates. StartRelocalization launches two loops.
 * MonitorRelocalization raises the slow, relocalizing and position-risk flags and can ask the
 * service to relocalize. ReleasePostionRisk refreshes Oldness and OutOfMap and clears the flags
 * once localization looks sound again. The thresholds, Enable, IsMoving and all three callbacks
 * must be assigned before starting.
 */
namespace DaldaVel.Clumsy.HighLevelSecurity
{
    using ClumsyCore.Interfaces;
    using FundamentalLib;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Linq;
    using System.Net.Http;
    using System.Threading;
    using System.Threading.Tasks;

    //告诉clumsy正在地图内重知位，在重知位完成时告诉clumsy。
    //这个模块依赖mapper和frame的监控

    public class RelocalizationManager
    {
        // 状态管理
        public Func<float> RiskValueStopThreshold { get; set; }
        /// <summary>
        /// These getters are Func values invoked on every pass, so their results may change while
        /// the loops run.
        /// </summary>
        public Func<float> RiskValueSlowThreshold { get; set; }
        public Func<float> LastLocationSetpErrorValue { get; set; }
        public bool OnlyLidarOdometry { get; set; } = false;
        public Func<bool> Enable { get; set; }
        public Func<bool> IsMoving { get; set; }
        public int LsetpThreshold { get; set; } = 0;
        /// <summary>
        /// One client with a 2 second timeout serves every request, including the blocking
        /// HaveNeighborFrames call.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(2) // 2秒超时
        };
        /// <summary>
        /// These flags are set by MonitorRelocalization and cleared by ReleasePostionRisk. The
        /// matching Action fields below are called without null checks.
        /// </summary>
        private bool isPositionRisk = false;
        private bool isRelocalizing = false;
        private bool isRiskSlow = false;
        public Action<bool> IsPositionRisk;
        public Action<bool> IsRelocalizing;
        public Action<bool> IsRiskSlow;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Oldness and OutOfMap keep their previous values when a read fails.
        /// </summary>
        public int Oldness { get; private set; } = 0;
        public bool OutOfMap { get; private set; } = false;

        public void StartRelocalization()
        {
            // Both loops run until StopRelocalization on thread-pool threads and share the fields and callbacks
            // without locking; the callbacks must be assigned before starting or they throw.
            _cts = new CancellationTokenSource();
            Task.Run(() => MonitorRelocalization());
            Task.Run(() => ReleasePostionRisk());

        }

        public void StopRelocalization()
        {
            // Both loops check _cts once per pass, so they end after their current pass.
            _cts?.Cancel();
        }

        private async Task ReleasePostionRisk()
        {
            CancellationToken token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                await ReadOldnessAsync();
                Log($"oldness:{Oldness}", "oldness");
                await ReadOutMapAsync();
                // && binds tighter than ||, so the flags clear in three cases: a flag is set with
                // l_step at most 4 and neighbor frames present; oldness is at most 3 with no
                // neighbor frames; or the manager is disabled. The last two cases call the false
                // callbacks on every pass, even when nothing was raised. Each HaveNeighborFrames
                // call here is its own blocking request.
                if ((isPositionRisk || isRelocalizing)
                    && DetourInterface.getCartLocation().l_step <= 4 && HaveNeighborFrames()
                    || Oldness <= 3 && !HaveNeighborFrames()
                    || !Enable())
                {
                    if (!Enable.Invoke()) Log($"End relocation,ls={DetourInterface.getCartLocation().l_step}, oldness={Oldness}");
                    isPositionRisk = false;
                    IsRelocalizing(false);
                    IsPositionRisk(isPositionRisk);
                }
                // The slow flag follows the same release rule, tested separately from position
                // risk.
                if (isRiskSlow
                    && DetourInterface.getCartLocation().l_step <= 4
                    && HaveNeighborFrames()
                    || Oldness <= 3 && !HaveNeighborFrames()
                    || !Enable())
                {
                    if (!Enable.Invoke()) Log($"End relocation,ls={DetourInterface.getCartLocation().l_step}, oldness={Oldness}");
                    isRiskSlow = false;
                    IsRiskSlow(false);
                }
                //too often would slow down the process,breaking station shake checking.
                Thread.Sleep(50);
            }
        }

        // 重定位监控核心逻辑
        private async Task MonitorRelocalization()
        {
            int locationCounter = 0;
            int OutOfMapCounter = 0;
            CancellationToken token = _cts.Token;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // 条件1：自由导航模式（OnlyLidarOdometry=False）下监控里程计位置


                    //trigger1
                    if (!OnlyLidarOdometry && Enable())
                    {

                        // t1 and t2 decide relocalization. Without neighbor frames, it is
                        // triggered by oldness above the stop threshold or l_step above 100; with
                        // them, by l_step above LastLocationSetpErrorValue. A failed
                        // neighbor-frame request counts as having none.
                        bool t1 = (Oldness > RiskValueStopThreshold() || DetourInterface.getCartLocation().l_step > 100) && !HaveNeighborFrames();
                        bool t2 = DetourInterface.getCartLocation().l_step > LastLocationSetpErrorValue() && HaveNeighborFrames();

                        // t3, or OutOfMap, asks only for slow running and uses the slow threshold
                        // on l_step when neighbor frames exist.
                        bool t3 = (Oldness > RiskValueStopThreshold() && !HaveNeighborFrames()) || (DetourInterface.getCartLocation().l_step > RiskValueSlowThreshold() && HaveNeighborFrames());
                        if (t3 || OutOfMap)
                        {
                            OutOfMapCounter++;
                            // More than two means three consecutive passes: the counter goes 1, 2,
                            // 3 and raises on the third. It raises again on every pass while the
                            // condition holds, and one clear pass resets it to 0.
                            if (OutOfMapCounter > 2)
                            {
                                isRiskSlow = true;
                                IsRiskSlow(true);
                                Log($"outmap trigger slow running");
                            }

                        }
                        else
                        {
                            OutOfMapCounter = 0;
                        }


                        if (t1 || t2)
                        {
                            locationCounter++;
                            if (locationCounter > 2)
                            {
                                isRelocalizing = true;
                                IsRelocalizing(true);
                                Log($"Raise alarm and waiting for relocalization to finish,t1:{t1},t2:{t2},haveFrames:{HaveNeighborFrames()},ls={DetourInterface.getCartLocation().l_step}, oldness={Oldness}");
                                // A relocalize request is sent only when the cart is stopped;
                                // while it moves, the flag stays raised and the next pass checks
                                // again.
                                if (!IsMoving())
                                {
                                    Log($"Stop car and start relocalizing");
                                    await SendRelocalizeRequestAsync();
                                    // Thread.Sleep blocks the thread without checking the token,
                                    // so a stop waits out these pauses. If l_step is still above
                                    // the error value after 5 s, position risk is raised too.
                                    Thread.Sleep(5000);
                                    if (DetourInterface.getCartLocation().l_step > LastLocationSetpErrorValue())
                                    {
                                        isPositionRisk = true;
                                        IsPositionRisk(isPositionRisk);
                                        Log($"Raise alarm and waiting for relocalization to finish");
                                        Thread.Sleep(5000);
                                    }
                                }
                                else
                                {
                                    Log("Waiting for stop before relocalization");
                                }
                                Thread.Sleep(50);
                                Log($"Finished relocalization,now setp:{DetourInterface.getCartLocation().l_step},oldness:{Oldness}");
                                Log("Finished relocalization");
                            }
                        }
                        else
                        {
                            locationCounter = 0;
                        }

                    }
                    else if (DetourInterface.getCartLocation().l_step > LastLocationSetpErrorValue() && Enable())
                    {
                        isPositionRisk = true;
                        IsPositionRisk(isPositionRisk);

                        await SendRelocalizeRequestAsync();
                        Log(" Waiting for relocalization to finish");
                        Thread.Sleep(1000);
                        Log("Finished relocalization");
                    }

                }
                catch (Exception ex)
                {
                    // Errors, including those from unassigned delegates, are printed and the loop
                    // keeps running.
                    Console.WriteLine(ex);
                }
                Thread.Sleep(50);
            }
        }

        // 触发重定位请求（对应 requests.get("http://127.0.0.1:4321/relocalize")）
        private async Task SendRelocalizeRequestAsync()
        {
            try
            {
                // The response body is ignored and failures are only logged, so callers go on to
                // their wait either way.
                string response = await _httpClient.GetStringAsync("http://127.0.0.1:4321/relocalize");
            }
            catch (Exception ex)
            {
                Log("重定位失败: " + ex.Message);
            }
        }

        // 读取Oldness值（对应 requests.get("http://127.0.0.1:4321/getStat") 中的oldness）
        private async Task ReadOldnessAsync()
        {
            try
            {
                string json = await _httpClient.GetStringAsync("http://127.0.0.1:4321/getStat");
                JObject jsonObj = JObject.Parse(json);

                // 递归查找"oldness"字段
                JProperty oldnessToken = jsonObj.DescendantsAndSelf()
                    .OfType<JProperty>()
                    .FirstOrDefault(p => p.Name == "oldness");

                // Only an integer token is accepted; a float or string keeps the old Oldness and
                // shows a toast. Example: {"stat":{"oldness":5}} sets 5.
                if (oldnessToken != null && oldnessToken.Value.Type == JTokenType.Integer)
                {
                    Oldness = oldnessToken.Value.Value<int>();
                }
                else
                {
                    Hedingben.ToastText("Failed to get the oldness value.", "ReadOldnessAsync");
                }
            }
            catch (Exception ex)
            {
                Log("读取Oldness失败: " + ex.Message);
            }
        }

        private async Task ReadOutMapAsync()
        {
            try
            {
                string json = await _httpClient.GetStringAsync("http://127.0.0.1:4321/getStat");
                JObject jsonObj = JObject.Parse(json);

                // outOfMap is read only at the top level of the getStat reply, and a missing field
                // gives false.
                OutOfMap = jsonObj["outOfMap"]?.Value<bool>() ?? false;
            }
            catch (Exception ex)
            {
                Log("读取OutMap失败: " + ex.Message);
            }
        }

        // 检查NeighborFrames
        public bool HaveNeighborFrames()
        {
            try
            {
                // .Result blocks the calling thread for up to the client timeout. Any response
                // containing the text true counts as yes, and any failure counts as no.
                string response = _httpClient.GetStringAsync("http://127.0.0.1:4321/call?cmd=mainmap.haveneighborframes()").Result;
                return response.Contains("true");
            }
            catch (Exception ex)
            {
                Log("检查NeighborFrames失败: " + ex.Message);
                return false;
            }
        }

        // 日志工具方法
        private void Log(string message, string tag = "", bool condition = false)
        {

            // No caller passes condition, so every message ends with ", condition: False"; the tag
            // goes to the toast only.
            Hedingben.ToastText($"{message}, condition: {condition}", tag);
            DLog.Log($"{message}, condition: {condition}");
        }
    }
}
