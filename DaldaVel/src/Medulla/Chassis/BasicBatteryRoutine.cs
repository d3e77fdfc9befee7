/*
 * Keeps cart.Soc current each pass: in ghost mode with simulation enabled it drains or charges
 * from elapsed time, otherwise it calls the overridable ReadBatterMessage.
 */
using System;
using CartActivator;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicBatteryRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {
        private DateTime _lastUpdateTime = DateTime.Now;

        public float GhostBatteryMotorConsumption()
        {
            return 0;
        }

        public virtual void ReadBatterMessage()
        {
            
        }

        public override void Operation(int iteration)
        {
            if (cart.GhostMode)
            {
                if (cart.GhostEnableSimBattery)
                {
                    if (!cart.ChargePort) // discharging
                    {
                        // Example: with a per-second rate of 0.5, 10 s lowers Soc by 5 here, while
                        // charging raises it by 50; both are clamped to 0–100.
                        var totalSec = (DateTime.Now - _lastUpdateTime).TotalSeconds;
                        cart.Soc = Math.Max(0, cart.Soc - (float)totalSec * (1 / cart.GhostTimeBatteryFac + GhostBatteryMotorConsumption()));
                    }
                    else if (cart.ChargePort) // charging
                    {
                        var totalSec = (DateTime.Now - _lastUpdateTime).TotalSeconds;
                        cart.Soc = Math.Min(100, cart.Soc + (float)totalSec * (1 / cart.GhostTimeBatteryFac + GhostBatteryMotorConsumption()) * 10);
                    }
                }
            }
            else // not a ghost
            {
                if (cart.State == -1)
                {
                    // Returning here leaves _lastUpdateTime unchanged.
                    return;
                }
                ReadBatterMessage();
            }

            // Reset on every other pass, including ghost passes with simulation off, so elapsed
            // time does not build up across them.
            _lastUpdateTime = DateTime.Now;
        }
    }
}
