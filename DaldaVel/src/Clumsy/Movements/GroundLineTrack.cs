/*
 * Follows a line on the floor using a downward camera. Each control cycle grabs a vertically
 * flipped frame, runs Canny edge detection and a Hough line transform, keeps lines whose angle is
 * within LineThDiffThreshold degrees of LineTh, and reduces them to a lateral offset and an angle
 * error. KivaTrack turns these into left and right wheel speeds, and OmniTrack turns them into vx,
 * vy and w; both run one cycle per enumeration step. RecognizeLine and CalibrateCoordinate share
 * the painter "CalibrateCoordinate" for display, and StopFunc must be set before a line is found,
 * since it is then invoked.
 */
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Collections;
using System;
using System.Drawing;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using ClumsyCore;
using ClumsyCore.Interfaces;
using System.Linq;
using System.Collections.Generic;
using System.Threading;

namespace DaldaVel.Clumsy.Movements
{
    /// <summary>
    /// 追踪场地上的一条线
    /// </summary>
    public class GroundLineTrack
    {
        /// <summary>
        /// 小车的运行速度
        /// </summary>
        public float TrackSpeed;
        /// <summary>
        /// 要检测的线角度
        /// </summary>
        public float LineTh;
        /// <summary>
        /// 是否建图
        /// </summary>
        public bool BuildMap = false;
        /// <summary>
        /// 是否横向运动
        /// </summary>
        public bool SideMove;
        /// <summary>
        /// 停止条件
        /// </summary>
        public Func<bool> StopFunc;
        #region 参数
        /// <summary>
        /// 下照相机名称
        /// </summary>
        public string CamName = "maincam";
        /// <summary>
        /// 线段检测-霍夫线检测阈值
        /// </summary>
        public int HoughLinesThreshold = 150;
        /// <summary>
        /// 线段检测-角度检测阈值
        /// </summary>
        public float LineThDiffThreshold = 20;
        /// <summary>
        /// 线段检测-边缘检测阈值1
        /// </summary>
        public int CannyThreshold1 = 120;
        /// <summary>

