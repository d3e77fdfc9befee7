/*
 * Each cycle, Operation decides whether the physical transmitter controls the cart. If it does,
 * the chassis is driven through ManualControl and the clamp-arm speeds. On the first cycle after
 * that control ends, one zero command is sent instead. Operation then adds a PID correction and a
 * rate feedforward to the eight wheel speeds, ramps the sent speed limit toward the requested
 * limit, and picks the light mode. The order matters: the wheel step reads the targets set earlier
 * in the same cycle, and the limit step reads the final wheel speeds. Fields keep the previous
 * control flag, a pending switch mode with its start time, the last feedforward sample and the
 * last limit update time between cycles.
 */
using CartActivator;
using DaldaVel.Medulla.Chassis;
using System;
using System.Diagnostics;
using System.Linq;

namespace MedullaAdapter
{
    /// <summary>
    /// 车体主控逻辑，每周期根据遥控器状态和车体传感器数据计算电机控制量
    /// </summary>
    public class MotorRoutine : CartActivator.LadderLogic<DiverCartDefinition>
    {
        /// <summary>
        /// Longest gap between two feedforward samples, in seconds, that still counts as
        /// consecutive. A longer gap, such as a stall, gives zero feedforward for that cycle.
        /// </summary>
        private const double MaximumFeedforwardIntervalSeconds = 0.2;

        private bool _wasTransmitterControlling;   // 上一周期遥控器是否在控制，用于判断触发边沿
        /// <summary>
        /// False until the first sample is stored, and again after a reset. While false there is no
        /// earlier target to take a difference from.
        /// </summary>
        private bool _diffSteerFeedforwardInitialized;
        /// <summary>
        /// Stopwatch ticks of the last feedforward sample.
        /// </summary>
        private long _lastDiffSteerFeedforwardTimestamp;
        /// <summary>
        /// Steering targets from the previous sample, one per wheel group, in degrees.
        /// </summary>
        private float _previousThLeftFront;
        private float _previousThLeftRear;
        private float _previousThRightFront;
        private float _previousThRightRear;
        /// <summary>
        /// Switch mode seen most recently and when it was first seen. It is null while SB is in no
        /// known position.
        /// </summary>
        private DiverCartDefinition.ManualControlMode? _pendingTransmitterControlMode;
        private DateTime _pendingTransmitterControlModeSince = DateTime.MinValue;

        public override void Operation(int iteration)
        {
            // 如果是桌面模式，不执行
            if (!cart.GhostMode && cart.State == -1) return;

            // 检查遥控器开关是否拨到上方来使能遥控器控制
            TriggerOnce(cart.TransmitterConnected && cart.Transmitter_SA, 300,
                () => {
                    // Run through TriggerOnce with 300 while connected and SA is on. Enabling also
                    // restarts the reference time for the delay later passed to ManualControl.
                    cart.TransmitterControlEnable = true;
                    cart.TransmitterLastTime = DateTime.Now;
                });

            if (!cart.TransmitterConnected || !cart.Transmitter_SA)
            {
                // Losing the link or turning SA off drops the enable at once. Control then returns
                // only when TriggerOnce fires again.
                cart.TransmitterControlEnable = false;
            }

            // 是否在控制（自己车辆，遥控器直接接管，否则是上层软件）
            bool tc = cart.TransmitterConnected && cart.TransmitterControlEnable && cart.Transmitter_SA && cart.Transmitter_SC == cart.CarNum && CartDefinition.testPriority(5, "TransmitterMode");
            // 遥控器直接操控,这里会从节点接收采集来的摇杆信号
            if (tc)
            {
                TransmitterChassisControl();
                // Stamped after the transmitter call, so the next cycle's delay covers one cycle.
                cart.TransmitterLastTime = DateTime.Now;
                cart.CarStatu = "实体遥控器控制";
            }
            else
            {
                // 遥控器刚刚断开时单次手动控制为0
                // 控制速度始终发送 TransmitterSpeed 实现平滑过渡
                if (_wasTransmitterControlling)
                {
                    // This runs only on the first cycle after transmitter control is lost. It
                    // sends one zero command in the last mode, with the time since the last
                    // transmitter command, and stops the arms. Later cycles send nothing from
                    // here.
                    cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed,
                        DateTime.Now - cart.TransmitterLastTime);
                    StopClampArms();
                    cart.TransmitterLastTime = DateTime.Now;
                }
            }

