/*
 * Takes one frame from the named down camera and shows its Canny edge map. The user then clicks a
 * polygon on a scaled RGB copy until ESC is pressed. Edge pixels outside that polygon are
 * overwritten, and up to 64 corners are found in the edge map, refined on grayscale and drawn in
 * 8-per-row order. With 64 corners, their normalized coordinates are written over local HTTP as
 * the camera's meshX and meshY, and then the odometry selected by OdometryNub is asked to update
 * its mesh file. Get is an iterator, so nothing runs until it is enumerated; it yields true once
 * on success and ends without yielding otherwise.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyDance.ClumsyWalk;
using ClumsyDance.ClumsyWalk.Detectors;
using DaldaVel.Clumsy.Helpers;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;

namespace DaldaVel.Clumsy.Calibration
{
    public class CameraCalibration : MovementDefinition
    {
        /// <summary>
        /// These five values go straight to GoodFeaturesToTrack as quality level, minimum corner
        /// distance, block size, k and the Harris switch.
        /// </summary>
        public double Level = 0.15;
        public double MinDist = 50;
        public int BlockSize = 4;
        public double K = 0.01;
        public bool UseHarris = false;

        private HttpClient _hc;
        /// <summary>
        /// CamName picks the camera to capture from and is also the prefix of the meshX/meshY paths
        /// written at the end.
        /// </summary>
        public string CamName = "downcam";
        public int OdometryNub = 1;

        /// <summary>
        /// These lists are static; Get clears them first, so each run starts with no clicks.
        /// </summary>
        private static List<OpenCvSharp.Point> clickedPoints = new List<OpenCvSharp.Point>();
        private static List<OpenCvSharp.Point> originPoints = new List<OpenCvSharp.Point>();

        /// <summary>
        /// Keeps each click twice: as shown, for drawing on the scaled view, and divided by scale
        /// for the polygon test on the full-size edge map. With scale 0.8, a click at (400, 240) is
        /// stored as (400, 240) and (500, 300).
        /// </summary>
        private void OnMouseClick(MouseEventTypes evt, int x, int y, MouseEventFlags flags, nint userdata)
        {
            if (evt == MouseEventTypes.LButtonDown)
            {
                int originalX = (int)(x / scale);
                int originalY = (int)(y / scale);
                clickedPoints.Add(new OpenCvSharp.Point(x, y));
                originPoints.Add(new OpenCvSharp.Point(originalX, originalY));
            }
        }

        /// <summary>
        /// Shared by the resize in Get and the click mapping, so both always use the same factor.
        /// </summary>
        double scale = 0.8;
        public override IEnumerable<bool> Get()
        {
            _hc = new HttpClient();
            clickedPoints.Clear();
            originPoints.Clear();

            var bitmap = SensorHelper.GetDownBitmap(CamName);
            Mat image = bitmap.ToMat();

            Mat rgbImage = new Mat();
            // The RGB copy is only for display and the final annotated result; Canny and
            // CornerSubPix work from the original frame.
            Cv2.CvtColor(image, rgbImage, ColorConversionCodes.BGR2RGB);
            Mat cannyImage = new Mat();
            Cv2.Canny(image, cannyImage, 250, 300);

            Cv2.ImShow("before", cannyImage);
            // WaitKey(0) blocks until a key is pressed in the window.
            Cv2.WaitKey(0);

            Mat scaledImage = new Mat();
            Cv2.Resize(rgbImage, scaledImage,
                new Size(image.Width * scale, image.Height * scale));

            Cv2.NamedWindow("Scaled Image");
            // The callback must be registered before the loop, because clicks are only delivered
            // while WaitKey pumps window events.
            Cv2.SetMouseCallback("Scaled Image", OnMouseClick);

            while (true)
            {
                // Redrawing on a fresh clone each pass keeps markers from piling up; the clone is
                // disposed after it is shown.
                Mat displayImage = scaledImage.Clone();

                foreach (var point in clickedPoints)
                {
                    Cv2.Circle(displayImage, point, 2, Scalar.Red, -1);
                }

                if (clickedPoints.Count == 2)
                {
                    Cv2.Line(displayImage, clickedPoints[0], clickedPoints[1],
                        Scalar.Red, 1);
                }
                else if (clickedPoints.Count >= 3)
                {
                    Cv2.Line(displayImage, clickedPoints[0],
                        clickedPoints[clickedPoints.Count - 1], Scalar.Red, 1);
                    for (int i = 0; i < clickedPoints.Count - 1; i++)
                    {
                        Cv2.Line(displayImage, clickedPoints[i],
                            clickedPoints[i + 1], Scalar.Red, 1);
                    }
                }
                Cv2.PutText(displayImage, "press ESC to finish click", new OpenCvSharp.Point(displayImage.Width / 3, 30),
                                HersheyFonts.HersheyDuplex, 1, new Scalar(0, 255, 0), 1, LineTypes.Link8);
                Cv2.ImShow("Scaled Image", displayImage);

                // WaitKey(1) both pumps mouse events and polls the keyboard; 27 is the ESC key
                // code named in the on-screen hint.
                int key = Cv2.WaitKey(1);
                displayImage.Dispose();
                if (key == 27)
                {
                    break;
                }
            }

            Cv2.DestroyAllWindows();

            for (int y = 0; y < cannyImage.Height; y++)
            {
                for (int x = 0; x < cannyImage.Width; x++)
                {
                    // With measureDist false the test returns -1 outside, 0 on the edge and +1
                    // inside, so pixels on the polygon boundary keep their edge value.
                    if (Cv2.PointPolygonTest(originPoints, new Point2f(x, y), false) < 0)
                    {
                        cannyImage.Set<byte>(y, x, 1);
                    }
                }
            }

            Cv2.ImShow("after", cannyImage);
            Cv2.WaitKey(0);
            // At most 64 corners are returned, which caps bestCorners at 64.
            OpenCvSharp.Point2f[] corners = Cv2.GoodFeaturesToTrack(cannyImage, 64,
                Level, MinDist, new Mat(), BlockSize, UseHarris, K);

            // Refinement of a corner stops after 30 iterations or once it moves by less than 0.1
            // pixel.
            var criteria = new TermCriteria(CriteriaTypes.Eps | CriteriaTypes.MaxIter, 30, 0.1);
            Mat grayImage = new Mat();
            Cv2.CvtColor(image, grayImage, ColorConversionCodes.BGR2GRAY);
            // A half-size of 10x10 gives a 21x21 search window; (-1, -1) means there is no dead
            // zone in its middle.
            OpenCvSharp.Point2f[]
            corners2 = Cv2.CornerSubPix(grayImage, corners, new OpenCvSharp.Size(10, 10),
                new OpenCvSharp.Size(-1, -1), criteria);

            List<Point2f> bestCorners = new List<Point2f>();
            // Sorting by Y and cutting into groups of 8 by index, then sorting each group by X,
            // gives row-major order for an 8x8 grid, so indices 0 to 7 are the eight topmost
            // corners from left to right. This matches the grid only when its rows are separated
            // in Y.
            foreach (var row in corners2.OrderBy(p => p.Y).Select((f, i) => new { Value = f, Index = i })
                    .GroupBy(x => x.Index / 8)
                    .Select(x => x.Select(v => v.Value).ToList())
                    .ToList())
            {
                foreach (var r in row.OrderBy(p => p.X))
                    bestCorners.Add(r);
            }
            for (int i = 0; i < bestCorners.Count; i++)
            {
                Cv2.Circle(rgbImage, new OpenCvSharp.Point(bestCorners[i].X, bestCorners[i].Y),
                    3, new OpenCvSharp.Scalar(0, 255, 0), 1);
                // Each index drawn here is the position the corner will have in meshX and meshY.
                Cv2.PutText(rgbImage, i.ToString(), new OpenCvSharp.Point(bestCorners[i].X, bestCorners[i].Y),
                    HersheyFonts.HersheyDuplex, 1, new Scalar(255, 0, 0), 1);
            }

            Cv2.PutText(rgbImage, "green points are final result", new OpenCvSharp.Point(image.Width / 3, 30),
                HersheyFonts.HersheyDuplex, 1, new Scalar(0, 255, 0), 1, LineTypes.Link8);

            Cv2.ImShow("result", rgbImage);
            Cv2.WaitKey(0);

            // Exactly 64 corners are needed here, so with fewer the calibration ends unsent. Values
            // are normalized to the full image: x 320 in a 640-wide frame gives 0.5.
            if (bestCorners.Count < 64)
            {
                Console.WriteLine($"标定失败：只找到{bestCorners.Count}个角点，需要64个");
                yield break;
            }
            var _meshX = new float[64];
            var _meshY = new float[64];
            for (int i = 0; i < _meshX.Length; i++)
            {
                _meshX[i] = bestCorners[i].X / image.Width;
                _meshY[i] = bestCorners[i].Y / image.Height;
            }

            #region meshFile

            // The float arrays are joined with commas inside brackets and passed as the val query
            // parameter.
            string X_url = "http://127.0.0.1:4321/set?path=" + CamName + ".meshX&val=[" + string.Join(",", _meshX) + "]";
            string Y_url = "http://127.0.0.1:4321/set?path=" + CamName + ".meshY&val=[" + string.Join(",", _meshY) + "]";
            // The current tick count is passed as the mesh file argument.
            string meshFile_url = $"http://127.0.0.1:4321/call?cmd=odometry_{OdometryNub}.UpdateMeshFile({DateTime.Now.Ticks}.values)";

            // Each request blocks until it completes, so the mesh update is sent only after both
            // coordinate sets have been answered; an HTTP failure throws out of the iterator.
            _hc.GetStringAsync(X_url).Wait();
            _hc.GetStringAsync(Y_url).Wait();

            _hc.GetStringAsync(meshFile_url).Wait();
            #endregion


            Console.WriteLine("标定完成，请前往detour车体布局中查看结果");
            yield return true;
        }
    }

}
