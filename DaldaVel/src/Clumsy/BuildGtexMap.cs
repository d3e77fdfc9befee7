/*
 * Drives the vehicle over three straight passes and records a key frame after each. The first pass
 * runs from (SrcX, SrcY) to (DstX, DstY). The second runs back along a copy shifted 75 units along
 * the normal (-dy, dx), and the third runs forward along a copy shifted 75 units the other way.
 * Each pass repeats the same steps: optimizer off, drive the line at speed 0.2, pause odometry,
 * wait, lock a key frame, optimizer on, wait. Every step goes through a DriveTask whose Wait is
 * called before the next step, and Get yields true once, after all three passes.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using DaldaVel.Clumsy.MotionControllers;
using DaldaVel.Clumsy.Tracks;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading;

namespace DaldaVel.Clumsy
{
    public class BuildGtexMap : MovementDefinition
    {
        public float SrcX, SrcY, DstX, DstY;
        public Func<AbstractGeometricController> Controller;

        /// <summary>
        /// Scales the direction start→end to length distance and turns it 90° counterclockwise,
        /// giving (-dirY, dirX)·distance/mod; e.g. start (0,0), end (10,0), distance 75 gives (0,
        /// 75). Start and end must differ, or mod is zero. OpenCvSharp Point holds integer
        /// coordinates, so the result is truncated.
        /// </summary>
        static Point GetPerpendicularVector(Point start, Point end, double distance)
        {
            // 计算线段的方向向量
            double dirX = end.X - start.X;
            double dirY = end.Y - start.Y;

            // 计算线段的模
            double mod = Math.Sqrt(dirX * dirX + dirY * dirY);

            // 计算线段的法向量
            double tmpNormalX = -dirY * (distance / mod);
            double tmpNormalY = dirX * (distance / mod);

            return new Point(tmpNormalX, tmpNormalY);
        }

        // 计算线段平移的方法
        static void MoveLineSegment(Point start, Point end, double distance,
            out Point newStartLeft,
            out Point newEndLeft,
            out Point newStartRight,
            out Point newEndRight)
        {
            // 求出法向量
            var normalVector = GetPerpendicularVector(start, end, distance);

            // 平移线段
            newStartLeft = new Point { X = start.X + normalVector.X, Y = start.Y + normalVector.Y };
            newEndLeft = new Point { X = end.X + normalVector.X, Y = end.Y + normalVector.Y };

            // The right copy subtracts the same normal, so the two copies lie 2·distance apart,
            // e.g. 150 for the 75 used in Get.
            newStartRight = new Point { X = start.X - normalVector.X, Y = start.Y - normalVector.Y };
            newEndRight = new Point { X = end.X - normalVector.X, Y = end.Y - normalVector.Y };
        }

        public override IEnumerable<bool> Get()
        {
            new DriveTask(new GraphOptimizer { IsOpen = false }.Get(), null, true).Wait();

            // Controller is called afresh for each pass, so each controller holds only that pass's
            // track.
            AbstractGeometricController ctrl = Controller();
            LineTrack tk = new LineTrack(new Vector2(SrcX, SrcY), new Vector2(DstX, DstY));
            tk.Speed = 0.2f;
            ctrl.AddTrack(tk);
            new DriveTask(ctrl.Track(), null, true).Wait();
            new DriveTask(new OdometryControl { IsOpen = false }.Get(), null, true).Wait();
            Thread.Sleep(1000); // 等待扫描匹配
            // LockKeyFrame resumes odometry and posts the current pose as a labelled location, so
            // it comes after the pause above.
            new DriveTask(new LockKeyFrame().Get(), null, true).Wait();
            new DriveTask(new GraphOptimizer { IsOpen = true }.Get(), null, true).Wait(); // 执行一次判定点数
            Thread.Sleep(2000); // 等待判定点数完成


            // left path
            Point pSrc = new Point(SrcX, SrcY), pDst = new Point(DstX, DstY);
            // For Src (0,0) and Dst (1000,0) this gives a left line (0,75)–(1000,75) and a right
            // line (0,-75)–(1000,-75).
            MoveLineSegment(pSrc, pDst, 75, out var pSrcLeft, out var pDstLeft, out var pSrcRight, out var pDstRight);


            new DriveTask(new GraphOptimizer { IsOpen = false }.Get(), null, true).Wait();

            ctrl = Controller();
            // The left pass runs from the Dst end back to the Src end, with CarDirectionBias 180
            // set on this track only; the right pass below keeps the default 0.
            tk = new LineTrack(new Vector2((float)pDstLeft.X, (float)pDstLeft.Y), new Vector2((float)pSrcLeft.X, (float)pSrcLeft.Y));
            tk.Speed = 0.2f;
            tk.CarDirectionBias = 180f;
            ctrl.AddTrack(tk);
            new DriveTask(ctrl.Track(), null, true).Wait();
            new DriveTask(new OdometryControl { IsOpen = false }.Get(), null, true).Wait();
            Thread.Sleep(1000); // 等待扫描匹配
            new DriveTask(new LockKeyFrame().Get(), null, true).Wait();
            new DriveTask(new GraphOptimizer { IsOpen = true }.Get(), null, true).Wait(); // 执行一次判定点数
            Thread.Sleep(2000); // 等待判定点数完成

            // right path

            new DriveTask(new GraphOptimizer { IsOpen = false }.Get(), null, true).Wait();

            ctrl = Controller();
            tk = new LineTrack(new Vector2((float)pSrcRight.X, (float)pSrcRight.Y), new Vector2((float)pDstRight.X, (float)pDstRight.Y));
            tk.Speed = 0.2f;
            ctrl.AddTrack(tk);
            new DriveTask(ctrl.Track(), null, true).Wait();
            new DriveTask(new OdometryControl { IsOpen = false }.Get(), null, true).Wait();
            Thread.Sleep(1000); // 等待扫描匹配
            new DriveTask(new LockKeyFrame().Get(), null, true).Wait();
            new DriveTask(new GraphOptimizer { IsOpen = true }.Get(), null, true).Wait(); // 执行一次判定点数
            Thread.Sleep(2000); // 等待判定点数完成
            yield return true;
        }
    }
}
