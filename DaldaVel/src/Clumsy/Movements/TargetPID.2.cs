/*
 * Closes a loop on one value read through Reader, writing a PID output plus a stall bias through
 * Writer once per enumeration step. It continues until the value stays within DeadZone of Target
 * for 0.3 s or Stop is called; near the target, a growing bias pushes the value along if the
 * reading stops changing.
 */
using ClumsyCore.Pilot;
using FundamentalLib;
using DaldaVel.Commons.Controllers;
using System;
using System.Collections.Generic;

namespace DaldaVel.Clumsy.Movements
{
    public class TargetPID : MovementDefinition
    {
        public float Target;
        public string Tag;
        public float OutputThreshold = -1f;
        public float Kp, Ki, Kd, MaxI;
        public float kBias = 5;  // 反馈停止点修正系数
        public float biasTriggerDist = 10;
        public float biasTriggerTime = 200;
        public float DeadZone = 1;
        private bool _runningFlag = true;                 // 运行标志
        public Func<float> Reader;                     // 动态获取目标值
        public Action<float> Writer;                   // 输出目标位置

        /// <summary>
        /// Only clears the flag, which the loop sees on its next step; the flag is never set back,
        /// so later enumerations end at once.
        /// </summary>
        public void Stop()
        {
            _runningFlag = false;
        }
        public override IEnumerable<bool> Get()
        {
            PIDController controller = new PIDController(Reader, Kp, Ki, Kd, MaxI, DeadZone, OutputThreshold, -1f);
            DateTime notArriveTime = DateTime.Now;
            float lastRead = Reader();
            float speedBias = 0;
            DateTime lastMovingT = DateTime.Now;

            while (_runningFlag)
            {
                var curValue = Reader();

                if (Math.Abs(curValue - Target) > DeadZone)
                    notArriveTime = DateTime.Now;
                // notArriveTime is refreshed on every step outside DeadZone, so this breaks only
                // after 0.3 s spent continuously inside it.
                if ((DateTime.Now - notArriveTime).TotalSeconds > 0.3)
                {
                    break;
                }

                // 计算梯形速度
                float pidOutput = controller.GetResponse(Target, false, false, false);

                // PID 控制如果抵达不了机台一定范围的目标值 那么根据速度设计一定偏移 从而减少调整pid参数
                if (Math.Abs(Target - curValue) < biasTriggerDist)
                {
                    // A change under 0.2 between steps counts as stalled; after biasTriggerTime ms
                    // stalled, the bias grows each step by kBias times the error, so Target 100,
                    // reading 97 and kBias 5 add 15 per step, while outside biasTriggerDist the
                    // bias keeps its last value.
                    if (Math.Abs(curValue - lastRead) >= 0.2)
                        lastMovingT = DateTime.Now;
                    if ((DateTime.Now - lastMovingT).TotalMilliseconds > biasTriggerTime)
                        speedBias += kBias * (Target - curValue);
                    else
                        speedBias = 0;
                    Hedingben.ToastText($"speedBias:{speedBias:0.0}", "StaticTargetPIDMvmt-speedBias");

                }
                lastRead = curValue;

                // 梯形速度 和 反馈停止点修正
                float output = pidOutput + speedBias;
                // Caps the magnitude while keeping the sign, so threshold 50 turns -80 into -50; a
                // threshold of 0 or less disables the cap.
                if (OutputThreshold > 0)
                    output = Math.Sign(output) * Math.Min(OutputThreshold, Math.Abs(output));

                Writer(output);
                Hedingben.ToastText($"target:{Target}|cur:{curValue:0.0}|output:{pidOutput:0.0}", "StaticTargetPIDMvmt");

                yield return true;                       
            }
            // Reached only if the caller keeps advancing the enumerator until the loop ends.
            Writer(0);
        }
    }
}
