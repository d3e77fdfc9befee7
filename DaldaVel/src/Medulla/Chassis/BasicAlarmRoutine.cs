/*
 * Evaluates chassis alarm conditions on every ladder pass and publishes the active ones to the
 * cart. On the first pass with a valid state it registers the built-in alarms, then lets
 * subclasses append their own through SetCustomAlarms, after which the list is fixed. Each later
 * pass refreshes the sensor disconnect flags, runs every trigger, joins the active texts into
 * cart.AlarmInfo and sets cart.AlarmLevel to the highest active level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CartActivator;
using Foundation;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicAlarmRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {
        private readonly List<AlarmInfo> _alarmInfo = new List<AlarmInfo>();
        /// <summary>
        /// Static, so numbering continues across all instances of the same closed generic type
        /// rather than restarting per routine.
        /// </summary>
        private static int alarmNub = 0;


        /// <summary>
        /// Runs once, after the built-in alarms, and may call AddAlarm to append more.
        /// </summary>
        public virtual void SetCustomAlarms()
        {

        }

        private bool _alarmSetup = false;

        public override void Operation(int iteration)
        {
            // A state of -1 skips the whole pass, so AlarmInfo and AlarmLevel keep their previous
            // values.
            if (cart.State == -1)
                return;
            // Refreshed before the triggers run, so the disconnect alarms see this pass's timeout
            // text.
            cart.GroundCameraDisconnectAlarm = cart.IOTimeOutInfo.Contains("cam");
            cart.FrontLidarDisconnectAlarm = cart.IOTimeOutInfo.Contains("frontlidar");
            cart.BackLidarDisconnectAlarm = cart.IOTimeOutInfo.Contains("backlidar");
            // Alarm texts are built once here, so the first alarm's message keeps the TimeOutInfo
            // seen at setup while its trigger reads the live value.
            if (!_alarmSetup)
            {
                //报警分级
                AddAlarm("162.设备" + cart.TimeOutInfo + "超时", 2, () => cart.TimeOutInfo != ""); // 2
                AddAlarm("传感器掉线报警", 2, () => cart.IOTimeOutInfo != "" && CartDefinition.currentPriority == 0); // 2
                AddAlarm("1.急停报警", 2, () => cart.EmergencyPressed != 0); // 2                
                AddAlarm("4.触边报警", 2, () => cart.BumperTriggered != 0 && !cart.ShieldBumper); // 2
                AddAlarm("111.低电量预警", 0, () => cart.Soc <= cart.LowBatteryAlarmThreshold && cart.Soc > cart.LowBatteryStopThreshold && cart.ElectricCurrent < 0); // 0
                AddAlarm("6.低电量报警", 1, () => cart.Soc <= cart.LowBatteryStopThreshold && cart.ElectricCurrent < 0); // 1
                AddAlarm("前IO急停区触发", 2, () => cart.FrontIOError); // 2
                AddAlarm("后IO急停区触发", 2, () => cart.BackIOError); // 2
                AddAlarm("屏蔽触边报警", 2, () => cart.ShieldBumper && CartDefinition.currentPriority == 0); // 2
                AddAlarm("123.二维码丢失报警", 2, () => cart.LoseQr && CartDefinition.currentPriority == 0); // 2
                AddAlarm("186.磁条脱轨报警", 2, () => cart.LoseMag && CartDefinition.currentPriority == 0); // 2
                AddAlarm("100.调度失联报警", 2, () => cart.LoseSimpleConnection); // 2
                AddAlarm("130.地纹相机掉线报警", 2, () => cart.GroundCameraDisconnectAlarm); // 2
                AddAlarm("126.前雷达掉线报警", 2, () => cart.FrontLidarDisconnectAlarm); // 2
                AddAlarm("126.后雷达掉线报警", 2, () => cart.BackLidarDisconnectAlarm); // 2
                AddAlarm("安全继电器屏蔽警告", 0, () => cart.SafetyRelayShielded); // 0
                AddAlarm("调度暂停中", 0, () => cart.ISRelease == 1); // 0
                AddAlarm("打滑报警", 2, () => cart.SkidError); // 2
                AddAlarm("位置变化超限报警", 2, () => cart.PosChangeError); // 2
                SetCustomAlarms();
                _alarmSetup = true;
            }

            List<AlarmInfo> toShow = new List<AlarmInfo>();
            foreach (var ai in _alarmInfo)
            {
                if (ai.Trigger())
                {
                    toShow.Add(ai);
                }
            }

            cart.AlarmInfo = String.Join(",", toShow.Select(aa => aa.Info ?? ""));
            // Example: low-battery warning (0) and emergency stop (2) both active gives level 2;
            // chassis mode 2 forces -1 despite active alarms.
            if (toShow.Count > 0)
                cart.AlarmLevel = cart.ChassisMode == 2 ? -1 : toShow.Max(aa => aa.Level);
            else cart.AlarmLevel = -1;
        }

        public void AddAlarm(string info, int level, Func<bool> trigger)
        {
            // The counter is read before it increments, so the first alarm registered gets 0.
            _alarmInfo.Add(new AlarmInfo { Number = alarmNub++, Level = level, Info = info, Trigger = trigger });
            Chronicle.Toast($"新增报警:{info},等级:{level}", null);
        }
    }
}
