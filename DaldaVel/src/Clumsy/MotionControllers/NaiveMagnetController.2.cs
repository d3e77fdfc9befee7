/*
 * Drives a chassis along a chain of magnetic-guidance segments, moving from one segment to the
 * next on QR codes read from the floor. AddPath appends a NaiveMagnetTrack under a lock. Track is
 * an iterator that the caller advances once per control tick. On each step it reads the pause flag
 * and the current QR id, sends a sensor choice and a speed through ChassisExecute, and reports a
 * pose through UpdateLocation. Segments can be appended while Track runs, because its loops
 * re-read _nSeg, but adding stops once the destination QR of a slowing segment has been read.
 * MagSelect is a separate static helper that picks a sensor index from three validity flags and
 * offsets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FundamentalLib;
using DaldaVel.Clumsy.Tracks;
using System.Numerics;

namespace DaldaVel.Clumsy.MotionControllers
{
    public class NaiveMagnetController
    {
        /// <summary>
        /// Compared with the value from ReadQrRemainDistance on the slowing segment; once that
        /// value is below this threshold the chassis gets zero speed and the segment ends.
        /// </summary>
        public float FinishDistance = 0f;
        public float MaxSpeed = 0f;
        /// <summary>
        /// Used on the slowing segment after its QR is read, and on a last segment (not the first)
        /// whose previous segment has a QR target.
        /// </summary>
        public float SlowSpeed = 0f;
        /// <summary>
        /// Polled on each tick once the pause case and the no-target case are handled; its result
        /// is compared with the segment's DstQrId.
        /// </summary>
        public Func<int> ReadQrId = null;
        public Func<float> ReadQrRemainDistance = null;

        /// <summary>
        /// 磁导航块体移动函数
        /// </summary>
        public Action<int,float> ChassisExecute = null;
        /// <summary>
        /// Polled at the start of every tick; while it returns true only zero speed is sent, so the
        /// segment cannot advance.
        /// </summary>
        public Func<bool> PauseSend = () => false;
        /// <summary>
        /// Receives x, y and heading from ReportLocation.
        /// </summary>
        public Action<float,float,float> UpdateLocation = null;

        /// <summary>
        /// _paths and _nSeg grow together in AddPath, so _nSeg equals the list count that Track
        /// indexes by.
        /// </summary>
        private List<NaiveMagnetTrack> _paths = new List<NaiveMagnetTrack>();
        /// <summary>
        /// Set by Track on reaching the destination QR of a slowing segment; after that AddPath
        /// refuses new segments and returns false.
        /// </summary>
        private bool _ended = false;
        private int _nSeg = 0;

        public NaiveMagnetController() { }

        // 所有track的放置需要连贯，多段track才能做。
        /// <summary>
        /// 添加一段磁导航配置信息。
        /// </summary>
        public bool AddPath(int trackId, int magSelect, float speed, bool slowDown, int qrId, AbstractTrack track, Action start, Action finish)
        {
            // Appends a segment under the same lock Track uses to set _ended. A segment with
            // slowDown must name a destination QR id other than -1, and at most one slowing
            // segment is allowed; breaking either rule throws instead of returning false.
            lock (this)
            {
                if (_ended) return false; // 一定不应该触发的。

                // check error
                if (slowDown)
                {
                    if (qrId == -1) throw new Exception("Last naive magnet track must have qrId at dst site!");
                    if (_paths.Any(a => a.ShouldSlow)) throw new Exception("Naive magnet track should not stop twice!");
                }

                // qrId is stored as DstQrId, where -1 means the segment has no QR target.
                _paths.Add(new NaiveMagnetTrack(trackId, magSelect, qrId, speed, slowDown, track, start, finish));
                _nSeg++;
                Hedingben.ToastText(string.Format("added track, total: {0}", _nSeg), string.Format("{0}", trackId));
                return true;
            }


        }

        /// <summary>
        /// Iteration return false means session end. 和QR里程跑一样
        /// 
        /// 因为停车了，我发现，在reset之后，他会问重置要部件的速度和距离，（如果前后段为空）
        /// 但是现在是没有（Q）的，因为可能被阻挡了，有问题，所以每次全局速度设置改成磁导航的一定停止。
        /// </summary>
        /// <returns></returns>
        public IEnumerable<bool> Track()
        {
            int state = -1;
            // Each yield return true is one tick. The bound _nSeg is re-read on every pass, so
            // segments appended while running are picked up.
            for (int i = 0; i < _nSeg; i++)
            {
                var path = _paths[i];
                // Start runs once when the segment begins, before its first tick.
                path.Start?.Invoke();
                bool finishRunNow = false;

                while (true)
                {
                    yield return true;

                    if (PauseSend.Invoke())
                    {
                        ChassisExecute?.Invoke(path.MagSelect, 0f);
                        continue;
                    }

                    // For a segment without a destination QR: if another segment follows, break
                    // ends it after one tick. If it is last, the chassis keeps running at its
                    // speed (SlowSpeed if flagged) and the check repeats each tick, so it ends as
                    // soon as a later segment is appended.
                    if (path.DstQrId == -1)
                    {
                        // 若dst二维码为空，如果不是最后一个二维码，那么就继续寻找下一个二维码。
                        // 否则表示最后一个二维码，那么就原速度跑。
                        if (_paths.IndexOf(path) < _nSeg - 1)
                        {
                            break;
                        }
                        else
                        {
                            ReportLocation(false, path);
                            ChassisExecute?.Invoke(path.MagSelect, path.ShouldSlow ? SlowSpeed : path.Speed);
                            continue;
                        }
                    }

                    // 读取二维码，做对应动作。
                    var id = ReadQrId.Invoke();
                    // While the destination QR has not been read, keep driving. For example, with
                    // paths [qr 5, qr 7], the second segment runs at SlowSpeed until 7 is read; in
                    // the other cases the speed is path.Speed.
                    if (id != path.DstQrId)
                    {
                        ChassisExecute?.Invoke(path.MagSelect, _paths.IndexOf(path) == _nSeg - 1 && _paths.IndexOf(path) > 0 && _paths[_paths.IndexOf(path) - 1].DstQrId != -1 ? SlowSpeed : path.Speed);
                        continue;
                    }

                    if (id == path.DstQrId)
                    {
                        // 如果读到了dst的二维码，可能是当前位置有误，获取新的二维码位置。
                        state = id;

                        // On the slowing segment, _ended blocks further segments. The chassis
                        // creeps at SlowSpeed each tick until the remaining distance drops below
                        // FinishDistance, then gets zero speed and the segment ends.
                        if (path.ShouldSlow)
                        {

                            lock (this) _ended = true; // 如果当前track应该慢速运动，意味着这是最后一个track。
                            var dist = ReadQrRemainDistance.Invoke();
                            ReportLocation(false, path);
                            if (dist < FinishDistance)
                            {
                                ChassisExecute?.Invoke(path.MagSelect, 0f);
                                break;
                            }
                            else
                            {
                                ChassisExecute?.Invoke(path.MagSelect, SlowSpeed);
                                continue;
                            }


                        }
                        else
                        {
                            // When the destination QR is read on a non-slowing last segment,
                            // Finish runs now. The chassis is held at zero speed and ticks are
                            // yielded until a new segment is appended; then this segment ends
                            // without calling Finish a second time.
                            if (_paths.IndexOf(path) == _nSeg - 1)
                            {
                                path.Finish?.Invoke(); // 最后一个track，提前调用下finish函数。
                                finishRunNow = true;
                                ReportLocation(false, path);
                                while (_paths.IndexOf(path) == _nSeg - 1)
                                {
                                    ChassisExecute?.Invoke(path.MagSelect, 0);
                                    yield return true;
                                }
                            }
                            // Reading the destination QR on a segment that is not last ends it at
                            // once.
                            break;
                        }
                    }
                }

                // 执行到这个和break出来一样继续完成，continue会直接上面on the fly yield return了，这样也没有执行ql为止更新，在小车停了，在软件界面上看不到真实的qr和lc位置。
                ReportLocation(true, path);
                if (!finishRunNow) path.Finish?.Invoke();
            }
        }

        /// <summary>
        /// The position and heading are taken at Src or Dst depending on dst.
        /// </summary>
        private void ReportLocation(bool dst, NaiveMagnetTrack path)
        {
            // Reports either the Src end or the Dst end of the track, with the heading taken as
            // the second item QueryTangentPoint returns at that point.
            var track = path.Track;
            Vector2 point = dst ? new Vector2(track.Dst.X, track.Dst.Y) : new Vector2(track.Src.X, track.Src.Y);
            var dir = track.QueryTangentPoint(point).Item2;
            UpdateLocation?.Invoke(point.X, point.Y, dir);
        }

        public static int MagSelect(int select, Tuple<bool,bool,bool> valids ,Tuple<float,float,float> bais)
        {
            // Returns -1 when no sensor is valid and 0 when exactly one is. With two valid, select
            // 0 gives 0 and select 1 or 2 gives 1. With three valid, select 0 to 2 is returned
            // unchanged. A select of -1 picks the valid sensor with the smallest absolute bais,
            // and any other select leaves -1.
            int num = 0;
            bool useNaiveChoose = false;
            int id = -1;

            if (valids.Item1) num++;
            if (valids.Item2) num++;
            if (valids.Item3) num++;

            Hedingben.ToastText($"num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]", "magChoose");

            DLog.Log($"1:num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]");
            if (num==0)
            {
                id = -1;
            } 
            else if(num==1)
            {
                id = 0;
            }
            else if(num==2)
            {
                if (select == 0) id = 0;
                else if (select == 1) id = 1;
                else if (select == 2) id = 1;
                else if (select == -1)
                {
                    
                    float minDist = 100000;
                    int minId = -1;

                    // Scans the valid sensors in order and keeps the smallest absolute offset;
                    // because the comparison is strict, a tie keeps the earlier index.
                    for (int i = 0; i < 3; i++)
                    {
                        if ((i==0&&valids.Item1)
                            ||(i == 1 && valids.Item2)
                            ||(i == 2 && valids.Item3))
                        {
                            if(i==0&&Math.Abs(bais.Item1) < minDist)
                            {
                                minDist = Math.Abs(bais.Item1);
                                minId = 0;
                            }
                            if(i == 1 && Math.Abs(bais.Item2) < minDist)
                            {
                                minDist = Math.Abs(bais.Item2);
                                minId = 1;
                            }
                            if(i == 2 && Math.Abs(bais.Item3) < minDist)
                            {
                                minDist = Math.Abs(bais.Item3);
                                minId = 2;
                            }
                        }
                    }
                    
                    // Turns minId into its rank among the valid sensors. For example, valids
                    // (false,true,true) with minId 2 gives 0+1 = 1, and with minId 1 gives 0.
                    id = (minId > 0 && valids.Item1 ? 1 : 0) + (minId > 1 && valids.Item2 ? 1 : 0);
                }
            }
            else if(num == 3) {

                if (select == 0) id = 0;
                else if (select == 1) id = 1;
                else if (select == 2) id = 2;
                else if (select == -1)
                {
                    
                    float minDist = 100000;
                    int minId = -1;

                    for (int i = 0; i < 3; i++)
                    {
                        if ((i==0&&valids.Item1)
                            ||(i == 1 && valids.Item2)
                            ||(i == 2 && valids.Item3))
                        {
                            if(i==0&&Math.Abs(bais.Item1) < minDist)
                            {
                                minDist = Math.Abs(bais.Item1);
                                minId = 0;
                            }
                            if(i == 1 && Math.Abs(bais.Item2) < minDist)
                            {
                                minDist = Math.Abs(bais.Item2);
                                minId = 1;
                            }
                            if(i == 2 && Math.Abs(bais.Item3) < minDist)
                            {
                                minDist = Math.Abs(bais.Item3);
                                minId = 2;
                            }
                        }
                    }
                    
                    // With all three sensors valid, the index of the smallest offset is the result
                    // as it is.
                    id = minId;
                }
            }

            Hedingben.ToastText($"num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]", "magChoose2");
            DLog.Log($"2:num:{num} ,id:{id},use:[{valids.Item1},{valids.Item2},{valids.Item3}]");

            return id;

        }
    }

    /// <summary>
    /// Per-segment settings held by NaiveMagnetController; a DstQrId of -1 means the segment has no
    /// QR target.
    /// </summary>
    internal class NaiveMagnetTrack
    {
        public int TrackId;
        public int MagSelect;
        public int DstQrId;
        public float Speed;
        public bool ShouldSlow;
        public Action Start;
        public Action Finish;
        public DaldaVel.Clumsy.Tracks.AbstractTrack Track;

        public NaiveMagnetTrack(int trackId, int magSelect, int qrId, float speed, bool shouldSlow, AbstractTrack track, Action start, Action finish)
        {
            TrackId = trackId;
            MagSelect = magSelect;
            DstQrId = qrId;
            Speed = speed;
            ShouldSlow = shouldSlow;
            Start = start;
            Finish = finish;
            Track = track;
        }
    }
}
