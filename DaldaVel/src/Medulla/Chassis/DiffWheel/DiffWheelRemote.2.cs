/*
 * Drives the differential chassis from the remote pad: pad y × SpeedThreshold is the linear speed
 * and negated pad x × ManualRotateSpeed × SpeedThreshold is the angular speed; both are sent with
 * the interval and shown in statusText.
 */
using System;

namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public class DiffWheelRemote<T> : BasicRemote<T> where T : DiffWheelCartDefinition
    {
        public override void ChassisOperation()
        {
            float speedValueX = SpeedPad.y * SpeedThreshold.val;
            float speedW = -SpeedPad.x * cart.ManualRotateSpeed * SpeedThreshold.val;
            cart.Chassis.SendSpeed(speedValueX, speedW, TimeSpan.FromMilliseconds(interval));
            statusText = $"v={speedValueX:0.00},th={speedW:0.0}";
        }
    }
}
