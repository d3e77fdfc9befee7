/*
 * Builds reference trajectories for tests: a straight line, or a straight, then a smooth left
 * turn, then a straight. Each builder checks its inputs and samples arc length so that the spacing
 * never exceeds the requested value. It emits points that carry arc length, world pose, curvature
 * and a signed reference speed, and that speed starts and ends at zero. The straight builder
 * computes each speed in closed form. The turn builder caps speed per section, runs an
 * acceleration pass and then a braking pass, and integrates heading from a smoothstep curvature
 * profile in a local frame before rotating the result into the world.
 */
using System;
using System.Collections.Generic;
using GallaZa.Shared;
using MultiWheelC.Trajectory;

namespace MultiWheelC
{

    /// <summary>
    /// Holds no state; each call builds a new list of points and a new Trajectory2D from its
    /// arguments alone.
    /// </summary>
    public static class TestTrajectoryFactory
    {
        /// <summary>
        /// Fixed length used by CreateStraight4Meters; the other builders take their length as an
        /// argument.
        /// </summary>
        private const double StraightLengthMeters = 4.0;

        /// <summary>
        /// 创建一条以当前起点为首点的 4 m 直线测试轨迹。
        /// 参考速度 v = min(|v_cruise|, sqrt(2 a s), sqrt(2 d s_remaining))，起点和终点速度为 0；
        /// cruiseSpeedMetersPerSecond 的符号表示前进（正）或倒车（负）。
        /// </summary>
        public static Trajectory2D CreateStraight4Meters(
            Pose2D startPoseInWorld,
            double cruiseSpeedMetersPerSecond = 0.30,
            double accelerationMetersPerSecondSquared = 0.20,
            double decelerationMetersPerSecondSquared = 0.20,
            double pointSpacingMeters = 0.02,
            double motionDirectionInBodyRadians = 0.0)
        {
            // Delegates with the fixed 4 m length, so every validation and sampling rule of
            // CreateStraight applies unchanged.
            return CreateStraight(
                startPoseInWorld,
                StraightLengthMeters,
                cruiseSpeedMetersPerSecond,
                accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared,
                pointSpacingMeters,
                motionDirectionInBodyRadians);
        }

