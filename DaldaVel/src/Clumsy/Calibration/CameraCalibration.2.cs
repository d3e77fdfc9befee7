/*
 * Calibrates a camera's image mesh from an 8 by 8 grid of corners, and tunes an odometry's mesh
 * scale from its match score. CameraCalibration grabs one frame and lets the user outline the
 * target with mouse clicks. It blanks the Canny edge image outside that outline, then detects,
 * refines and orders up to 64 corners row by row. It posts their normalized coordinates to a local
 * HTTP service and asks the odometry to reload its mesh. ChangeScale polls the same service's
 * statistics and nudges the mesh scale until the score holds steady.
 */
using ClumsyCore.Pilot;
using Newtonsoft.Json.Linq;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;

namespace DaldaVel.Clumsy.Calibration
{
    public class CameraCalibration:MovementDefinition
    {
        /// <summary>
        /// Click positions in preview space, drawn on the scaled image; the list is static and
        /// shared by every instance, so Get clears both lists before use.
        /// </summary>
        private static List<Point> clickedPoints = new List<Point>();
        /// <summary>
        /// The same clicks mapped back to full-resolution pixels; these points form the polygon
        /// that masks the edge image.
        /// </summary>
        private static List<Point> originPoints = new List<Point>();
        public double Level = 0.15;//标定略过部分,取值0~1
        public double MinDist = 50;//角点之间的最小距离
        public int BlockSize = 4;//计算角点区域的大小
        public bool UseHarris = false;//使用Harris作为角点检测算子
        public double K = 0.01;//默认值为0.04
        public string CamName = "downcam";//摄像头名字
        public int OdometryNub = 1;//odometry编号
        /// <summary>
        /// Preview size factor; a click at (400, 240) on the 0.8 preview is stored as (500, 300) in
        /// originPoints, and the int cast truncates any fraction.
        /// </summary>
        private double scale = 0.8;//缩放比例，用于显示图片
        private HttpClient _hc;
        private void OnMouseClick(MouseEventTypes evt, int x, int y, MouseEventFlags flags, IntPtr userdata)
        {
            if (evt == MouseEventTypes.LButtonDown)
            {
                int xx = (int)((double)x / scale);
                int yy = (int)((double)y / scale);
                clickedPoints.Add(new Point(x, y));
                originPoints.Add(new Point(xx, yy));
            }
        }
        //任何movement想要继续下一步，就要yield return一下
        public override IEnumerable<bool> Get()
        {
            //http客户端
            _hc = new HttpClient();
            clickedPoints.Clear();
            originPoints.Clear();
            var imageBmp = DaldaVel.Clumsy.Helpers.SensorHelper.GetDownBitmap(CamName);
            Mat image = imageBmp.ToMat();
            Mat colorMat = new Mat();
            Cv2.CvtColor(image, colorMat, ColorConversionCodes.BGR2RGB);
            Mat cannyMat = new Mat();
            // Edges come from the unconverted frame with thresholds 250 and 300, and corner
            // detection later runs on this edge image rather than on a grayscale one.
            Cv2.Canny(image, cannyMat, 250, 300);
            Cv2.ImShow("before", cannyMat);
            Cv2.WaitKey(0);
            Mat scaledImage = new Mat();
            Cv2.Resize(colorMat, scaledImage, new OpenCvSharp.Size(image.Width * scale, image.Height * scale));
            // 创建窗口并设置鼠标回调
            Cv2.NamedWindow("Scaled Image");
            Cv2.SetMouseCallback("Scaled Image", OnMouseClick);

            // Each pass redraws from a fresh clone, so old markers never pile up on scaledImage;
            // WaitKey(1) keeps the window responsive and polls for Esc.
            while (true)
            {
                // 显示缩放后的图片以及标定点
                Mat displayImage = scaledImage.Clone();
                foreach (var point in clickedPoints)
                {
                    Cv2.Circle(displayImage, point, 2, Scalar.Red, -1);
                }
                // Two points give one segment; with three or more, the extra segment from the last
                // point back to the first closes the polygon.
                if (clickedPoints.Count == 2)
                    Cv2.Line(displayImage, clickedPoints[0], clickedPoints[1], Scalar.Red, 1);
                else if (clickedPoints.Count >= 3)
                {
                    Cv2.Line(displayImage, clickedPoints[0], clickedPoints[clickedPoints.Count - 1], Scalar.Red, 1);
                    for (int i = 0; i < clickedPoints.Count - 1; i++)
                    {
                        Cv2.Line(displayImage, clickedPoints[i], clickedPoints[i+1], Scalar.Red, 1);
                    }
                }
                Cv2.PutText(displayImage, "press ESC to finish click", new Point(displayImage.Width / 3, 30),HersheyFonts.HersheyDuplex, 1, new Scalar(0, 255, 0), 1);//用绿色字体
                Cv2.ImShow("Scaled Image", displayImage);

                int key = Cv2.WaitKey(1);
                displayImage.Dispose();
                if (key == 27) // Esc 结束标定
                {
                    // 关闭所有窗口
                    Cv2.DestroyAllWindows();
                    break;
                }
            }

            // PointPolygonTest with measureDist false returns a positive value inside, zero on the
            // outline and a negative value outside, so only pixels strictly outside the clicked
            // polygon are overwritten with 1.
            for (int i = 0; i < cannyMat.Height; i++)
                for (int j = 0; j < cannyMat.Width; j++)
                {
                    double position = Cv2.PointPolygonTest(originPoints, new Point2f(j, i), false);
                    if (position < 0)
                        cannyMat.Set<byte>(i, j, 1);
                }
            Cv2.ImShow("after", cannyMat);
            Cv2.WaitKey(0);
            //cornnerpoints为匹配成功的角点数组
            Point2f[] corners = Cv2.GoodFeaturesToTrack(cannyMat, 64, Level, MinDist, new Mat(), BlockSize, UseHarris, K);
            //终止规则
            TermCriteria criteria = new TermCriteria(CriteriaTypes.MaxIter | CriteriaTypes.Eps, 30, 0.1);
            //计算得出亚像素级的角点坐标
            Mat grayMat = new Mat();
            Cv2.CvtColor(image, grayMat, ColorConversionCodes.BGR2GRAY);
            // Refines each corner on the grayscale frame in a 21 by 21 window with no dead zone,
            // stopping after 30 iterations or when a step moves less than 0.1 pixel.
            Point2f[] subPixCorners = Cv2.CornerSubPix(grayMat, corners, new OpenCvSharp.Size(10, 10), new OpenCvSharp.Size(-1, -1), criteria);
            List<Point2f> result = new List<Point2f>();
            //先从y排序，再八个一组，再从x排序
            var pointByY = subPixCorners.OrderBy(p => p.Y);
            // Pairs each Y-sorted point with its rank and groups by rank / 8, so ranks 0 to 7 form
            // the first row and 8 to 15 the second; this needs every corner of one grid row to lie
            // above every corner of the next.
            List<List<Point2f>> orderList = pointByY.Select((f, i) => new { index = i, Value = f })
            .GroupBy(x => x.index / 8)
            .Select(x => x.Select(v => v.Value).ToList())
            .ToList();
            foreach (var list in orderList)
            {
                // Sorting each chunk by X gives row-major order, so result index i is row i / 8,
                // column i % 8.
                var orderXList = list.OrderBy(p => p.X);
                foreach (var point in orderXList)
                {
                    result.Add(point);
                }
            }
            for (int i = 0; i < result.Count; i++)
            {
                Cv2.Circle(colorMat, new Point(result[i].X, result[i].Y), 3, new Scalar(0, 255, 0));
                Cv2.PutText(colorMat, i.ToString(), new Point(result[i].X, result[i].Y), HersheyFonts.HersheyDuplex, 1, new Scalar(255, 0, 0));
            }
            Cv2.PutText(colorMat, "green points are final result", new Point(image.Width / 3, 30), HersheyFonts.HersheyDuplex, 1, new Scalar(0, 255, 0), 1);//用绿色字体
            Cv2.ImShow("result", colorMat);
            Cv2.WaitKey(0);

            // With fewer than 64 corners the method ends without yielding, and nothing is sent to
            // the service.
            if (result.Count < 64)
            {
                Console.WriteLine($"标定失败：只找到{result.Count}个角点，需要64个");
                yield break;
            }
            float[] meshX = new float[64];
            float[] meshY = new float[64];
            for (int i = 0; i < meshX.Length; i++)
            {
                // Coordinates are normalized by the full frame size; for example, x = 320 in a
                // 640-pixel-wide frame becomes 0.5.
                meshX[i] = result[i].X / image.Width;
                meshY[i] = result[i].Y / image.Height;
            }
            // Each array is joined with commas inside brackets and passed as the val query
            // parameter; both meshX and meshY are set before the odometry update call.
            _hc.GetStringAsync("http://127.0.0.1:4321/set?path=" + CamName + ".meshX&val=[" + string.Join(",",meshX)+"]").Wait();
            _hc.GetStringAsync("http://127.0.0.1:4321/set?path=" + CamName + ".meshY&val=[" + string.Join(",",meshY)+"]").Wait();
            _hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_{this.OdometryNub}.UpdateMeshFile({DateTime.Now.Ticks}.values)").Wait();
            Console.WriteLine("标定完成，请前往detour车体布局中查看结果");
            yield return true;
        }
    }

