/*
 * Holds an immutable, validated polyline of trajectory points indexed by cumulative arc length and
 * samples it by linear interpolation. The constructor copies the input and rejects fewer than two
 * points, a start arc length away from zero, arc lengths that do not strictly increase, segments
 * too short to project onto, and arc increments that disagree with the straight-line distance.
 * SampleAtArcLength clamps to the ends, finds the segment by binary search in
 * FindSegmentStartIndex and builds the point through InterpolateSegment, which TrajectoryProjector
 * also calls. TrajectoryPoint and TrajectoryProjection are checked value types for single samples
 * and projection results.
 */
using System.Linq;

namespace MultiWheelC.Trajectory;

/// <summary>
/// 表示按单调弧长排序的平面轨迹。
/// </summary>
public sealed class Trajectory2D
{
#pragma warning disable S1244
    private const double StartArcLengthToleranceMeters = 1.0e-9;
#pragma warning restore S1244
    private const double MinimumSegmentLengthMeters = 1.0e-6;
    private const double ArcLengthConsistencyAbsoluteToleranceMeters = 1.0e-6;
    private const double ArcLengthConsistencyRelativeTolerance = 0.01;

    private readonly TrajectoryPoint[] _points;
    private readonly System.Collections.ObjectModel.ReadOnlyCollection<TrajectoryPoint> _readOnlyPoints;

    public Trajectory2D(System.Collections.Generic.IEnumerable<TrajectoryPoint> points)
    {
        if (points is null)
            throw new System.ArgumentNullException(nameof(points));

        // Copied into a private array, so later changes to the caller's collection do not affect
        // the trajectory; the read-only view wraps this same array.
        _points = points.ToArray();
        if (_points.Length < 2)
            throw new System.ArgumentException("二维轨迹至少需要两个轨迹点。", nameof(points));

        // Within 1e-9 m of zero counts as zero; with strictly increasing arc lengths this keeps
        // TotalLengthMeters positive.
        if (System.Math.Abs(_points[0].ArcLengthMeters) > StartArcLengthToleranceMeters)
            throw new System.ArgumentException("二维轨迹起点的累计弧长必须为0m。", nameof(points));

        for (int index = 1; index < _points.Length; index++)
            ValidateSegment(_points[index - 1], _points[index], index, nameof(points));

        _readOnlyPoints = System.Array.AsReadOnly(_points);
    }

    /// <summary>
    /// 获取轨迹点数量。
    /// </summary>
    public int Count => _points.Length;

    /// <summary>
    /// 获取指定索引处的轨迹点。
    /// </summary>
    public TrajectoryPoint this[int index] => _points[index];

    /// <summary>
    /// 获取轨迹点只读视图。
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<TrajectoryPoint> Points => _readOnlyPoints;

    /// <summary>
    /// 获取轨迹起点。
    /// </summary>
    public TrajectoryPoint StartPoint => _points[0];

    /// <summary>
    /// 获取轨迹终点。
    /// </summary>
    public TrajectoryPoint EndPoint => _points[_points.Length - 1];

    /// <summary>
    /// 获取轨迹总弧长。
    /// </summary>
    public double TotalLengthMeters => EndPoint.ArcLengthMeters;

