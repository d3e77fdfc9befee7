/*
 * Drives a value toward Target as an iterator-based movement. Each step reads Reader, takes a
 * PIDController response, adds a stall bias, clamps the result by OutputThreshold, passes it to
 * Writer and yields true. The movement ends once the reading has stayed within DeadZone of Target
 * for more than 0.3 s, or after Stop is called, and then it writes 0. A new controller is built on
 * every Get call, so the gains and limits are read when enumeration starts.
 */
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using Foundation;
using DaldaVel.Commons.Controllers;

namespace DaldaVel.Clumsy.Movements
{
    public class TargetPID : MovementDefinition
    {
        /// <summary>
        /// 目标位置/目标速度
        /// </summary>
        public float Target;

        /// <summary>
        /// 标志名
        /// </summary>
        public string Tag;

        /// <summary>
        /// PID参数
        /// </summary>
        public float Kp, Ki, Kd;

        /// <summary>
        /// I上限
        /// </summary>
        public float MaxI;

        /// <summary>
        /// 当前值读取接口
        /// </summary>
        public Func<float> Reader;

        /// <summary>
        /// 输出写入接口
        /// </summary>
        public Action<float> Writer;

        /// <summary>
        /// 输出阈值，绝对值
        /// </summary>
        public float OutputThreshold = -1;

        /// <summary>
        /// 停机的区域，一定容忍度
        /// </summary>
        public float DeadZone = 1;

        /// <summary>
        /// Never set back to true, so after Stop any new enumeration skips the loop and only writes
        /// 0.
        /// </summary>
        private bool _runningFlag = true;
        
        /// <summary>
        /// 偏置系数
        /// </summary>
        public float kBias = 5f;

        /// <summary>
        /// 产生偏置需要满足的状态：reader - target <= biasTriggerDist
        /// </summary>
        public float biasTriggerDist = 10f;
        
        /// <summary>
        /// 产生偏置需要满足的状态：停滞的时间超过 biasTriggerTime
        /// </summary>
        public float biasTriggerTime = 200f;
        
        public void Stop()
        {
            this._runningFlag = false;
        }

        public TargetPID()
        {
        }

        public override IEnumerable<bool> Get()
        {
            PIDController _controller=new PIDController(Reader, Kp, Ki, Kd, MaxI, DeadZone, OutputThreshold);
            // Reset on every out-of-zone reading, so stopping requires 0.3 s in the zone without a
            // break.
            var notArriveTime = DateTime.Now;

            var lastRead = Reader();
            var speedBias = 0f;
            var lastMovingT = DateTime.Now;
            while (_runningFlag)
            {
                
                //计算output
                var currRead = Reader();
                if (Math.Abs(currRead - Target) > DeadZone)
                {
                    notArriveTime = DateTime.Now;
                }
                if ((DateTime.Now - notArriveTime).TotalSeconds > 0.3)
                {
                    break;
                }
                var correctOutput = _controller.GetResponse(Target);

                // Inside biasTriggerDist, a reading that moves less than 0.2 per step for longer
                // than biasTriggerTime ms adds kBias times the error on every step. For example,
                // an error of 2 with kBias 5 adds 10 per step. Any movement clears the bias, but
                // outside the distance the bias keeps its last value.
                if (Math.Abs(Target - currRead) < biasTriggerDist)
                {
                    if (Math.Abs(currRead - lastRead) >= 0.2)
                    {
                        lastMovingT = DateTime.Now;
                    }

                    if ((DateTime.Now - lastMovingT).TotalMilliseconds > biasTriggerTime)
                    {
                        speedBias += kBias * (Target - currRead);
                    }
                    else
                    {
                        speedBias = 0;
                    }
                    Chronicle.Toast($"speedBias:{speedBias:0.0}", $"StaticTargetPIDMvmt-speedBias");
                }

                // 上一个循环的读数
                lastRead = currRead;
                var output = correctOutput + speedBias;
                // The default of -1 disables the clamp; for example, -12 with a threshold of 8
                // becomes -8.
                if (OutputThreshold >= 0)
                    output = Math.Sign(output) * Math.Min(OutputThreshold, Math.Abs(output));
                //加入偏量
                //设定输出
                Writer(output);
                Chronicle.Toast($"target:{Target}|cur:{ currRead:0.0}|output:{correctOutput:0.0}", $"StaticTargetPIDMvmt");

                yield return true;
            }
            // Reached only when the enumeration runs to its end; a consumer that abandons it never
            // sends this 0.
            Writer(0);
        }
    }
}
