/*
 * Sets up a single-steer-wheel chassis using the same load-or-create pattern for ../chassis.json:
 * write a default if the file is absent, then read it back. Initialize logs the values, copies the
 * limits, installs one SteerWheel bound to the caller's delegates and calls chassis.Initialize.
 */
using System;
using System.Linq;
using CommonUsage.Chassis;

namespace DaldaVel.Commons.ChassisInitializers
{
    class SteerWheelChassisInitializer
    {
        private readonly SteerWheelChassisConfig _config;

        public SteerWheelChassisInitializer()
        {
            // Both initializers use this same file name, so the file found here must have this
            // class's shape, with a single WheelConfig object rather than a map.
            if (!System.IO.File.Exists($"../chassis.json"))
            {
                _config = new SteerWheelChassisConfig
                {
                    MaxSpeed = 1.0f,
                    AccPerSecond = 0.3f,
                    DeAccPerSecond = 0.5f,
                    MinTurnSpeedFac = 0.25f,
                    WheelConfig = new SteerWheelConfig(1000, 0, -90, 90, 15)
                };
                System.IO.File.WriteAllText($"../chassis.json", Newtonsoft.Json.JsonConvert.SerializeObject(_config, Newtonsoft.Json.Formatting.Indented));
            }

            _config = Newtonsoft.Json.JsonConvert.DeserializeObject<SteerWheelChassisConfig>(System.IO.File.ReadAllText($"../chassis.json"));
        }


        public void Initialize(SingleSteerChassis chassis, Action<float> writeSpeed, Func<float> readSpeed, Action<float> writeAngle, Func<float> readAngle)
        {
            Console.WriteLine("Chassis Config:\n" +
            $"MaxSpeed:{_config.MaxSpeed}\n" +
            $"AccPerSecond:{_config.AccPerSecond}\n" +
            $"DeAccPerSecond:{_config.DeAccPerSecond}\n" +
            $"MinTurnSpeedFac:{_config.MinTurnSpeedFac}");
            Console.WriteLine($"Wheel layout:single wheel at ({_config.WheelConfig.Position.X},{_config.WheelConfig.Position.Y}), " +
            $"angle range from {_config.WheelConfig.AngleLowerLimit} to {_config.WheelConfig.AngleUpperLimit}");


            chassis.MaxSpeed = _config.MaxSpeed;
            chassis.AccPerSecond = _config.AccPerSecond;
            chassis.DeAccPerSecond = _config.DeAccPerSecond;
            chassis.MinTurnSpeedFac = _config.MinTurnSpeedFac;

            // The margin argument is always 15 here, whatever the file says.
            chassis.SetSteerWheel(new SteerWheel(_config.WheelConfig.Position, _config.WheelConfig.AngleLowerLimit, _config.WheelConfig.AngleUpperLimit,
            writeSpeed, readSpeed, writeAngle, readAngle, 15));

            // These overwrite the file's acceleration values with ones derived from MaxSpeed.
            // Example: MaxSpeed 1.0 gives 0.5 and 1.0 in place of the default 0.3 and 0.5.
            chassis.AccPerSecond = chassis.MaxSpeed / 2;
            chassis.DeAccPerSecond = chassis.MaxSpeed;


            // Runs after the wheel is set and the rates are final.
            chassis.Initialize();
        }
    }

    class SteerWheelChassisConfig : CommonChassisConfig
    {
        public SteerWheelConfig WheelConfig;
    }
}
