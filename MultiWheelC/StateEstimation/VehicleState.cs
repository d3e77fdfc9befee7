/*
 * Immutable state snapshot: timestamp, world pose with normalized yaw, and world and body twists,
 * all checked at construction.
 */
using GallaZa.Shared;

namespace MultiWheelC.StateEstimation;

/// <summary>
/// 控制器使用的车辆平面状态。
/// </summary>
/// <remarks>
/// 车体坐标系速度是同一瞬时刚体上同一点的世界速度按当前航向旋转得到。
/// yaw、omega 均为右手坐标系、逆时针为正。
/// </remarks>
public readonly struct VehicleState
{
    public VehicleState(
        double sampleTimestampSeconds,
        Pose2D poseInWorld,
        Twist2D twistInWorld,
        bool hasValidVelocityEstimate)
    {
        #pragma warning disable S1244
        NumericGuard.EnsureFiniteNonNegative(
            sampleTimestampSeconds,
            nameof(sampleTimestampSeconds));
        NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
        NumericGuard.EnsureFinite(twistInWorld, nameof(twistInWorld));

        SampleTimestampSeconds = sampleTimestampSeconds;
        PoseInWorld = new Pose2D(
            poseInWorld.XMeters,
            poseInWorld.YMeters,
            AngleMath.NormalizeRadians(poseInWorld.YawRadians));
        HasValidVelocityEstimate = hasValidVelocityEstimate;
        // An invalid estimate forces the twist to zero, so both world and body twists read zero
        // whatever was passed in.
        TwistInWorld = hasValidVelocityEstimate ? twistInWorld : Twist2D.Zero;

        // The body twist applies the inverse of the normalized pose to the world twist at the same
        // point, so it is computed once here and stays consistent with PoseInWorld.
        Pose2D worldToBody = FrameTransform2D.Inverse(PoseInWorld);
        TwistInBody = FrameTransform2D.TransformTwistAtSamePoint(
            worldToBody,
            TwistInWorld);
        #pragma warning restore S1244
    }

    public double SampleTimestampSeconds { get; }
    public Pose2D PoseInWorld { get; }
    public Twist2D TwistInWorld { get; }
    public Twist2D TwistInBody { get; }
    public bool HasValidVelocityEstimate { get; }
}