    public class ChangeScale : MovementDefinition
    {
        /// <summary>
        /// One-second timeout per request; a timed-out stat read surfaces as an exception that
        /// ReadSuccessScorePosTokenAsync catches.
        /// </summary>
        public HttpClient hc = new HttpClient() { Timeout = TimeSpan.FromMilliseconds(1000) };
        public string successScorePosToken = "";
        //观测对象
        public int odomNub=1;
        const int interval = 100;
        /// <summary>
        /// Finds the first property named SuccessScorePos anywhere in the stat JSON and returns the
        /// text before the first '@' when the value is a string. A missing or non-string value, or
        /// any request or parse error, is logged and yields an empty string, which the caller fails
        /// to parse.
        /// </summary>
        private async Task<string> ReadSuccessScorePosTokenAsync()
        {
            try
            {

                // 发送请求并保存返回结果
                string json = await hc.GetStringAsync("http://127.0.0.1:4321/getStat");
                JObject jsonObj = JObject.Parse(json);
                var successScorePosToken = jsonObj.Descendants()
               .OfType<JProperty>()
               .FirstOrDefault(p => p.Name == "SuccessScorePos");
                // 检查是否找到对应的JToken
                if (successScorePosToken != null && successScorePosToken.Value.Type == JTokenType.String)
                {
                    // 读取 SuccessScorePosToken 的值并处理
                    return successScorePosToken.Value.Value<string>().Split('@')[0];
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
        private async Task SendRelocalizeRequestAsync()
        {
            try
            {
                // 发送重定位请求
                string response = await hc.GetStringAsync("http://127.0.0.1:4321/relocalize");
            }
            catch (Exception ex)
            {
                    Console.WriteLine("重定位失败: " + ex.Message);
            }
        }

        /// <summary>
        /// While the score is below 50, the scale moves up 0.01 when the score rose since the last
        /// read and down otherwise; starting at 1.0, a first score of 30 (above the initial 0)
        /// gives 1.01. Scores of 50 or more add interval to stableCounter, so five such reads in a
        /// row end the loop, and any lower score resets the count.
        /// </summary>
        public async Task AutoScaleControlAsync()
        {
            float autoScaleMesh = 1.0f;
            float adjustmentStep = 0.01f;
            int stableCounter = 0;
            float prevScore = 0;

            while (true)
            {
                string currentToken = await ReadSuccessScorePosTokenAsync();

                if (!float.TryParse(currentToken, out float currentScore))
                {
                    Console.WriteLine("Failed to parse SuccessScorePosToken.");
                    // An unparseable read waits 100 ms and retries without changing the scale or
                    // prevScore.
                    await Task.Delay(100);//防止读空code
                    continue;
                }

                Console.WriteLine($"Current Score: {currentScore}, AutoScaleMesh: {autoScaleMesh}");

                if (currentScore < 50)
                {
                    stableCounter = 0;
                    if (currentScore>prevScore)
                        autoScaleMesh += adjustmentStep;
                    else
                        autoScaleMesh -= adjustmentStep;
                    Console.WriteLine($"Adjusting AutoScaleMesh to {autoScaleMesh}");
                }
                else
                {
                    stableCounter += interval;
                    if (stableCounter >= 5 * interval)
                    {
                        Console.WriteLine("SuccessScorePosToken stabilized above 50. Exiting loop.");
                        break;
                    }
                }
                // Keeps the scale within 0.95 to 1.05 however many steps accumulate.
                autoScaleMesh = Math.Min(1.05f, autoScaleMesh);
                autoScaleMesh = Math.Max(0.95f, autoScaleMesh);
                // The scale is applied and relocalization is requested on every pass, including
                // passes whose score is already 50 or more.
                await hc.GetStringAsync($"http://127.0.0.1:4321/call?cmd=odometry_{odomNub}.ScaleMesh({autoScaleMesh})");
                await SendRelocalizeRequestAsync();
                // Send relocalize request after modifying autoScaleMesh
                prevScore = currentScore;
                await Task.Delay(interval);
            }
        }

        public override IEnumerable<bool> Get()
        {
            // The task is started but not awaited; Get yields true once the call returns, while
            // the loop goes on asynchronously.
            AutoScaleControlAsync();
            yield return true;
        }
    }
}