    /// <summary>
    /// Clamps to [0, total] before subtracting, so inputs outside the trajectory give the full
    /// length or zero, never a negative distance.
    /// </summary>
    public double GetRemainingDistanceMeters(double arcLengthMeters)
    {
        GallaZa.Shared.NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));

        if (arcLengthMeters <= 0.0)
            return TotalLengthMeters;

        if (arcLengthMeters >= TotalLengthMeters)
            return 0.0;

        return TotalLengthMeters - arcLengthMeters;
    }

    /// <summary>
    /// 按弧长坐标采样轨迹。
    /// </summary>
    public TrajectoryPoint SampleAtArcLength(double arcLengthMeters)
    {
        GallaZa.Shared.NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));
        if (arcLengthMeters <= 0.0)
            return StartPoint;

        if (arcLengthMeters >= TotalLengthMeters)
            return EndPoint;

        // With arc lengths 0, 1, 2.5, 4 and s = 1.6 the segment index is 1 and the ratio is (1.6 −
        // 1) / (2.5 − 1) = 0.4; the denominator is never zero because arc lengths strictly
        // increase.
        int index = FindSegmentStartIndex(arcLengthMeters);
        TrajectoryPoint lower = _points[index];
        TrajectoryPoint upper = _points[index + 1];
        double ratio = (arcLengthMeters - lower.ArcLengthMeters) /
                       (upper.ArcLengthMeters - lower.ArcLengthMeters);
        return InterpolateSegment(index, ratio);
    }

    internal TrajectoryPoint InterpolateSegment(
        int segmentStartIndex,
        double interpolationRatio)
    {
        // 投影结果总是指向内部轨迹的一条局部线段。这里把线段插值固定在轨迹边界内，外部调用方无法把它拼接成
        // 一个未经轨迹构造约束校验的弧长采样点；弧长坐标版本的每个采样点最终也经过这条途径创建。
        if (segmentStartIndex < 0 || segmentStartIndex >= _points.Length - 1)
            throw new System.ArgumentOutOfRangeException(
                nameof(segmentStartIndex),
                "轨迹插值线段索引必须指向一条有效线段的起点。");

        GallaZa.Shared.NumericGuard.EnsureFinite(
            interpolationRatio,
            nameof(interpolationRatio));
        // The ratio is not clamped; values outside [0, 1] throw, so no point beyond a segment's
        // ends is produced.
        if (interpolationRatio < 0.0 || interpolationRatio > 1.0)
            throw new System.ArgumentOutOfRangeException(
                nameof(interpolationRatio),
                "轨迹线段插值比例必须位于[0,1]范围内。");

        TrajectoryPoint lower = _points[segmentStartIndex];
        TrajectoryPoint upper = _points[segmentStartIndex + 1];

        // Arc length, x, y, curvature and reference speed are interpolated linearly, yaw goes
        // through AngleMath.LerpRadians, and the TrajectoryPoint constructor normalizes the
        // result.
        return new TrajectoryPoint(
            GallaZa.Shared.InterpolationMath.Lerp(
                lower.ArcLengthMeters,
                upper.ArcLengthMeters,
                interpolationRatio),
            new GallaZa.Shared.Pose2D(
                GallaZa.Shared.InterpolationMath.Lerp(
                    lower.PoseInWorld.XMeters,
                    upper.PoseInWorld.XMeters,
                    interpolationRatio),
                GallaZa.Shared.InterpolationMath.Lerp(
                    lower.PoseInWorld.YMeters,
                    upper.PoseInWorld.YMeters,
                    interpolationRatio),
                GallaZa.Shared.AngleMath.LerpRadians(
                    lower.PoseInWorld.YawRadians,
                    upper.PoseInWorld.YawRadians,
                    interpolationRatio)),
            GallaZa.Shared.InterpolationMath.Lerp(
                lower.CurvaturePerMeter,
                upper.CurvaturePerMeter,
                interpolationRatio),
            GallaZa.Shared.InterpolationMath.Lerp(
                lower.ReferenceSpeedMetersPerSecond,
                upper.ReferenceSpeedMetersPerSecond,
                interpolationRatio));
    }

    /// <summary>
    /// Returns the segment whose start arc length is at or below s, so s exactly on an interior
    /// point maps to the segment starting there; inputs at or past the ends map to the first or
    /// last segment.
    /// </summary>
    internal int FindSegmentStartIndex(double arcLengthMeters)
    {
        GallaZa.Shared.NumericGuard.EnsureFinite(arcLengthMeters, nameof(arcLengthMeters));
        if (arcLengthMeters <= 0.0)
            return 0;

        if (arcLengthMeters >= TotalLengthMeters)
            return _points.Length - 2;

        // Invariant: arc at lower ≤ s < arc at upper, true at the start because s is strictly
        // inside (0, total). For arcs 0, 1, 2.5, 4 and s = 1.6, middle 1 moves lower to 1, middle
        // 2 moves upper to 2, and the loop returns 1.
        int lower = 0;
        int upper = _points.Length - 1;
        while (upper - lower > 1)
        {
            int middle = lower + (upper - lower) / 2;
            if (_points[middle].ArcLengthMeters <= arcLengthMeters)
                lower = middle;
            else
                upper = middle;
        }

        return lower;
    }

    private static void ValidateSegment(
        TrajectoryPoint previous,
        TrajectoryPoint current,
        int currentIndex,
        string parameterName)
    {
        if (current.ArcLengthMeters <= previous.ArcLengthMeters)
        {
            throw new System.ArgumentException(
                "轨迹点" + currentIndex + "的累计弧长必须严格大于前一个点。",
                parameterName);
        }

        double dx = current.PoseInWorld.XMeters - previous.PoseInWorld.XMeters;
        double dy = current.PoseInWorld.YMeters - previous.PoseInWorld.YMeters;
        double positionChordLengthSquared = dx * dx + dy * dy;
        const double positionChordLengthSquaredTolerance = 1.0e-12;
        // A squared chord below 1e-12, a chord under 1e-6 m, is rejected because the projector
        // divides by the squared segment length.
        if (positionChordLengthSquared < positionChordLengthSquaredTolerance)
            throw new System.ArgumentException(
                "轨迹点" + currentIndex + "与前一个点的位置过近，无法构成有效投影线段。",
                parameterName);

        double predictedChordLength = System.Math.Sqrt(positionChordLengthSquared);
        double recordedSegmentLength = current.ArcLengthMeters - previous.ArcLengthMeters;
        // A 1.0 m chord with a recorded 1.008 m increment allows 0.01008 m and passes; a recorded
        // 1.02 m allows 0.0102 m against a 0.02 m gap and throws. Very short segments fall back to
        // the 1e-6 m floor.
        double allowedInconsistency = System.Math.Max(
            ArcLengthConsistencyAbsoluteToleranceMeters,
            ArcLengthConsistencyRelativeTolerance *
                System.Math.Max(predictedChordLength, recordedSegmentLength));
        if (System.Math.Abs(recordedSegmentLength - predictedChordLength) > allowedInconsistency)
        {
            throw new System.ArgumentException(
                "轨迹点" + currentIndex +
                "的累计弧长增量" +
                recordedSegmentLength.ToString("F6") +
                "m与离散线段长度" +
                predictedChordLength.ToString("F6") +
                "m不一致。",
                parameterName);
        }
    }
}