            // Kept for the edge test on the next cycle.
            _wasTransmitterControlling = tc;

            if (!tc)
                cart.CarStatu = "正常运行"; // 遥控器控制时，车辆状态由遥控器控制逻辑设置

            cart.ClumsyControl = CartDefinition.currentPriority == 0;

            // 必须放到遥控逻辑之后：轮组PID需要读取当前周期刚设置的目标位置。
            UpdateDiffSteerWheelSpeeds();

            // 必须放到所有轮速计算之后：限速需要基于最终 SpeedXXX 做判断。
            UpdateSendSpeedLimit();

            // 根据车辆状态设置指示灯模式
            UpdateLightMode();
        }

        /// <summary>
        /// 获取并确认稳定的遥控器行驶模式，避免开关边沿抖动导致模式闪烁。
        /// </summary>
        private bool TryGetStableTransmitterControlMode(out DiverCartDefinition.ManualControlMode stableMode)
        {
            // Set first so the out value is defined even when the method returns false.
            stableMode = cart.TransmitterControlMode;

            DiverCartDefinition.ManualControlMode? rawMode;
            switch (cart.Transmitter_SB)
            {
                case BasicCartDefinition.TransmitterState.Left:
                    rawMode = DiverCartDefinition.ManualControlMode.Normal;
                    break;
                case BasicCartDefinition.TransmitterState.Middle:
                    rawMode = DiverCartDefinition.ManualControlMode.Crab;
                    break;
                case BasicCartDefinition.TransmitterState.Right:
                    rawMode = DiverCartDefinition.ManualControlMode.Spin;
                    break;
                default:
                    // An unknown SB state clears the pending mode, so the debounce starts over
                    // once a known position returns.
                    _pendingTransmitterControlMode = null;
                    _pendingTransmitterControlModeSince = DateTime.MinValue;
                    return false;
            }

            // A new position restarts the timer, and the mode is accepted only on a later cycle
            // after it has stayed the same for the debounce time. Example: with a 200 ms debounce
            // and SB moved to Right at t=0, the method returns false at 0 and 150 ms, and true
            // from 200 ms on.
            if (_pendingTransmitterControlMode != rawMode)
            {
                _pendingTransmitterControlMode = rawMode;
                _pendingTransmitterControlModeSince = DateTime.Now;
                return false;
            }

            // A negative setting is treated as 0, which accepts the mode on the second cycle it is
            // seen.
            int debounceMilliseconds = Math.Max(0, cart.TransmitterModeDebounceMilliseconds);
            if ((DateTime.Now - _pendingTransmitterControlModeSince).TotalMilliseconds < debounceMilliseconds)
            {
                return false;
            }

            stableMode = rawMode.Value;
            return true;
        }

        /// <summary>
        /// 遥控器控制模式
        /// 档位切换遥控模式
        /// </summary>
        public void TransmitterChassisControl()
        {
            // Taken before any early return, so every branch passes the same delay.
            TimeSpan td = DateTime.Now - cart.TransmitterLastTime;

            //设置运动模式（含去抖动处理）
            if (!TryGetStableTransmitterControlMode(out DiverCartDefinition.ManualControlMode stableMode))
            {
                // While the mode is not yet stable, the chassis gets a zero command in the
                // previous mode and the arms stop.
                cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed, td);
                StopClampArms();
                return;
            }

            cart.TransmitterControlMode = stableMode;