        /// <summary>
        /// 创建任意长度的直线测试轨迹。motionDirectionInBodyRadians 为运动方向相对车体朝向的夹角，车体朝向保持不变。
        /// </summary>
        public static Trajectory2D CreateStraight(
            Pose2D startPoseInWorld,
            double lengthMeters,
            double cruiseSpeedMetersPerSecond = 0.30,
            double accelerationMetersPerSecondSquared = 0.20,
            double decelerationMetersPerSecondSquared = 0.20,
            double pointSpacingMeters = 0.02,
            double motionDirectionInBodyRadians = 0.0)
        {
            NumericGuard.EnsureFinite(startPoseInWorld, "startPoseInWorld");
            NumericGuard.EnsureFinitePositive(lengthMeters, "lengthMeters");
            // Yields +1 or -1 from the sign of the cruise speed and rejects zero, so the position
            // offsets below always have a direction.
            double travelDirection = GetTravelDirection(cruiseSpeedMetersPerSecond, "cruiseSpeedMetersPerSecond");
            NumericGuard.EnsureFinitePositive(accelerationMetersPerSecondSquared, "accelerationMetersPerSecondSquared");
            NumericGuard.EnsureFinitePositive(decelerationMetersPerSecondSquared, "decelerationMetersPerSecondSquared");
            NumericGuard.EnsureFinitePositive(pointSpacingMeters, "pointSpacingMeters");
            NumericGuard.EnsureFinite(motionDirectionInBodyRadians, "motionDirectionInBodyRadians");

            // Spacing larger than the length is rejected. Equal spacing is allowed and gives one
            // segment, that is, only the start and end points, both at speed zero.
            if (pointSpacingMeters > lengthMeters)
                throw new ArgumentOutOfRangeException("pointSpacingMeters", "直线轨迹点间距不能大于轨迹总长度。");

            // Rounds up so the actual spacing never exceeds the requested one and the last sample
            // lands on the length: 1.0 m at 0.3 m spacing gives ceil(3.33) = 4 segments of 0.25 m
            // and 5 points.
            int segmentCount = (int)Math.Ceiling(lengthMeters / pointSpacingMeters);
            var points = new List<TrajectoryPoint>(segmentCount + 1);

            // The path runs along the body yaw plus the given offset angle, while every point
            // keeps the start yaw, so a nonzero offset gives sideways or diagonal travel with the
            // body orientation fixed.
            double motionHeadingRadians = startPoseInWorld.YawRadians + motionDirectionInBodyRadians;
            // Multiplying by the travel sign makes a negative cruise speed place points behind the
            // start along the motion heading instead of ahead of it.
            double directionX = travelDirection * Math.Cos(motionHeadingRadians);
            double directionY = travelDirection * Math.Sin(motionHeadingRadians);

            for (int index = 0; index <= segmentCount; index++)
            {
                // Derived from the index rather than by adding the spacing repeatedly, so the
                // final offset equals lengthMeters and rounding does not build up.
                double xOffsetMeters = lengthMeters * index / segmentCount;
                double distanceToEndMeters = lengthMeters - xOffsetMeters;
                // With the defaults at 0.1 m from the start: sqrt(2*0.2*0.1) = 0.2 m/s, which is
                // below the 0.3 m/s cruise, so 0.2 is used; cruise is reached once s is at least
                // 0.09/0.4 = 0.225 m.
                double speed = CalculateReferenceSpeed(
                    xOffsetMeters,
                    distanceToEndMeters,
                    cruiseSpeedMetersPerSecond,
                    accelerationMetersPerSecondSquared,
                    decelerationMetersPerSecondSquared);

                // The offset also serves as the stored arc length; curvature is always zero on
                // this path, and the speed already carries the travel sign.
                points.Add(new TrajectoryPoint(
                    xOffsetMeters,
                    new Pose2D(
                        startPoseInWorld.XMeters + directionX * xOffsetMeters,
                        startPoseInWorld.YMeters + directionY * xOffsetMeters,
                        startPoseInWorld.YawRadians),
                    0.0,
                    speed));
            }

            return new Trajectory2D(points);
        }


        /// <summary>
        /// 创建“直线 + 平滑左转半圆 + 直线”的回归测试轨迹。默认两段直线各 3000 mm，转弯半径 2000 mm。
        ///
        /// 参考速度在起点和终点为 0，同时受加速度上限和减速度上限约束：
        ///
        ///     v = min(v_max, sqrt(2 amax s), sqrt(2 dmax s_remain))
        ///
        /// 曲率在直线段和转弯段之间平滑过渡。
        /// </summary>
        /// <param name="startPoseInWorld">轨迹第一点的位置和朝向。</param>
        /// <param name="straightLengthMeters">两段直线各自的长度。</param>
        /// <param name="turnRadiusMeters">左转半圆的半径。</param>
        /// <param name="curvatureTransitionLengthMeters">直线与圆弧之间每段曲率过渡的长度。</param>
        /// <param name="straightMaximumSpeedMetersPerSecond">两段直线的最高参考速度；符号表示前进（正）或倒车（负）。</param>
        /// <param name="semicircleMaximumSpeedMetersPerSecond">左转半圆的最高参考速度，符号必须与直线段相同。</param>
        /// <param name="accelerationMetersPerSecondSquared">起点及速度变化点使用的加速度上限。</param>
        /// <param name="decelerationMetersPerSecondSquared">终点及速度变化点使用的减速度上限。</param>
        /// <param name="pointSpacingMeters">相邻参考点之间的近似路径间距。</param>
        /// <returns>包含首点和终点的参考轨迹。</returns>
        public static Trajectory2D CreateStraightLeftSemicircleStraight(
            Pose2D startPoseInWorld,
            double straightLengthMeters = 3.000,
            double turnRadiusMeters = 2.000,
            double curvatureTransitionLengthMeters = 0.6,
            double straightMaximumSpeedMetersPerSecond = 0.30,
            double semicircleMaximumSpeedMetersPerSecond = 0.25,
            double accelerationMetersPerSecondSquared = 0.20,
            double decelerationMetersPerSecondSquared = 0.12,
            double pointSpacingMeters = 0.02)
        {
            // Fixes the turn angle at π, a half circle; with the defaults the constant-curvature
            // part is 2π*2 - 0.6 ≈ 11.97 m and the whole turn is ≈ 12.57 m.
            return CreateStraightSmoothLeftTurnStraight(
                startPoseInWorld,
                straightLengthMeters,
                turnRadiusMeters,
                Math.PI,
                curvatureTransitionLengthMeters,
                straightMaximumSpeedMetersPerSecond,
                semicircleMaximumSpeedMetersPerSecond,
                accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared,
                pointSpacingMeters);
        }

