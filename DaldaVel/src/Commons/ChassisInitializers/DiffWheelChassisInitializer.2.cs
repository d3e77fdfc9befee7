/*
 * Loads a differential-drive chassis config from ../chassis.json, writing a default file first if
 * none exists, and applies it to a DifferentialChassis. The constructor always reads the config
 * back from disk, so the file's values win over the defaults in code. Initialize prints the
 * settings and copies four motion limits onto the chassis. It then pairs the Left and Right wheel
 * positions with the caller's speed write and read delegates, and calls chassis.Initialize last.
 */
using System;
using System.IO;
using System.Linq;
using CommonUsage.Chassis;
using Newtonsoft.Json;

namespace DaldaVel.Commons.ChassisInitializers;

public class DiffWheelChassisInitializer
{
    private readonly DiffWheelChassisConfig _config;

    public DiffWheelChassisInitializer()
    {
        // The path is relative to the process working directory, so launching from a different
        // folder creates or reads a different file.
        if (!File.Exists("../chassis.json"))
        {
            _config = new DiffWheelChassisConfig
            {
                MaxSpeed = 2f,
                AccPerSecond = 1f,
                DeAccPerSecond = 1f,
                MinTurnSpeedFac = 0.25f,
                WheelConfig = new()
                {
                    { "Left", new(0f, 300f) },
                    { "Right", new(0f, -300f) }
                }
            };
            File.WriteAllText("../chassis.json", JsonConvert.SerializeObject(_config, Formatting.Indented));
        }

        _config = JsonConvert.DeserializeObject<DiffWheelChassisConfig>(File.ReadAllText("../chassis.json"));
    }

    public void Initialize(DifferentialChassis chassis, Action<float> writeLeftSpeed, Func<float> readLeftSpeed,
        Action<float> writeRightSpeed, Func<float> readRightSpeed)
    {
        // Actively report the config for the chassis
        Console.WriteLine("Chassis Config:\n" +
                          $"MaxSpeed:{_config.MaxSpeed}\n" +
                          $"AccPerSecond:{_config.AccPerSecond}\n" +
                          $"DeAccPerSecond:{_config.DeAccPerSecond}\n" +
                          $"MinTurnSpeedFac:{_config.MinTurnSpeedFac}");
        Console.WriteLine("Wheel layout:\n" +
                          string.Join("\n",
                              _config.WheelConfig.Select(kvp => $"{kvp.Key} wheel, at ({kvp.Value.Position.X},{kvp.Value.Position.Y}), "))
        );
        
        
        chassis.MaxSpeed = _config.MaxSpeed;
        chassis.AccPerSecond = _config.AccPerSecond;
        chassis.DeAccPerSecond = _config.DeAccPerSecond;
        chassis.MinTurnSpeedFac = _config.MinTurnSpeedFac;
        // First throws InvalidOperationException if no entry has the key "Left" or "Right", so the
        // file must name both wheels; any other keys are printed above but ignored here.
        chassis.SetLeftRightWheels(
            new(_config.WheelConfig.First(w => w.Key == "Left").Value.Position, writeLeftSpeed, readLeftSpeed),
            new(_config.WheelConfig.First(w => w.Key == "Right").Value.Position, writeRightSpeed, readRightSpeed)
        );
        chassis.Initialize();
    }
}
