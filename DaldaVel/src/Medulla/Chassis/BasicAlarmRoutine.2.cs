/*
 * Evaluates a table of alarm conditions against the cart every cycle and writes the active alarms'
 * text and highest level back onto the cart. Operation first refreshes derived flags (sensor
 * disconnects, low-battery warning and stop). On its first pass it then registers the built-in
 * alarms plus any added by SetCustomAlarms, and after that it only re-runs each registered
 * trigger. The triggers are closures over cart, so they read live values on each call, which is
 * why the derived flags are refreshed before the loop. AddAlarm appends to the shared list and
 * numbers each entry from a counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CartActivator;
using FundamentalLib;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// One registered alarm: Trigger is polled each cycle, Info is joined into the cart's alarm
    /// text when it fires, and Level competes by maximum for the cart's alarm level.
    /// </summary>
    public class AlarmInfo
    {
        public int Number;
        public int Level;
        public string Info;
        public Func<bool> Trigger;
    }

    public class BasicAlarmRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {
        /// <summary>
        /// Static, so numbering continues across every routine instance with the same T instead of
        /// restarting per instance.
        /// </summary>
        static int alarmNub;

        /// <summary>
        /// Override hook, called once right after the built-in alarms are registered, for adding
        /// more through AddAlarm.
        /// </summary>
        public virtual void SetCustomAlarms()
        {
            
        }
        
        public override void Operation(int iteration)
        {
            // Returns without touching any alarm state while cart.State is -1.
            while (cart.State == -1)
                return;
            cart.GroundCameraDisconnectAlarm = cart.IOTimeOutInfo.Contains("cam");
            cart.FrontLidarDisconnectAlarm = cart.IOTimeOutInfo.Contains("frontlidar");
            cart.BackLidarDisconnectAlarm = cart.IOTimeOutInfo.Contains("backlidar");
            // The warning band is at or below the alarm threshold but above the stop threshold,
            // and both flags need negative current; e.g. Soc 15 with thresholds 20 and 10 warns
            // only while discharging.
            cart.LowerSocAlarm = cart.Soc <= cart.LowBatteryAlarmThreshold && cart.Soc > cart.LowBatteryStopThreshold && cart.ElectricCurrent < 0;
            cart.LowerSocStop = cart.Soc <= cart.LowBatteryStopThreshold && cart.ElectricCurrent < 0;
            // Registration runs once, and the flag is set only after SetCustomAlarms so custom
            // alarms land in the same list.
            if (!_alarmSetup)
            {
                AddAlarm("1.急停报警", 2, () => cart.EmergencyPressed != 0);
                AddAlarm("4.触边报警", 2, () => cart.BumperTriggered != 0 && !cart.ShieldBumper);
                AddAlarm("触边保险丝断路报警", 2, () => cart.BumperFuse);
                AddAlarm("111.低电量预警", 0, () => cart.LowerSocAlarm);
                AddAlarm("6.低电量报警", 1, () => cart.LowerSocStop);
                AddAlarm("前IO急停区触发", 2, () => cart.FrontIOError && !cart.WaitStart);
                AddAlarm("后IO急停区触发", 2, () => cart.BackIOError && !cart.WaitStart);
                AddAlarm("屏蔽触边报警", 2, () => cart.ShieldBumper && CartDefinition.currentPriority == 0);
                AddAlarm("前雷达安全区域触发", 2, () => cart.FrontLidarSafeState);
                AddAlarm("后雷达安全区域触发", 2, () => cart.BackLidarSafeState);
                AddAlarm("105.定位不安全报警", 2, () => cart.RiskPositionAlarm && CartDefinition.currentPriority == 0);
                AddAlarm("123.二维码丢失报警", 2, () => cart.LoseQr && CartDefinition.currentPriority == 0);
                AddAlarm("186.磁条脱轨报警", 2, () => cart.LoseMag && CartDefinition.currentPriority == 0);
                AddAlarm("131.偏离路径报警", 2, () => cart.LargeTrackingErr && CartDefinition.currentPriority == 0);
                AddAlarm("100.调度失联报警", 2, () => cart.LoseSimpleConnection);
                AddAlarm("130.地纹相机掉线报警", 2, () => cart.GroundCameraDisconnectAlarm);
                AddAlarm("126.前雷达掉线报警", 2, () => cart.FrontLidarDisconnectAlarm);
                AddAlarm("126.后雷达掉线报警", 2, () => cart.BackLidarDisconnectAlarm);
                AddAlarm("安全继电器屏蔽警告", 0, () => cart.SafetyRelayShielded);
                AddAlarm("调度暂停中", 0, () => cart.ISRelease == 1);
                AddAlarm("打滑报警", 2, () => cart.SkidError);
                AddAlarm("位置变化超限报警", 2, () => cart.PosChangeError);
                AddAlarm("陀螺仪数据异常", 2, () => cart.GyrosError);
                AddAlarm("前安全雷达异常", 2, () => cart.FrontLidarSafeState);
                AddAlarm("后安全雷达异常", 2, () => cart.BackLidarSafeState);
                // The text embeds TimeOutInfo as it stood at registration, while the trigger reads
                // it live every cycle.
                AddAlarm("162.设备" + cart.TimeOutInfo + "超时", 2, ()=>cart.TimeOutInfo != "");
                AddAlarm("传感器掉线报警", 2, () => cart.IOTimeOutInfo != "" && CartDefinition.currentPriority == 0);
                SetCustomAlarms();
                _alarmSetup = true;
            }

            var currentAlarms = new List<AlarmInfo>();
            foreach (var info in _alarmInfo)
            {
                if (info.Trigger.Invoke())
                    currentAlarms.Add(info);
            }


            // While the existing alarm text contains 休眠, it is left as is, but the level below is
            // still updated.
            if (!cart.AlarmInfo.Contains("休眠"))
                cart.AlarmInfo = string.Join(",", currentAlarms.Select(aa => aa.Info ?? ""));
            if (currentAlarms.Count > 0)
                cart.AlarmLevel = cart.ChassisMode == 2 ? -1 : currentAlarms.Max(aa => aa.Level);
            else
                cart.AlarmLevel = -1;
        }

        readonly List<AlarmInfo> _alarmInfo = new List<AlarmInfo>();

        bool _alarmSetup = false;

        /// <summary>
        /// Each call takes the next number from the static counter and shows a toast; alarms added
        /// after setup are still polled from the next cycle on.
        /// </summary>
        public void AddAlarm(string info, int level, Func<bool> trigger)
        {
            _alarmInfo.Add(new AlarmInfo
            {
                Number = alarmNub++,
                Level = level,
                Info = info,
                Trigger = trigger
            });
            Hedingben.ToastText($"新增报警:{info},等级:{level}", null);
        }
    }
}
