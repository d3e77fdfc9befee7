/*
 * Drives one roller and the two lift stops beside it through a single transfer. Every sensor read
 * and actuator command goes through a delegate that the owner assigns. ExecuteStep is called
 * repeatedly; once StartRollActive reports true, it runs the routine for Type, which moves the
 * left and right lifts toward that routine's positions. When both lifts are in place, the routine
 * hands a velocity rule, an exit test and an alarm output to ExecuteRollingOperation. That method
 * starts one background task that sets the speed every 30 ms until arrival or cancellation, then
 * raises both lifts and records the outcome in RollerState, which the caller's thread and the task
 * share along with _speedFactor.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using FundamentalLib;

namespace DaldaVel.Clumsy.Movements
{
    public class RollerController
    {
        /// <summary>
        /// Each value selects one routine: Left types lower the left lift and raise the right,
        /// Right types do the opposite; In types finish when both shipment sensors read true, Out
        /// types when both read false.
        /// </summary>
        public enum RollType
        {
            LeftIn = 1,
            LeftOut = 2,
            RightIn = 3,
            RightOut = 4
        }

        /// <summary>
        /// Multiplier on RollSpeed; the velocity rules lower it by 0.05 per call down to 0.3, and
        /// only Reset puts it back to 1.
        /// </summary>
        private float _speedFactor = 1f;
        public int RollerId { get; }
        /// <summary>
        /// Progress code: 1 after construction, 10 while the rolling task runs, 12 when the exit
        /// test held, 13 when cancelled, 14 once the lifts are back up; any value of 10 or more
        /// stops ExecuteRollingOperation from starting another task, so the owner must set it below
        /// 10 before the next transfer.
        /// </summary>
        public int RollerState { get; set; }
        public RollType Type { get; set; } = RollType.LeftIn;

        public float RollSpeed { get; set; } = 3000f;
        /// <summary>
        /// Multiplies every velocity, so -1 reverses all four directions.
        /// </summary>
        public int RollerSign { get; set; } = 1;

        #region 外部委托属性
        /// <summary>
        /// Every delegate except CancelAction is invoked without a null check, so they must be
        /// assigned before ExecuteStep or Reset is called.
        /// </summary>
        public Func<bool> StartRollActive = null;

        // Reset 按钮相关
        public Func<bool> ResetPressed = null;

        // Lift 和 Rail 状态
        public Func<bool> LeftResistUpLimit = null;
        public Func<bool> LeftResistDownLimit = null;
        public Func<bool> RightResistDownLimit = null;
        public Func<bool> RightResistUpLimit = null;

        // 货物检测
        public Func<bool> ShipmentRetard = null;
        public Func<bool> ShipmentLimit = null;

        // 特殊条件
        public Func<bool> CancelAction = null;

        // 卷筒状态
        public Func<bool> RollerError = null;

        // 卷筒配置
        public Func<int> ConfAlarmThreshold = null;
        #endregion

        #region 外部动作属性
        // 卷筒动作
        public Action<float, bool> SetRollVelocity = null;

        // 阻挡控制
        public Action<int> SetLeftLift = null;
        /// <summary>
        /// Both lift actions take 1 to raise toward the up limit, -1 to lower toward the down limit
        /// and 0 to stop, as the calls below pair them with those limits.
        /// </summary>
        public Action<int> SetRightLift = null;

        // 报警控制
        public Action<bool> SetFetchAlarm = null;
        /// <summary>
        /// SetFetchAlarm is driven by the In routines and SetSendAlarm by the Out routines.
        /// </summary>
        public Action<bool> SetSendAlarm = null;

        // 其他操作
        public Action<bool> ResetSystemState = null;
        #endregion

        public RollerController(int rollerId)
        {
            RollerId = rollerId;
            RollerState = 1;
        }

        /// <summary>
        /// Meant to be called in a loop: each call either logs and returns while StartRollActive is
        /// false, or moves the lifts one step and, if they are in place, starts the rolling task
        /// once.
        /// </summary>
        public void ExecuteStep()
        {
            if (StartRollActive() == false)
            {
                FundamentalLib.DLog.Log("Waiting Roller Active Single", "RollerControl");
                return;
            }

            switch (Type)
            {
                case RollType.LeftIn:
                    ExecuteLeftIn();
                    break;
                case RollType.LeftOut:
                    ExecuteLeftOut();
                    break;
                case RollType.RightIn:
                    ExecuteRightIn();
                    break;
                case RollType.RightOut:
                    ExecuteRightOut();
                    break;
            }
        }

        /// <summary>
        /// Stops the roller, restores the full speed factor and commands each lift up until its up
        /// limit reads true, then 0; one call only issues commands, so callers repeat it until both
        /// limits are reached, as the rolling task does.
        /// </summary>
        public void Reset()
        {
            _speedFactor = 1f;
            SetRollVelocity(0, false);
            
            if (!LeftResistUpLimit())
            {
                SetLeftLift(1);
            }
            else
            {
                SetLeftLift(0);
            }

            if (!RightResistUpLimit()) 
            {
                SetRightLift(1);
            }
            else
            {
                SetRightLift(0);
            }
        }


        #region 具体动作逻辑
        /// <summary>
        /// Lowers the left lift and raises the right, each stopped once its limit is hit; the
        /// rolling task starts only when both are in position.
        /// </summary>
        private void ExecuteLeftIn()
        {
            if (LeftResistDownLimit() == false)
            {
                SetLeftLift(-1);
            }
            else
            {
                SetLeftLift(0);
            }

            if (RightResistUpLimit() == false)
            {
                SetRightLift(1);
            }
            else
            {
                SetRightLift(0);
            }

            // Full speed in the positive direction while no sensor is active, slowing by 0.05 per
            // tick while only ShipmentRetard is active, zero once ShipmentLimit is active; with
            // RollSpeed 3000 and sign 1 this gives 3000, then 2850, 2700, and so on, reaching the
            // 900 floor after 14 slowed ticks.
            ExecuteRollingOperation(
                shouldContinue: () => LeftResistDownLimit() && RightResistUpLimit(),
                getVelocity: () =>
                {
                    // 牵引到位 不再牵引
                    if (!ShipmentRetard() && !ShipmentLimit())
                        return RollSpeed * _speedFactor * RollerSign;
                    else if (ShipmentRetard() && !ShipmentLimit())
                    {
                        _speedFactor = Math.Max(_speedFactor - 0.05f, 0.3f);
                        return RollSpeed * _speedFactor * RollerSign;
                    }
                    else
                        return 0;
                },
                exitCondition: () => ShipmentLimit() && ShipmentRetard(),
                alarmAction: (active) => SetFetchAlarm(active)
            );
        }

        private void ExecuteLeftOut()
        {
            if (LeftResistDownLimit() == false)
            {
                SetLeftLift(-1);
            }
            else
            {
                SetLeftLift(0);
            }

            if (RightResistUpLimit() == false)
            {
                SetRightLift(1);
            }
            else
            {
                SetRightLift(0);
            }

            ExecuteRollingOperation(
                shouldContinue: () => LeftResistDownLimit() && RightResistUpLimit(),
                getVelocity: () =>
                {
                    // Runs in the negative direction while both sensors are active, slows while
                    // only ShipmentRetard remains, and stops once neither is active, which is also
                    // the exit test.
                    if (ShipmentRetard() && ShipmentLimit())
                        return -RollSpeed * _speedFactor * RollerSign;
                    else if (ShipmentRetard() && !ShipmentLimit())
                    {
                        _speedFactor = Math.Max(_speedFactor - 0.05f, 0.3f);
                        return -RollSpeed * _speedFactor * RollerSign;
                    }
                    else
                        return 0;
                },
                exitCondition: () => ShipmentLimit() == false && ShipmentRetard() == false,
                alarmAction: (active) => SetSendAlarm(active)
            );
        }

        /// <summary>
        /// Mirrors LeftIn with the left lift up, the right lift down and negative direction, but
        /// slows when only ShipmentLimit is active rather than ShipmentRetard.
        /// </summary>
        private void ExecuteRightIn()
        {
            if (LeftResistUpLimit() == false)
            {
                SetLeftLift(1);
            }
            else
            {
                SetLeftLift(0);
            }

            if (RightResistDownLimit() == false)
            {
                SetRightLift(-1);
            }
            else
            {
                SetRightLift(0);
            }

            ExecuteRollingOperation(
                shouldContinue: () => LeftResistUpLimit() && RightResistDownLimit() ,
                getVelocity: () =>
                {
                    if (!ShipmentRetard() && !ShipmentLimit())
                        return -RollSpeed * _speedFactor * RollerSign;
                    else if (!ShipmentRetard() && ShipmentLimit())
                    {
                        _speedFactor = Math.Max(_speedFactor - 0.05f, 0.3f);
                        return -RollSpeed * _speedFactor * RollerSign;
                    }
                    else
                        return 0;
                },
                exitCondition: () => ShipmentLimit() && ShipmentRetard(),
                alarmAction: (active) => SetFetchAlarm(active)
            );
        }

        /// <summary>
        /// Positive direction while both sensors are active, slowing while only ShipmentLimit
        /// remains; the transfer ends when both are clear.
        /// </summary>
        private void ExecuteRightOut()
        {
            if (LeftResistUpLimit() == false)
            {
                SetLeftLift(1);
            }
            else
            {
                SetLeftLift(0);
            }

            if (RightResistDownLimit() == false)
            {
                SetRightLift(-1);
            }
            else
            {
                SetRightLift(0);
            }

            ExecuteRollingOperation(
                shouldContinue: () => LeftResistUpLimit() && RightResistDownLimit() ,
                getVelocity: () =>
                {
                    if (ShipmentRetard() && ShipmentLimit())
                        return RollSpeed * _speedFactor * RollerSign;
                    else if (!ShipmentRetard() && ShipmentLimit())
                    {
                        _speedFactor = Math.Max(_speedFactor - 0.05f, 0.3f);
                        return RollSpeed * _speedFactor * RollerSign;
                    }
                    else
                        return 0;
                },
                exitCondition: () => ShipmentLimit() == false && ShipmentRetard() == false,
                alarmAction: (active) => SetSendAlarm(active)
            );

        }
        #endregion

        #region 公共动作封装
        /// <summary>
        /// If the lifts are not yet in position, it waits 100 ms and returns so the next
        /// ExecuteStep can move them further; otherwise it starts the background task, and the
        /// counters captured by that task live only for this run.
        /// </summary>
        private void ExecuteRollingOperation(
            Func<bool> shouldContinue,
            Func<float> getVelocity,
            Func<bool> exitCondition,
            Action<bool> alarmAction)
            {
                if (shouldContinue() == false)
                {

                    Thread.Sleep(100);
                    Log($"滚筒[{RollerId}] 牵引动作中，阻挡未到位");
                    return;
                }

                int timeoutCounter = 0;
                int alarmCounter = 0;
                // A state of 10 or higher means a task is running or a transfer already finished,
                // so a repeated call does nothing.
                if (RollerState >= 10)
                    return;
                RollerState = 10;
                _ = Task.Run(() =>
                {
                    // RollerState is set to 10 before and within the loop, so the condition stays
                    // true; the loop ends through the arrival or cancel breaks, or if another
                    // thread sets RollerState below 10 while the lifts are out of position.
                    while (shouldContinue()||!(RollerState < 10))
                    {
                        RollerState = 10;
                        Thread.Sleep(30);

                        HandleReset(ref alarmCounter, alarmAction);

                        var velocity = getVelocity();
                        // The second argument turns true once the speed factor has dropped below
                        // 1.
                        this.SetRollVelocity(velocity, _speedFactor < 1f);

                        // 滚筒报警阈值
                        if (alarmCounter++ > (ConfAlarmThreshold() * 10))
                        {
                            // The counter grows by one per tick and is cleared only by the reset
                            // button, so with a threshold of 5 the alarm turns on at the 52nd tick
                            // and is asserted again on every tick after that.
                            alarmAction(true);

                            // 满足退出条件 会停止转动 因此报警无意义
                            if (exitCondition()) alarmAction(false);
                        }

                        // timeoutCounter advances only on ticks where the exit test holds and is
                        // never cleared, so the roller stops on the 16th such tick, not
                        // necessarily consecutive.
                        if (exitCondition() && ++timeoutCounter > 15)
                        {
                            this.SetRollVelocity(0, _speedFactor < 1f);
                            RollerState = 12;
                            Log($"滚筒[{RollerId}] 动作到位");
                            break;
                        }
                        // Checked after the arrival test, so a tick that meets both counts as
                        // arrived.
                        if (CancelAction != null && CancelAction())
                        {
                            RollerState = 13;
                            this.SetRollVelocity(0, false);
                            Log($"滚筒[{RollerId}] 动作取消");
                            break;
                        }
                        Log($"滚筒[{RollerId}] 速度: {velocity}, 系数: {_speedFactor} " +
                     $"exitCondition {exitCondition()} exitDelay [{timeoutCounter}/{15}]");
                    }
                // Whichever way the loop ended, the task polls every 10 ms, calling Reset while
                // either up limit is false, which also zeroes the roller speed and restores the
                // speed factor.
                while (LeftResistUpLimit() == false || RightResistUpLimit() == false)
                {
                    Reset();
                    Log($"等待阻挡上升到位 LeftResistUpLimit {this.LeftResistUpLimit()}---RightResistUpLimit {this.RightResistUpLimit()}");
                    Thread.Sleep(10); }
                    SetLeftLift(0);
                    SetRightLift(0);

                    Log($"等待阻挡上升到位 LeftResistUpLimit {this.LeftResistUpLimit()}---RightResistUpLimit {this.RightResistUpLimit()}");

                    // 14 stays at or above 10, so no new task starts until the owner lowers
                    // RollerState.
                    RollerState = 14;
                    Log($"滚筒[{RollerId}] 动作完成");
                });
            }
        #endregion

        #region 重置逻辑
        /// <summary>
        /// While the reset button reads true, each tick zeroes the alarm counter and clears the
        /// alarm, so the next alarm waits the full threshold again.
        /// </summary>
        private void HandleReset(ref int alarmCounter, Action<bool> alarmAction)
        {
            if (ResetPressed())
            {
                alarmCounter = 0;
                alarmAction(false);
            }

        }
        #endregion



        #region 日志工具
        /// <summary>
        /// Timestamps carry only the seconds field and go both to the console and to DLog under the
        /// RollerControl category.
        /// </summary>
        private void Log(string message)
        {
            Console.WriteLine($"{DateTime.Now.ToString("ss")} [滚筒{RollerId}] {message}");
            DLog.Log($" {DateTime.Now.ToString("ss")}  [滚筒{RollerId}] {message}", "RollerControl");
        }
        #endregion
    }


}
