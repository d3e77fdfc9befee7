/*
 * Shared chassis motion settings; the field initializers act as defaults whenever deserialized
 * JSON omits a field.
 */
namespace DaldaVel.Commons.ChassisInitializers;

internal class CommonChassisConfig
{
    public float MaxSpeed = 1f;

    public float AccPerSecond = 0.3f;
    public float DeAccPerSecond = 0.5f;

    public float MinTurnSpeedFac = 0.25f;
    
    public float GcpThetaPerSecond = 10f;
}
