/*
 * Drives a cart to a position and heading. The readings come from a camera-seen tag or from the
 * DetourInterface cart pose, and PID controllers handle heading, straight-line distance and, on
 * omnidirectional carts, x and y. Every movement is an iterator that yields true at control steps.
 * The compound movements run TurnTo and GoDist inside DriveTask and wait for each one in turn.
 * Readings pass through GetTagFunc or GetAngleFunc into the shared fields (validData,
 * currentX/Y/Th, targetX/Y/Th), the controllers read those fields through closures, and outputs
 * leave through MoveAction. Movements reassign these delegates and leave them in place, so later
 * steps read whatever source the previous one installed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUsage.Mathematics;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;
using ClumsyCore.Sensors.Camera;
using ClumsyDance.Sensors;
using ClumsyCore.Actuators.Motor;
using DaldaVel.Commons.Controllers;
using ClumsyCore.Navigation;
namespace DaldaVel.Clumsy.Movements
{
    public class QrCorrection
    {
        /// <summary>
        /// When true, every control cycle re-reads the gains through the Get*PIDParams delegates
        /// and logs the controller state, so gains can be changed while a movement runs.
        /// </summary>
        public bool debug = true;
        /// <summary>
        /// Written by both fillData and fillAngle, so it describes whichever source was read last;
        /// WaitQR and the wait loops spin on it.
        /// </summary>
        private bool validData;
        private float targetX;
        private float targetY;
        private float targetTh;
        /// <summary>
        ///  角度PID相关
        /// </summary>
        public float currentTh = 0f;
        /// <summary>
        /// Heading source for TurnTo: validity, current heading and target heading in degrees.
        /// TurnTo replaces it when given its own function, and the replacement stays for later
        /// calls.
        /// </summary>
        public Func<(bool validTh, float currentTh, float targetTh)> GetAngleFunc;
        public float thKp;
        public float thKi = 0f;
        public float thKd;
        public float thMaxI;
        public float thDead;
        public float thThresh;
        /// <summary>
        ///  坐标PID相关
        /// </summary>
        public float currentX = 0f;
        public float currentY = 0f;
        public int currentTag;
        /// <summary>
        /// Tolerance in degrees that OmniAdjustTo's outer loop allows between heading and required
        /// angle before repeating the turn and XY passes.
        /// </summary>
        public float anglePrecision = 0.2f;
        /// <summary>
        /// Per-axis tolerance OmniAdjustTo uses, when onlyOnece is false, to decide whether another
        /// XY pass is needed.
        /// </summary>
        public float xyPrecision = 3f;
        public float xyKp;
        public float xyKi = 0f;
        public float xyKd;
        public float xyMaxI;
        public float xyDead;
        public float xyThresh;
        /// <summary>
        ///  距离PID相关
        /// </summary>
        public float distKp;
        public float distKi = 0;
        public float distKd;
        public float distMaxI;
        public float distDead;
        public float distThresh;
        /// <summary>
        /// Each movement rebuilds the controllers it uses from the field gains, then overrides them
        /// through setPidParams.
        /// </summary>
        public PIDController thPid;
        public PIDController xPid;
        public PIDController yPid;
        public PIDController distPid;
        /// <summary>
        /// Each returns (Kp, Ki, Kd, MaxI, Dead, Thresh) in that order; setPidParams copies them
        /// into the fields and controllers, or only logs when the delegate is null.
        /// </summary>
        public Func<(float, float, float, float, float, float)> GetThPIDParams;
        public Func<(float, float, float, float, float, float)> GetXYPIDParams;
        public Func<(float, float, float, float, float, float)> GetDistPIDParams;
        /// <summary>
        /// Called with true on every pass of a wait for valid data, and with false once valid data
        /// arrives.
        /// </summary>
        public Action<bool> IsLoseData;
        /// <summary>
        /// Returns validity, current (x, y, th) and target (x, y, th), unpacked by fillData;
        /// movements replace it with wrappers around their TagFunc argument.
        /// </summary>
        public Func<(bool, Tuple<float, float, float>, Tuple<float, float, float>)> GetTagFunc;
        /// <summary>
        /// Called without a null check, so it must be set before any movement. The first argument
        /// carries GoDist's drive output and OmniAdjustTo's x output, the second OmniAdjustTo's y
        /// output, the third TurnTo's rotation; (0, 0, 0) stops.
        /// </summary>
        public Action<float, float, float> MoveAction;
        /// <summary>
        /// Every call uses ?.Invoke, so setting this to null silences logging.
        /// </summary>
        public Action<string> print = (string s) => Console.WriteLine(s);

        /// <summary>
        /// "th" feeds thPid, "xy" feeds both xPid and yPid with the same six values, "dist" feeds
        /// distPid, and any other name is only logged. The matching controller must already exist;
        /// each caller constructs it just before the first call.
        /// </summary>
        private void setPidParams(string pid)
        {
            (float, float, float, float, float, float) pidP;
            switch (pid)
            {
                case "th":
                    if (this.GetThPIDParams != null)
                    {
                        pidP = this.GetThPIDParams();
                        this.thKp = pidP.Item1;
                        this.thKi = pidP.Item2;
                        this.thKd = pidP.Item3;
                        this.thMaxI = pidP.Item4;
                        this.thDead = pidP.Item5;
                        this.thThresh = pidP.Item6;
                        thPid.ChangeParameters(thKp, thKi, thKd, thMaxI, thDead, thThresh);
                        print?.Invoke($"设置角度pid参数: Kp:{thKp}, Ki:{thKi}, Kd:{thKd}, MaxI:{thMaxI}, Dead:{thDead}, Thresh:{thThresh}");
                    }
                    else
                    {
                        print?.Invoke("GetThPIDParams 没赋值");
                    }
                    break;
                case "xy":
                    if (this.GetXYPIDParams != null)
                    {
                        pidP = this.GetXYPIDParams();
                        this.xyKp = pidP.Item1;
                        this.xyKi = pidP.Item2;
                        this.xyKd = pidP.Item3;
                        this.xyMaxI = pidP.Item4;
                        this.xyDead = pidP.Item5;
                        this.xyThresh = pidP.Item6;
                        this.xPid.ChangeParameters(xyKp, xyKi, xyKd, xyMaxI, xyDead, xyThresh);
                        this.yPid.ChangeParameters(xyKp, xyKi, xyKd, xyMaxI, xyDead, xyThresh);
                        print?.Invoke($"设置XYpid参数: Kp:{xyKp}, Ki:{xyKi}, Kd:{xyKd}, MaxI:{xyMaxI}, Dead:{xyDead}, Thresh:{xyThresh}");
                    }
                    else
                    {
                        print?.Invoke("GetXYPIDParams 没赋值");
                    }
                    break;
                case "dist":
                    if (this.GetDistPIDParams != null)
                    {
                        pidP = this.GetDistPIDParams();
                        this.distKp = pidP.Item1;
                        this.distKi = pidP.Item2;
                        this.distKd = pidP.Item3;
                        this.distMaxI = pidP.Item4;
                        this.distDead = pidP.Item5;
                        this.distThresh = pidP.Item6;
                        this.distPid.ChangeParameters(distKp, distKi, distKd, distMaxI, distDead, distThresh);
                        print?.Invoke($"设置distPid参数: Kp:{distKp}, Ki:{distKi}, Kd:{distKd}, MaxI:{distMaxI}, Dead:{distDead}, Thresh:{distThresh}");
                    }
                    else
                    {
                        print?.Invoke("GetDistPIDParams 没赋值");
                    }
                    break;
                default:
                    print?.Invoke("没有这个pid:" + pid);
                    break;
            }
        }
        /// <summary>
        /// Overwrites currentTh and targetTh, the same fields fillData writes, so after a TurnTo
        /// they hold the heading function's values until the next fillData.
        /// </summary>
        private void fillAngle()
        {
            (validData, currentTh, targetTh) = this.GetAngleFunc();
        }
        /// <summary>
        /// The target fields are overwritten on every call with whatever the installed wrapper
        /// returns.
        /// </summary>
        private void fillData()
        {
            (validData, (currentX, currentY, currentTh), (targetX, targetY, targetTh)) = GetTagFunc();
        }

        /// <summary>
        ///  转到绝对角度
        /// </summary>
        /// <param name="GetTh">获取当前角度的函数, 非null时忽略 GetAngleFunc</param>
        /// <param name="pre">转动的误差允许范围</param>
        /// <param name="breakCondition">额外的条件</param>
        public IEnumerable<bool> TurnTo(Func<(bool validTh,float currentTh, float targetTh)> GetTh = null, float pre = 0f, Func<bool> breakCondition = null)
        {
            // Smooths the heading before the controller sees it.
            var ma = new MovingAverage();
            if (GetTh != null)
            {
                // The replacement stays in GetAngleFunc after this iterator ends.
                this.GetAngleFunc = GetTh;
            }
            // The controller reads currentTh through this closure, so it sees the averaged value
            // written below.
            thPid = new PIDController(()=>currentTh,thKp,thKi,thKd,thMaxI,thDead,thThresh,-1f);
            thPid.SpeedAccPerSec = 200;
            setPidParams("th");
            thPid.Reset();
            int finCnt = 0;
            while (true)
            {
                // Yielding before reading means setup runs on the first advance and the first
                // reading on the second.
                yield return true;
                fillAngle();
                // Blocks the thread, not just the iterator, while data is invalid: each second the
                // cart is stopped and the reading retried, with no exit until it is valid.
                while (validData == false)
                {
                    IsLoseData?.Invoke(true);
                    System.Threading.Thread.Sleep(1000);
                    MoveAction(0f, 0f, 0f);
                    print?.Invoke("角度数据无效");
                    fillAngle();
                }
                IsLoseData?.Invoke(false);
                // breakCondition must hold on consecutive cycles; one false result resets the
                // count, and only the 11th consecutive true ends the turn.
                if(breakCondition?.Invoke() == true)
                {
                    finCnt++;
                }
                else
                {
                    finCnt = 0;
                }
                
                // Arrival is checked before this cycle's GetResponse, so it judges the response
                // from the previous cycle.
                if (thPid.IsArrived(pre)|| finCnt > 10)
                {
                    MoveAction(0f, 0f, 0f);
                    print?.Invoke($"角度纠正退出,目标:{targetTh:f2} ,当前:{currentTh:f2}");
                    break;
                }
                // currentTh is replaced by its running average; fillAngle writes the raw value
                // again on the next cycle before it is averaged.
                ma.addNum(currentTh);
                currentTh = ma.Get(true);
                var output = thPid.GetResponse(targetTh);
                if (debug)
                {
                    setPidParams("th");
                    print?.Invoke($"目标:{targetTh:f2} ,当前:{currentTh:f2}" + thPid.ShowPid());
                }
                MoveAction(0f, 0f, output);
            }
        }

        /// <summary>
        ///  前往目标距离 findQr决定是否使用tag校准, onlyQr后退找码场景
        /// </summary>
        public IEnumerable<bool> GoDist(float targetDist, bool findQr = false, Func<(bool, float, float, float, int)> TagFunc = null, float targetX = 0f, float startFindQrDist = 0f, bool onlyQr = false)
        {
            // Drives straight by targetDist, measured from the DetourInterface start pose. Once
            // findQr allows it and a tag is seen, it switches to driving tag X toward targetX;
            // onlyQr uses the tag from the start. The sign of targetDist sets the direction.
            print?.Invoke($"目标距离:{targetDist}");
            if (findQr && TagFunc == null)
            {
                throw new Exception("未传入二维码获取函数");
            }
            if (findQr)
            {
                // The wrapper captures the targetX parameter, while targetY and targetTh come from
                // the fields. fillData therefore sets the targetX field to this call's value and
                // keeps the other targets. This GetTagFunc stays installed after GoDist ends.
                GetTagFunc = () =>
                {
                    var tag = TagFunc();
                    return (tag.Item1, Tuple.Create(tag.Item2, tag.Item3, tag.Item4), Tuple.Create(targetX, targetY, targetTh));
                };
                // This first reading decides below whether the cart starts in tag mode.
                fillData();
            }
            double startX = 0;
            double startY = 0;
            float tempDist = 0;
            float output = 0;
            var ma = new MovingAverage();
            bool valid = false;
            // The controller measures the moving average of tempDist, so distance and tag values
            // both reach it through ma.
            distPid = new PIDController(() => ma.Get(false), distKp, distKi, distKd, distMaxI, distDead, distThresh, -1);
            setPidParams("dist");
            distPid.SpeedAccPerSec = 200;
            bool couldFindQr = false;
            bool useTagOnly = onlyQr;
            string useData = "";
            string lastUseData = "";
            // Tag mode starts at once when a tag is already valid and startFindQrDist is 0, or
            // when onlyQr is set. Otherwise a valid start pose is needed to measure travel from.
            if ((findQr && validData && startFindQrDist == 0) || onlyQr)
            {
                print?.Invoke("GoDist: 起点在码上,直接对正码X");
                useTagOnly = true;
                couldFindQr = true;
            }
            else
            {
                print?.Invoke("GoDist: 需要detour行走距离,检查起点");
                while (true)
                {
                    yield return true;
                    Location startDetourPos = DetourInterface.getCartLocation();

                    // A pose is accepted when l_step is below 10000 and its tick is under 300 ms
                    // old. Otherwise the thread sleeps 500 ms and the iterator yields before
                    // retrying.
                    if (CheckDetourPos(startDetourPos, 10000, 300))
                    {
                        startX = startDetourPos.x;
                        startY = startDetourPos.y;
                        var startTh = startDetourPos.th;
                        print?.Invoke($"起点位姿:x{startX:F2}, y:{startY:F2}, th:{startTh:F2}");
                        break;
                    }
                    else
                    {
                        IsLoseData?.Invoke(true);
                        print?.Invoke($"无效的起点雷达数据:ls:{startDetourPos.l_step} 滞后:{(DateTime.Now - new DateTime(startDetourPos.tick)).TotalMilliseconds}");
                        System.Threading.Thread.Sleep(500);
                        continue;
                    }
                }
                IsLoseData?.Invoke(false);
            }
            while (true)
            {
                yield return true;
                if (useTagOnly == false)
                {
                    var currentDetourPos = DetourInterface.getCartLocation();
                    valid = CheckDetourPos(currentDetourPos, 10000, 300);
                    while (valid == false)
                    {
                        IsLoseData?.Invoke(true);
                        System.Threading.Thread.Sleep(1000);
                        MoveAction(0f, 0f, 0f);
                        print?.Invoke("detour数据无效");
                        currentDetourPos = DetourInterface.getCartLocation();
                        valid = CheckDetourPos(currentDetourPos, 10000, 300);
                    }
                    IsLoseData?.Invoke(false);
                    var currentX = currentDetourPos.x;
                    var currentY = currentDetourPos.y;
                    var currentTh = currentDetourPos.th;
                    // Straight-line travel from the start pose is never negative, so reversing is
                    // handled by the sign applied below.
                    tempDist = (float)LessMath.dist((double)currentX, (double)currentY, startX, startY);
                    // Example: with startFindQrDist 0 this holds on the first cycle, so tag
                    // detection is allowed at once; with 200 it waits until 200 units have been
                    // covered.
                    if (tempDist >= startFindQrDist)
                    {
                        couldFindQr = true;
                    }
                    useData = "dist";
                }

                // As in TurnTo, arrival is judged on the previous cycle's response, before this
                // cycle's value is fed in.
                if (distPid.IsArrived(0f))
                {
                    MoveAction(0f, 0f, 0f);
                    print?.Invoke($"距离直行退出,目标:{((findQr && validData) ? targetX : Math.Sign(targetDist) * targetDist):f2} ,当前:{tempDist:f2}");
                    break;
                }

                // Parsed as (findQr && couldFindQr) || onlyQr.
                if (findQr && couldFindQr || onlyQr)
                {
                    fillData();
                    // Once a valid tag is seen, useTagOnly stays true for the rest of the run, and
                    // the DetourInterface branch above is skipped from then on.
                    if (validData)
                    {
                        if (debug) { print?.Invoke("切换二维码跟踪"); }
                        useData = "tag";
                        // currentX here is the field fillData wrote from the tag, not the local
                        // pose x above, whose scope has ended.
                        tempDist = currentX;
                        useTagOnly = true;
                    }
                    if (useTagOnly)
                    {
                        // In tag mode a lost tag blocks here with the cart stopped until the tag
                        // returns.
                        WaitQR();
                    }
                }
                // Switching between distance and tag values clears the average and the controller
                // state, so readings from the two sources are never mixed.
                if (useData != lastUseData)
                {
                    ma.Clear();
                    distPid.Reset();
                }
                ma.addNum(tempDist);
                if (debug)
                {
                    setPidParams("dist");
                    print?.Invoke($"使用数据:{useData},目标:{((useTagOnly) ? targetX : Math.Sign(targetDist) * targetDist):f2} ,当前:{tempDist:f2}" + distPid.ShowPid());
                }
                if (useTagOnly)
                {
                    // Tag mode drives tag X toward targetX, and the output is negated before it
                    // reaches the drive channel.
                    output = distPid.GetResponse(targetX, false);
                    MoveAction(-output, 0f, 0f);
                }
                else
                {
                    // Distance mode targets |targetDist| against the non-negative travel, then
                    // applies the sign of targetDist to the speed. Example: targetDist -300 gives
                    // a PID target of 300 and a speed multiplied by -1, so the cart reverses 300.
                    // With targetDist 0 the speed is multiplied by 0.
                    output = distPid.GetResponse(targetDist * Math.Sign(targetDist), false);
                    MoveAction(output * Math.Sign(targetDist), 0f, 0f);
                }
                lastUseData = useData;
            }
        }

        /// <summary>
        /// 差速车调整后再对齐
        /// </summary>
        public IEnumerable<bool> DiffConstrainedAdjustTo(Func<(bool, float, float, float, int)> TagFunc, float biasThP = 0.8f, float MaxAdjustAngle = 4f,
            float AjustDistance = 300f, float xyPrecision = 5f, float biasX = 0f, float biasY = 0f, float BiasTh = 0f)
        {

            // Removes lateral offset on a cart that cannot move sideways. It turns slightly,
            // drives forward AjustDistance, turns back, then reverses while looking for the tag,
            // until y is within xyPrecision of biasY. It then fine-tunes x and the heading and
            // checks the result.
            print?.Invoke($"差速车限制前后调整");
            // Raw tag with zero targets, used only to wait for a first valid tag before the
            // combined source is built.
            GetTagFunc = () =>
            {
                var tag = TagFunc();
                return (tag.Item1, Tuple.Create(tag.Item2, tag.Item3, tag.Item4), Tuple.Create(0f, 0f, 0f));
            };
            fillData();
            WaitQR();
            // Combines the tag function with the DetourInterface pose; the turns in this method
            // read their heading from it.
            var pos = new TwoSoursePos(TagFunc, GetPosDetour);
            // The heading is the negated fourth value, the same sign convention as every -Item4
            // heading in this class.
            GetTagFunc = () =>
            {
                var tempPos = pos.getPos();
                return (tempPos.Item1, Tuple.Create(tempPos.Item2, tempPos.Item3, -tempPos.Item4), Tuple.Create(0f, 0f, 0f));
            };
            while (true)
            {
                yield return true;
                print?.Invoke("开始调整y");
                // The y loop runs its sub-movements to completion without yielding.
                while (true)
                {
                    // After the first GoDist with findQr below, GetTagFunc is the raw-tag wrapper
                    // GoDist installed, so later readings here come from TagFunc rather than pos.
                    fillData();
                    if (validData && Math.Abs(currentY - biasY) < xyPrecision)
                    {
                        print?.Invoke($"y:{currentY},退出调y");
                        break;
                    }
                    // This is the angle that, over AjustDistance of travel, covers the y offset;
                    // it is scaled by biasThP, capped at MaxAdjustAngle and signed like the
                    // offset. Example: offset 20 and AjustDistance 300 give asin(0.0667) ≈ 3.82°,
                    // times 0.8 ≈ 3.06°, under the 4° cap.
                    var adjAngle = Math.Sign(currentY - biasY) * Math.Min(biasThP * (float)Math.Asin(Math.Abs(currentY - biasY) / AjustDistance) / (float)Math.PI * 180, MaxAdjustAngle);
                    print?.Invoke($"转向 {adjAngle}");

                    new DriveTask(TurnTo(() =>
                    {
                        var tempPos = pos.getPos();
                        // The target is the multiple of 90° nearest the current heading plus the
                        // offset, recomputed from pos every cycle.
                        return (tempPos.Item1, -tempPos.Item4, Round90(-tempPos.Item4) + adjAngle);
                    })).Wait();
                    print?.Invoke($"前进");
                    // The forward leg uses distance only, so no tag is needed while the cart is
                    // off the code.
                    new DriveTask(GoDist(AjustDistance, false)).Wait();
                    print?.Invoke($"转向 {0}");
                    new DriveTask(TurnTo(() =>
                    {
                        var tempPos = pos.getPos();
                        return (tempPos.Item1, -tempPos.Item4, Round90(-tempPos.Item4));
                    })).Wait();

                    print?.Invoke("后退找码");
                    // On the reverse leg tag detection is allowed at once, because startFindQrDist
                    // is 0. Once the tag is valid, GoDist drives tag X to 0.
                    new DriveTask(GoDist(-AjustDistance, true, TagFunc)).Wait();
                }
                print?.Invoke($"精调x");
                // Drives tag X to biasX, using the tag from the start if it is already visible.
                new DriveTask(GoDist(0, true, TagFunc, biasX)).Wait();
                print?.Invoke($"精调角度");
                // Installed as GetAngleFunc so that the argument-less TurnTo below uses it.
                GetAngleFunc = () =>
                {
                    var tempPos = pos.getPos();
                    return (tempPos.Item1, -tempPos.Item4, Round90(-tempPos.Item4) + BiasTh);
                };
                new DriveTask(TurnTo()).Wait();
                // WaitQR and fillData here read through GetTagFunc as the last GoDist left it.
                WaitQR();
                fillData();
                MoveAction(0, 0, 0);
                if(!validData)
                {
                    print?.Invoke($"数据无效,无法退出");
                }

                // The method finishes only with a valid tag and both x and y within xyPrecision of
                // biasX and biasY. Otherwise it waits 1 s and repeats the y, x and angle passes.
                if (Math.Abs(currentY - biasY) < xyPrecision && Math.Abs(currentX - biasX) < xyPrecision && validData)
                {
                    print?.Invoke($"满足退出条件 x:{currentX} y:{currentY} th{currentTh}");
                    break;
                }
                else
                {
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        public IEnumerable<bool> DiffAdjustTo(Func<(bool, float, float, float, int)> TagFunc, int mode = 0, bool noXy = false, float targetX = 0, float targetY = 0, float targetTh = 0)
        {

            // Picks a target heading by mode and, unless noXy is set, drives to (targetX, targetY)
            // by turning toward the point and driving tag X. It then turns to that heading. All
            // the work happens on the first advance, after which the iterator yields once and
            // ends.
            print?.Invoke($"差速车无限制调整");
            // Mode 0 is the nearest 90°, mode 1 the nearest 90° plus targetTh, mode 2 targetTh as
            // an absolute angle; other values throw before any motion.
            if (mode != 0 && mode != 1 && mode != 2)
            {
                throw new Exception($"不支持模式{mode}");
            }
            GetTagFunc = () =>
            {
                var tag = TagFunc();
                return (tag.Item1, Tuple.Create(tag.Item2, tag.Item3, tag.Item4), Tuple.Create(targetX, targetY, targetTh));
            };
            fillData();
            WaitQR();
            // Example: a tag angle of -87 is a heading of 87, so currentR90 is 90; mode 1 with
            // targetTh 10 then asks for 100.
            var currentR90 = Round90(-currentTh);
            float requiredAng = 0;
            if (mode == 0)
            {
                requiredAng = currentR90;
                print?.Invoke($"模式0,目标最近90°:{requiredAng}");
            }
            else if (mode == 1)
            {
                requiredAng = currentR90 + targetTh;
                print?.Invoke($"模式1,目标最近90°+ targetTh:{requiredAng}");
            }
            else if (mode == 2)
            {
                requiredAng = targetTh;
                print?.Invoke($"模式2,目标绝对角度 :{requiredAng}");
            }
            if (!noXy)
            {
                fillData();
                WaitQR();
                // Item5 is the dead band of the distance gains; GetDistPIDParams is called here
                // without a null check.
                var stopDist = GetDistPIDParams().Item5;
                while (true)
                {
                    // Within the dead band the turn and drive are skipped, and only the check
                    // below runs.
                    if (LessMath.dist(currentX, currentY, targetX, targetY) > stopDist)
                    {
                        print?.Invoke("转到原点角度");
                        new DriveTask(TurnTo(() =>
                        {
                            var currentPos = TagFunc();
                            // Bearing of the cart from the target. If it is more than 90° off,
                            // it is turned by 180 so the cart faces the point front or back, and
                            // GoDist can reach it either way.
                            var angleTo = Math.Atan2(currentPos.Item3 - targetY, currentPos.Item2 - targetX) / Math.PI * 180;
                            if (Math.Abs(angleTo.RoundTh()) > 90)
                            {
                                angleTo = (angleTo + 180).RoundTh();
                            }
                            // The target heading is the bearing plus the current heading,
                            // recomputed from TagFunc every cycle.
                            var output = (float)((angleTo + (-currentPos.Item4)).RoundTh());

                            return (currentPos.Item1, -currentPos.Item4, output);
                        }, 3f, () =>
                        {
                            // Ends the turn early once the tag is valid and the cart is within 5
                            // of the target or within 1 of targetY, since the drive that follows
                            // corrects only tag X. As in TurnTo, this must hold on 11 consecutive
                            // cycles. The result of the first call is discarded.
                            TagFunc();
                            var pos = TagFunc();
                            bool validTag = pos.Item1;
                            float currentTx = pos.Item2;
                            float currentTy = pos.Item3;
                            return validTag && (LessMath.dist(currentTx, currentTy, targetX, targetY) < 5 || Math.Abs(currentTy - targetY) < 1);

                        })).Wait();


                        print?.Invoke("走向原点");
                        // With onlyQr set, tag X is driven to targetX without reading lidar.
                        new DriveTask(GoDist(0, true, TagFunc, targetX, 0, true)).Wait();
                    }
                    else
                    {
                        print?.Invoke("位移误差在范围内");

                    }

                    fillData();
                    WaitQR();
                    // Accepted within 6 of the target, or within the dead band if that is larger;
                    // otherwise the cart turns and drives again.
                    if (LessMath.dist(currentX, currentY, targetX, targetY) <= Math.Max(6f, stopDist))
                    {
                        break;
                    }
                    print?.Invoke("fixDist检查不合格, goto fixDist");

                }
            }
            print?.Invoke($"转到目标角度:{requiredAng}");
            new DriveTask(TurnTo(() =>
            {
                // The heading comes straight from TagFunc, not through GetTagFunc.
                var currentPos = TagFunc();
                return (currentPos.Item1, -currentPos.Item4, requiredAng); ;
            }, 0f)).Wait();


            // This is the only yield; the movements above run during the first advance.
            yield return true;

        }
        public IEnumerable<bool> OmniAdjustTo(Func<(bool, float, float, float, int)> TagFunc, int mode = 0, float targetX = 0, float targetY = 0, float targetTh = 0, bool onlyOnece = true, bool noXy = false)
        {

            // Turns to the mode's heading, then drives x and y together with two PIDs on averaged
            // tag readings. The whole sequence repeats until the heading is within anglePrecision.
            // onlyOnece ends after one turn and one XY pass, and noXy ends after the turn.
            print?.Invoke($"全向车调整");
            if (mode != 0 && mode != 1 && mode != 2)
            {
                throw new Exception($"不支持模式{mode}");
            }
            GetTagFunc = () =>
            {
                var tag = TagFunc();
                return (tag.Item1, Tuple.Create(tag.Item2, tag.Item3, tag.Item4), Tuple.Create(targetX, targetY, targetTh));
            };
            fillData();
            WaitQR();
            // Mode handling is the same as in DiffAdjustTo.
            var currentR90 = Round90(-currentTh);
            float requiredAng = 0;
            if (mode == 0)
            {
                requiredAng = currentR90;
                print?.Invoke($"模式0,目标最近90°  :{requiredAng}");
            }
            else if (mode == 1)
            {
                requiredAng = currentR90 + targetTh;
                print?.Invoke($"模式1,目标最近90°+ targetTh:{requiredAng}");
            }
            else if (mode == 2)
            {
                requiredAng = targetTh;
                print?.Invoke($"模式2,目标绝对角度 :{requiredAng}");
            }
            var mx = new MovingAverage();
            var my = new MovingAverage();
            // Both controllers measure averaged tag readings and share the "xy" gains applied by
            // setPidParams.
            xPid = new PIDController(()=>mx.Get(false), xyKp, xyKi, xyKd, xyMaxI, xyDead, xyThresh, -1f);
            xPid.SpeedAccPerSec = 200;
            yPid = new PIDController(() => my.Get(false), xyKp, xyKi, xyKd, xyMaxI, xyDead, xyThresh, -1f);
            yPid.SpeedAccPerSec = 200;
            setPidParams("xy");
            do
            {
                yield return true;
                print?.Invoke("调Th");

                new DriveTask(TurnTo(() =>
                {
                    var currentPos = TagFunc();
                    return (currentPos.Item1, -currentPos.Item4, requiredAng); ;
                }, 0f)).Wait();

                if (noXy)
                {
                    yield break;
                }
                // With onlyOnece false, the first pass skips the controllers and goes straight to
                // the tolerance check, adjusting only if x or y is outside xyPrecision.
                bool adjustXY = onlyOnece;
                while (true)
                {
                    if (adjustXY)
                    {
                        yield return true;
                        print?.Invoke("调XY");
                        // Runs without yielding until both axes report arrival; a lost tag blocks
                        // in WaitQR with the cart stopped.
                        while (true)
                        {
                            fillData();
                            WaitQR();
                            mx.addNum(currentX);
                            my.addNum(currentY);
                            float spdX = xPid.GetResponse(targetX, false);
                            float spdY = yPid.GetResponse(targetY, false);
                            // Arrival is checked after this cycle's responses, unlike in TurnTo
                            // and GoDist.
                            if (xPid.IsArrived(0f) && yPid.IsArrived(0f))
                            {
                                MoveAction(0f, 0f, 0f);
                                print?.Invoke($"XY调整退出:当前({currentX:f2},{currentY:f2}) ,目标:({targetX:f2},{targetY:f2})");
                                break;
                            }
                            if (debug)
                            {
                                setPidParams("xy");
                                print?.Invoke($"X调整:当前{currentX:f2} ,目标:{targetX:f2}" + xPid.ShowPid());
                                print?.Invoke($"Y调整:当前{currentY:f2} ,目标:{targetY:f2}" + yPid.ShowPid());
                            }
                            // Outputs are negated, as in GoDist's tag mode.
                            MoveAction(-spdX, -spdY, 0f);
                        }
                    }
                    // With onlyOnece the iterator ends here, so the heading check of the do-while
                    // is never reached.
                    if (onlyOnece)
                    {
                        yield break;
                    }
                    fillData();
                    WaitQR();
                    if (Math.Abs(currentX - targetX) <= xyPrecision && Math.Abs(currentY - targetY) <= xyPrecision)
                    {
                        break;
                    }
                    adjustXY = true;
                }
            } while (Math.Abs(-currentTh - requiredAng) > anglePrecision)   ;
            // Reached only when the heading, taken as -currentTh from the last fillData, is within
            // anglePrecision of requiredAng; otherwise the turn and XY passes repeat.
            print?.Invoke($"调整完成:当前({currentX:f2},{currentY:f2},{currentTh:f2}) ,目标:({targetX:f2},{targetY:f2},{targetTh:f2})");
        }

        /// <summary>
        /// Blocks the calling thread until validData is true, stopping the cart, sleeping 1 s and
        /// re-reading through GetTagFunc on each pass. If the flag is already true, it returns at
        /// once after reporting no loss. It relies on validData from the last fill, whichever
        /// source wrote it.
        /// </summary>
        public void WaitQR()
        {
            while (validData == false)
            {
                IsLoseData?.Invoke(true);
                MoveAction(0f, 0f, 0f);
                System.Threading.Thread.Sleep(1000);
                print?.Invoke("二维码数据无效");
                fillData();
            }
            IsLoseData?.Invoke(false);
        }

        public static Tuple<float, float, float> TransTag2Cam(float x, float y, float th)
        {
            return LessMath.SolveTransform2D(Tuple.Create(x, y, th), Tuple.Create(0f, 0f, 0f));
        }

        /// <summary>
        /// isUp negates the y and angle of both poses, mirroring them about the x axis, before
        /// LessMath.Transform2D composes the camera-to-car pose with the tag-to-camera pose.
        /// </summary>
        public static Tuple<float, float, float> TransTag2Car(Tuple<float, float, float> tag2Cam, Tuple<float, float, float> cam2Car, bool isUp = false)
        {
            if (isUp)
            {
                tag2Cam = Tuple.Create(tag2Cam.Item1, -tag2Cam.Item2, -tag2Cam.Item3);
                cam2Car = Tuple.Create(cam2Car.Item1, -cam2Car.Item2, -cam2Car.Item3);
            }
            return LessMath.Transform2D(cam2Car, tag2Cam);
        }

        public static Tuple<float, float, float> TransOnceTag2Car(Tuple<float, float, float> cam2Car, Tuple<float, float, float> cam2Tag)
        {
            return LessMath.ReverseTransform(cam2Car, cam2Tag);
        }

        /// <summary>
        /// Rounds to the nearest multiple of 90° with Math.Round's default half-to-even rule: 87 →
        /// 90, 45 → 0, 135 → 180, -135 → -180.
        /// </summary>
        public static float Round90(float th)
        {
            return (float)Math.Round(th / 90f) * 90f;
        }

        /// <summary>
        /// Valid only when l_step is below lstep and tick, read as DateTime ticks, is less than dt
        /// ms before DateTime.Now. Example: l_step 500 at 250 ms old passes, 350 ms old fails, and
        /// l_step 10000 fails at any age.
        /// </summary>
        public static bool CheckDetourPos(Location pos, int lstep = 10000, int dt = 300)
        {
            if (pos.l_step < lstep)
            {
                return new DateTime(pos.tick).AddMilliseconds(dt) > DateTime.Now;
            }
            return false;
        }

        /// <summary>
        /// Returns the tag pose transformed through the camera mounting pose, as the (valid, x, y,
        /// th, id) tuple the movements expect. It returns (false, 0, 0, 0, -1) when either
        /// component is missing, the camera status is more than 300 ms behind G.watch, or currentID
        /// is -1. scalingFactor multiplies x and y but not the angle, and setCamCenter keeps the
        /// camera rotation but drops its offset.
        /// </summary>
        public static (bool, float, float, float, int) GetQR(bool isUp = false, string camName = "maincam", string lessTagName = "lesstag", float scalingFactor = 1f, bool setCamCenter = false)
        {
            var cam = ClumsyCore.Configuration.conf.layout.FindByName<DownCamera>(camName);
            var lessTag = ClumsyCore.Configuration.conf.layout.FindByName<LessTag>(lessTagName);
            if (lessTag is null || cam is null)
            {
                return (false, 0f, 0f, 0f, -1);
            }
            var tagStat = (LessTag.LessTagStat)lessTag.getStatus();
            var camStat = (CameraStat)cam.getStatus();
            if (G.watch.ElapsedMilliseconds - camStat.ts > 300)
            {
                Console.WriteLine($"相机状态{G.watch.ElapsedMilliseconds - camStat.ts}毫秒");
                return (false, 0f, 0f, 0f, -1);
            }
            var carPos = setCamCenter
                ? TransTag2Car(Tuple.Create(tagStat.biasX, tagStat.biasY, tagStat.biasTh), Tuple.Create(0f, 0f, cam.th), isUp)
                : TransTag2Car(Tuple.Create(tagStat.biasX, tagStat.biasY, tagStat.biasTh), Tuple.Create(cam.x, cam.y, cam.th), isUp);
            if (tagStat.currentID == -1)
            {
                return (false, 0f, 0f, 0f, -1);
            }
            return (true, carPos.Item1 * scalingFactor, carPos.Item2 * scalingFactor, carPos.Item3, tagStat.currentID);
        }

        /// <summary>
        /// Same checks and result shape as GetQR, but the pose comes from
        /// CommonMath.ReverseTransform of the tag bias against the camera pose, with no isUp or
        /// setCamCenter option.
        /// </summary>
        public static (bool, float, float, float, int) GetCarPosInQRBand(string camName = "maincam", string lessTagName = "lesstag", float scalingFactor = 1f)
        {
            var cam = ClumsyCore.Configuration.conf.layout.FindByName<DownCamera>(camName);
            var lessTag = ClumsyCore.Configuration.conf.layout.FindByName<LessTag>(lessTagName);
            if (lessTag is null || cam is null)
            {
                return (false, 0f, 0f, 0f, -1);
            }
            var tagStat = (LessTag.LessTagStat)lessTag.getStatus();
            var camStat = (CameraStat)cam.getStatus();
            if (G.watch.ElapsedMilliseconds - camStat.ts > 300)
            {
                Console.WriteLine($"相机状态{G.watch.ElapsedMilliseconds - camStat.ts}毫秒");
                return (false, 0f, 0f, 0f, -1);
            }
            var carPos = CommonMath.ReverseTransform(Tuple.Create(tagStat.biasX, tagStat.biasY, tagStat.biasTh), Tuple.Create(cam.x, cam.y, cam.th));
            if (tagStat.currentID == -1)
            {
                return (false, 0f, 0f, 0f, -1);
            }
            return (true, carPos.Item1 * scalingFactor, carPos.Item2 * scalingFactor, carPos.Item3, tagStat.currentID);
        }

        /// <summary>
        /// Returns the DetourInterface pose with the CheckDetourPos verdict (10000 steps, 300 ms)
        /// as validity; DiffConstrainedAdjustTo passes it to TwoSoursePos.
        /// </summary>
        public static (bool, float, float, float) GetPosDetour()
        {
            var location = DetourInterface.getCartLocation();
            return (CheckDetourPos(location, 10000, 300), (float)location.x, (float)location.y, (float)location.th);
        }
    }
}