        /// <summary>
        /// 创建指定转角的平滑左转测试轨迹。
        ///
        /// 恒定曲率段长度为转角对应的圆弧长减去一段过渡长度；两段平滑过渡各贡献半段过渡长度的等效转角，
        /// 因此总转角等于 turnAngleRadians。两段速度上限必须同号，符号决定前进或倒车。
        /// </summary>
        public static Trajectory2D CreateStraightSmoothLeftTurnStraight(
            Pose2D startPoseInWorld,
            double straightLengthMeters,
            double turnRadiusMeters,
            double turnAngleRadians,
            double curvatureTransitionLengthMeters,
            double straightMaximumSpeedMetersPerSecond,
            double turnMaximumSpeedMetersPerSecond,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared,
            double pointSpacingMeters)
        {
            NumericGuard.EnsureFinite(startPoseInWorld, "startPoseInWorld");
            NumericGuard.EnsureFinitePositive(straightLengthMeters, "straightLengthMeters");
            NumericGuard.EnsureFinitePositive(turnRadiusMeters, "turnRadiusMeters");
            NumericGuard.EnsureFinitePositive(turnAngleRadians, "turnAngleRadians");
            NumericGuard.EnsureFinitePositive(curvatureTransitionLengthMeters, "curvatureTransitionLengthMeters");
            // Both speed caps must be nonzero and share a sign; the resulting ±1 scales both the
            // final speeds and the integrated position steps.
            double travelDirection = GetCommonTravelDirection(
                straightMaximumSpeedMetersPerSecond,
                "straightMaximumSpeedMetersPerSecond",
                turnMaximumSpeedMetersPerSecond,
                "turnMaximumSpeedMetersPerSecond");
            NumericGuard.EnsureFinitePositive(accelerationMetersPerSecondSquared, "accelerationMetersPerSecondSquared");
            NumericGuard.EnsureFinitePositive(decelerationMetersPerSecondSquared, "decelerationMetersPerSecondSquared");
            NumericGuard.EnsureFinitePositive(pointSpacingMeters, "pointSpacingMeters");

            // Exactly 2π, a full loop, is accepted; anything larger is rejected.
            if (turnAngleRadians > 2.0 * Math.PI)
            {
                throw new ArgumentOutOfRangeException("turnAngleRadians", "单段平滑左转角度不能大于2π。");
            }

            // Each transition ramps curvature along a smoothstep whose mean is half the peak, so
            // the two ramps together turn as much as one transition length at full curvature.
            // Subtracting one transition length here keeps the total heading change equal to
            // turnAngleRadians.
            double constantCurvatureLengthMeters = turnAngleRadians * turnRadiusMeters
                - curvatureTransitionLengthMeters;
            // A length of zero or less means the transitions alone would turn too far; for
            // example, a half circle of radius 2 m with 7 m transitions gives 6.28 - 7 < 0 and
            // throws.
            if (constantCurvatureLengthMeters <= 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    "curvatureTransitionLengthMeters",
                    "曲率过渡段长度必须小于指定转角对应的圆弧长度。");
            }

