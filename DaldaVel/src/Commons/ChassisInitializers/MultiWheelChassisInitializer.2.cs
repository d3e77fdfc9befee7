/*
 * Builds a four-wheel chassis from a layout read from ../chassis.json. The constructor first
 * writes a default layout to that file if it does not exist. Initialize copies the motion limits
 * onto the MultiWheelChassis and adds one wheel per known key, binding the caller's speed and
 * angle delegates by wheel name. It then calls chassis.Initialize. A wheel is a SteerWheel, or a
 * DiffSteerWheel when its config has IsDiffWheel set; diff wheels also take per-side speed
 * writers, which are null unless supplied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUsage.Chassis;

namespace DaldaVel.Commons.ChassisInitializers
{
    class MultiWheelChassisInitializer
    {
        private readonly MultiWheelChassisConfig _config;

        public MultiWheelChassisInitializer()
        {
            // The path is relative to the process's current directory, one level up.
            if (!System.IO.File.Exists($"../chassis.json"))
            {
                // Default layout: four wheels that differ only in the signs of their first two
                // arguments, all sharing bounds -120 and 120 and a final argument of 15.
                _config = new MultiWheelChassisConfig
                {
                    MaxSpeed = 1.0f,
                    AccPerSecond = 0.3f,
                    DeAccPerSecond = 0.5f,
                    MinTurnSpeedFac = 0.25f,
                    MinimumTurningAngleForAckermann = 60f,
                    ControlPointRadius = 500,
                    GcpThetaPerSecond = 10,
                    WheelConfig = new Dictionary<string, SteerWheelConfig>{
                        { "LeftFront", new SteerWheelConfig(750, 500, -85-35, 85+35, 15) },
                        { "LeftRear", new SteerWheelConfig(-750, 500, -85-35, 85+35, 15) },
                        { "RightFront", new SteerWheelConfig(750, -500, -85-35, 85+35, 15) },
                        { "RightRear", new SteerWheelConfig(-750, -500, -85-35, 85+35, 15) }
                    }
                };
                // The default is written and then read back below, so both branches end with the
                // configuration taken from the file.
                System.IO.File.WriteAllText("../chassis.json", Newtonsoft.Json.JsonConvert.SerializeObject(_config, Newtonsoft.Json.Formatting.Indented));
            }

            // Newtonsoft keeps field initializer values for properties missing from the JSON, so
            // an older file still gets 60 and 500 for the two multi-wheel fields. A missing
            // WheelConfig, however, stays null and makes Initialize throw when it lists the
            // wheels.
            _config = Newtonsoft.Json.JsonConvert.DeserializeObject<MultiWheelChassisConfig>(System.IO.File.ReadAllText($"../chassis.json"));
        }


        public void Initialize(MultiWheelChassis chassis,
            Action<float> writeSpeedLeftFront, Func<float> readSpeedLeftFront, Action<float> writeAngleLeftFront, Func<float> readAngleLeftFront,
            Action<float> writeSpeedLeftRear, Func<float> readSpeedLeftRear, Action<float> writeAngleLeftRear, Func<float> readAngleLeftRear,
            Action<float> writeSpeedRightFront, Func<float> readSpeedRightFront, Action<float> writeAngleRightFront, Func<float> readAngleRightFront,
            Action<float> writeSpeedRightRear, Func<float> readSpeedRightRear, Action<float> writeAngleRightRear, Func<float> readAngleRightRear,
            Action<float> writeSpeedLeftFrontLeft = null, Action<float> writeSpeedLeftFrontRight = null,
            Action<float> writeSpeedRightFrontLeft = null, Action<float> writeSpeedRightFrontRight = null,
            Action<float> writeSpeedLeftRearLeft = null, Action<float> writeSpeedLeftRearRight = null,
            Action<float> writeSpeedRightRearLeft = null, Action<float> writeSpeedRightRearRight = null)
        {
            System.Console.WriteLine("Chassis Config:\n" +
            $"MaxSpeed:{_config.MaxSpeed}\n" +
            $"AccPerSecond:{_config.AccPerSecond}\n" +
            $"DeAccPerSecond:{_config.DeAccPerSecond}\n" +
            $"MinTurnSpeedFac:{_config.MinTurnSpeedFac}\n" +
            $"MinimumTurningAngleForAckermann:{_config.MinimumTurningAngleForAckermann}\n" +
            $"ControlPointRadius:{_config.ControlPointRadius}");
            System.Console.WriteLine("Wheel layout:\n" +
            string.Join("\n", _config.WheelConfig.Select(kvp =>
                    $"{kvp.Key} wheel, at ({kvp.Value.Position.X},{kvp.Value.Position.Y}), " +
                    $"angle range from {kvp.Value.AngleLowerLimit} to {kvp.Value.AngleUpperLimit}, " +
                    $"margin {kvp.Value.AngleLimitMarginDeg}"
            )), "chassis-layout");


            // These limits are applied before any wheel is added.
            chassis.MaxSpeed = _config.MaxSpeed;
            chassis.AccPerSecond = _config.AccPerSecond;
            chassis.DeAccPerSecond = _config.DeAccPerSecond;
            chassis.MinTurnSpeedFac = _config.MinTurnSpeedFac;
            chassis.GcpThetaPerSecond = _config.GcpThetaPerSecond;
            chassis.MinimumTurningAngleForAckermann = _config.MinimumTurningAngleForAckermann;
            chassis.ControlPointRadius = _config.ControlPointRadius;

            // Wheels are added in the dictionary's enumeration order. Key matching is exact and
            // case-sensitive, so an unknown key is skipped silently and a missing name adds no
            // wheel.
            foreach (var kvp in _config.WheelConfig)
            {
                if (kvp.Key == "LeftFront")
                {
                    // Plain steer wheels take only the four main delegates and ignore the per-side
                    // writers.
                    if (!kvp.Value.IsDiffWheel)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedLeftFront, readSpeedLeftFront, writeAngleLeftFront, readAngleLeftFront, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        // A diff wheel also needs WheelDistance and the two side speed writers. If
                        // the caller did not supply those writers, null is passed.
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedLeftFront, readSpeedLeftFront, writeAngleLeftFront, readAngleLeftFront, writeSpeedLeftFrontLeft, writeSpeedLeftFrontRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
                else if (kvp.Key == "LeftRear")
                {
                    // The left-rear entry follows the same choice as left-front, with that wheel's
                    // own delegates.
                    if (!kvp.Value.IsDiffWheel)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedLeftRear, readSpeedLeftRear, writeAngleLeftRear, readAngleLeftRear, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedLeftRear, readSpeedLeftRear, writeAngleLeftRear, readAngleLeftRear, writeSpeedLeftRearLeft, writeSpeedLeftRearRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
                else if (kvp.Key == "RightFront")
                {
                    // The right-front entry uses the RightFront delegate set, including its side
                    // writers when it is a diff wheel.
                    if (!kvp.Value.IsDiffWheel)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedRightFront, readSpeedRightFront, writeAngleRightFront, readAngleRightFront, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedRightFront, readSpeedRightFront, writeAngleRightFront, readAngleRightFront, writeSpeedRightFrontLeft, writeSpeedRightFrontRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
                else if (kvp.Key == "RightRear")
                {
                    // The right-rear entry closes the four fixed names the loop accepts.
                    if (!kvp.Value.IsDiffWheel)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedRightRear, readSpeedRightRear, writeAngleRightRear, readAngleRightRear, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                        writeSpeedRightRear, readSpeedRightRear, writeAngleRightRear, readAngleRightRear, writeSpeedRightRearLeft, writeSpeedRightRearRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
            }

            // Called only after every configured wheel has been added.
            chassis.Initialize();
        }
    }

    /// <summary>
    /// Extends the shared chassis settings with a name-keyed wheel map and two multi-wheel settings
    /// whose initial values serve as defaults when the file omits them.
    /// </summary>
    class MultiWheelChassisConfig : CommonChassisConfig
    {
        public Dictionary<string, SteerWheelConfig> WheelConfig;
        public float MinimumTurningAngleForAckermann = 60f;
        public float ControlPointRadius = 500;
    }
}
