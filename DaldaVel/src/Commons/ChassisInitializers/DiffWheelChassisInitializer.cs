/*
 * Loads chassis settings from ../chassis.json, relative to the working directory, and applies them
 * to a DifferentialChassis. Construction reads that file, first writing a default two-wheel layout
 * if it is absent. Initialize then prints the settings and copies the four speed values. It builds
 * the left and right Wheel objects from the "Left" and "Right" entries with the caller's speed
 * delegates, and calls chassis.Initialize last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;
using CommonUsage.Chassis;

namespace DaldaVel.Commons.ChassisInitializers
{
    /// <summary>
    /// 底盘初始化通用配置
    /// </summary>
    class CommonChassisConfig
    {
        /// <summary>
        /// 最大速度，单位个/s
        /// </summary>
        public float MaxSpeed = 1f;

        /// <summary>
        /// 每秒加速度，单位个/s
        /// </summary>
        public float AccPerSecond = 0.3f;

        /// <summary>
        /// 每秒减速度，单位个/s
        /// </summary>
        public float DeAccPerSecond = 0.5f;

        /// <summary>
        /// 最小转弯速度比值
        /// </summary>
        public float MinTurnSpeedFac = 0.25f;
    }

    /// <summary>
    /// 单个差速轮的配置
    /// </summary>
    class DiffWheelConfig
    {
        /// <summary>
        /// 轮子位置
        /// </summary>
        public Vector2 Position;

        /// <summary>
        /// Builds Position from the two coordinates, e.g. (0,300) for the default left wheel and
        /// (0,-300) for the right.
        /// </summary>
        public DiffWheelConfig(float x, float y) { Position = new Vector2(x, y); }
    }

    /// <summary>
    /// Per-wheel settings for a steerable wheel, with an angle range in degrees and a software
    /// margin. The constructors set only position, range and margin, so WheelDistance stays 0 and
    /// IsDiffWheel false unless something else assigns them.
    /// </summary>
    internal class SteerWheelConfig
    {
        /// <summary>
        /// 轮子位置
        /// </summary>
        public Vector2 Position;

        /// <summary>
        /// 轮间距（两个轮子固定时必须要设置）
        /// </summary>
        public float WheelDistance;

        /// <summary>
        /// 转弯角度下限，单位度，向左转
        /// </summary>
        public float AngleLowerLimit;

        /// <summary>
        /// 转弯角度上限，单位度，向右转
        /// </summary>
        public float AngleUpperLimit;

        /// <summary>
        /// 使用软件限制的角度（相对机械限制）
        /// </summary>
        public float AngleLimitMarginDeg = 15;

        /// <summary>
        /// 是否有搭配的差速轮（没有则默认为0）
        /// </summary>
        public bool IsDiffWheel;

        /// <summary>
        /// Leaves every field at its initializer or default value, so the margin is 15 and the
        /// position is (0,0).
        /// </summary>
        public SteerWheelConfig() { }

        public SteerWheelConfig(float x, float y, float angleLowerLimit, float angleUpperLimit, float angleLimitMarginDeg = 15)
        {
            Position = new Vector2(x, y);
            AngleLowerLimit = angleLowerLimit;
            AngleUpperLimit = angleUpperLimit;
            AngleLimitMarginDeg = angleLimitMarginDeg;
        }
    }

    /// <summary>
    /// 底盘的JSON配置文件初始化器
    /// </summary>
    public class DiffWheelChassisInitializer
    {
        /// <summary>
        /// 底盘配置
        /// </summary>
        readonly DiffWheelChassisConfig _config;

        /// <summary>
        /// The readonly field may be assigned twice because both assignments are inside the
        /// constructor; the second one always wins.
        /// </summary>
        public DiffWheelChassisInitializer()
        {
            if (!File.Exists("../chassis.json"))
            {
                _config = new DiffWheelChassisConfig
                {
                    MaxSpeed = 2,
                    AccPerSecond = 1,
                    DeAccPerSecond = 1,
                    MinTurnSpeedFac = 0.25f,
                    WheelConfig = new Dictionary<string, DiffWheelConfig>{
                            { "Left", new DiffWheelConfig(0,300) },
                            { "Right", new DiffWheelConfig(0,-300) }
                        }
                };
                // Writes the defaults as indented JSON so the file exists for the read below and
                // can be edited for later runs.
                File.WriteAllText("../chassis.json", JsonConvert.SerializeObject(_config, Formatting.Indented));
            }

            // Deserializes from the file in both cases, so a freshly written default takes the
            // same path as an edited file; malformed JSON throws out of the constructor.
            _config = JsonConvert.DeserializeObject<DiffWheelChassisConfig>(File.ReadAllText("../chassis.json"));
        }

        public void Initialize(
            DifferentialChassis chassis,
            Action<float> writeLeftSpeed,
            Func<float> readLeftSpeed,
            Action<float> writeRightSpeed,
            Func<float> readRightSpeed
        )
        {
            Console.WriteLine(
                $"Chassis Config:\n" +
                $"MaxSpeed:{_config.MaxSpeed}\n" +
                $"AccPerSecond:{_config.AccPerSecond}\n" +
                $"DeAccPerSecond:{_config.DeAccPerSecond}\n" +
                $"MinTurnSpeedFac:{_config.MinTurnSpeedFac}"
            );
            // Each entry ends with a comma and space, e.g. "Left wheel, at (0,300), ".
            Console.WriteLine(
                "Wheel layout:\n" +
                string.Join("\n", _config.WheelConfig.Select(kvp =>
                    $"{kvp.Key} wheel, at ({kvp.Value.Position.X},{kvp.Value.Position.Y}), "
                ))
            );

            chassis.MaxSpeed = _config.MaxSpeed;
            chassis.AccPerSecond = _config.AccPerSecond;
            chassis.DeAccPerSecond = _config.DeAccPerSecond;
            chassis.MinTurnSpeedFac = _config.MinTurnSpeedFac;
            // First throws InvalidOperationException if the dictionary has no "Left" or "Right"
            // key, matched case-sensitively; other keys are printed above but ignored here.
            chassis.SetLeftRightWheels(
                new Wheel(
                    _config.WheelConfig.First(w => w.Key == "Left").Value.Position,
                    writeLeftSpeed,
                    readLeftSpeed
                ),
                new Wheel(
                    _config.WheelConfig.First(w => w.Key == "Right").Value.Position,
                    writeRightSpeed,
                    readRightSpeed
                )
            );
            // Called last, after every speed setting and both wheels have been assigned.
            chassis.Initialize();
        }
    }

    /// <summary>
    /// 差轮底盘配置
    /// </summary>
    class DiffWheelChassisConfig : CommonChassisConfig
    {
        /// <summary>
        /// 轮子配置
        /// </summary>
        public Dictionary<string, DiffWheelConfig> WheelConfig;
    }
}