            // Equals turnAngle*radius plus one transition length, so the turn section is longer
            // than the plain circular arc.
            double turnArcLengthMeters = 2.0 * curvatureTransitionLengthMeters
                + constantCurvatureLengthMeters;
            // Arc-length bounds of the turn section, used both to pick the speed cap for each
            // sample and to shift arc length into the curvature profile.
            double straightStartArcLengthMeters = straightLengthMeters;
            double turnEndArcLengthMeters = straightLengthMeters + turnArcLengthMeters;
            double maximumCurvaturePerMeter = 1.0 / turnRadiusMeters;

            // The list starts at 0 and contains every section boundary, so the curvature
            // breakpoints fall on sample points.
            List<double> arcLengthsMeters = BuildCompositeArcLengthSamples(
                straightLengthMeters,
                curvatureTransitionLengthMeters,
                constantCurvatureLengthMeters,
                pointSpacingMeters);

            double[] speedLimitsMetersPerSecond = new double[arcLengthsMeters.Count];
            double[] referenceSpeedsMetersPerSecond = new double[arcLengthsMeters.Count];
            for (int index = 0; index < arcLengthsMeters.Count; index++)
            {
                double arcLengthMeters = arcLengthsMeters[index];
                // Samples on either turn boundary take the turn cap. Caps are magnitudes here, and
                // the sign is applied after the speed passes.
                speedLimitsMetersPerSecond[index] = arcLengthMeters >= straightStartArcLengthMeters
                    && arcLengthMeters <= turnEndArcLengthMeters
                    ? Math.Abs(turnMaximumSpeedMetersPerSecond)
                    : Math.Abs(straightMaximumSpeedMetersPerSecond);
            }

            // Turns the step-shaped caps into a reachable profile: speed rises from zero at the
            // acceleration limit and falls before the turn and before the end at the deceleration
            // limit. With the defaults, slowing from 0.30 to 0.25 m/s starts (0.09 -
            // 0.0625)/(2*0.12) ≈ 0.115 m before the turn, and the final stop starts 0.09/0.24 =
            // 0.375 m before the end.
            ApplyAccelerationAndBrakingLimits(
                arcLengthsMeters,
                speedLimitsMetersPerSecond,
                referenceSpeedsMetersPerSecond,
                accelerationMetersPerSecondSquared,
                decelerationMetersPerSecondSquared);

            // Applied after the passes because the speed math works on magnitudes; every stored
            // speed then has the sign of the speed arguments.
            for (int index = 0; index < referenceSpeedsMetersPerSecond.Length; index++)
            {
                referenceSpeedsMetersPerSecond[index] *= travelDirection;
            }

            // Rotation from the local frame, where the path starts at the origin heading along +x,
            // into the world frame of the start pose.
            double turnCos = Math.Cos(startPoseInWorld.YawRadians);
            double turnSin = Math.Sin(startPoseInWorld.YawRadians);

            var result = new List<TrajectoryPoint>(arcLengthsMeters.Count);

            // Local pose being integrated; it describes the point at previousArcLengthMeters and
            // advances by one segment before each point after the first.
            double x = 0.0;
            double y = 0.0;
            double currentHeadingRadians = 0.0;
            double previousArcLengthMeters = 0.0;

