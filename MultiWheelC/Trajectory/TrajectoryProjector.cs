/*
 * Finds the closest point on a Trajectory2D to a vehicle position by projecting onto each
 * candidate segment with a clamped perpendicular projection and keeping the smallest squared
 * distance. The full overload searches every segment; the windowed overload searches only around
 * the previous arc length and, on distance ties, prefers the candidate whose arc length is nearest
 * the previous one. BuildProjection turns the winning segment and ratio into a
 * TrajectoryProjection with lateral error, heading error and remaining distance. Only vehicle x
 * and y drive the search; yaw only enters the heading error.
 */
using GallaZa.Shared;

namespace MultiWheelC.Trajectory;

public static class TrajectoryProjector
{
    // 两个投影线段在同一路径点相交时可能给出相同的数学投影；这是几何事实，不是调参猜测。
#pragma warning disable S1244
    private const double DistanceTieToleranceSquaredMeters = 1.0e-12;
#pragma warning restore S1244

    /// <summary>
    /// 将车辆位置投影到整条轨迹上距离最近的位置。
    /// </summary>
    public static TrajectoryProjection Project(
        Trajectory2D trajectory,
        GallaZa.Shared.Pose2D vehiclePoseInWorld)
    {
        ValidateProjectionInput(trajectory, vehiclePoseInWorld, nameof(vehiclePoseInWorld));
        // With no preferred arc length the tie branch never applies, so among equally close
        // candidates the earliest segment wins.
        return ProjectRange(
            trajectory,
            vehiclePoseInWorld,
            firstSegmentStartIndex: 0,
            lastSegmentStartIndex: trajectory.Count - 2,
            preferredArcLengthMeters: null);
    }

    /// <summary>
    /// 在上次弧长附近的搜索窗口内投影车辆位置，距离相同时偏向更接近上次弧长的位置。
    /// </summary>
    /// <param name="trajectory">待投影的已验证控制器轨迹。</param>
    /// <param name="vehiclePoseInWorld">世界坐标系中的二维车辆位置。</param>
    /// <param name="previousArcLengthMeters">上一周期选取的轨迹弧长。</param>
    /// <param name="maximumBackwardSearchDistanceMeters">允许搜索的最大后退弧长偏差。</param>
    /// <param name="maximumForwardSearchDistanceMeters">允许搜索的最大前进弧长偏差。</param>
    /// <returns>由距离最短的逻辑轨迹线段投影得到的结果。</returns>
    public static TrajectoryProjection Project(
        Trajectory2D trajectory,
        GallaZa.Shared.Pose2D vehiclePoseInWorld,
        double previousArcLengthMeters,
        double maximumBackwardSearchDistanceMeters,
        double maximumForwardSearchDistanceMeters)
    {
        ValidateProjectionInput(trajectory, vehiclePoseInWorld, nameof(vehiclePoseInWorld));
        GallaZa.Shared.NumericGuard.EnsureFiniteNonNegative(
            previousArcLengthMeters,
            nameof(previousArcLengthMeters));
        GallaZa.Shared.NumericGuard.EnsureFiniteNonNegative(
            maximumBackwardSearchDistanceMeters,
            nameof(maximumBackwardSearchDistanceMeters));
        GallaZa.Shared.NumericGuard.EnsureFinitePositive(
            maximumForwardSearchDistanceMeters,
            nameof(maximumForwardSearchDistanceMeters));

        // The previous arc length must lie within [0, total]; negatives are already rejected by
        // the check above.
        if (previousArcLengthMeters > trajectory.TotalLengthMeters)
        {
            throw new System.ArgumentOutOfRangeException(
                nameof(previousArcLengthMeters),
                "上次投影弧长不能超过轨迹总长度。");
        }

        // Total 10 m, previous 3 m, backward 0.5 m and forward 2 m give the window [2.5, 5] m;
        // both ends become segment start indices, so the whole segments containing them are
        // searched.
        double firstArcLengthMeters = System.Math.Max(
            0.0,
            previousArcLengthMeters - maximumBackwardSearchDistanceMeters);
        double lastArcLengthMeters = System.Math.Min(
            trajectory.TotalLengthMeters,
            previousArcLengthMeters + maximumForwardSearchDistanceMeters);

        // The window start never exceeds its end and FindSegmentStartIndex is monotonic, so the
        // first index is never above the last and ProjectRange tests at least one segment.
        int firstSegmentStartIndex = trajectory.FindSegmentStartIndex(firstArcLengthMeters);
        int lastSegmentStartIndex = trajectory.FindSegmentStartIndex(lastArcLengthMeters);

        return ProjectRange(
            trajectory,
            vehiclePoseInWorld,
            firstSegmentStartIndex,
            lastSegmentStartIndex,
            previousArcLengthMeters);
    }

