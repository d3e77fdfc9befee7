/*
 * Drives a cart onto a floor or ceiling code by closed-loop control. Iterator methods read a pose
 * each cycle, smooth it, feed it to PID controllers and send the response through MoveAction. The
 * current and target pose live in shared fields that FillData and FillAngle refresh from the
 * GetTagFunc and GetAngleFunc delegates. Each routine installs its own delegate before use, so a
 * later call reads whichever delegate was installed last. TurnTo rotates and GoDist drives
 * straight by lidar distance or tag X; the differential and omni adjust routines chain them
 * through DriveTask(...).Wait(). Static helpers turn camera and tag readings into a cart pose and
 * judge how fresh a lidar pose is.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Configuration;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Camera;
using ClumsyCore.Utilities;
using ClumsyDance.Sensors;
using DaldaVel.Commons;
using DaldaVel.Commons.Controllers;

namespace DaldaVel.Clumsy.Movements
{
    /// <summary>
    /// 二维码校直工具
    /// </summary>
    public class QrCorrection
    {
        #region 数据

            #region 全局变量
            /// <summary>
            /// Static, so a single seen/lost state is shared by every instance and every GetQR
            /// call, whatever camera or tag name is used. It is set when an ID is read and cleared
            /// only by the 1.5 s lost-code trigger in GetQR.
            /// </summary>
            private static bool haveQr = false;
            /// <summary>
            /// Last tag ID seen, so GetQR can keep reporting it through short dropouts. It is reset
            /// to -1 together with haveQr.
            /// </summary>
            private static int QrCodeIdValueFilter = -1;
            //精度设定
            /// <summary>
            /// xy精度
            /// </summary>
            public float xyPrecision = 3;
            /// <summary>
            /// 角度精度
            /// </summary>
            public float anglePrecision = 0.2f;

            /// <summary>
            /// 打印pid参数
            /// </summary>
            public bool debug = true;
            /// <summary>
            /// 打印函数
            /// </summary>
            public Action<string> print = s => Console.WriteLine(s);

            #endregion
            #region 当前值
            //角度
            /// <summary>
            /// 当前角度
            /// </summary>
            public float currentTh;
            /// <summary>
            /// 当前X 长
            /// </summary>
            public float currentX;
            /// <summary>
            /// 当前Y 宽
            /// </summary>
            public float currentY;
            /// <summary>
            /// 当前id   
            /// </summary>
            public int currentTag;
            /// <summary>
            /// 当前数据是否有效
            /// </summary>
            bool valid;

            #endregion

        #endregion
        #region 参数获取

        #region 目标值
        //目标值
        /// <summary>
        /// X
        /// </summary>
        float targetX;
        /// <summary>
        /// Y
        /// </summary>
        float targetY;
        /// <summary>
        /// 目标角度
        /// </summary>
        float targetTh;

        #endregion
        #region pid参数
        //PID参数
        //th
        /// <summary>
        /// th比例
        /// </summary>
        public float thKp;
        /// <summary>
        /// th积分
        /// </summary>
        public float thKi;
        /// <summary>
        /// th微分
        /// </summary>
        public float thKd;
        /// <summary>
        /// 最大积分
        /// </summary>
        public float thMaxI;
        /// <summary>
        /// th死区
        /// </summary>
        public float thDead;
        /// <summary>
        /// th阈值
        /// </summary>
        public float thThresh;

        //xy
        /// <summary>
        /// xy比例
        /// </summary>
        public float xyKp;
        /// <summary>
        /// xy积分
        /// </summary>
        public float xyKi;
        /// <summary>
        /// xy微分
        /// </summary>
        public float xyKd;
        /// <summary>
        /// 最大积分
        /// </summary>
        public float xyMaxI;
        /// <summary>
        /// xy死区
        /// </summary>
        public float xyDead;
        /// <summary>
        /// xy阈值
        /// </summary>
        public float xyThresh;
        //dist
        /// <summary>
        /// dist比例
        /// </summary>
        public float distKp;
        /// <summary>
        /// dist积分
        /// </summary>
        public float distKi;
        /// <summary>
        /// dist微分
        /// </summary>
        public float distKd;
        /// <summary>
        /// 最大积分
        /// </summary>
        public float distMaxI;
        /// <summary>
        /// dist死区
        /// </summary>
        public float distDead;
        /// <summary>
        /// dist阈值
        /// </summary>
        public float distThresh;
        


        /// <summary>
        /// th Pid
        /// </summary>
        public PIDController thPid;
        /// <summary>
        /// X  Pid
        /// </summary>
        public PIDController xPid;
        /// <summary>
        /// Y Pid
        /// </summary>
        public PIDController yPid;
        /// <summary>
        /// Dist  Pid
        /// </summary>
        public PIDController distPid;


        /// <summary>
        /// 获取参数矢量
        /// kp,ki,kd,maxI,dead,thresh
        /// </summary>
        public Func<(float, float, float, float, float, float)> GetThPIDParams;
        /// <summary>
        /// Copies one gain set, chosen by name ("th", "xy" or "dist"), from its delegate into the
        /// fields and into the matching controller. That controller must already exist, which is
        /// why TurnTo, GoDist and OmniAdjustTo construct theirs before calling this. Debug loops
        /// call it every cycle, so gains can change while a move runs.
        /// </summary>
        void SetPidParams(string pid)
        {
            switch (pid)
            {
                case "th":
                    // When the delegate is unset, the fields and controller keep their previous
                    // values, and the early return skips the summary print.
                    if (GetThPIDParams!=null)
                    {
                        // Tuple order is kp, ki, kd, maxI, dead, thresh, the same order
                        // ChangeParameters takes.
                        var data=GetThPIDParams();
                        thKp=data.Item1;
                        thKi=data.Item2;
                        thKd=data.Item3;
                        thMaxI=data.Item4;
                        thDead=data.Item5;
                        thThresh=data.Item6;
                        thPid.ChangeParameters(thKp,thKi,thKd,thMaxI,thDead,thThresh);
                    }
                    else
                    {
                        print("GetThPIDParams 没赋值");
                        return;
                    }
                        print($"设置角度pid参数: Kp:{thKp}, Ki:{thKi}, Kd:{thKd}, MaxI:{thMaxI}, Dead:{thDead}, Thresh:{thThresh}");
                        break;
                case "xy":
                    // X and Y share one gain set, so both controllers always receive identical
                    // parameters.
                    if (GetXYPIDParams!=null)
                    {
                        var data2=GetXYPIDParams();
                        xyKp=data2.Item1;
                        xyKi=data2.Item2;
                        xyKd=data2.Item3;
                        xyMaxI=data2.Item4;
                        xyDead=data2.Item5;
                        xyThresh=data2.Item6;
                        xPid.ChangeParameters(xyKp,xyKi,xyKd,xyMaxI,xyDead,xyThresh);
                        yPid.ChangeParameters(xyKp,xyKi,xyKd,xyMaxI,xyDead,xyThresh);
                    }
                    else
                    {
                        print("GetXYPIDParams 没赋值");
                        return;
                    }
                        print($"设置XYpid参数: Kp:{xyKp}, Ki:{xyKi}, Kd:{xyKd}, MaxI:{xyMaxI}, Dead:{xyDead}, Thresh:{xyThresh}");
                        break;
                case "dist":
                    if (GetDistPIDParams!=null)
                    {
                        var data3=GetDistPIDParams();
                        distKp=data3.Item1;
                        distKi=data3.Item2;
                        distKd=data3.Item3;
                        distMaxI=data3.Item4;
                        distDead=data3.Item5;
                        distThresh=data3.Item6;
                        distPid.ChangeParameters(distKp,distKi,distKd,distMaxI,distDead,distThresh);
                    }
                    else
                    {
                        print("GetDistPIDParams 没赋值");
                        return;
                    }
                        print($"设置distPid参数: Kp:{distKp}, Ki:{distKi}, Kd:{distKd}, MaxI:{distMaxI}, Dead:{distDead}, Thresh:{distThresh}");
                        break;

                // An unknown name only prints a message and leaves every controller unchanged.
                default:
                    print("没有这个pid:"+pid);
                    break;
            }
        }
        /// <summary>
        /// xy 获取参数矢量
        /// kp,ki,kd,maxI,dead,thresh
        /// </summary>
        public Func<(float, float, float, float, float, float)> GetXYPIDParams;
        /// <summary>
        /// dist 获取参数矢量
        /// kp,ki,kd,maxI,dead,thresh
        /// </summary>
        public Func<(float, float, float, float, float, float)> GetDistPIDParams;
        #endregion

        #region 自定义读取函数
        /// <summary>
        /// 自定义角度读取函数
        /// </summary>
        public Func<(bool, float, float)> GetAngleFunc;
        /// <summary>
        /// 当数据无效时执行
        /// </summary>
        public Action<bool> IsLoseData;
        /// <summary>
        /// 自定义二维码坐标获取函数
        /// </summary>
        public Func<(bool, Tuple<float, float, float>, Tuple<float, float, float>)> GetTagFunc;
        /// <summary>
        /// 执行运动
        /// </summary>
        public Action<float, float, float> MoveAction;
        /// <summary>
        /// Refreshes only validity, heading and heading target. X, Y and their targets keep
        /// whatever the last FillData wrote, so mixing FillAngle and FillData leaves fields from
        /// different reads.
        /// </summary>
        void FillAngle()
        {
            var temp = GetAngleFunc();
            valid = temp.Item1;
            currentTh = temp.Item2;
            targetTh = temp.Item3;
        }
        /// <summary>
        /// Takes one reading from GetTagFunc and overwrites validity, all three current values and
        /// all three targets together. The deconstructed locals shadow the fields, hence the
        /// explicit this. assignments. Invalid readings are copied in too, so callers check valid
        /// or call WaitQR before using them.
        /// </summary>
        void FillData()
        {
            var temp = GetTagFunc();
            var (currentX, currentY, currentTh) = temp.Item2;
            var (targetX, targetY, targetTh) = temp.Item3;
            valid = temp.Item1;
            this.currentX = currentX;
            this.currentY = currentY;
            this.currentTh = currentTh;
            this.targetX = targetX;
            this.targetY = targetY;
            this.targetTh = targetTh;
        }
        #endregion
        #endregion

        #region 函数

        /// <summary>
        /// 旋转至目标角度
        /// </summary>
        /// <param name="GetTh"></param>
        /// <param name="pre"></param>
        /// <param name="breakCondition"></param>
        /// <returns></returns>
        public IEnumerable<bool> TurnTo(Func<(bool,float,float)> GetTh = null, float pre = 0, Func<bool> breakCondition = null)
        {
            //准备数据
            var m = new MovingAverage();
            // A passed-in reader replaces GetAngleFunc for good. It stays installed after this
            // turn and is what a later TurnTo() without arguments uses.
            if (GetTh != null)
                GetAngleFunc = GetTh;
           
             // The feedback lambda reads the currentTh field, which the loop overwrites with the
             // smoothed value, so the controller sees the moving average rather than the raw
             // reading. Constructor gains are the current field values; SetPidParams then replaces
             // them if GetThPIDParams is set.
             thPid= new PIDController(() =>currentTh, thKp, thKi, thKd, thMaxI, 
                        thDead, thThresh);
              thPid.SpeedAccPerSec=200;
            SetPidParams("th");
            // Clears controller state from any earlier turn before the first response is computed.
            thPid.Reset();
             // Counts consecutive cycles in which breakCondition held. One false cycle sets it
             // back to zero, so an early exit needs 11 true cycles in a row.
             var finCnt = 0;
            while (true)
            {
                // Yielding at the top hands control back once per cycle; the rest of the loop body
                // runs on the next MoveNext.
                yield return true;
                //填充数据
                FillAngle();
                //检查数据有效性
                while (!valid)
                {
                    // While heading data is invalid, the cart is stopped and polled once a second.
                    // This blocks inside the current MoveNext instead of yielding.
                    IsLoseData?.Invoke(true);
                    Thread.Sleep(1000);
                    MoveAction(0, 0, 0);
                    print("角度数据无效");
                    FillAngle();
                }
                // Sent every cycle, including cycles where the data never went invalid.
                IsLoseData?.Invoke(false);
                //检查可提前退出条件
                if (breakCondition != null && breakCondition())
                    finCnt++;
                else
                    finCnt = 0;
                //检查正常退出条件   

                if (thPid.IsArrived(pre)||finCnt>10)
                {
                    // Arrival is tested before this cycle's response is computed, so it reflects
                    // controller state from the previous cycle. The cart is stopped before the
                    // loop ends.
                    MoveAction(0, 0, 0);
                    print($"角度纠正退出,目标:{targetTh:f2} ,当前:{currentTh:f2}");
                    break;
                }
                //移动平均
                  m.addNum(currentTh);
                 // The averaged heading replaces the raw one in the field, and both the
                 // controller's feedback lambda and the debug print read that field.
                 currentTh= m.Get(true);
                //前进
                var output = thPid.GetResponse(targetTh, true, false, false);                  
                //打印
                if (debug)
                {
                    // Re-reading gains in debug mode lets a tuning source change them while the
                    // turn runs.
                    SetPidParams("th");
                    print($"目标:{targetTh:f2} ,当前:{currentTh:f2}" + thPid.ShowPid());
                }
                //平移动作
                MoveAction(0, 0, output);
            }

        }



        /// <summary>
        /// 直行
        /// </summary>
        /// <param name="targetDist">目标距离</param>
        /// <param name="findQr">是否寻找qr码</param>
        /// <param name="TagFunc">二维码获取函数</param>
        /// <param name="targetX">qr目标X</param>
        /// <param name="startFindQrDist">在移动多少距离打开寻找码的选项</param>
        /// <param name="onlyQr">只使用二维码</param>
        public IEnumerable<bool> GoDist(float targetDist,  bool findQr = false,  Func<(bool, float, float, float, int)> TagFunc = null, float targetX = 0, float startFindQrDist = 0f,bool onlyQr=false)
        {
    //首先确认起点
    print($"目标距离:{targetDist}");
    // Because this is an iterator, the exception is raised on the first MoveNext, not at the call.
    if (findQr && TagFunc == null)
             throw new Exception("未传入二维码获取函数");
 //填入二维码获取函数
    if (findQr)
    {
        // Here targetX is the parameter, while targetY and targetTh resolve to the fields, so
        // FillData writes those two targets back unchanged. Every later FillData in the class
        // reads this wrapper until another routine replaces GetTagFunc.
        GetTagFunc = () =>
            {
                var (valid, currentX, currentY, currentTh, id) = TagFunc();
                return (valid, Tuple.Create(currentX, currentY, currentTh),
                    Tuple.Create(targetX, targetY, targetTh));
            };
        // This first read decides below whether the cart already starts on the code.
        FillData();
    }
 
    //起点
    double startX = 0;
    double startY = 0;

    //初始信息
    float tempDist = 0;
    // Speed command from the distance controller, sent each cycle.
    var output = 0f;
    // Smooths tempDist; the distance controller reads its average as feedback.
    var m = new MovingAverage();
    var isValid = false;
    // Feedback is the moving average of tempDist, which holds either the lidar distance travelled
    // or the tag X.
    distPid = new PIDController(() => m.Get(false), distKp, distKi, distKd, distMaxI, distDead, distThresh);
    SetPidParams("dist");
    distPid.SpeedAccPerSec = 200;
    var couldFindQr = false;
    // Becomes true once tag tracking takes over and never reverts to lidar distance for the rest
    // of this run.
    var onlyUseQr = onlyQr;
    // Names the source of this cycle's measured value, "dist" or "tag"; a change between cycles
    // resets smoothing and the controller.
    var useData = "";
    var lastUseData = "";
    
    // && binds tighter than ||, so onlyQr alone skips the lidar start point. Otherwise skipping
    // needs findQr, a valid first tag read and a search distance of zero.
    if(findQr&&valid && startFindQrDist == 0 || onlyQr)
    {
        print($"GoDist: 起点在码上,直接对正码X");
        onlyUseQr=true;
        couldFindQr=true;
    }
    else {print("GoDist: 需要detour行走距离,检查起点");

    // Yields on each try until a lidar pose passes CheckDetourPos. That pose becomes the origin
    // from which travelled distance is measured.
    while (true)
    {
        yield return true;
           //填充位置信息
           var pos = DetourInterface.getCartLocation();
                    //看有没有起点数据
                    if (CheckDetourPos(pos))
                    {
                        startX = pos.x;
                        startY = pos.y;
                        var startTh = pos.th;
                        print($"起点位姿:x{startX:F2}, y:{startY:F2}, th:{startTh:F2}");
                        break;
                    }
                    else
                    {
                        IsLoseData?.Invoke(true);
                        print(
                            $"无效的起点雷达数据:ls:{pos.l_step} 滞后:{(DateTime.Now - new DateTime(pos.tick)).Milliseconds}");
                        // Between failed tries the iterator sleeps half a second inside MoveNext
                        // before yielding again.
                        Thread.Sleep(500);
                    }
     }
                IsLoseData?.Invoke(false);
    }
    
    //进入行走循环
    while (true)
    {
        
        yield return true;
        // Lidar distance is read only until tag tracking takes over.
        if(!onlyUseQr){
                //填充位置信息
                var pos = DetourInterface.getCartLocation();
                isValid = CheckDetourPos(pos);

                //检查数据有效性
                while (!isValid)
                {
                    // A stale or invalid lidar pose stops the cart and retries once a second
                    // inside this MoveNext.
                    IsLoseData?.Invoke(true);
                    Thread.Sleep(1000);
                    MoveAction(0, 0, 0);
                    print("detour数据无效");
                    pos = DetourInterface.getCartLocation();
                    isValid = CheckDetourPos(pos);
                }

                IsLoseData?.Invoke(false);

                var tempX = pos.x;
                var tempY = pos.y;
                // Straight-line distance from the start point. It is never negative and does not
                // say forward or backward; direction comes back through Math.Sign(targetDist) when
                // the command is sent.
                tempDist = (float)LessMath.dist(tempX, tempY, startX, startY);
                // Once the search distance is reached, couldFindQr stays true for the rest of the
                // run.
                if (tempDist >= startFindQrDist)
                    couldFindQr = true;
                useData = "dist";
        }
                //检查退出信号
                if (distPid.IsArrived(0))
                {
                    // Tested before this cycle's response, so arrival uses the previous cycle's
                    // controller state.
                    MoveAction(0, 0, 0);
                    print($"距离直行退出,目标:{(findQr && valid ? targetX : Math.Sign(targetDist) * targetDist):f2} ,当前:{tempDist:f2}");
                    yield break;
                }
                // The same precedence applies: onlyQr alone enables a tag read every cycle.
                if (findQr&&couldFindQr||onlyQr)//检查切换信号
                {
                    FillData();
                    if (valid)
                    {
                        if (debug)
                            print("切换二维码跟踪");
                        useData = "tag";
                        // From here the measured value is tag X and the target becomes targetX, no
                        // longer the travelled distance.
                        tempDist = currentX;

                        onlyUseQr = true;
                    }
                    // In tag mode a lost code blocks here, with the cart stopped, until FillData
                    // returns a valid pose. tempDist keeps its earlier value for this cycle.
                    if (onlyUseQr)
                        WaitQR();
                }
               
         
        // Lidar distance and tag X are different quantities, so on a switch the average is emptied
        // and the controller reset. lastUseData starts empty, so the first cycle that sets useData
        // also resets.
        if (useData != lastUseData)
        {
            m.Clear();
            distPid.Reset();
        }

        //移动平均
        m.addNum(tempDist);

        //打印
        if (debug)
        {
            // Gains are re-read every debug cycle, as in TurnTo.
            SetPidParams("dist");
            print(
                $"使用数据:{useData},目标:{(!onlyUseQr?Math.Sign(targetDist) * targetDist:targetX):f2} ,当前:{tempDist:f2}" +
                distPid.ShowPid());
        }

        //传入伺服响应中,平移动作
        if (onlyUseQr)
        {
            // Tag mode drives tag X toward targetX and sends the response negated.
            output = distPid.GetResponse(targetX,false,false,false);
            MoveAction(-output, 0, 0);
        }
        else
        {
            // targetDist*Math.Sign(targetDist) equals |targetDist|, matching the unsigned
            // tempDist, and the sign goes back on the output. Example: targetDist = -300 gives a
            // target of 300; tempDist grows from 0 toward 300, and the positive response times -1
            // moves the cart backward. With targetDist = 0 the command is always 0, so only tag
            // mode moves the cart.
            output = distPid.GetResponse(targetDist*Math.Sign(targetDist),false,false,false);
            MoveAction(output * Math.Sign(targetDist), 0, 0);
        }

        //填充旧数据
        lastUseData = useData;
    }


}

        #region Tag差速车行走
        /// <summary>
        /// 差速车二维码调整
        /// 适应前进和后退,使用detour位置推测角度
        /// 第一阶段: 调整y到接近0(走弧线) 判断可对正点后,从反方向精调x (X目标 targetDist distance)
        /// 第二阶段: 精调角度(原地)
        /// 2.2版移出走行里程的PID闭环
        /// </summary>
        /// <param name="TagFunc">获取二维码的函数</param>
        /// <param name="biasThP">用于计算角度偏移量的比例系数</param>
        /// <param name="MaxAdjustAngle">最大转向角度</param>
        /// <param name="adjustDistance">调整距离,正</param>
        /// <param name="xyPrecision"></param>
        /// <param name="biasX"></param>
        /// <param name="biasY"></param>
        /// <param name="BiasTh"></param>
        public IEnumerable<bool> DiffConstrainedAdjustTo(
            Func<(bool, float, float, float, int)> TagFunc, float biasThP = 0.8f,
            float MaxAdjustAngle = 4, float adjustDistance = 300, float xyPrecision = 5f,
            float biasX = 0, float biasY = 0                , float BiasTh = 0)
        {
            // Removes a differential cart's lateral offset without sideways motion. Each pass
            // turns a small angle, drives out by adjustDistance on lidar distance, turns back
            // square and drives back until the code is found, until y is within xyPrecision of
            // biasY. Then X is tuned on the code, the heading is squared to the nearest right
            // angle plus BiasTh, and the whole sequence repeats until X and Y both pass. The
            // xyPrecision parameter shadows the field of the same name.
            print("差速车限制前后调整");
            // This first wrapper uses the raw tag function with a zero target, only so WaitQR can
            // block until the code is seen.
            GetTagFunc = () =>
            {
                var (valid, currentX, currentY, currentTh, id) = TagFunc();
                return (valid, Tuple.Create(currentX, currentY, currentTh), Tuple.Create(0f, 0f, 0f));
            };
            FillData();
            WaitQR();
            //定义角度,维护tag和位置
            var pos = new TwoSoursePos(TagFunc, GetPosDetour);

            //更新二维码目标
            GetTagFunc = () =>
            {
                // From here the pose comes from pos.getPos, built from TagFunc and GetPosDetour,
                // with its heading negated. The targets are zero; biasX and biasY are compared
                // separately below.
                var (valid, x, y, th, id) = pos.getPos();
                return (valid, Tuple.Create(x, y, -th), Tuple.Create(0f, 0f, 0f));
            };

            //进入调整循环
            while (true)
            {
                yield return true;

                //调整y,前后进退
                print("开始调整y");
                while (true)
                {
                    FillData();
                    // The y loop ends only on a valid reading within tolerance. An invalid reading
                    // starts another arc using whatever currentY already holds.
                    if (valid && Math.Abs(currentY - biasY) < xyPrecision)
                    {
                        print($"y:{currentY},退出调y");
                        break;
                    }

                    // Steering angle from the lateral error, capped at MaxAdjustAngle. Example:
                    // offset 10, adjustDistance 300 gives asin(10/300) ≈ 0.0333 rad ≈ 1.91°, times
                    // 0.8 ≈ 1.53°, below the 4° cap. The signs turn the cart toward the offset for
                    // forward travel and mirror it when adjustDistance is negative.
                    var adjAngle = Math.Sign(adjustDistance) * Math.Sign(currentY - biasY) *
                                   Math.Min(biasThP *
                                            (float)Math.Asin(Math.Abs(currentY - biasY) / Math.Abs(adjustDistance)) /
                                            (float)Math.PI * 180,
                                       MaxAdjustAngle);
                    print($"转向 {adjAngle}");
                    // The target heading is the nearest right angle of the current heading plus
                    // the steering angle, so the cart leaves at a slant.
                    new DriveTask(TurnTo(() =>
                    {
                        var (valid, x, y, th, id) = pos.getPos();
                        return (valid, -th, Round90(-th) + adjAngle);
                    })).Wait();
                    print(adjustDistance > 0 ? "前进" : "后退");
                    // Without findQr, GoDist uses lidar distance only.
                    new DriveTask(GoDist(adjustDistance)).Wait();
                    print($"转向 {0}");
                    // Squares the heading again before driving back.
                    new DriveTask(TurnTo(() =>
                    {
                        var (valid, x, y, th, id) = pos.getPos();
                        return (valid, -th, Round90(-th));
                    })).Wait();
                    print((adjustDistance > 0 ? "后退" : "前进") + "找码");
                    // Driving back with findQr replaces GetTagFunc with a raw TagFunc wrapper, so
                    // the FillData at the top of the next pass reads TagFunc directly rather than
                    // pos.getPos.
                    new DriveTask(GoDist(-adjustDistance, true, TagFunc)).Wait();
                }

                //校准x,走到能看见码的位置
                print("精调x");
                // With a target distance of 0 the lidar branch sends no motion. The cart moves
                // only once the code is valid, and tag X is then driven to biasX.
                new DriveTask(GoDist(0, true, TagFunc, biasX)).Wait();

                //调整角度
                print("精调角度");
                // This reader stays installed as GetAngleFunc after the turn, and the TurnTo()
                // below uses it.
                GetAngleFunc = () =>
                {
                    var (valid, x, y, th, id) = pos.getPos();
                    return (valid, -th, Round90(-th) + BiasTh);
                };
                new DriveTask(TurnTo()).Wait();

                // Waiting and then refreshing makes the exit test below use a valid reading.
                WaitQR();
                FillData();

                //终止判定
                MoveAction(0, 0, 0);
                if (!valid)
                {
                    print("数据无效,无法退出");
                }

                // Exit needs a valid reading with both offsets inside xyPrecision. Otherwise the
                // routine pauses a second and reruns the whole sequence, y arcs included.
                if (Math.Abs(currentY - biasY) < xyPrecision && Math.Abs(currentX - biasX) < xyPrecision && valid)
                {
                    print($"满足退出条件 x:{currentX} y:{currentY} th{currentTh}");
                    break;
                }
                else Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// 差速车无限制调整
        /// 先转向原点并走到码上,再转到目标角度
        /// </summary>
        /// <param name="TagFunc"></param>
        /// <param name="mode"></param>
        /// <param name="noXy"></param>
        /// <param name="targetX"></param>
        /// <param name="targetY"></param>
        /// <param name="targetTh"></param>
        /// <returns></returns>
        public IEnumerable<bool> DiffAdjustTo(Func<(bool, float, float, float, int)> TagFunc, int mode = 0,
            bool noXy = false, float targetX = 0, float targetY = 0, float targetTh = 0)
        {
            // Drives a differential cart to a point on the code and then to a heading. It turns to
            // face the target point, drives there on tag X, and repeats until within fixDist. Then
            // it turns to the heading chosen by mode. Everything runs inside the first MoveNext;
            // the single yield comes after the last turn.
            print("差速车无限制调整");
            if (mode != 0 && mode != 1 && mode != 2)
                throw new Exception($"不支持模式{mode}");
            // Targets in this wrapper are the method's parameters, so each FillData sets the
            // target fields to them.
            GetTagFunc = () =>
                {//返回 车的坐标 和 目标
                    var (valid, XX, YY, TTh, id) = TagFunc();
                    return (valid, Tuple.Create(XX, YY, TTh),
                        Tuple.Create(targetX, targetY, targetTh));
                }
                ; //更新二维码车坐标
            FillData();
            WaitQR();
            // Example: a heading of -87 is negated to 87 and rounds to 90. Mode 0 keeps that right
            // angle, mode 1 offsets it by targetTh, and mode 2 uses targetTh as an absolute
            // heading.
            var initRound = Round90(-currentTh);
            var requiredAng = 0f;
            if (mode == 0)
            {
                requiredAng = initRound;
                print($"模式0,目标最近90°:{requiredAng}");
            }

            else if (mode == 1)
            {
                requiredAng = initRound + targetTh;
                print($"模式1,目标最近90°+ targetTh:{requiredAng}");
            }
            else if (mode == 2)
            {
                requiredAng = targetTh;
                print($"模式2,目标绝对角度 :{requiredAng}");
            }

            if (!noXy)
            {
                FillData();
                WaitQR();
                //位移误差允许范围
                var fixDist = GetDistPIDParams().Item5;
                // The allowed position error is the dead zone, the fifth item, of the distance
                // gains, so GetDistPIDParams must be assigned.
                while (true)
                {
                    if (LessMath.dist(currentX, currentY, targetX, targetY) > fixDist)
                    {
                        print($"转到原点角度 target({targetX:0.0},{targetY:0.0}) current({currentX:0.0},{currentY:0.0})");
                        // Turn tolerance is 3, and the early-exit condition below ends the turn
                        // after 11 consecutive true cycles.
                        new DriveTask(TurnTo(() =>
                        {
                            var (valid, x, y, th, id) = TagFunc();
                            // Bearing of the cart from the target. It is folded into ±90° so the
                            // cart faces the target either forward or backward, whichever needs
                            // the smaller turn, and GoDist then drives along X.
                            double angle = Math.Atan2(y - targetY, x - targetX) / Math.PI * 180;
                            if (Math.Abs(MathTools.RoundTh(angle)) > 90)
                                angle = MathTools.RoundTh(angle + 180);
                            var target = (float)MathTools.RoundTh(angle + -th);
                            return (valid, -th, target);
                        }, 3, () =>
                        {
                            var (valid, x, y, th, id) = TagFunc();
                            // The turn ends early once the cart is within 5 of the target or
                            // already within 1 of it in y.
                            return valid && (LessMath.dist(x, y, targetX, targetY) < 5 || Math.Abs(y - targetY) < 1);
                        })).Wait();
                        print("走向原点");
                        // onlyQr = true, so the cart is driven on tag X toward targetX with no lidar
                        // start point.
                        new DriveTask(GoDist(0, true, TagFunc, targetX, 0, true)).Wait();
                    }
                    else
                        print($"位移误差在范围内 target({targetX:0.0},{targetY:0.0}) current({currentX:0.0},{currentY:0.0})");

                    // Rechecks after each approach, repeating the turn-and-drive cycle until the
                    // cart is within fixDist.
                    FillData();
                    WaitQR();
                    if (!(LessMath.dist(currentX, currentY, targetX, targetY) > fixDist))
                        break;
                    print("fixDist检查不合格, goto fixDist");
                }
            }

            print($"转到目标角度:{requiredAng}");
            // The final turn reads the raw heading negated and holds the required angle fixed.
            new DriveTask(TurnTo(() =>
            {
                var (valid, XX, YY, TH, id) = TagFunc();
                return (valid, -TH, requiredAng);
            })).Wait();
            // The only yield in this routine, reached after all motion has finished.
            yield return true;
            print("完成");
        }
        #endregion

        #endregion
        #region 全向车调整
        /// <summary>
        /// 传入固定二维码坐标,自行计算移动坐标
        /// </summary>
        /// <param name="TagFunc"></param>
        /// <param name="mode"></param>
        /// <param name="targetX"></param>
        /// <param name="targetY"></param>
        /// <param name="targetTh"></param>
        /// <param name="onlyOnece"></param>
        /// <param name="noXy"></param>
        /// <returns></returns>
        public IEnumerable<bool> OmniAdjustTo(Func<(bool, float, float, float, int)> TagFunc, int mode = 0,
            float targetX = 0, float targetY = 0, float targetTh = 0, bool onlyOnece = true, bool noXy = false)
        {
            // Adjusts an omnidirectional cart: it first turns to the heading chosen by mode, then
            // drives X and Y at the same time with two controllers and no rotation. With
            // onlyOnece, one XY approach ends the routine. Otherwise XY and heading are rechecked
            // and the cycle repeats until both are within precision.
            print("全向车调整");
            if (mode != 0 && mode != 1 && mode != 2)
                throw new Exception($"不支持模式{mode}");
            GetTagFunc = () =>
                {//返回 车的坐标 和 目标
                    var (valid, XX, YY, TTh, id) = TagFunc();
                    return (valid, Tuple.Create(XX, YY, TTh),
                        Tuple.Create(targetX, targetY, targetTh));
                }
                ; //更新二维码车坐标
            FillData();
            WaitQR();
            // The heading target is chosen the same way as in DiffAdjustTo.
            var initRound = Round90(-currentTh);
            var requiredAng = 0f;
            if (mode == 0)
            {
                requiredAng = initRound;
                print($"模式0,目标最近90°  :{requiredAng}");
            }

            else if (mode == 1)
            {
                requiredAng = initRound + targetTh;
                print($"模式1,目标最近90°+ targetTh:{requiredAng}");
            }
            else if (mode == 2)
            {
                requiredAng = targetTh;
                print($"模式2,目标绝对角度 :{requiredAng}");
            }


            //移动平均
            var mx = new MovingAverage();
            // The averages and controllers are created once per call and are not cleared or reset
            // between passes, so later passes start from earlier history.
            var my = new MovingAverage();
            var isValid = false;
            // Feedback is the averaged tag X and Y, not the raw reading.
            xPid = new  PIDController(() =>mx.Get(false), xyKp, xyKi, xyKd, xyMaxI, xyDead, xyThresh);
            xPid.SpeedAccPerSec=200;
            yPid = new  PIDController(() =>my.Get(false), xyKp, xyKi, xyKd, xyMaxI, xyDead, xyThresh);
            yPid.SpeedAccPerSec=200;
            SetPidParams("xy");

            while (true)
            {
                yield return true;
                //转th
                print($"调Th");
                new DriveTask(TurnTo(() =>
                {
                    var (valid, XX, YY, TH, id) = TagFunc();
                    return (valid, -TH, requiredAng);
                })).Wait();
                // With noXy, the routine ends after the heading turn.
                if (noXy)
                {
                    break;
                }

                //只快速对正一次时直接调XY,否则先检查XY误差
                var adjustXy = onlyOnece;
                if (!adjustXy)
                {
                    FillData();
                    WaitQR();
                    adjustXy = Math.Abs(currentX - targetX) > xyPrecision || Math.Abs(currentY - targetY) > xyPrecision;
                }

                // Each pass yields once. The inner loop then runs without yielding until both
                // controllers arrive, so a whole XY approach happens inside one MoveNext.
                while (adjustXy)
                {
                    yield return true;
                    print($"调XY");
                    while (true)
                    {
                        //填入数据
                        FillData();
                        WaitQR();
                        mx.addNum(currentX);
                        my.addNum(currentY);
                        // Here both responses are computed before the arrival test, while TurnTo
                        // and GoDist test first.
                        var outputX = xPid.GetResponse(targetX,false,false,false);
                        var outputY = yPid.GetResponse(targetY,false,false,false);
                        if (xPid.IsArrived(0) && yPid.IsArrived(0))
                        {
                            MoveAction(0, 0, 0);
                            print($"XY调整退出:当前({currentX:f2},{currentY:f2}) ,目标:({targetX:f2},{targetY:f2})");
                            break;
                        }

                        //Print
                        if (debug)
                        {
                            SetPidParams("xy");
                            print(
                                $"X调整:当前{currentX:f2} ,目标:{targetX:f2}" + xPid.ShowPid());
                            print(
                                $"Y调整:当前{currentY:f2} ,目标:{targetY:f2}" + yPid.ShowPid());
                        }

                        //输出
                        //前后左右
                        MoveAction(-outputX, -outputY, 0);
                    }

                    // onlyOnece skips the recheck and ends after one approach.
                    if (onlyOnece)
                        break;
                    FillData();
                    WaitQR();
                    // Another XY pass runs while either axis is still outside xyPrecision.
                    adjustXy = Math.Abs(currentX - targetX) > xyPrecision || Math.Abs(currentY - targetY) > xyPrecision;
                }

                if (onlyOnece)
                    break;
                // Compares currentTh from the last FillData, negated to match requiredAng,
                // which uses negated heading.
                if (Math.Abs(-currentTh - requiredAng) > anglePrecision)
                    continue;
                print(
                    $"调整完成:当前({currentX:f2},{currentY:f2},{currentTh:f2}) ,目标:({targetX:f2},{targetY:f2},{targetTh:f2})");
                break;
            }
        }
        #endregion


        #region 复合函数和工具函数
        /// <summary>
        /// 等待姿态有效
        /// </summary>
        public void WaitQR()
        {
            // Blocks with the cart stopped, polling once a second through FillData until valid is
            // true. GetTagFunc and MoveAction must be assigned. If the data is already valid it
            // returns at once, still signalling IsLoseData(false).
            while (!valid)
            {
                IsLoseData?.Invoke(true);
                MoveAction(0, 0, 0);
                Thread.Sleep(1000);
                print("二维码数据无效");
                FillData();
            }
            IsLoseData?.Invoke(false);
        }

        /// <summary>
        /// 坐标伪变换
        /// </summary>
        public static Tuple<float, float, float> TransTag2Cam(float x, float y, float th)
        {
            return LessMath.SolveTransform2D(Tuple.Create(x, y, th), Tuple.Create(0f, 0f, 0f));
        }

        /// <summary>
        /// 将相对与码的坐标,变换到车坐标系下(伪坐标)
        /// </summary>
        /// <param name="tag2Cam">tag相对与相机的坐标</param>
        /// <param name="cam2Car">相机相对于小车的坐标</param>
        /// <param name="isUp">判断往上看还是往下看,是的话就按照y轴颠倒计算</param>
        /// <returns></returns>
        public static Tuple<float, float, float> TransTag2Car(Tuple<float, float, float> tag2Cam,
            Tuple<float, float, float> cam2Car, bool isUp = false)
        {
            // For an upward-looking camera, y and heading of both poses change sign before
            // composing, mirroring the Y axis; x is kept.
            if (isUp)
            {
                tag2Cam = Tuple.Create(tag2Cam.Item1, -tag2Cam.Item2, -tag2Cam.Item3);
                cam2Car = Tuple.Create(cam2Car.Item1, -cam2Car.Item2, -cam2Car.Item3);
            }

            // The camera mount pose is the first argument and the tag pose the second.
            return LessMath.Transform2D(cam2Car, tag2Cam);
        }

        /// <summary>
        /// 直接反解
        /// </summary>
        /// <param name="cam2Car"></param>
        /// <param name="cam2Tag"></param>
        /// <returns></returns>
        public static Tuple<float, float, float> TransOnceTag2Car(Tuple<float, float, float> cam2Car,
            Tuple<float, float, float> cam2Tag)
        {
            return LessMath.ReverseTransform(cam2Car, cam2Tag);
        }

        /// <summary>
        /// 获取最近的90°倍数
        /// </summary>
        /// <param name="th"></param>
        /// <returns></returns>
        public static float Round90(float th)
        {
            // Math.Round on the double quotient rounds halves to even. Examples: 87 gives 90, 45
            // gives 0, 135 gives 180, and -45 gives 0.
            var num = (float)Math.Round(th / 90f) * 90f;
            return num;
        }
        /// <summary>
        /// 检查detour的有效性 true为有效
        /// </summary>
        /// <param name="pos"></param>
        /// <param name="lstep">大于多少步不要</param>
        /// <param name="dt">大于多少毫秒不要</param>
        /// <returns></returns>
        public static bool CheckDetourPos(Location pos,int lstep=10000,int dt=300)
        {
          
                // A pose passes only when l_step is below lstep and its tick, read as DateTime
                // ticks, is less than dt milliseconds old. With the defaults, a pose 350 ms old or
                // with l_step 10000 fails.
                return pos.l_step < lstep && new DateTime(pos.tick).AddMilliseconds(dt) > DateTime.Now ;
        }
        /// <summary>
        /// 获取当前车坐标(相对与二维码)
        /// </summary>
        /// <returns></returns>
        public static (bool, float, float, float, int) GetQR(bool isUp = false, string camName = "maincam",
            string lessTagName = "lesstag",float scalingFactor=1,bool setCamCenter=false)
        {
            // A missing camera or tag returns the invalid result (false, 0, 0, 0, -1).
            var cam = conf.layout.FindByName<DownCamera>(camName);
            var tag = conf.layout.FindByName<LessTag>(lessTagName);
            if (tag == null||cam==null)
                return (false, 0,0,0,-1);
            var tagStatus = (LessTag.LessTagStat)tag.getStatus();
            var camStatus = (CameraStat)cam.getStatus();
            //最近的数据时间戳
                if (G.watch.ElapsedMilliseconds - camStatus.ts > 300)
                {
                    // Camera data more than 300 ms old by G.watch is rejected before any tag data
                    // is used.
                    Console.WriteLine($"相机状态{G.watch.ElapsedMilliseconds - camStatus.ts}毫秒");
                    return (false, 0,0,0,-1);
                }
            
            //切换到车坐标系
            var cord=setCamCenter?TransTag2Car(Tuple.Create(tagStatus.biasX,
                tagStatus.biasY,
                tagStatus.biasTh),
                Tuple.Create(0f,0f,cam.th),
                isUp):TransTag2Car(Tuple.Create(tagStatus.biasX,
                tagStatus.biasY,
                tagStatus.biasTh),
                Tuple.Create(cam.x,cam.y,cam.th),
                isUp);
            //连续1.5秒看不到二维码,就认为丢码
            LadderLogic.TriggerOnce((tagStatus.currentID == -1), 1500,
               () => { haveQr = false;QrCodeIdValueFilter = -1; });
            // Any read ID marks the code as present and remembers that ID. Until the lost trigger
            // clears the flag, frames without an ID still return valid, with the remembered ID.
            if (!(tagStatus.currentID == -1)){
                haveQr = true;
                QrCodeIdValueFilter = tagStatus.currentID; }
            if (!haveQr)
                return (false,0,0,0,-1);
            // Only x and y are scaled; the heading passes through unchanged.
            return (true,cord.Item1*scalingFactor,cord.Item2*scalingFactor,cord.Item3,QrCodeIdValueFilter);
        }
        /// <summary>
        /// Like GetQR, but it composes the tag bias and camera pose with
        /// CommonMath.ReverseTransform and has no up-looking or centre option. It does not hold the
        /// last ID: any frame without an ID is reported as invalid.
        /// </summary>
        public static (bool, float, float, float, int) GetCarPosInQRBand(string camName = "maincam",
            string lessTagName = "lesstag",float scalingFactor=1)
        {
            var cam = conf.layout.FindByName<DownCamera>(camName);
            var tag = conf.layout.FindByName<LessTag>(lessTagName);
            if (tag == null||cam==null)
                return (false, 0,0,0,-1);
            var tagStatus = (LessTag.LessTagStat)tag.getStatus();
            var camStatus = (CameraStat)cam.getStatus();
            //最近的数据时间戳
          
                if (G.watch.ElapsedMilliseconds - camStatus.ts > 300)
                {
                    Console.WriteLine($"相机状态{G.watch.ElapsedMilliseconds - camStatus.ts}毫秒");
                    return (false, 0,0,0,-1);
                }
            
            //切换到码-车坐标系
            //码的位置相对于车      
            var cord=CommonUsage.Mathematics.CommonMath.ReverseTransform(Tuple.Create(tagStatus.biasX,
                tagStatus.biasY,
                tagStatus.biasTh),
                Tuple.Create(cam.x,cam.y,cam.th)
);
            //单码模式
            //看现在有没有捕获到QR数据
            if (tagStatus.currentID == -1) return (false,0,0,0,-1);
            // As in GetQR, only x and y take the scaling factor.
            return (true,cord.Item1*scalingFactor,cord.Item2*scalingFactor,cord.Item3,tagStatus.currentID);

        }
        /// <summary>
        /// Reads the current lidar pose and checks it with the CheckDetourPos defaults; x, y and
        /// heading are narrowed to float.
        /// </summary>
        public static (bool,float,float,float) GetPosDetour()
        {
            var loc = DetourInterface.getCartLocation();
            
            return (CheckDetourPos(loc),(float)loc.x,(float)loc.y,(float)loc.th);
        }
        #endregion
    }
}