            for (int index = 0; index < arcLengthsMeters.Count; index++)
            {
                double arcLengthMeters = arcLengthsMeters[index];

                if (index > 0)
                {
                    double segmentArcLengthMeters = arcLengthMeters - previousArcLengthMeters;
                    // Curvature is taken at the segment midpoint, which follows the smoothstep
                    // ramps more closely than sampling either end of the segment.
                    double midArcLengthMeters = (arcLengthMeters + previousArcLengthMeters) / 2.0;
                    double curvatureProfileDistanceInTurnMeters = midArcLengthMeters - straightStartArcLengthMeters;
                    double curvatureForProfilePerMeter = CalculateSmoothTurnCurvature(
                        curvatureProfileDistanceInTurnMeters,
                        curvatureTransitionLengthMeters,
                        constantCurvatureLengthMeters,
                        maximumCurvaturePerMeter);
                    // The heading change assumes the midpoint curvature holds over the whole
                    // segment.
                    double headingDeltaRadians = curvatureForProfilePerMeter * segmentArcLengthMeters;

                    // Near-zero curvature takes a straight step, which avoids dividing by a tiny
                    // curvature below.
                    if (Math.Abs(curvatureForProfilePerMeter) <= 1e-12)
                    {
                        x += travelDirection * Math.Cos(currentHeadingRadians) * segmentArcLengthMeters;
                        y += travelDirection * Math.Sin(currentHeadingRadians) * segmentArcLengthMeters;
                    }
                    else
                    {
                        // Exact integration of a constant-curvature arc: x and y move along a
                        // circle of radius 1/curvature between the two headings.
                        double nextHeadingRadians = currentHeadingRadians + headingDeltaRadians;

                        // Only the translation is scaled by the travel sign; the heading update is
                        // the same for forward and reverse.
                        x += travelDirection * (Math.Sin(nextHeadingRadians) - Math.Sin(currentHeadingRadians))
                            / curvatureForProfilePerMeter;
                        y += travelDirection * (Math.Cos(currentHeadingRadians) - Math.Cos(nextHeadingRadians))
                            / curvatureForProfilePerMeter;
                    }

                    currentHeadingRadians += headingDeltaRadians;
                }

                // The stored curvature is evaluated at the point's own arc length, not at the
                // midpoint used for integration, so boundary points report the profile value
                // there, for example zero at the turn start.
                double pathDistanceInTurnMeters = arcLengthMeters - straightStartArcLengthMeters;
                double curvatureForTargetPerMeter = CalculateSmoothTurnCurvature(
                    pathDistanceInTurnMeters,
                    curvatureTransitionLengthMeters,
                    constantCurvatureLengthMeters,
                    maximumCurvaturePerMeter);

                // 2D rotation by the start yaw, followed by translation to the start position.
                double worldX = startPoseInWorld.XMeters + turnCos * x - turnSin * y;
                double worldY = startPoseInWorld.YMeters + turnSin * x + turnCos * y;
                // Heading builds up without bound in the local frame; only the stored world yaw
                // passes through AngleMath.NormalizeRadians.
                double worldYaw = AngleMath.NormalizeRadians(
                    startPoseInWorld.YawRadians + currentHeadingRadians);

                result.Add(new TrajectoryPoint(
                    arcLengthMeters,
                    new Pose2D(worldX, worldY, worldYaw),
                    curvatureForTargetPerMeter,
                    referenceSpeedsMetersPerSecond[index]));

                previousArcLengthMeters = arcLengthMeters;
            }

            return new Trajectory2D(result);
        }

        /// <summary>
        /// Produces arc-length samples for five sections in order: straight, rising transition,
        /// constant curvature, falling transition, straight. The leading 0.0 is the shared start,
        /// and each section appends only its interior and end samples.
        /// </summary>
        private static List<double> BuildCompositeArcLengthSamples(
            double straightLengthMeters,
            double curvatureTransitionLengthMeters,
            double constantCurvatureLengthMeters,
            double pointSpacingMeters)
        {
            var arcLengthsMeters = new List<double> { 0.0 };
            double accumulatedArcLengthMeters = 0.0;

            AppendSectionArcLengthSamples(arcLengthsMeters, ref accumulatedArcLengthMeters, straightLengthMeters, pointSpacingMeters);
            AppendSectionArcLengthSamples(arcLengthsMeters, ref accumulatedArcLengthMeters, curvatureTransitionLengthMeters, pointSpacingMeters);
            AppendSectionArcLengthSamples(arcLengthsMeters, ref accumulatedArcLengthMeters, constantCurvatureLengthMeters, pointSpacingMeters);
            AppendSectionArcLengthSamples(arcLengthsMeters, ref accumulatedArcLengthMeters, curvatureTransitionLengthMeters, pointSpacingMeters);
            AppendSectionArcLengthSamples(arcLengthsMeters, ref accumulatedArcLengthMeters, straightLengthMeters, pointSpacingMeters);

            return arcLengthsMeters;
        }

