/*
 * Keeps the cart's battery values current each cycle, either by simulating state of charge in
 * ghost mode or by reading the real battery through the component adapter. The simulation scales
 * by the time since the previous cycle, which _lastUpdateTime tracks.
 */
using System;
using CartActivator;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicBatteryRoutine<T> : LadderLogic<T> where T : BasicCartDefinition
    {
        DateTime _lastUpdateTime = DateTime.Now;

        /// <summary>
        /// Returns 0, so simulated drain depends only on GhostTimeBatteryFac.
        /// </summary>
        public float GhostBatteryMotorConsumption()
        {
            //模拟放电消耗
            return 0;
        }

        /// <summary>
        /// Refreshes the adapter first, then copies SOC, voltage and current onto the cart;
        /// overridable for other battery sources.
        /// </summary>
        public virtual void ReadBatterMessage()
        {
            cart.ComponentAdapter.ReadBatteryMessage();
            cart.Soc = cart.ComponentAdapter.ReadBatterySoc();
            cart.Voltage = cart.ComponentAdapter.ReadBatteryVoltage();
            cart.ElectricCurrent = cart.ComponentAdapter.ReadBatteryCurrent();
        }

        public override void Operation(int iteration)
        {
            if(cart.GhostMode)
            {
                if (cart.GhostEnableSimBattery)
                {
                    if (!cart.ChargePort)
                    {
                        float deltaTimeSeconds = (float)(DateTime.Now - _lastUpdateTime).TotalSeconds;
                        // Drops by elapsed seconds divided by GhostTimeBatteryFac, floored at 0;
                        // e.g. factor 60 and 0.6 s elapsed lowers Soc by 0.01.
                        cart.Soc = Math.Max(0, cart.Soc - deltaTimeSeconds * (1 / cart.GhostTimeBatteryFac + GhostBatteryMotorConsumption()));
                    }
                    else if (cart.ChargePort)
                    {
                        float deltaTimeSeconds = (float)(DateTime.Now - _lastUpdateTime).TotalSeconds;
                        // Charging runs at ten times the drain rate and is capped at 100; with
                        // factor 60 and 0.6 s, Soc rises by 0.1.
                        cart.Soc = Math.Min(100, cart.Soc + deltaTimeSeconds * (1 / cart.GhostTimeBatteryFac + GhostBatteryMotorConsumption()) * 10); 
                    }
                }
            }
            else
            {
                // Returning here also skips the timestamp update below.
                while (cart.State == -1)
                    return;
                ReadBatterMessage();
            }
            
            _lastUpdateTime = DateTime.Now;
        }
    }
}
