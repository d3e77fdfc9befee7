/*
 * Loads a multi-wheel chassis configuration from ../chassis.json, relative to the working
 * directory, and writes a four-corner default there when the file is missing. Initialize prints
 * the settings and copies the speed and turning values onto a MultiWheelChassis. It then adds one
 * wheel per recognised corner key, wired to that corner's read and write delegates, and finally
 * calls the chassis' own Initialize. SteerWheelChassisInitializer uses the same path, so a file
 * written by one is read by the other in its own shape.
 */
using CommonUsage.Chassis;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace DaldaVel.Commons.ChassisInitializers
{
    class MultiWheelChassisInitializer
    {
        private readonly MultiWheelChassisConfig _config;

        public MultiWheelChassisInitializer()
        {
            // The default is written only when no file exists; an existing file is never
            // overwritten, even if it lacks fields.
            if (File.Exists("../chassis.json") == false)
            {
                // Default layout: four steer wheels at the corners, mirrored by sign at ±750 and
                // ±500, each given the same -120, 120 and 15f arguments.
                _config = new MultiWheelChassisConfig
                {
                    MaxSpeed = 1f,
                    AccPerSecond = 0.3f,
                    DeAccPerSecond = 0.5f,
                    MinTurnSpeedFac = 0.25f,
                    MinimumTurningAngleForAckermann = 60f,
                    ControlPointRadius = 500f,
                    WheelConfig = new System.Collections.Generic.Dictionary<string, SteerWheelConfig>
                    {
                        ["LeftFront"] = new SteerWheelConfig(750, 500, -120, 120, 15f),
                        ["LeftRear"] = new SteerWheelConfig(-750, 500, -120, 120, 15f),
                        ["RightFront"] = new SteerWheelConfig(750, -500, -120, 120, 15f),
                        ["RightRear"] = new SteerWheelConfig(-750, -500, -120, 120, 15f),
                    }
                };
                File.WriteAllText("../chassis.json", JsonConvert.SerializeObject(_config, Formatting.Indented));
            }
            // The config is always re-read from disk, so even a freshly written default goes
            // through the JSON round trip and _config reflects the file; fields absent from the
            // file keep their initializer values, such as 60 and 500 below.
            _config = JsonConvert.DeserializeObject<MultiWheelChassisConfig>(File.ReadAllText("../chassis.json"));
        }

        /// <summary>
        /// Each corner has a speed writer and reader and an angle writer and reader; the optional
        /// per-corner left and right speed writers are used only when that corner's config sets
        /// IsDiffWheel, and stay null if not supplied.
        /// </summary>
        public void Initialize(
            MultiWheelChassis chassis,
            Action<float> writeSpeedLeftFront, Func<float> readSpeedLeftFront, Action<float> writeAngleLeftFront, Func<float> readAngleLeftFront,
            Action<float> writeSpeedLeftRear, Func<float> readSpeedLeftRear, Action<float> writeAngleLeftRear, Func<float> readAngleLeftRear,
            Action<float> writeSpeedRightFront, Func<float> readSpeedRightFront, Action<float> writeAngleRightFront, Func<float> readAngleRightFront,
            Action<float> writeSpeedRightRear, Func<float> readSpeedRightRear, Action<float> writeAngleRightRear, Func<float> readAngleRightRear,
            Action<float> writeSpeedLeftFrontLeft = null,
            Action<float> writeSpeedLeftFrontRight = null,
            Action<float> writeSpeedRightFrontLeft = null,
            Action<float> writeSpeedRightFrontRight = null,

            Action<float> writeSpeedLeftRearLeft = null,
            Action<float> writeSpeedLeftRearRight = null,
            Action<float> writeSpeedRightRearLeft = null,
            Action<float> writeSpeedRightRearRight = null
        )
        {
            Console.WriteLine(
"Chassis Config:\n" +
$"MaxSpeed:{_config.MaxSpeed}\n" +
$"AccPerSecond:{_config.AccPerSecond}\n" +
$"DeAccPerSecond:{_config.DeAccPerSecond}\n" +
$"MinTurnSpeedFac:{_config.MinTurnSpeedFac}\n" +
$"MinimumTurningAngleForAckermann:{_config.MinimumTurningAngleForAckermann}\n" +
$"ControlPointRadius:{_config.ControlPointRadius}"
                    );
            // WheelConfig must be present in the file, since Select is called on it directly here.
            Console.WriteLine("Wheel layout:\n" + string.Join(
                "\n",
                _config.WheelConfig.Select(kvp =>
                    $"{kvp.Key} wheel, at ({kvp.Value.Position.X},{kvp.Value.Position.Y}), " +
                    $"angle range from {kvp.Value.AngleLowerLimit} to {kvp.Value.AngleUpperLimit}, " +
                    $"margin {kvp.Value.AngleLimitMarginDeg}")
                    ), "chassis-layout");
            // The chassis takes its speed, acceleration, turning and control-point values straight
            // from the file, with no range checks.
            chassis.MaxSpeed = _config.MaxSpeed;
            chassis.AccPerSecond = _config.AccPerSecond;
            chassis.DeAccPerSecond = _config.DeAccPerSecond;
            chassis.MinTurnSpeedFac = _config.MinTurnSpeedFac;
            chassis.MinimumTurningAngleForAckermann = _config.MinimumTurningAngleForAckermann;
            chassis.ControlPointRadius = _config.ControlPointRadius;
            // Keys are compared exactly and case-sensitively; unknown keys are skipped, a missing
            // corner adds no wheel, and wheels are added in the dictionary's enumeration order.
            foreach (var kvp in _config.WheelConfig)
            {
                if (kvp.Key == "LeftFront")
                {
                    // A plain corner becomes a SteerWheel; a differential corner becomes a
                    // DiffSteerWheel that also takes WheelDistance and the corner's left and right
                    // speed writers. The other three corners follow the same pattern.
                    if (kvp.Value.IsDiffWheel == false)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedLeftFront, readSpeedLeftFront, writeAngleLeftFront, readAngleLeftFront, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedLeftFront, readSpeedLeftFront, writeAngleLeftFront, readAngleLeftFront,
                            writeSpeedLeftFrontLeft, writeSpeedLeftFrontRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
                else if (kvp.Key == "LeftRear")
                {
                    if (kvp.Value.IsDiffWheel == false)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedLeftRear, readSpeedLeftRear, writeAngleLeftRear, readAngleLeftRear, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedLeftRear, readSpeedLeftRear, writeAngleLeftRear, readAngleLeftRear,
                            writeSpeedLeftRearLeft, writeSpeedLeftRearRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
                else if (kvp.Key == "RightFront")
                {
                    if (kvp.Value.IsDiffWheel == false)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedRightFront, readSpeedRightFront, writeAngleRightFront, readAngleRightFront, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedRightFront, readSpeedRightFront, writeAngleRightFront, readAngleRightFront,
                            writeSpeedRightFrontLeft, writeSpeedRightFrontRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
                else if (kvp.Key == "RightRear")
                {
                    if (kvp.Value.IsDiffWheel == false)
                    {
                        chassis.AddWheel(new SteerWheel(kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedRightRear, readSpeedRightRear, writeAngleRightRear, readAngleRightRear, kvp.Value.AngleLimitMarginDeg));
                    }
                    else
                    {
                        chassis.AddWheel(new DiffSteerWheel(kvp.Value.WheelDistance, kvp.Value.Position, kvp.Value.AngleLowerLimit, kvp.Value.AngleUpperLimit,
                            writeSpeedRightRear, readSpeedRightRear, writeAngleRightRear, readAngleRightRear,
                            writeSpeedRightRearLeft, writeSpeedRightRearRight, kvp.Value.AngleLimitMarginDeg));
                    }
                }
            }
            // Runs only after every configured wheel has been added.
            chassis.Initialize();
        }
    }

    /// <summary>
    /// Wheel map keyed by corner name, plus two multi-wheel settings; the shared speed settings
    /// come from CommonChassisConfig.
    /// </summary>
    class MultiWheelChassisConfig : CommonChassisConfig
    {
        public System.Collections.Generic.Dictionary<string, SteerWheelConfig> WheelConfig;
        public float MinimumTurningAngleForAckermann = 60f;
        public float ControlPointRadius = 500;
    }
}