        /// <summary>
        /// Curvature as a function of distance from the turn start: zero outside the turn, a
        /// smoothstep rise over the first transition, a constant peak, then a mirrored fall. For
        /// example, with radius 2 m and 0.6 m transitions, s = 0.3 gives ratio 0.5, smoothstep 0.5,
        /// and curvature 0.25 per meter.
        /// </summary>
        private static double CalculateSmoothTurnCurvature(
            double distanceInTurnMeters,
            double transitionLengthMeters,
            double constantCurvatureLengthMeters,
            double maximumCurvaturePerMeter)
        {
            double s = distanceInTurnMeters;
            double maximumCurvature = maximumCurvaturePerMeter;

            double totalTurnLength = 2.0 * transitionLengthMeters + constantCurvatureLengthMeters;

            // The boundaries themselves return zero, which matches the smoothstep value at the
            // outer ends, so the profile has no jump there.
            if (s <= 0.0 || s >= totalTurnLength)
            {
                return 0.0;
            }

            double firstTransitionEndLengthMeters = transitionLengthMeters;
            double secondTransitionStartLengthMeters = transitionLengthMeters + constantCurvatureLengthMeters;

            if (s < firstTransitionEndLengthMeters)
            {
                double ratio = s / transitionLengthMeters;
                return maximumCurvature * SmoothStep01(ratio);
            }

            // The inclusive bound lets the start of the falling transition still return the full
            // peak.
            if (s <= secondTransitionStartLengthMeters)
            {
                return maximumCurvature;
            }

            double reverseRatio = (s - secondTransitionStartLengthMeters) / transitionLengthMeters;
            return maximumCurvature * (1.0 - SmoothStep01(reverseRatio));
        }

        /// <summary>
        /// Cubic smoothstep 3r² - 2r³ on the clamped ratio. It is 0 at r = 0 and 1 at r = 1, with
        /// zero slope at both ends, and its mean over [0,1] is 0.5, which the turn length formula
        /// relies on.
        /// </summary>
        private static double SmoothStep01(double ratio)
        {
            double clampedRatio = Math.Max(0.0, Math.Min(1.0, ratio));
            return clampedRatio * clampedRatio * (3.0 - 2.0 * clampedRatio);
        }

        private static void AppendSectionArcLengthSamples(
            ICollection<double> samples,
            ref double accumulatedArcLengthMeters,
            double sectionLengthMeters,
            double pointSpacingMeters)
        {
            double startArcLengthMeters = accumulatedArcLengthMeters;
            // Each section spaces its own samples evenly, with a step no larger than requested;
            // for example, 0.6 m at 0.25 m spacing gives ceil(2.4) = 3 samples at +0.2, +0.4 and
            // +0.6. Callers pass positive lengths, so every section adds at least one sample.
            int segmentCount = (int)Math.Ceiling(sectionLengthMeters / pointSpacingMeters);
            for (int index = 1; index <= segmentCount; index++)
            {
                samples.Add(startArcLengthMeters + sectionLengthMeters * index / segmentCount);
            }

            // Set from the section length rather than from the last sample, so the next section
            // starts at the intended boundary.
            accumulatedArcLengthMeters = startArcLengthMeters + sectionLengthMeters;
        }