    private static TrajectoryProjection ProjectRange(
        Trajectory2D trajectory,
        GallaZa.Shared.Pose2D vehiclePoseInWorld,
        int firstSegmentStartIndex,
        int lastSegmentStartIndex,
        double? preferredArcLengthMeters)
    {
        int bestSegmentStartIndex = 0;
        double bestInterpolationRatio = 0.0;
        // An infinite starting distance makes the first candidate clearly closer, so the zero
        // defaults for index and ratio are always replaced.
        double bestDistanceSquared = double.PositiveInfinity;
        double bestArcLengthDistanceMeters = double.PositiveInfinity;

        for (int segmentStartIndex = firstSegmentStartIndex;
             segmentStartIndex <= lastSegmentStartIndex;
             segmentStartIndex++)
        {
            TrajectoryPoint lower = trajectory[segmentStartIndex];
            TrajectoryPoint upper = trajectory[segmentStartIndex + 1];

            double segmentXMeters = upper.PoseInWorld.XMeters - lower.PoseInWorld.XMeters;
            double segmentYMeters = upper.PoseInWorld.YMeters - lower.PoseInWorld.YMeters;
            double segmentLengthSquared = segmentXMeters * segmentXMeters +
                                          segmentYMeters * segmentYMeters;
            // The dot product of the vehicle offset with the segment over its squared length is
            // clamped to [0, 1], so positions before or past a segment project onto its endpoint.
            double relativeXMeters = vehiclePoseInWorld.XMeters - lower.PoseInWorld.XMeters;
            double relativeYMeters = vehiclePoseInWorld.YMeters - lower.PoseInWorld.YMeters;

            // ValidateSegment() 已经拒绝会使该除法产生非有限结果的零长度线段。
            double candidateInterpolationRatio = GallaZa.Shared.InterpolationMath.Clamp01(
                (relativeXMeters * segmentXMeters + relativeYMeters * segmentYMeters) /
                segmentLengthSquared);
            double projectedXMeters = GallaZa.Shared.InterpolationMath.Lerp(
                lower.PoseInWorld.XMeters,
                upper.PoseInWorld.XMeters,
                candidateInterpolationRatio);
            double projectedYMeters = GallaZa.Shared.InterpolationMath.Lerp(
                lower.PoseInWorld.YMeters,
                upper.PoseInWorld.YMeters,
                candidateInterpolationRatio);
            double deltaX = projectedXMeters - vehiclePoseInWorld.XMeters;
            double deltaY = projectedYMeters - vehiclePoseInWorld.YMeters;
            double candidateDistanceSquared = deltaX * deltaX + deltaY * deltaY;
            double candidateArcLengthDistanceMeters = preferredArcLengthMeters.HasValue
                ? System.Math.Abs(
                    GallaZa.Shared.InterpolationMath.Lerp(
                        lower.ArcLengthMeters,
                        upper.ArcLengthMeters,
                        candidateInterpolationRatio) -
                    preferredArcLengthMeters.Value)
                : 0.0;

            // A candidate wins only if its squared distance is lower by more than 1e-12 m², or
            // ties within that and is strictly nearer the preferred arc length. At a shared vertex
            // the end of one segment and start of the next give the same point and arc length, so
            // the earlier segment is kept.
            bool candidateIsClearlyCloser =
                candidateDistanceSquared < bestDistanceSquared - DistanceTieToleranceSquaredMeters;
            bool candidateIsPreferredTie =
                preferredArcLengthMeters.HasValue &&
                System.Math.Abs(candidateDistanceSquared - bestDistanceSquared) <=
                DistanceTieToleranceSquaredMeters &&
                candidateArcLengthDistanceMeters < bestArcLengthDistanceMeters;

            if (!candidateIsClearlyCloser && !candidateIsPreferredTie)
                continue;

            bestSegmentStartIndex = segmentStartIndex;
            bestInterpolationRatio = candidateInterpolationRatio;
            bestDistanceSquared = candidateDistanceSquared;
            bestArcLengthDistanceMeters = candidateArcLengthDistanceMeters;
        }

        return BuildProjection(
            trajectory,
            vehiclePoseInWorld,
            bestSegmentStartIndex,
            bestInterpolationRatio,
            bestDistanceSquared);
    }

