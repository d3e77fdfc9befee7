/*
 * Extends the shared motion settings with wheels looked up by name, each placed by a 2D position
 * built from its x and y arguments.
 */
using System.Collections.Generic;
using System.Numerics;

namespace DaldaVel.Commons.ChassisInitializers;

internal class DiffWheelChassisConfig : CommonChassisConfig
{
    public Dictionary<string, DiffWheelConfig> WheelConfig;
}

internal class DiffWheelConfig
{
    public Vector2 Position;

    public DiffWheelConfig(float x, float y)
    {
        Position = new Vector2(x, y);
    }
}
