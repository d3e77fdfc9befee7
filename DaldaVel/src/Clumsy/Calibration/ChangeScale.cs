/*
 * Tunes a mesh scale factor against a score from the local HTTP service and declares the classes
 * that the configuration JSON is read into. AutoScaleControlAsync polls the score and moves the
 * scale up or down by 0.01, keeping it within 0.95 to 1.05. After each change it sends the scale
 * command and a relocalize request, and it stops once the score has stayed at 50 or more for long
 * enough. Get turns that async loop into a movement step by yielding true until the task finishes.
 * The remaining classes only hold properties; DiffWheelLidarCalibration deserializes the service
 * configuration into Root and reads the front lidar pose from layout.components.
 */
using ClumsyCore.Pilot;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using DaldaVel.Clumsy.Calibration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace DaldaVel.Clumsy.Calibration
{
    public class ChangeScale : MovementDefinition
    {
        /// <summary>
        /// Every request in ChangeScale goes through this client. The 1000 ms timeout makes a
        /// stalled service fail the call rather than hang the loop.
        /// </summary>
        public HttpClient hc = new HttpClient { Timeout = TimeSpan.FromMilliseconds(1000) };
        public string successScorePosToken = "";
        /// <summary>
        /// Inserted into the target name of the scale command, so the default of 1 addresses
        /// odometry_1.
        /// </summary>
        public int odomNub = 1;

        /// <summary>
        /// Searches the status JSON at any depth for the first property named SuccessScorePos and
        /// returns the text before its first '@'. For example, "62.5@x" gives "62.5", and a value
        /// with no '@' is returned whole. A request failure, a parse failure or a missing property
        /// is logged and returns an empty string, which the caller's float.TryParse rejects.
        /// </summary>
        private async Task<string> ReadSuccessScorePosTokenAsync()
        {
            try
            {
                // 发送HTTP请求
                var responseString = await hc.GetStringAsync("http://127.0.0.1:4321/getStat");

                // 解析JSON数据
                var json = JObject.Parse(responseString);

                // 使用LINQ和Newtonsoft.Json查询JSON对象
                var successScoreProperty = json.DescendantsAndSelf().OfType<JProperty>().FirstOrDefault(p => p.Name == "SuccessScorePos");

                // A JSON number fails this type check and is treated as missing, even if it holds
                // a valid score.
                if (successScoreProperty != null && successScoreProperty.Value.Type == JTokenType.String)
                {
                    // 返回SuccessScorePos的值
                    return successScoreProperty.Value.Value<string>().Split('@')[0];
                }
                else
                {
                    Console.WriteLine("Failed to get the successScorePosToken value.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("读取successScorePosToken失败: " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Errors, including the 1000 ms timeout, are only logged, so a failed relocalize does not
        /// end the scale loop.
        /// </summary>
        private async Task SendRelocalizeRequestAsync()
        {
            try
            {
                await hc.GetStringAsync("http://127.0.0.1:4321/relocalize");
            }
            catch (Exception ex)
            {
                Console.WriteLine("重定位失败: " + ex.Message);
            }
        }

        /// <summary>
        /// The direction of each step is chosen only from the latest change in score. While the
        /// score is below 50, a score higher than the previous one steps the scale up and any other
        /// score steps it down. Because prevScore starts at 0, readings of 30, 28 and 35 move the
        /// scale from 1.00 to 1.01, then to 1.00, then to 1.01. A reading that cannot be parsed
        /// leaves the scale, prevScore and stableCounter unchanged.
        /// </summary>
        public async Task AutoScaleControlAsync()
        {
            float autoScaleMesh = 1.0f;
            float adjustmentStep = 0.01f; // 调整步长

            int stableCounter = 0;
            float prevScore = 0.0f;

            while (true)
            {
                float currentScore;
                string successScoreStr = await ReadSuccessScorePosTokenAsync();
                if (float.TryParse(successScoreStr, out currentScore))
                {
                    // 调试输出
                    Console.WriteLine($"Current Score: {currentScore}, AutoScaleMesh: {autoScaleMesh}");

                    if (currentScore < 50)
                    {
                        stableCounter = 0; // 重置稳定计时器

                        if (currentScore > prevScore)
                        {
                            autoScaleMesh += adjustmentStep; // 增大AutoScaleMesh
                        }
                        else
                        {
                            autoScaleMesh -= adjustmentStep; // 减小AutoScaleMesh
                        }

                        // 调试输出
                        Console.WriteLine($"Adjusting AutoScaleMesh to {autoScaleMesh}");
                    }
                    else
                    {
                        // The counter grows by 100 per reading, so it takes five consecutive
                        // parsed readings at 50 or more to reach 500 and leave the loop. Any lower
                        // reading sets it back to 0.
                        stableCounter += 100; // 增加稳定计时器

                        if (stableCounter >= 500)
                        {
                            Console.WriteLine("SuccessScorePosToken stabilized above 50. Exiting loop.");
                            break; // 退出循环
                        }

                    }


                    // The clamp runs on every parsed reading, so the value sent stays within 0.95
                    // to 1.05. For example, 1.05 plus a step of 0.01 is pulled back to 1.05.
                    autoScaleMesh = Math.Min(1.05f, autoScaleMesh);
                    autoScaleMesh = Math.Max(0.95f, autoScaleMesh);


                    //执行AutoScaleMesh请求
                    await hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_{odomNub}.ScaleMesh({autoScaleMesh})");
                    // The relocalize request follows the scale command so the pose is re-estimated
                    // at the new scale. The scale command above is not wrapped in try/catch, so
                    // its exception faults the task, and Get rethrows it.
                    await SendRelocalizeRequestAsync();
                    // prevScore is updated only after a parsed reading, so the next comparison is
                    // made against the last valid score.
                    prevScore = currentScore;

                    // 延迟，以便反复调整
                    await Task.Delay(100);
                }
                else
                {
                    // Failed or unparsable status reads only wait 100 ms and try again. There is
                    // no retry limit.
                    Console.WriteLine("Failed to parse SuccessScorePosToken.");
                    await Task.Delay(100); // 延迟，以便反复调整
                }
            }
        }
        
        /// <summary>
        /// The loop advances through its own awaits, not through these pulls. The caller's
        /// enumeration only checks for completion, so how many true values are yielded depends on
        /// how often it pulls. GetResult then surfaces any exception from the loop before the final
        /// true.
        /// </summary>
        public override IEnumerable<bool> Get()
        {
            // 启动核心的校准任务
            var calibrationTask = AutoScaleControlAsync();

            // 同步等待校准任务完成
            while (!calibrationTask.IsCompleted)
            {
                yield return true; // 返回true以继续等待
            }

            // 检查任务是否抛出异常
            calibrationTask.GetAwaiter().GetResult();
            yield return true; // 校准完成，返回true
        }
    }

    /// <summary>
    /// Chassis dimensions and contour points, kept as strings in the same form as the configuration
    /// JSON.
    /// </summary>
    public class Chassis
    {
        public string width { get; set; }
        public string length { get; set; }
        public List<string> contour { get; set; }
    }

    /// <summary>
    /// Per-component settings. x, y and th are doubles because DiffWheelLidarCalibration does
    /// arithmetic on them as the front lidar's current pose.
    /// </summary>
    public class Options
    {
        public string viewfieldX { get; set; }
        public string viewfieldY { get; set; }
        public string flip { get; set; }
        public List<string> meshX { get; set; }
        public List<string> meshY { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        public string noMove { get; set; }
        public string timeBiasMs { get; set; }
        public string fitTCfactor { get; set; }
        public string xySigma { get; set; }
        public string thSigma { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public double th { get; set; }
        public string z { get; set; }
        public string alt { get; set; }
        public string roll { get; set; }
    }

    /// <summary>
    /// One entry of layout.components. DiffWheelLidarCalibration selects an entry by options.name.
    /// </summary>
    public class ComponentsItem
    {
        public string type { get; set; }
        public Options options { get; set; }
    }

    public class Layout
    {
        public Chassis chassis { get; set; }
        public List<ComponentsItem> components { get; set; }
    }

    /// <summary>
    /// Tuning values from the guru section of the configuration, all kept as strings.
    /// </summary>
    public class Guru
    {
        public string SpatialIndex2StageCache { get; set; }
        public string SpatialIndex1StageCache { get; set; }
        public string icpFastIterFac { get; set; }
        public string icpUseFastMode { get; set; }
        public string icp2DMaxIter { get; set; }
        public string RippleEnableEqualize { get; set; }
        public string Lidar2dMapMaxIter { get; set; }
        public string phaseLockLvl { get; set; }
        public string rotMapProjectionLength { get; set; }
        public string gicpP2Pfac { get; set; }
        public string extractPlaneThresE { get; set; }
        public string lo3dlineWeightScale { get; set; }
        public string inputScale { get; set; }
        public string Lidar2DRippleDistDecay { get; set; }
        public string Lidar2DRippleScale { get; set; }
        public string si2DRectSmall { get; set; }
        public string si2DRectBig { get; set; }
        public string tcVarMax { get; set; }
        public string tcMaxBadEdges { get; set; }
        public string tcKalmanUseCurrentFac { get; set; }
        public string debugReg2D { get; set; }
        public string icp2ddebugSource { get; set; }
        public string icp2dReflexWeightTranslateFac { get; set; }
        public string tcInterconnectType { get; set; }
        public string tcAutoCaliberation { get; set; }
        public string dumpCriticalData { get; set; }
        public string dumpLocation { get; set; }
        public string logKeepDays { get; set; }
        public string goAllowSo3 { get; set; }
        public string tcAllowSo3 { get; set; }
        public string maxTcIters { get; set; }
        public string goStopMvmt { get; set; }
        public string tcDiscardFactor { get; set; }
        public string tcCouplingSigmaVxy { get; set; }
        public string tcCouplingSigmaVTh { get; set; }
    }

    /// <summary>
    /// Top-level shape of the configuration JSON. Newtonsoft fills properties by name, drops keys
    /// that have no matching property and leaves properties for missing keys null.
    /// </summary>
    public class Root
    {
        public string overrideLanguage { get; set; }
        public string license { get; set; }
        public string initX { get; set; }
        public string initY { get; set; }
        public string initTh { get; set; }
        public string recordLastPos { get; set; }
        public Layout layout { get; set; }
        public string autoStart { get; set; }
        public string debug { get; set; }
        public string useGpu { get; set; }
        public string TCtimeWndSz { get; set; }
        public string TCtimeWndLimit { get; set; }
        public string useTc { get; set; }
        public Guru guru { get; set; }
        public string recordPosInterval { get; set; }
        public string minimized { get; set; }
    }
}