        /// 线段检测-边缘检测阈值2
        /// </summary>
        public int CannyThreshold2 = 150;
        /// <summary>
        /// 不同尺寸小车的距离偏差参数
        /// </summary>
        public float DistP = 1;
        /// <summary>
        /// 不同尺寸小车的角度偏差参数
        /// </summary>
        public float DthP = 1;
        /// <summary>
        /// 是否保存线段检测过程的图像
        /// </summary>
        public bool debug = true;
        #endregion
        /// <summary>
        /// Takes one frame from the layout component named CamName; width and height are read
        /// before the flip, which does not change them.
        /// </summary>
        private (Bitmap, int, int) GetDownBitmap()
        {
            var c1 = ((ClumsyCore.Sensors.Camera.CameraStat)((ClumsyCore.LayoutDefinition.Component)Configuration.conf.layout.FindByName<ClumsyCore.Sensors.Camera.DownCamera>(CamName)).getStatus()).ObtainFrame();
            var w1 = c1.width;
            var h1 = c1.height;
            var bmp1 = c1.getBitmap();
            // Mirrors the image top to bottom in place, so later pixel coordinates refer to the
            // flipped image.
            bmp1.RotateFlip(RotateFlipType.RotateNoneFlipY);
            return (bmp1, w1, h1);
        }
        /// <summary>
        /// Returns (lateral offset, angle error, found); found is false with both values zero when
        /// no Hough line passes the angle filter, otherwise the values come from averaging every
        /// accepted line.
        /// </summary>
        private (float, float, bool) RecognizeLine()
        {
            //得到下照相机图片并翻转，同时获得图片尺寸
            var (bmp0, w, h) = GetDownBitmap();
            //绘制
            var drawer = UI.GetPainter("CalibrateCoordinate");
            drawer.Clear();
            //bitmap转Mat用于线段检测
            Mat src = BitmapConverter.ToMat(bmp0);
            bmp0.Dispose();
            //获得小车当前位姿，并绘制到图上
            var pos = DetourInterface.getCartLocation();

            // For each accepted line, ax and ay collect the x of the first and second endpoints,
            // bx and by their y, and aa the angle in degrees.
            List<int> ax = new List<int>();
            List<int> ay = new List<int>();
            List<int> bx = new List<int>();
            List<int> by = new List<int>();
            List<float> aa = new List<float>();

            //边缘检测
            Mat mat2 = new Mat();
            //边缘计算
            Cv2.Canny(src, mat2, CannyThreshold1, CannyThreshold2);
            // 霍夫线检测
            var lines = Cv2.HoughLines(mat2, 1, Math.PI / 180, HoughLinesThreshold);
            mat2.Dispose();
            //绘图并输出计数
            drawer.Add(new Painter.Picture2D() { bmp = BitmapConverter.ToBitmap(src), height = h, width = w, th = (float)pos.th, x = (float)pos.x, y = (float)pos.y });
            src.Dispose();
            foreach (var line in lines)
            {
                double rho = line.Rho;
                double theta = line.Theta;
                double a = System.Math.Cos(theta);
                double b = System.Math.Sin(theta);
                double x0 = a * rho;
                double y0 = b * rho;
                // Builds points 1000 px either side of the foot point (x0, y0) along the line
                // direction (-sin θ, cos θ); for example θ=0 and rho=100 give (100,1000) and
                // (100,-1000), the vertical line x=100.
                int x1 = (int)(x0 + 1000 * -b);
                int y1 = (int)(y0 + 1000 * a);
                int x2 = (int)(x0 - 1000 * -b);
                int y2 = (int)(y0 - 1000 * a);
                drawer.DrawLine(Color.Chartreuse, x1, y1, x2, y2);
            }
            Console.WriteLine(string.Format("count:{0}", lines.Length));

            //绘图，筛选出符合角度的结果
            var comp_lines = lines.Where(l => Math.Abs(LessMath.ThDiff(l.Theta / Math.PI * 180, LineTh)) < LineThDiffThreshold).ToArray();
            //不符合条件返回
            if (comp_lines.Length == 0)
            {
                // The motion loops react to this result by stopping the cart.
                return (0, 0, false);
            }
            //绘图，将符合角度条件的结果转换为坐标
            foreach (var line in comp_lines)
            {
                double rho = line.Rho;
                double theta = line.Theta;
                double a = System.Math.Cos(theta);
                double b = System.Math.Sin(theta);
                double x0 = a * rho;
                double y0 = b * rho;
                int x1 = (int)(x0 + 1000 * -b);
                int y1 = (int)(y0 + 1000 * a);
                int x2 = (int)(x0 - 1000 * -b);
                int y2 = (int)(y0 - 1000 * a);
                // Here ay receives x2 and bx receives y1, so below ax pairs with bx for the first
                // endpoint and ay with by for the second.
                ax.Add(x1);
                ay.Add(x2);
                bx.Add(y1);
                by.Add(y2);
                aa.Add((float)(theta / Math.PI * 180));
            }
            //图像尺寸一半
            float half_w = w * 0.5f;
            float half_h = h * 0.5f;
            //线段两端点取平均值
            float x1_1 = (float)ax.Average();
            float y1_1 = (float)bx.Average();
            float x2_1 = (float)ay.Average();
            float y2_1 = (float)by.Average();
            //线段角度取平均值
            float th_all = aa.Average();

            //求解变换关系
            var res1 = LessMath.SolveTransform2D(Tuple.Create(0f, 0f, LineTh), Tuple.Create(x1_1, y1_1, 0f));
            var res2 = LessMath.SolveTransform2D(Tuple.Create(0f, 0f, LineTh), Tuple.Create(x2_1, y2_1, 0f));
            var res3 = LessMath.SolveTransform2D(Tuple.Create(0f, 0f, LineTh), Tuple.Create(half_w, half_h, 0f));
            var res4 = LessMath.SolveTransform2D(Tuple.Create(0f, 0f, LineTh), Tuple.Create(0f, 0f, th_all));
            //距离偏差
            var th = (res1.Item1 + res2.Item1) * 0.5f - res3.Item1;

            if (debug)
            {
                drawer.DrawDot(Color.AliceBlue, half_w, half_h, 10);
                drawer.DrawLine(Color.Red, x1_1, y1_1, x2_1, y2_1);
                Console.WriteLine(string.Format("th:{0}", res4));
            }
            // The angle error is the third component of the transformed averaged theta.
            return (th, res4.Item3, true);
        }
        /// <summary>
        /// 检查坐标变换关系,显示小车的中心和转角
        /// </summary>
        /// <returns></returns>
        public IEnumerable<bool> CalibrateCoordinate()
        {
            //清空图像
            UI.ClearAllPainters();
            var drawer1 = UI.GetPainter("CalibrateCoordinate");

            var mc = DetourInterface.getCartLocation();
            //得到下照相机图片
            (var bmp0, var w, var h) = GetDownBitmap();
            Mat src = BitmapConverter.ToMat(bmp0);
            //绘制小车当前位姿
            drawer1.Add(new Painter.Picture2D() { bmp = bmp0, height = h, width = w, th = (float)mc.th, x = (float)mc.x, y = (float)mc.y });
            // Only one yield, so the enumeration ends after the first MoveNext.
            yield return true;
        }
        /// <summary>
        /// 贴地线追踪运动，适用于差速小车
        /// </summary>
        /// <returns></returns>
        public IEnumerable<bool> KivaTrack()
        {
            // Each iteration waits 50 ms, detects, drives and then yields, so the caller's
            // MoveNext pace adds to the sleep and the image processing time.
            UI.ClearAllPainters();
            while (true)
            {
                //保持一定运行频率
                Thread.Sleep(50);
                //检测线段
                (var bias, var dth, var isg) = RecognizeLine();
                //距离和角度加权
                var gain = bias * DistP + dth * DthP;
                //运动控制，这里减号的取决于转动的正方向和投影的正方向
                if (isg)
                {
                    G.lrDriver.MoveCart(TrackSpeed - gain, TrackSpeed + gain);
                    Console.WriteLine(string.Format(">>tracking>>bias:{0}>>dth:{1}>>left speed:{2},right speed:{3}", bias, dth, TrackSpeed - gain, TrackSpeed + gain));
                    // StopFunc is polled only on cycles that found a line, after the new speeds
                    // were sent; when it returns true the cart is stopped and the enumeration
                    // ends.
                    if (StopFunc())
                    {
                        G.lrDriver.MoveCart(0, 0);
                        Console.WriteLine("track end,stop");
                        break;
                    }
                }
                //线段丢失
                else
                {
                    // Losing the line stops the wheels but does not leave the loop, so driving
                    // resumes on the next cycle that finds a line.
                    G.lrDriver.MoveCart(0, 0);
                    Console.WriteLine("track end,no line");
                }
                yield return true;
            }
        }
        /// <summary>
        /// 贴地线追踪运动，适用于全向小车
        /// </summary>
        /// <returns></returns>
        public IEnumerable<bool> OmniTrack()
        {
            //清空图像
            UI.ClearAllPainters();

            while (true)
            {
                //保持一定运行频率
                Thread.Sleep(50);
                //检测线段
                (var bias, var dth, var isg) = RecognizeLine();
                if (isg)
                {
                    //纵向运动
                    if (!SideMove)
                    {
                        // In forward mode vx is the fixed TrackSpeed, the offset feeds vy and the
                        // angle error feeds w, each scaled by its gain.
                        G.oDriver.MoveCart(TrackSpeed, bias * DistP, dth * DthP);
                        Console.WriteLine(string.Format(">>tracking>>bias:{0}>>dth:{1}>>vx:{2},vy:{3},w:{4}", bias, dth, TrackSpeed, bias * DistP, dth * DthP));
                    }
                    //横向运动
                    else
                    {
                        // Side mode swaps the first two roles: the offset drives vx and TrackSpeed
                        // drives vy, while w is unchanged.
                        G.oDriver.MoveCart(bias * DistP, TrackSpeed, dth * DthP);
                        Console.WriteLine(string.Format(">>tracking>>bias:{0}>>dth:{1}>>vx:{2},vy:{3},w:{4}", bias, dth, TrackSpeed, bias * DistP, dth * DthP));
                    }
                    // As in KivaTrack, the stop condition is checked only after a line was found.
                    if (StopFunc())
                    {
                        G.oDriver.MoveCart(0, 0, 0);
                        Console.WriteLine("track end,stop");
                        break;
                    }
                }
                //线段丢失
                else
                {
                    // The cart halts but the loop keeps running until a line is seen again.
                    G.oDriver.MoveCart(0, 0, 0);
                    Console.WriteLine("track end,no line");
                }
                yield return true;
            }
        }
        /// <summary>
        /// 基于视觉串口的直线运动
        /// </summary>
        /// <returns></returns>
        public IEnumerable<bool> SteerTrack()
        {
            //清空图像
            UI.ClearAllPainters();
            // Only clears the painters and yields once, so the enumeration ends after one step
            // without moving the cart.
            yield return true;
        }


    }
}
