/*
 * Loads a single-steer-wheel chassis configuration from ../chassis.json, writing a default when
 * the file is absent. Initialize copies it onto a SingleSteerChassis, sets one SteerWheel wired to
 * the given delegates, and then calls the chassis' Initialize.
 */
using CommonUsage.Chassis;
using Newtonsoft.Json;
using System;
using System.IO;

namespace DaldaVel.Commons.ChassisInitializers
{
    class SteerWheelChassisInitializer
    {
        private readonly SteerWheelChassisConfig _config;

        public SteerWheelChassisInitializer()
        {
            if (File.Exists("../chassis.json") == false)
            {
                _config = new SteerWheelChassisConfig
                {
                    MaxSpeed = 1f,
                    AccPerSecond = 0.3f,
                    DeAccPerSecond = 0.5f,
                    MinTurnSpeedFac = 0.25f,
                    WheelConfig = new SteerWheelConfig(1000, 0, -90, 90, 15f)
                };
                // Written only when the file is missing; the value is then re-read below, so
                // _config always reflects the file.
                File.WriteAllText("../chassis.json", JsonConvert.SerializeObject(_config, Formatting.Indented));
            }
            _config = JsonConvert.DeserializeObject<SteerWheelChassisConfig>(File.ReadAllText("../chassis.json"));
        }

        public void Initialize(SingleSteerChassis chassis,
            Action<float> writeSpeed, Func<float> readSpeed, Action<float> writeAngle, Func<float> readAngle)
        {
            Console.WriteLine(
"Chassis Config:\n" + 
$"MaxSpeed:{_config.MaxSpeed}\n" +
$"AccPerSecond:{_config.AccPerSecond}\n" +
$"DeAccPerSecond:{_config.DeAccPerSecond}\n" + 
$"MinTurnSpeedFac:{_config.MinTurnSpeedFac}"
                );
            Console.WriteLine(
                "Wheel layout:" +
                $"single wheel at ({_config.WheelConfig.Position.X},{_config.WheelConfig.Position.Y}), " +
                $"angle range from {_config.WheelConfig.AngleLowerLimit} to {_config.WheelConfig.AngleUpperLimit}");
            chassis.MaxSpeed = _config.MaxSpeed;
            chassis.AccPerSecond = _config.AccPerSecond;
            chassis.DeAccPerSecond = _config.DeAccPerSecond;
            chassis.MinTurnSpeedFac = _config.MinTurnSpeedFac;
            // The angle margin passed here is fixed at 15, not taken from the config file.
            chassis.SetSteerWheel(new SteerWheel(_config.WheelConfig.Position,
                _config.WheelConfig.AngleLowerLimit, _config.WheelConfig.AngleUpperLimit, writeSpeed, readSpeed, writeAngle, readAngle, 15f));
            // These two lines replace the acceleration values copied from the config: with
            // MaxSpeed 1 the chassis gets 0.5 and 1, whatever AccPerSecond and DeAccPerSecond say
            // in the file.
            chassis.AccPerSecond = chassis.MaxSpeed / 2;
            chassis.DeAccPerSecond = chassis.MaxSpeed;
            chassis.Initialize();
        }
    }


    class SteerWheelChassisConfig : CommonChassisConfig
    {
        public SteerWheelConfig WheelConfig;
    }
}
