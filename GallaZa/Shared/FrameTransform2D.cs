/*
 * Converts points, direction vectors, poses and planar velocities between a parent and a child
 * frame. The child's pose in the parent supplies both the rotation (yaw) and the translation.
 * Point transforms rotate and then translate, the inverse point transform subtracts and then
 * rotates by −yaw, and vector and twist transforms only rotate. Compose and Inverse reuse the same
 * rotation and renormalize yaw through AngleMath, which throws on non-finite yaw. The point and
 * vector methods perform no checks, so NaN passes straight through them.
 */
using System;

namespace GallaZa.Shared
{
    /// <summary>
    /// 二维坐标系变换工具
    /// 统一用于全局坐标系、停车库坐标系、车队编队坐标系和本体坐标系之间的转换
    /// </summary>
    public static class FrameTransform2D
    {
        /// <summary>
        /// 将子坐标系中的点转换到父坐标系中
        /// 参数含义：pointInSource 表示点相对子坐标系的位置，结果表示该点相对父坐标系的位置
        /// </summary>
        public static Point2D TransformPoint(Pose2D sourcePoseInTarget, Point2D pointInSource)
        {
            double cos = Math.Cos(sourcePoseInTarget.YawRadians);
            double sin = Math.Sin(sourcePoseInTarget.YawRadians);

            // Example: a child pose of (1, 2, π/2) maps the child point (1, 0) to (1, 3).
            return new Point2D(
                sourcePoseInTarget.XMeters + cos * pointInSource.XMeters - sin * pointInSource.YMeters,
                sourcePoseInTarget.YMeters + sin * pointInSource.XMeters + cos * pointInSource.YMeters);
        }

        /// <summary>
        /// 将父坐标系中的点转换到子坐标系中
        /// 参数含义：pointInTarget 表示点相对父坐标系的位置，结果表示该点相对子坐标系的位置
        /// </summary>
        public static Point2D InverseTransformPoint(Pose2D sourcePoseInTarget, Point2D pointInTarget)
        {
            double deltaX = pointInTarget.XMeters - sourcePoseInTarget.XMeters;
            double deltaY = pointInTarget.YMeters - sourcePoseInTarget.YMeters;
            double cos = Math.Cos(sourcePoseInTarget.YawRadians);
            double sin = Math.Sin(sourcePoseInTarget.YawRadians);

            // Rotation by −yaw uses the transposed matrix and undoes TransformPoint: with the pose
            // above, (1, 3) gives back (1, 0).
            return new Point2D(
                cos * deltaX + sin * deltaY,
                -sin * deltaX + cos * deltaY);
        }

        /// <summary>
        /// 将子坐标系中的向量转换到父坐标系中
        /// 向量变换不包含位置平移，只应用于速度、加速度、方向向量等
        /// </summary>
        public static Point2D TransformVector(Pose2D sourcePoseInTarget, Point2D vectorInSource)
        {
            double cos = Math.Cos(sourcePoseInTarget.YawRadians);
            double sin = Math.Sin(sourcePoseInTarget.YawRadians);

            // Point2D carries the vector components here, so XMeters and YMeters hold whatever
            // unit the caller's vector uses.
            return new Point2D(
                cos * vectorInSource.XMeters - sin * vectorInSource.YMeters,
                sin * vectorInSource.XMeters + cos * vectorInSource.YMeters);
        }

        /// <summary>
        /// 组合两个二维变换
        /// 参数含义：parentFromMiddle 表示中间坐标系相对最终父坐标系，middleFromChild 表示子坐标系相对中间坐标系
        /// </summary>
        public static Pose2D Compose(Pose2D parentFromMiddle, Pose2D middleFromChild)
        {
            // Example: parent (1, 0, π/2) with child (2, 0, π/2) gives position (1, 2) and yaw π,
            // which normalizes to −π.
            var position = TransformPoint(parentFromMiddle, middleFromChild.Position);
            double yaw = AngleMath.NormalizeRadians(parentFromMiddle.YawRadians + middleFromChild.YawRadians);
            return new Pose2D(position.XMeters, position.YMeters, yaw);
        }

        /// <summary>
        /// 求变换的逆
        /// 参数含义：childPoseInParent 表示子坐标系相对父坐标系，结果表示父坐标系相对子坐标系
        /// </summary>
        public static Pose2D Inverse(Pose2D childPoseInParent)
        {
            double cos = Math.Cos(childPoseInParent.YawRadians);
            double sin = Math.Sin(childPoseInParent.YawRadians);

            // Position is −Rᵀ·t. Example: (1, 3, π/2) inverts to (−3, 1, −π/2), and composing the
            // two poses returns the origin.
            return new Pose2D(
                -cos * childPoseInParent.XMeters - sin * childPoseInParent.YMeters,
                sin * childPoseInParent.XMeters - cos * childPoseInParent.YMeters,
                AngleMath.NormalizeRadians(-childPoseInParent.YawRadians));
        }

        /// <summary>
        /// 将一个二维位姿从 source 坐标系转换到 target 坐标系
        /// </summary>
        public static Pose2D TransformPose(Pose2D sourcePoseInTarget, Pose2D poseInSource)
            => Compose(sourcePoseInTarget, poseInSource);

        /// <summary>
        /// 将子坐标系中的二维刚体速度转换到父坐标系中
        /// 假设子坐标系原点与变换原点重合，常用于车辆速度在车队坐标系和本体坐标系之间转换
        /// </summary>
        public static Twist2D TransformTwistAtSamePoint(Pose2D sourcePoseInTarget, Twist2D twistInSource)
        {
            var linearVelocity = TransformVector(
                sourcePoseInTarget,
                new Point2D(twistInSource.VxMetersPerSecond, twistInSource.VyMetersPerSecond));

            // Omega is unchanged because a planar rotation does not alter angular velocity, and
            // the pose's position is ignored. Example: yaw π/2 turns (1, 0, 0.5) into (0, 1, 0.5).
            return new Twist2D(
                linearVelocity.XMeters,
                linearVelocity.YMeters,
                twistInSource.OmegaRadiansPerSecond);
        }
    }
}