        /// <summary>
        /// Two-pass profile. The forward pass limits each speed by the cap and by v² = v_prev² +
        /// 2·a·ds; the backward pass limits it by the deceleration from the next sample. The result
        /// keeps both limits and the caps, and the arrays must match the length of
        /// arcLengthsMeters.
        /// </summary>
        private static void ApplyAccelerationAndBrakingLimits(
            IReadOnlyList<double> arcLengthsMeters,
            IReadOnlyList<double> speedLimitsMetersPerSecond,
            double[] referenceSpeedsMetersPerSecond,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared)
        {
            // The start and finish are stopped.
            referenceSpeedsMetersPerSecond[0] = 0.0;

            for (int index = 1; index < arcLengthsMeters.Count; index++)
            {
                double segmentLengthMeters = arcLengthsMeters[index] - arcLengthsMeters[index - 1];
                double speedFromAcceleration = Math.Sqrt(
                    referenceSpeedsMetersPerSecond[index - 1] * referenceSpeedsMetersPerSecond[index - 1]
                    + 2.0 * accelerationMetersPerSecondSquared * segmentLengthMeters);

                // A cap can cause an instant drop here; the backward pass later spreads such drops
                // over a braking distance.
                referenceSpeedsMetersPerSecond[index] = Math.Min(
                    speedLimitsMetersPerSecond[index],
                    speedFromAcceleration);
            }

            int lastIndex = referenceSpeedsMetersPerSecond.Length - 1;
            // Forcing the last sample to zero before the backward pass makes the braking to a stop
            // reach back from the end.
            referenceSpeedsMetersPerSecond[lastIndex] = 0.0;

            for (int index = lastIndex - 1; index >= 0; index--)
            {
                double segmentLengthMeters = arcLengthsMeters[index + 1] - arcLengthsMeters[index];
                double speedFromBrake = Math.Sqrt(
                    referenceSpeedsMetersPerSecond[index + 1] * referenceSpeedsMetersPerSecond[index + 1]
                    + 2.0 * decelerationMetersPerSecondSquared * segmentLengthMeters);

                // Only lowers speeds, so the acceleration limit set by the forward pass still
                // holds.
                referenceSpeedsMetersPerSecond[index] = Math.Min(referenceSpeedsMetersPerSecond[index], speedFromBrake);
            }
        }

        /// <summary>
        /// Closed-form profile for the straight builder. The magnitude is the smallest of the
        /// cruise magnitude, the speed reachable from rest within arcLengthMeters, and the speed
        /// that can still stop within the remaining distance; negative distances count as zero, and
        /// the result carries the cruise sign.
        /// </summary>
        private static double CalculateReferenceSpeed(
            double arcLengthMeters,
            double remainingDistanceMeters,
            double cruiseSpeedMetersPerSecond,
            double accelerationMetersPerSecondSquared,
            double decelerationMetersPerSecondSquared)
        {
            double accelerationLimitedSpeed = Math.Sqrt(
                2.0 * accelerationMetersPerSecondSquared * Math.Max(0.0, arcLengthMeters));
            double decelerationLimitedSpeed = Math.Sqrt(
                2.0 * decelerationMetersPerSecondSquared * Math.Max(0.0, remainingDistanceMeters));
            double travelDirection = GetTravelDirection(cruiseSpeedMetersPerSecond, "cruiseSpeedMetersPerSecond");

            double speedMagnitude = Math.Min(
                Math.Abs(cruiseSpeedMetersPerSecond),
                Math.Min(accelerationLimitedSpeed, decelerationLimitedSpeed));
            return travelDirection * speedMagnitude;
        }

        /// <summary>
        /// Returns +1 or -1; zero is rejected because it gives no direction.
        /// </summary>
        private static double GetTravelDirection(double signedSpeedMetersPerSecond, string parameterName)
        {
            NumericGuard.EnsureFinite(signedSpeedMetersPerSecond, parameterName);
            if (signedSpeedMetersPerSecond == 0.0)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "测试轨迹的最大速度不能为零；正值表示前进，负值表示倒车。");
            }

            return Math.Sign(signedSpeedMetersPerSecond);
        }

        /// <summary>
        /// Rejects mixed signs, so a single trajectory never switches between forward and reverse
        /// partway through.
        /// </summary>
        private static double GetCommonTravelDirection(
            double firstSpeedMetersPerSecond,
            string firstParameterName,
            double secondSpeedMetersPerSecond,
            string secondParameterName)
        {
            double firstDirection = GetTravelDirection(firstSpeedMetersPerSecond, firstParameterName);
            double secondDirection = GetTravelDirection(secondSpeedMetersPerSecond, secondParameterName);
            if (firstDirection != secondDirection)
            {
                throw new ArgumentException(
                    "同一条测试轨迹的直线段和转弯段速度必须同号，不能在运动中直接切换前进与倒车方向。",
                    firstParameterName);
            }

            return firstDirection;
        }

    }
}
