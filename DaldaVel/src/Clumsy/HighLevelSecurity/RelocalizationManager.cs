/*
 * Watches localization quality, read from a local HTTP service together with the cart's l_step,
 * and raises or clears three protection flags through callbacks. StartRelocalization launches two
 * endless loops. MonitorRelocalization raises the slow-down and relocalization flags after three
 * consecutive bad checks and requests relocalization once the cart is stopped. ReleasePostionRisk
 * refreshes Oldness and OutOfMap and clears the flags once l_step or oldness is back within
 * limits, or when the manager is disabled. Both loops share the private flags and those properties
 * without locking, and only the release loop updates Oldness and OutOfMap.
 */
using ClumsyCore.Interfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using static Foundation.Chronicle;

namespace DaldaVel.Clumsy.HighLevelSecurity
{
    public class RelocalizationManager
    {
        // 掉定位区域保护
        public Action<bool> IsPositionRisk;
        // 重定位保护
        public Action<bool> IsRelocalizing;
        // 过图减速保护
        public Action<bool> IsRiskSlow;
        /// <summary>
        /// Mirrors of what was last reported through the matching callbacks, written by both loops.
        /// </summary>
        private bool isPositionRisk = false, isRelocalizing = false, isRiskSlow = false;
        public bool OnlyLidarOdometry { get; set; } = false;
        public int LsetpThreshold { get; set; }
        public int Oldness { get; private set; } = 0;
        public bool OutOfMap { get; private set; } = false;
        /// <summary>
        /// All Func and Action members must be assigned before StartRelocalization, since both
        /// loops call them directly.
        /// </summary>
        public Func<float> RiskValueStopThreshold { get; set; }
        public Func<float> RiskValueSlowThreshold { get; set; }
        public Func<float> LastLocationSetpErrorValue { get; set; }
        public Func<bool> Enable { set; get; }
        public Func<bool> IsMoving { set; get; }

        /// <summary>
        /// The 2-second timeout bounds every request, including the blocking one in
        /// HaveNeighborFrames.
        /// </summary>
        private readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(2)
        };

        // 启动重定位保护
        public void StartRelocalization()
        {
            // Both loops are fire-and-forget, and each call starts another pair.
            Task.Run(async () => await MonitorRelocalization());
            Task.Run(async () => await ReleasePostionRisk());
        }

        public void StopRelocalization()
        {
            return;
        }

        private async Task ReleasePostionRisk()
        {
            while (true)
            {
                await ReadOldnessAsync();
                Log($"oldness:{Oldness}", "oldness");
                await ReadOutMapAsync();
                // Because && binds tighter than ||, the callbacks run when any of three groups
                // holds: a risk flag is set with l_step at most 4 and neighbor frames present;
                // Oldness is at most 3 with no neighbor frames; or Enable() is false. Every
                // HaveNeighborFrames call here is a separate blocking HTTP request.
                if ((isPositionRisk || isRelocalizing) &&
                    (DetourInterface.getCartLocation().l_step <= 4 && HaveNeighborFrames()) ||
                    (Oldness <= 3 && !HaveNeighborFrames()) ||
                    !Enable()
                    )
                {
                    if (!Enable())
                    {
                        Log($"End relocation,ls={DetourInterface.getCartLocation().l_step}, oldness={Oldness}");
                    }
                    isPositionRisk = false;
                    IsRelocalizing(false);
                    IsPositionRisk(isPositionRisk);
                }

                // Same grouping as above, applied to the slow-down flag.
                if (isRiskSlow && (DetourInterface.getCartLocation().l_step <= 4) && HaveNeighborFrames() ||
                    ((Oldness <= 3) && !HaveNeighborFrames()) || !Enable()
                    )
                {
                    if (!Enable())
                    {
                        Log($"End relocation,ls={DetourInterface.getCartLocation().l_step}, oldness={Oldness}");
                    }
                    isRiskSlow = false;
                    IsRiskSlow(false);
                }
                Thread.Sleep(50);
            }
        }