            //保险开关
            if (!cart.Transmitter_SA)
            {
                cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed, td);
                StopClampArms();
                return;
            }
            else
            {
                // 限幅
                cart.TransmitterSpeed = Math.Max(cart.TransmitterSpeedLowerLimit, Math.Min(cart.TransmitterSpeed, cart.TransmitterSpeedUpperLimit));

                //档位切换遥控模式
                if (cart.Transmitter_SD == BasicCartDefinition.TransmitterState.Left) //运动模式
                {
                    StopClampArms();
                    //参数： X轴值，Y轴值，Z轴值 (Z轴多车联动时有用)，速度，上次调用ManualCrabControl函数到现在延时 可以不填，
                    //如果车体实际速度和控制速度（不是最高速度）有差异，可以用这个延时以距离相等的原则修正下控制速度
                    //注意，这个延时将影响所有经过ManualCrabControl的方法
                    cart.ManualControl(cart.TransmitterControlMode, cart.TransmitterLeftJoystickValX, cart.TransmitterRightJoystickValY, 0, cart.TransmitterSpeed, td);
                }
                else if (cart.Transmitter_SD == BasicCartDefinition.TransmitterState.Middle) //悬臂夹具模式
                {
                    // In arm mode the chassis holds with a zero command while both arms move
                    // together. Their speed is right stick X scaled by ManualArmSpeedFac.
                    cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed, td);
                    //控制左右悬臂
                    float speed = cart.TransmitterRightJoystickValX * cart.ManualArmSpeedFac;
                    cart.SpeedLeftArm = speed;
                    cart.SpeedRightArm = speed;
                }
                else
                {
                    // Any other SD position stops both the chassis and the arms.
                    cart.ManualControl(cart.TransmitterControlMode, 0, 0, 0, cart.TransmitterSpeed, td);
                    StopClampArms();
                }
            }
        }

        /// <summary>
        /// Used by every path that must not leave an arm speed running.
        /// </summary>
        private void StopClampArms()
        {
            cart.SpeedLeftArm = 0;
            cart.SpeedRightArm = 0;
        }

        /// <summary>
        /// 更新四个轮组的差速转向速度。
        /// </summary>
        private void UpdateDiffSteerWheelSpeeds()
        {
            // PID对象未创建时，对应轮速归零，避免访问空对象导致控制周期中断。
            if (cart.LeftFrontPid == null || cart.LeftRearPid == null || cart.RightFrontPid == null || cart.RightRearPid == null)
            {
                // If any one of the four PIDs is missing, all eight wheel speeds are zeroed, not
                // only those of the affected group.
                cart.SpeedLFL = 0;
                cart.SpeedLFR = 0;
                cart.SpeedRFL = 0;
                cart.SpeedRFR = 0;

                cart.SpeedLRL = 0;
                cart.SpeedLRR = 0;
                cart.SpeedRRL = 0;
                cart.SpeedRRR = 0;
                // After the reset, the first sample once the PIDs exist again is only a baseline.
                ResetDiffSteerRateFeedforward();
                return;
            }

            // Gains are reapplied every cycle, so a changed DiffSteer setting acts on the next
            // cycle.
            cart.LeftFrontPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI,
                cart.DiffSteerDeadZone, cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            cart.LeftRearPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI,
                cart.DiffSteerDeadZone, cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            cart.RightFrontPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI,
                cart.DiffSteerDeadZone, cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);
            cart.RightRearPid.ChangeParameters(cart.DiffSteerKp, cart.DiffSteerKi, cart.DiffSteerKd, cart.DiffSteerMaxI,
                cart.DiffSteerDeadZone, cart.DiffSteerThresh, cart.DiffSteerSpeedAcc);

            // Each PID gets its group's target angle. The same value feeds the feedforward
            // difference below.
            float leftFrontOutput = cart.LeftFrontPid.GetResponse(cart.ThLeftFront, false, false, "LF");
            float leftRearOutput = cart.LeftRearPid.GetResponse(cart.ThLeftRear, false, false, "LR");
            float rightFrontOutput = cart.RightFrontPid.GetResponse(cart.ThRightFront, false, false, "RF");
            float rightRearOutput = cart.RightRearPid.GetResponse(cart.ThRightRear, false, false, "RR");
            CalculateDiffSteerRateFeedforward(
                out float leftFrontFeedforward,
                out float leftRearFeedforward,
                out float rightFrontFeedforward,
                out float rightRearFeedforward);

            float leftFrontTotalOutput = leftFrontOutput + leftFrontFeedforward;
            float leftRearTotalOutput = leftRearOutput + leftRearFeedforward;
            float rightFrontTotalOutput = rightFrontOutput + rightFrontFeedforward;
            float rightRearTotalOutput = rightRearOutput + rightRearFeedforward;

            // The raw PID output, the feedforward and their sum are stored separately per group.
            cart.DiffSteerOutputLeftFront = leftFrontOutput;
            cart.DiffSteerOutputLeftRear = leftRearOutput;
            cart.DiffSteerOutputRightFront = rightFrontOutput;
            cart.DiffSteerOutputRightRear = rightRearOutput;
            cart.DiffSteerRateFeedforwardLeftFront = leftFrontFeedforward;
            cart.DiffSteerRateFeedforwardLeftRear = leftRearFeedforward;
            cart.DiffSteerRateFeedforwardRightFront = rightFrontFeedforward;
            cart.DiffSteerRateFeedforwardRightRear = rightRearFeedforward;
            cart.DiffSteerTotalOutputLeftFront = leftFrontTotalOutput;
            cart.DiffSteerTotalOutputLeftRear = leftRearTotalOutput;
            cart.DiffSteerTotalOutputRightFront = rightFrontTotalOutput;
            cart.DiffSteerTotalOutputRightRear = rightRearTotalOutput;

            // 保留手动控制阶段计算出的整体速度，PID输出代表每个轮子的目标角度差分量。
            cart.SpeedLFL = cart.SpeedLeftFrontLeft - leftFrontTotalOutput;
            cart.SpeedLFR = cart.SpeedLeftFrontRight + leftFrontTotalOutput;

            cart.SpeedLRL = cart.SpeedLeftRearLeft - leftRearTotalOutput;
            cart.SpeedLRR = cart.SpeedLeftRearRight + leftRearTotalOutput;

            cart.SpeedRFL = cart.SpeedRightFrontLeft - rightFrontTotalOutput;
            cart.SpeedRFR = cart.SpeedRightFrontRight + rightFrontTotalOutput;

            cart.SpeedRRL = cart.SpeedRightRearLeft - rightRearTotalOutput;
            cart.SpeedRRR = cart.SpeedRightRearRight + rightRearTotalOutput;
        }

        /// <summary>
        /// 根据相邻周期轮组目标角度差分估算角速度，并输出限幅后的连续前馈角速度。
        /// </summary>
        /// <param name="leftFront">左前轮前馈角速度，单位：度/秒。</param>
        /// <param name="leftRear">左后轮前馈角速度，单位：度/秒。</param>
        /// <param name="rightFront">右前轮前馈角速度，单位：度/秒。</param>
        /// <param name="rightRear">右后轮前馈角速度，单位：度/秒。</param>
        private void CalculateDiffSteerRateFeedforward(
            out float leftFront,
            out float leftRear,
            out float rightFront,
            out float rightRear)
        {
            // Every output stays zero on the first sample and when the gap is out of range.
            leftFront = 0.0F;
            leftRear = 0.0F;
            rightFront = 0.0F;
            rightRear = 0.0F;

            // Stopwatch提供单调时钟，避免系统时间回退或突变污染差分计算。
            long timestamp = Stopwatch.GetTimestamp();

            if (_diffSteerFeedforwardInitialized)
            {
                // 时间跨度有效且不超过最大控制周期时才计算前馈；跳跃值保留，供下一个连续周期使用。
                double deltaTimeSeconds = (double)(timestamp - _lastDiffSteerFeedforwardTimestamp) / Stopwatch.Frequency;

                // Example: a 50 ms gap gives feedforward. A 300 ms gap, or a zero or negative one,
                // gives zero for this cycle only.
                if (deltaTimeSeconds > 0.0 && deltaTimeSeconds <= MaximumFeedforwardIntervalSeconds)
                {
                    leftFront = CalculateDiffSteerRateFeedforward(
                        cart.ThLeftFront,
                        _previousThLeftFront,
                        deltaTimeSeconds);
                    leftRear = CalculateDiffSteerRateFeedforward(
                        cart.ThLeftRear,
                        _previousThLeftRear,
                        deltaTimeSeconds);
                    rightFront = CalculateDiffSteerRateFeedforward(
                        cart.ThRightFront,
                        _previousThRightFront,
                        deltaTimeSeconds);
                    rightRear = CalculateDiffSteerRateFeedforward(
                        cart.ThRightRear,
                        _previousThRightRear,
                        deltaTimeSeconds);
                }
            }

            // Stored on every call, so each difference spans exactly one call.
            _previousThLeftFront = cart.ThLeftFront;
            _previousThLeftRear = cart.ThLeftRear;
            _previousThRightFront = cart.ThRightFront;
            _previousThRightRear = cart.ThRightRear;
            _lastDiffSteerFeedforwardTimestamp = timestamp;
            _diffSteerFeedforwardInitialized = true;
        }

        /// <summary>
        /// 计算单个轮组的差速前馈角速度，并在写入PID输出前限制风险。
        /// </summary>
        /// <param name="targetAngleDegrees">当前周期的目标角度，单位：度。</param>
        /// <param name="previousTargetAngleDegrees">前一控制周期的目标角度，单位：度。</param>
        /// <param name="deltaTimeSeconds">相邻控制周期的有效时间，单位：秒。</param>
        /// <returns>与PID输出相同量纲的角速度前馈，单位：度/秒。</returns>
        private float CalculateDiffSteerRateFeedforward(
            float targetAngleDegrees,
            float previousTargetAngleDegrees,
            double deltaTimeSeconds)
        {
            float gain = cart.DiffSteerRateFeedforwardGain;
            float wheelDistanceMillimeters = cart.DiffSteerWheelDistanceMillimeters;
            float maximumSpeed = cart.DiffSteerRateFeedforwardMaximumSpeed;

            // A gain, distance or maximum that is non-positive or not finite, or an angle that is
            // not finite, returns 0 for this group only.
            if (!IsFinite(gain) || gain <= 0.0F ||
                !IsFinite(wheelDistanceMillimeters) || wheelDistanceMillimeters <= 0.0F ||
                !IsFinite(maximumSpeed) || maximumSpeed <= 0.0F ||
                !IsFinite(targetAngleDegrees) || !IsFinite(previousTargetAngleDegrees))
            {
                return 0.0F;
            }

            double deltaAngleRadians = (targetAngleDegrees - previousTargetAngleDegrees) * Math.PI / 180.0;
            // Converts millimetres to metres.
            double halfWheelDistanceMeters = wheelDistanceMillimeters / 1000.0;
            // Example: 500 mm, a change of 1 degree over 0.02 s and gain 1 give 0.0174533 / 0.02 =
            // 0.8727, times 0.5 and 0.5, which is about 0.218.
            double calculatedSpeed = 0.5 * halfWheelDistanceMeters
                * (deltaAngleRadians / deltaTimeSeconds) * gain;
            // The limit is symmetric, so turning in either direction is capped at the same size.
            double clampedSpeed = Math.Clamp(calculatedSpeed, -maximumSpeed, maximumSpeed);

            return (float)clampedSpeed;
        }

        /// <summary>
        /// PID对象未就绪时重置前馈状态，避免下次启用带入陈旧差分值。
        /// </summary>
        private void ResetDiffSteerRateFeedforward()
        {
            // The DiffSteerOutput fields are left as they are. Only the feedforward and total
            // fields are cleared.
            _diffSteerFeedforwardInitialized = false;
            _lastDiffSteerFeedforwardTimestamp = 0L;

            cart.DiffSteerRateFeedforwardLeftFront = 0.0F;
            cart.DiffSteerRateFeedforwardLeftRear = 0.0F;
            cart.DiffSteerRateFeedforwardRightFront = 0.0F;
            cart.DiffSteerRateFeedforwardRightRear = 0.0F;

            cart.DiffSteerTotalOutputLeftFront = 0.0F;
            cart.DiffSteerTotalOutputLeftRear = 0.0F;
            cart.DiffSteerTotalOutputRightFront = 0.0F;
            cart.DiffSteerTotalOutputRightRear = 0.0F;
        }

        /// <summary>
        /// NaN and both infinities count as not finite.
        /// </summary>
        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Wall-clock time of the last limit update. It is set at construction, so the first step
        /// is clamped to at most 0.2 s.
        /// </summary>
        DateTime _lastMoveTime = DateTime.Now;
        /// <summary>
        /// Ramps SendThresSpeed toward ThresSpeed. It uses the chassis acceleration rate while
        /// rising and the deceleration rate while falling, both per second.
        /// </summary>
        private void UpdateSendSpeedLimit()
        {
            if (cart.Chassis == null)
            {
                // _lastMoveTime is not updated here, so the first step after the chassis returns
                // is clamped to 0.2 s.
                cart.SendThresSpeed = 0f;
                return;
            }
            //计算时间差（秒）
            var now = DateTime.Now;
            float elapsedTime = (float)(now - _lastMoveTime).TotalSeconds;

            // 防止时钟回退 / 长时间卡顿
            elapsedTime = Math.Clamp(elapsedTime, 0f, 0.2f);
            _lastMoveTime = now;

            // A negative requested or stored limit is treated as 0.
            float targetSpeed = Math.Max(0f, cart.ThresSpeed);
            float sendSpeed = Math.Max(0f, cart.SendThresSpeed);
            float rate = targetSpeed > sendSpeed
                ? cart.Chassis.AccPerSecond
                : cart.Chassis.DeAccPerSecond;

            // A negative rate becomes 0, which freezes the sent speed unless it already equals the
            // target.
            rate = Math.Max(0f, rate);

            // Example: send 0.5, target 1.0, rate 1.0 and an elapsed 0.1 s give maxDelta 0.1, so
            // send becomes 0.6. A target of 0.55 would be reached at once.
            float maxDelta = rate * elapsedTime;
            float delta = targetSpeed - sendSpeed;

            if (Math.Abs(delta) <= maxDelta)
            {
                sendSpeed = targetSpeed;
            }
            else
            {
                sendSpeed += Math.Sign(delta) * maxDelta;
            }

            // Largest absolute value of the eight final wheel speeds.
            float maxInputSpeed = 0f;
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedLFL));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedLFR));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedRFL));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedRFR));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedLRL));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedLRR));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedRRL));
            maxInputSpeed = Math.Max(maxInputSpeed, Math.Abs(cart.SpeedRRR));
            // Example: target 0.3, wheels at most 0.5 and send 0.8 make send drop to 0.5 at once
            // instead of ramping down.
            if (targetSpeed < maxInputSpeed && sendSpeed > maxInputSpeed)
            {
                //如果当前速度小于输入速度，但发送速度大于输入速度，说明之前设置的速度过大，直接降低到输入速度
                sendSpeed = maxInputSpeed;
            }
            // 最终应用
            cart.SendThresSpeed = sendSpeed;
        }

        private void UpdateLightMode()
        {
            // The first matching condition wins, so an alarm hides a non-unit speed or a low
            // battery.
            if (cart.AlarmLevel == 2)
            {
                cart.LightMode = 2; // 紧急停机，闪烁
            }
            else if (cart.AlarmLevel == 1)
            {
                cart.LightMode = 3; // 通常模式下的报警，常亮黄灯
            }
            else if (!cart.WheelAbleState)
            {
                FlipFlop(ref cart.LightMode, 500, 0, 3); // 非行驶模式下闪烁，交替绿灯和黄灯
            }
            else if (Math.Abs(cart.ThresSpeed - 1f) > 0.001f)
            {
                cart.LightMode = 3; // 行驶模式下，若速度非 1，常亮黄灯，用于提示
            }
            else if (cart.Soc <= cart.LowBatteryAlarmThreshold)
            {
                cart.LightMode = 3; // 报警阈值下，常亮黄灯
            }
            else
            {
                FlipFlop(ref cart.LightMode, 500, 0, 1); // 行驶模式 且上层速度未发生变化，灯闪亮
            }
        }
    }
}
