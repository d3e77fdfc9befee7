/*
 * Builds the parking state provider: a Detour-based provider with its own velocity estimator,
 * wrapped together with the chassis in a WheelFeedbackVehicleStateProvider. Every threshold comes
 * from PilotConfig, and settings given in degrees are converted to radians here because
 * DetourVehicleStateProvider takes radians.
 */
using CommonUsage.Chassis;
using GallaZa.Shared;
using DaldaVel.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC.StateEstimation;

public static class ParkingVehicleStateProviderFactory
{
    /// <summary>
    /// 按比赛配置组装车辆状态提供器。
    /// </summary>
    public static WheelFeedbackVehicleStateProvider Create(MultiWheelChassis chassis)
    {
        // Uses the static Conf of the pilot definition; the explicit overload lets a caller pass
        // its own config.
        return Create(
            chassis,
            MultiWheelPilotDefinition<PilotConfig, PilotDefinition>.Conf);
    }

    /// <summary>
    /// 用显式配置组装车辆状态提供器，便于离线回归测试。
    /// </summary>
    public static WheelFeedbackVehicleStateProvider Create(
        MultiWheelChassis chassis,
        PilotConfig config)
    {
        // Both arguments are checked before anything is built; bad numeric settings surface from
        // the constructors that receive them.
        if (chassis is null) throw new System.ArgumentNullException(nameof(chassis));
        if (config is null) throw new System.ArgumentNullException(nameof(config));

        var detourVelocityEstimator = new VelocityEstimator2D(
            linearFilterTimeConstantSeconds: config.ParkingDetourLinearVelocityFilterSeconds,
            angularFilterTimeConstantSeconds: config.ParkingDetourAngularVelocityFilterSeconds);

        var detourProvider = new DetourVehicleStateProvider(
            velocityEstimator: detourVelocityEstimator,
            maximumLinearSpeedMetersPerSecond: config.ParkingDetourMaximumLinearSpeed,
            maximumAngularSpeedRadiansPerSecond: AngleMath.DegreesToRadians(
                config.ParkingDetourMaximumAngularSpeedDegrees),
            positionJumpMarginMeters: config.ParkingDetourPositionJumpMargin,
            headingJumpMarginRadians: AngleMath.DegreesToRadians(
                config.ParkingDetourHeadingJumpMarginDegrees),
            velocityPositionResidualMeters:
                config.ParkingDetourVelocityPositionResidual,
            velocityHeadingResidualRadians: AngleMath.DegreesToRadians(
                config.ParkingDetourVelocityHeadingResidualDegrees),
            stationaryConfirmationSeconds:
                config.ParkingDetourStationaryConfirmationSeconds);
        // The wheel velocity filter constant is separate from the two Detour velocity filter
        // constants above.
        return new WheelFeedbackVehicleStateProvider(
            detourProvider,
            chassis,
            velocityFilterTimeConstantSeconds: config.ParkingWheelVelocityFilterSeconds);
    }
}
