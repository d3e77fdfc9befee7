/*
 * Keeps a cart on a line on the floor that a downward camera sees. Each tracking step takes a
 * frame and runs Canny edge detection and a Hough line transform on it. It keeps only lines whose
 * angle is near LineTh and averages them into one line. The line's offset and angle are then
 * turned into drive commands, for a differential cart in KivaTrack or an omnidirectional cart in
 * OmniTrack. The tracking methods are iterators that do one step per MoveNext, and StopFunc must
 * be set before any line is found because it is invoked without a null check.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System.Linq;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Interfaces;
using System.Drawing;
using System.Threading;
using ClumsyCore.Configuration;
using ClumsyCore.LayoutDefinition;
using ClumsyCore.Sensors.Camera;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Movements {
    public class GroundLineTrack {
        public float TrackSpeed = 0.0f;
        /// <summary>
        /// The line angle to follow, in degrees, because Hough angles are converted from radians to
        /// degrees before they are compared with it.
        /// </summary>
        public float LineTh = 0.0f;
        public bool BuildMap = false;
        public bool SideMove = false;
        public string CamName = "maincam";
        public int HoughLinesThreshold = 150;
        public int CannyThreshold1 = 120;
        public int CannyThreshold2 = 150;
        public float LineThDiffThreshold = 20;
        /// <summary>
        /// Proportional gains: DistP scales the sideways offset and DthP scales the angle error
        /// when both are turned into motion.
        /// </summary>
        public float DistP = 1; public float DthP = 1; 
        public Func<bool> StopFunc = null;
        public bool debug = true;
        /// <summary>
        /// Reads width and height from the frame before flipping the bitmap top to bottom, so the
        /// Hough results and the drawings use the flipped image.
        /// </summary>
        private (Bitmap bmp, int width, int height) GetDownBitmap() {
            var bcam = conf.layout.FindByName<DownCamera>(this.CamName) as Component;
            var cam = bcam.getStatus() as CameraStat;
            var frame = cam.ObtainFrame();
            int width = frame.width;
            int height = frame.height;
            var bmp = frame.getBitmap();
            bmp.RotateFlip(RotateFlipType.RotateNoneFlipY);
            return (bmp, width, height);
        }
        /// <summary>
        /// Returns success false with zero bias and dth when no detected line falls within
        /// LineThDiffThreshold of LineTh, and callers stop the cart in that case.
        /// </summary>
        private (float bias, float dth, bool success) RecognizeLine() {
            var (bmp, width, height) = this.GetDownBitmap();
            var painter = UI.GetPainter("CalibrateCoordinate");
            painter.Clear();
            var rgbMat = BitmapConverter.ToMat(bmp);
            var loc = DetourInterface.getCartLocation();
            List<int> xs = new List<int>();
            List<int> ys = new List<int>();
            List<int> xs2 = new List<int>();
            List<int> ys2 = new List<int>();
            List<float> ths = new List<float>();
            Mat gMat = new Mat();
            // Builds the edge map that HoughLines needs, using a 3x3 Sobel aperture.
            Cv2.Canny(rgbMat, gMat, this.CannyThreshold1, this.CannyThreshold2, 3);
            // Rho step is 1 pixel and theta step is 1 degree. A line needs at least
            // HoughLinesThreshold votes to be reported.
            var lines = Cv2.HoughLines(gMat, 1, Math.PI / 180, this.HoughLinesThreshold, 0, 0);

            // The picture is added with the current cart pose before the Mats and the source
            // bitmap are disposed.
            painter.Add(new Painter.Picture2D() { bmp = rgbMat.ToBitmap(), height = height, width = width, th = (float)loc.th, x = (float)loc.x, y = (float)loc.y });
            gMat.Dispose();
            rgbMat.Dispose();
            bmp.Dispose();
            // Each line arrives as a foot point (a*rho, b*rho) with direction (-b, a), and the
            // loop draws 1000 px both ways from that point. For example, theta 0 and rho 100 gives
            // (100,1000) to (100,-1000), which is a vertical line at x 100.
            foreach (var line in lines) {
                var rho = line.Rho;
                var theta = line.Theta;
                double a = Math.Cos(theta), b = Math.Sin(theta);
                double x0 = a * rho, y0 = b * rho;
                int x1 = (int)(x0 + 1000 * (-b));
                int y1 = (int)(y0 + 1000 * (a));
                int x2 = (int)(x0 - 1000 * (-b));
                int y2 = (int)(y0 - 1000 * (a));
                painter.DrawLine(Color.Chartreuse, x1, y1, x2, y2);
            }
            Console.WriteLine(string.Format("count:{0}", lines.Length));
            // LessMath.ThDiff compares each Hough angle, converted to degrees, with LineTh. A line
            // is kept only if the absolute difference is below LineThDiffThreshold.
            var linesFiltered = lines.Where(l => Math.Abs(LessMath.ThDiff(l.Theta / Math.PI * 180, LineTh)) < this.LineThDiffThreshold).ToArray();
            if (linesFiltered.Length == 0) {
                return (0, 0, false);
            }

            foreach (var line in linesFiltered) {
                var rho = line.Rho;
                var theta = line.Theta;
                double a = Math.Cos(theta), b = Math.Sin(theta);
                double x0 = a * rho, y0 = b * rho;
                int x1 = (int)(x0 + 1000 * (-b));
                int y1 = (int)(y0 + 1000 * (a));
                int x2 = (int)(x0 - 1000 * (-b));
                int y2 = (int)(y0 - 1000 * (a));
                xs.Add(x1);
                ys.Add(y1);
                xs2.Add(x2);
                ys2.Add(y2);
                ths.Add((float)(theta / Math.PI * 180));
            }
            var linecx = width * 1f / 2;
            var linecy = height * 1f / 2;
            // Every segment runs ±1000 px from its foot point, so averaging the endpoints gives
            // one segment whose midpoint is the mean foot point.
            var x11 = (float)xs.Average();
            var y11 = (float)ys.Average();
            var x21 = (float)xs2.Average();
            var y21 = (float)ys2.Average();
            var th = ths.Average();
            // The two averaged endpoints, the image centre and the mean angle all go through
            // SolveTransform2D against the same reference (0, 0, LineTh), which makes them
            // directly comparable.
            var _bias00 = LessMath.SolveTransform2D(new Tuple<float, float, float>(0, 0, this.LineTh), new Tuple<float, float, float>(x11, y11, 0));
            var _bias01 = LessMath.SolveTransform2D(new Tuple<float, float, float>(0, 0, this.LineTh), new Tuple<float, float, float>(x21, y21, 0));
            var _bias0c = LessMath.SolveTransform2D(new Tuple<float, float, float>(0, 0, this.LineTh), new Tuple<float, float, float>(linecx, linecy, 0));
            var _dth = LessMath.SolveTransform2D(new Tuple<float, float, float>(0, 0, this.LineTh), new Tuple<float, float, float>(0, 0, th));
            // Bias is the mean Item2 of the two endpoints minus the centre's Item2, so a line
            // through the image centre gives zero.
            var bias = (_bias00.Item2 + _bias01.Item2) * 0.5f - _bias0c.Item2;
            if (debug) {
                painter.DrawDot(Color.AliceBlue, linecx, linecy, 10);
                painter.DrawLine(Color.Red, x11, y11, x21, y21);
                Console.WriteLine(string.Format("th:{0}", _dth));
            }
            return (bias, _dth.Item3, true);
        }
        /// <summary>
        /// Clears all painters, shows one camera frame at the cart pose and finishes after a single
        /// step without moving the cart.
        /// </summary>
        public IEnumerable<bool> CalibrateCoordinate() {
            UI.ClearAllPainters();
            var painter = UI.GetPainter("CalibrateCoordinate");
            var pos = DetourInterface.getCartLocation();
            (Bitmap bmp, int width, int height) = this.GetDownBitmap();
            var rgbMat = BitmapConverter.ToMat(bmp);
            painter.Add(new Painter.Picture2D() { bmp = bmp, height = height, width = width, th = (float)pos.th, x = (float)pos.x, y = (float)pos.y });
            yield return true;
        }
        /// <summary>
        /// Differential drive: with TrackSpeed 100, bias 5, dth 2 and both gains 1, turn is 7,
        /// which gives left 93 and right 107.
        /// </summary>
        public IEnumerable<bool> KivaTrack() {
            UI.ClearAllPainters();
            while (true) {
                Thread.Sleep(50);
                var (bias, dth, success) = this.RecognizeLine();
                if (success) {
                    var turn = bias * DistP + dth * DthP;
                    G.lrDriver.MoveCart(TrackSpeed - turn, TrackSpeed + turn);
                    Console.WriteLine(string.Format($">>tracking>>bias:{bias}>>dth:{dth}>>left speed:{TrackSpeed - turn},right speed:{TrackSpeed + turn}"));
                    // StopFunc is checked only after a successful recognition.
                    if (this.StopFunc()) {
                        G.lrDriver.MoveCart(0, 0);
                        Console.WriteLine("track end,stop");
                        break;
                    }
                }
                else {
                    // Losing the line stops the wheels, but the loop keeps going and tries again
                    // on the next frame.
                    G.lrDriver.MoveCart(0, 0);
                    Console.WriteLine("track end,no line");
                }
                yield return true;
            }
        }
        public IEnumerable<bool> OmniTrack() {
            UI.ClearAllPainters();
            while (true) {
                Thread.Sleep(50);
                var (bias, dth, success) = this.RecognizeLine();
                if (success) {
                    // Normally TrackSpeed drives vx and the bias correction drives vy. With
                    // SideMove set, the two axes are swapped, and dth*DthP drives rotation either
                    // way.
                    if (this.SideMove is false) {
                        G.oDriver.MoveCart(TrackSpeed, bias * DistP, dth * DthP);
                        Console.WriteLine(string.Format($">>tracking>>bias:{bias}>>dth:{dth}>>vx:{TrackSpeed},vy:{bias * DistP},w:{dth * DthP}"));
                    }
                    else {
                        G.oDriver.MoveCart(bias * DistP, TrackSpeed, dth * DthP);
                        Console.WriteLine(string.Format($">>tracking>>bias:{bias}>>dth:{dth}>>vx:{TrackSpeed},vy:{bias * DistP},w:{dth * DthP}"));
                    }
                    if (this.StopFunc()) {
                        G.oDriver.MoveCart(0, 0, 0);
                        Console.WriteLine("track end,stop");
                        break;
                    }
                }
                else {
                    G.oDriver.MoveCart(0, 0, 0);
                    Console.WriteLine("track end,no line");
                }
                yield return true;
            }
        }

        /// <summary>
        /// Clears all painters and ends after one step without moving the cart.
        /// </summary>
        public IEnumerable<bool> SteerTrack() {
            UI.ClearAllPainters();
            yield return true;
        }
    }
}