/// <summary>
/// 轨迹参考点。
/// </summary>
public readonly struct TrajectoryPoint
{
    public TrajectoryPoint(
        double arcLengthMeters,
        GallaZa.Shared.Pose2D poseInWorld,
        double curvaturePerMeter,
        double referenceSpeedMetersPerSecond)
    {
        // 累计弧长先通过非负有限值检查，其余分量再做有限值检查。
        #pragma warning disable S1244
        GallaZa.Shared.NumericGuard.EnsureFiniteNonNegative(arcLengthMeters, nameof(arcLengthMeters));
        GallaZa.Shared.NumericGuard.EnsureFinite(poseInWorld, nameof(poseInWorld));
        GallaZa.Shared.NumericGuard.EnsureFinite(curvaturePerMeter, nameof(curvaturePerMeter));
        GallaZa.Shared.NumericGuard.EnsureFinite(referenceSpeedMetersPerSecond, nameof(referenceSpeedMetersPerSecond));

        ArcLengthMeters = arcLengthMeters;
        // Yaw is stored after AngleMath.NormalizeRadians, so consumers see headings in one range.
        PoseInWorld = new GallaZa.Shared.Pose2D(
            poseInWorld.XMeters,
            poseInWorld.YMeters,
            GallaZa.Shared.AngleMath.NormalizeRadians(poseInWorld.YawRadians));
        CurvaturePerMeter = curvaturePerMeter;
        ReferenceSpeedMetersPerSecond = referenceSpeedMetersPerSecond;
        #pragma warning restore S1244
    }

    public double ArcLengthMeters { get; }
    public GallaZa.Shared.Pose2D PoseInWorld { get; }
    public double CurvaturePerMeter { get; }
    public double ReferenceSpeedMetersPerSecond { get; }
}

/// <summary>
/// 车辆当前采样点在轨迹上的投影结果。
/// </summary>
/// <param name="lateralErrorMeters">左正的横向误差，单位为米。</param>
/// <param name="headingErrorRadians">车辆航向减去参考航向并规范化后的误差，单位为弧度。</param>
public readonly struct TrajectoryProjection
{
    public TrajectoryProjection(
        int segmentStartIndex,
        TrajectoryPoint referencePoint,
        double lateralErrorMeters,
        double headingErrorRadians,
        double distanceToTrajectoryMeters,
        double remainingDistanceMeters)
    {
        // Only the index, errors and distances are checked; the reference point is stored as
        // given, and the heading error is normalized before storage.
        if (segmentStartIndex < 0)
            throw new System.ArgumentOutOfRangeException(nameof(segmentStartIndex), "投影线段起点索引不能为负数。");

        GallaZa.Shared.NumericGuard.EnsureFinite(lateralErrorMeters, nameof(lateralErrorMeters));
        GallaZa.Shared.NumericGuard.EnsureFinite(headingErrorRadians, nameof(headingErrorRadians));
        GallaZa.Shared.NumericGuard.EnsureFiniteNonNegative(distanceToTrajectoryMeters, nameof(distanceToTrajectoryMeters));
        GallaZa.Shared.NumericGuard.EnsureFiniteNonNegative(remainingDistanceMeters, nameof(remainingDistanceMeters));

        SegmentStartIndex = segmentStartIndex;
        ReferencePoint = referencePoint;
        LateralErrorMeters = lateralErrorMeters;
        HeadingErrorRadians = GallaZa.Shared.AngleMath.NormalizeRadians(headingErrorRadians);
        DistanceToTrajectoryMeters = distanceToTrajectoryMeters;
        RemainingDistanceMeters = remainingDistanceMeters;
    }

    /// <summary>
    /// 获取与投影点相交的逻辑轨迹线段起点索引。
    /// </summary>
    public int SegmentStartIndex { get; }

    /// <summary>
    /// 获取投影点的轨迹采样。
    /// </summary>
    public TrajectoryPoint ReferencePoint { get; }

    /// <summary>
    /// 获取左正的横向误差，单位为米。
    /// </summary>
    public double LateralErrorMeters { get; }

    /// <summary>
    /// 获取车辆航向减去参考航向并规范化后的误差，单位为弧度。
    /// </summary>
    public double HeadingErrorRadians { get; }

    /// <summary>
    /// 获取车辆到投影点的欧氏距离，单位为米。
    /// </summary>
    public double DistanceToTrajectoryMeters { get; }

    /// <summary>
    /// 获取投影点弧长到轨迹终点的弧长。
    /// </summary>
    public double RemainingDistanceMeters { get; }

    /// <summary>
    /// 获取投影点累计弧长，单位为米。
    /// </summary>
    public double ArcLengthMeters => ReferencePoint.ArcLengthMeters;
}