    private static TrajectoryProjection BuildProjection(
        Trajectory2D trajectory,
        GallaZa.Shared.Pose2D vehiclePoseInWorld,
        int segmentStartIndex,
        double interpolationRatio,
        double distanceSquared)
    {
        TrajectoryPoint lower = trajectory[segmentStartIndex];
        TrajectoryPoint upper = trajectory[segmentStartIndex + 1];
        // Built through InterpolateSegment so the reference point passes the same index and ratio
        // checks as arc-length sampling.
        TrajectoryPoint referencePoint = trajectory.InterpolateSegment(
            segmentStartIndex,
            interpolationRatio);

        // 线段长度由轨迹构造时的校验保证为有限且非零。
        double referenceSegmentXMeters = upper.PoseInWorld.XMeters - lower.PoseInWorld.XMeters;
        double referenceSegmentYMeters = upper.PoseInWorld.YMeters - lower.PoseInWorld.YMeters;
        double referenceSegmentLengthMeters = System.Math.Sqrt(
            referenceSegmentXMeters * referenceSegmentXMeters +
            referenceSegmentYMeters * referenceSegmentYMeters);
        // The lateral error is the 2D cross product of the segment direction with the vector from
        // the vehicle to the reference point, divided by segment length, so its magnitude is the
        // vehicle's perpendicular distance from the segment's line.
        double vectorReferenceToVehicleXMeters = referencePoint.PoseInWorld.XMeters -
                                                 vehiclePoseInWorld.XMeters;
        double vectorReferenceToVehicleYMeters = referencePoint.PoseInWorld.YMeters -
                                                 vehiclePoseInWorld.YMeters;

        // 二维叉积使用轨迹前进切线定义左正横向误差。
        double lateralErrorMeters =
            (
                referenceSegmentXMeters * vectorReferenceToVehicleYMeters -
                referenceSegmentYMeters * vectorReferenceToVehicleXMeters
            ) / referenceSegmentLengthMeters;
        double headingErrorRadians = GallaZa.Shared.AngleMath.ShortestDifferenceRadians(
            referencePoint.PoseInWorld.YawRadians,
            vehiclePoseInWorld.YawRadians);

        // Distance is the root of the winning squared distance; remaining distance is taken from
        // the reference point's interpolated arc length.
        return new TrajectoryProjection(
            segmentStartIndex,
            referencePoint,
            lateralErrorMeters: lateralErrorMeters,
            headingErrorRadians: headingErrorRadians,
            distanceToTrajectoryMeters: System.Math.Sqrt(distanceSquared),
            remainingDistanceMeters: trajectory.GetRemainingDistanceMeters(referencePoint.ArcLengthMeters));
    }

    /// <summary>
    /// Runs before any indexing; a valid trajectory has at least two points, so Count - 2 is always
    /// a valid last segment.
    /// </summary>
    private static void ValidateProjectionInput(
        Trajectory2D trajectory,
        GallaZa.Shared.Pose2D pose,
        string parameterName)
    {
        if (trajectory is null)
            throw new System.ArgumentNullException(nameof(trajectory));
        GallaZa.Shared.NumericGuard.EnsureFinite(pose, parameterName);
    }
}
