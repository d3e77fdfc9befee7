/*
 * Maps the speed pad to a differential chassis command. Pad y scales linear speed, and negated pad
 * x scales rotation by ManualRotateSpeed. Both are multiplied by SpeedThreshold and sent along
 * with interval in milliseconds.
 */
using DaldaVel.Commons;
using System;
using CartActivator;
using static System.Math;


namespace DaldaVel.Medulla.Chassis.DiffWheel
{
    public class DiffWheelRemote<T> : BasicRemote<T> where T : DiffWheelCartDefinition
    {
        public override void ChassisOperation()
        {
            var linearSpeed = SpeedPad.y * SpeedThreshold.val;
            var angularSpeed = -SpeedPad.x * cart.ManualRotateSpeed * SpeedThreshold.val; // GamepadLeftJoyStick: 左/右

            cart.Chassis.SendSpeed(linearSpeed, angularSpeed, TimeSpan.FromMilliseconds(interval));
            statusText = string.Format("v={0:0.00},th={1:0.0}", linearSpeed, angularSpeed);
        }
    }
}