        private async Task MonitorRelocalization()
        {
            // These count consecutive failing checks and are reset by the first passing one, so a
            // flag is raised only on the third failure in a row.
            int oldnessDroppedCount = 0, outmapCount = 0;
            while (true)
            {
                Thread.Sleep(50);
                try
                {
                    // The else-if branch below runs only when OnlyLidarOdometry is true, because
                    // it also requires Enable().
                    if (!OnlyLidarOdometry && Enable())
                    {
                        // t1 covers the case without neighbor frames (oldness over the stop
                        // threshold, or l_step over 100). t2 covers the case with them (l_step
                        // over the error value).
                        bool t1 = (Oldness > RiskValueStopThreshold() || DetourInterface.getCartLocation().l_step > 100) && !HaveNeighborFrames();
                        bool t2 = DetourInterface.getCartLocation().l_step > LastLocationSetpErrorValue() && HaveNeighborFrames();

                        // The slow-down test compares oldness to the stop threshold but l_step to
                        // the slow threshold; OutOfMap alone also counts.
                        if ((Oldness > RiskValueStopThreshold() && !HaveNeighborFrames()) ||
                        (DetourInterface.getCartLocation().l_step > RiskValueSlowThreshold() && HaveNeighborFrames()) ||
                        OutOfMap)
                        {
                            outmapCount++;
                            if (outmapCount > 2)
                            {
                                isRiskSlow = true;
                                IsRiskSlow(true);
                                Log("outmap trigger slow running");
                            }
                        }
                        else
                            outmapCount = 0;

                        if (t1 || t2)
                        {
                            oldnessDroppedCount++;
                            if (oldnessDroppedCount > 2)
                            {
                                isRelocalizing = true;
                                IsRelocalizing(true);
                                Log($"Raise alarm and waiting for relocalization to finish,t1:{t1},t2:{t2},haveFrames:{HaveNeighborFrames()},ls={DetourInterface.getCartLocation().l_step}, oldness={Oldness}");
                                // Relocalization is requested only while stopped; otherwise the
                                // counter stays above 2, so the next pass checks again.
                                if (!IsMoving())
                                {
                                    Log("Stop car and start relocalizing");
                                    await SendRelocalizeRequestAsync();
                                    // After 5 s, an l_step still above the error value also raises
                                    // the position-risk flag.
                                    Thread.Sleep(5000);
                                    if (DetourInterface.getCartLocation().l_step > LastLocationSetpErrorValue())
                                    {
                                        isPositionRisk = true;
                                        IsPositionRisk(isPositionRisk);
                                        Log("Raise alarm and waiting for relocalization to finish");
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
                            oldnessDroppedCount = 0;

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
                catch (Exception e)
                {
                    // Any failure in a pass is printed, and the loop carries on.
                    Console.WriteLine(e);
                    continue;
                }
            }
        }

        /// <summary>
        /// Failures are only logged, so callers cannot tell whether the request reached the
        /// service.
        /// </summary>
        private async Task SendRelocalizeRequestAsync()
        {
            try
            {
                await _httpClient.GetStringAsync("http://127.0.0.1:4321/relocalize");
            }
            catch (Exception e)
            {
                Log($"重定位失败: {e.Message}");
            }
        }

        private async Task ReadOldnessAsync()
        {
            try
            {
                var response = await _httpClient.GetStringAsync("http://127.0.0.1:4321/getStat");
                var json = JObject.Parse(response);
                // The first property named oldness is found at any depth in the response; if it is
                // missing or not an integer, Oldness keeps its last value.
                JProperty oldnessProperty = json.DescendantsAndSelf().OfType<JProperty>()
                    .FirstOrDefault(p => p.Name == "oldness");
                if (oldnessProperty != null && oldnessProperty.Value.Type == JTokenType.Integer)
                {
                    Oldness = oldnessProperty.Value.Value<int>();
                }
                else
                {
                    Toast("Failed to get the oldness value.", "ReadOldnessAsync");
                }
            }
            catch (Exception ex)
            {
                Log($"读取Oldness失败: {ex.Message}");
            }
        }

        private async Task ReadOutMapAsync()
        {
            try
            {
                var response = await _httpClient.GetStringAsync("http://127.0.0.1:4321/getStat");
                var json = JObject.Parse(response);
                // A missing outOfMap field reads as false; the same getStat endpoint is fetched
                // again here, once per pass.
                OutOfMap = json["outOfMap"]?.Value<bool>() ?? false;
            }
            catch (Exception e)
            {
                Log($"读取OutMap失败: {e.Message}");
            }
        }

        public bool HaveNeighborFrames()
        {
            try
            {
                // Blocks on the response and checks only whether the text contains "true". Any
                // error or timeout returns false, which sends callers down their
                // no-neighbor-frames branches.
                return _httpClient.GetStringAsync("http://127.0.0.1:4321/call?cmd=mainmap.haveneighborframes()")
                                 .Result.Contains("true");
            }
            catch (Exception e)
            {
                Log($"检查NeighborFrames失败: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// No caller passes condition, so every message ends with ", condition: False". Each
        /// message goes both to Toast with the tag and to the Chronicle log.
        /// </summary>
        private void Log(string message, string tag = "", bool condition = false)
        {
            Toast($"{message}, condition: {condition}", tag);
            Foundation.Chronicle.Log($"{message}, condition: {condition}");
        }
    }
}
