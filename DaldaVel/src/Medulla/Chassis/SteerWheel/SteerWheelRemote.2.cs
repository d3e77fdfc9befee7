/*
 * Maps the speed stick onto steer-wheel motion: x times -90 becomes the wheel angle and y times
 * the threshold throttle becomes the speed, sent once per interval.
 */
using System;

namespace DaldaVel.Medulla.Chassis.SteerWheel
{
    /// <summary>
    /// 舵轮小车控制器类
    /// </summary>
    public class SteerWheelRemote<T> : BasicRemote<T> where T : SteerWheelCartDefinition
    {
        public sealed override void ChassisOperation()
        {
            var th = -SpeedPad.x * 90;
            var v = SpeedPad.y * SpeedThreshold.val;
            cart.Chassis.SendSteerMotion(v, th, TimeSpan.FromMilliseconds(interval));
            statusText = $"v={v:0.00},th={th:0.0}";
        }
    }
}
