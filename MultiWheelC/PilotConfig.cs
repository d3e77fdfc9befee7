/*
 * Holds tunable controller settings as public fields, each tagged with FieldMember and a
 * description. They fall into groups: parking trajectory tracking (Stanley steering, longitudinal
 * speed PID, terminal approach, finish tolerances and timeouts), pose-jump and velocity
 * plausibility checks named Detour, in-place rotation, wheel straightening, line tracking, two-leg
 * lidar detection, tire recognition and following, and clamp PID. Parking values use metres,
 * seconds and degrees, while detection values are given in millimetres. Fields without an
 * initializer start at zero.
 */
using ClumsyCore;
using DaldaVel.Clumsy.Pilot.MultiWheel;

namespace MultiWheelC;

/// <summary>
/// MultiWheel 控制器配置
/// 继承 DaldaVel 的 MultiWheelPilotConfig，并追加 MultiWheel 专属字段。
/// </summary>
public class PilotConfig : MultiWheelPilotConfig
{
    // 停车控制：位置跟踪（纵向速度修正）
    [FieldMember(desc = "停车控制：纵向速度Ki(1/s)")] public float ParkingLongitudinalKi;
    /// <summary>
    /// Like the Ki above, this has no initializer and stays 0 unless it is set.
    /// </summary>
    [FieldMember(desc = "停车控制：纵向速度Kd(s)")]   public float ParkingLongitudinalKd;

    // 停车控制：原地自转 PID
    [FieldMember(desc = "停车控制：原地自转Ki")]    public float InPlaceRotateKi;
    [FieldMember(desc = "停车控制：原地自转Kd")]    public float InPlaceRotateKd;
    /// <summary>
    /// Defaults to 0, as do the Ki and Kd above.
    /// </summary>
    [FieldMember(desc = "停车控制：原地自转积分限幅")] public float InPlaceRotateMaxI;

    // 直线行走 PID
    [FieldMember(desc = "直线行走Ki")] public float LineTrackKi;
    [FieldMember(desc = "直线行走Kd")] public float LineTrackKd;

    /// <summary>
    /// These millimetre offsets all default to 0.
    /// </summary>
    [FieldMember(desc = "2腿检测：中心X偏移(mm)")]      public float TwoLegCenterChangeX;
    [FieldMember(desc = "2腿检测：输出X补偿(mm)")]      public float TwoLegOutputBiasX;
    [FieldMember(desc = "2腿检测：输出Y补偿(mm)")]      public float TwoLegOutputBiasY;

    //轮胎识别
    [FieldMember(desc = "轮胎识别:前雷达参数")]         public float TireFrontTwoLegCenterChangeX;
    [FieldMember(desc = "轮胎识别:后雷达参数")]         public float TireBackTwoLegCenterChangeX;
    [FieldMember(desc = "轮胎跟踪:后雷达识别路径偏移Th")] public float TireFollowingBackLidarWalkBlindTh;

    //总角度输出Pid参数
    [FieldMember(desc = "轮胎跟踪:角度调整kd")] public float TireFollowingThkd;

    /// <summary>
    /// In the Detour group, linear limits are in metres and m/s, while angular limits and margins
    /// are in degrees and deg/s.
    /// </summary>
    [FieldMember(desc = "停车控制：Detour最大合理线速度(m/s)")]
    public float ParkingDetourMaximumLinearSpeed = 1.2f;

    [FieldMember(desc = "停车控制：Detour最大合理角速度(deg/s)")]
    public float ParkingDetourMaximumAngularSpeedDegrees = 45.0f;

    /// <summary>
    /// Allowed extra position change between samples, 3 cm by default.
    /// </summary>
    [FieldMember(desc = "停车控制：Detour位置跳变余量(m)")]
    public float ParkingDetourPositionJumpMargin = 0.03f;

    [FieldMember(desc = "停车控制：Detour航向跳变余量(deg)")]
    public float ParkingDetourHeadingJumpMarginDegrees = 5.0f;

    /// <summary>
    /// Allowed gap between a velocity-predicted pose and the measured one: 4 cm and 5° by default.
    /// </summary>
    [FieldMember(desc = "停车控制：Detour速度预测位置残差(m)")]
    public float ParkingDetourVelocityPositionResidual = 0.04f;

    [FieldMember(desc = "停车控制：Detour速度预测航向残差(deg)")]
    public float ParkingDetourVelocityHeadingResidualDegrees = 5.0f;

    /// <summary>
    /// How long the vehicle must look still before it is treated as stationary: 0.35 s.
    /// </summary>
    [FieldMember(desc = "停车控制：Detour静止确认时间(s)")]
    public float ParkingDetourStationaryConfirmationSeconds = 0.35f;

    /// <summary>
    /// For these filter time constants, larger values smooth more and respond later.
    /// </summary>
    [FieldMember(desc = "停车控制：Detour线速度滤波时间常数(s)")]
    public float ParkingDetourLinearVelocityFilterSeconds = 0.15f;

    [FieldMember(desc = "停车控制：Detour角速度滤波时间常数(s)")]
    public float ParkingDetourAngularVelocityFilterSeconds = 0.2f;

    [FieldMember(desc = "停车控制：电机反馈速度滤波时间常数(s)")]
    public float ParkingWheelVelocityFilterSeconds = 0.1f;

    /// <summary>
    /// Cross-track gain in 1/s; the 0.4 default is paired with a heading gain of 1.0 below.
    /// </summary>
    [FieldMember(desc = "停车控制：Stanley横向误差增益(1/s)")]
    public float ParkingStanleyCrossTrackGain = 0.4f;

    [FieldMember(desc = "停车控制：Stanley航向误差增益")]
    public float ParkingStanleyHeadingGain = 1.0f;

    /// <summary>
    /// This floors the speed used as the Stanley denominator. Example: with 0.1 m of error, 0.4 ×
    /// 0.1 / 0.15 gives atan(0.267) ≈ 15°, which the 10° cross-track cap below limits.
    /// </summary>
    [FieldMember(desc = "停车控制：Stanley最低分母速度(m/s)")]
    public float ParkingStanleyMinimumSpeed = 0.15f;

    /// <summary>
    /// When false, the speed used is not taken from motor feedback.
    /// </summary>
    [FieldMember(desc = "停车控制：Stanley使用电机实际速度")]
    public bool ParkingStanleyUseActualSpeed = true;

    /// <summary>
    /// The description marks 0 as switching the curvature preview off.
    /// </summary>
    [FieldMember(desc = "停车控制：Stanley曲率前馈预瞄时间(s)，0为关闭")]
    public float ParkingStanleyCurvaturePreviewSeconds = 0.15f;

    /// <summary>
    /// Caps the preview at 0.12 m whatever the preview time gives.
    /// </summary>
    [FieldMember(desc = "停车控制：Stanley曲率前馈最大预瞄距离(m)")]
    public float ParkingStanleyMaximumCurvaturePreviewMeters = 0.12f;

    /// <summary>
    /// Both Stanley correction caps are in degrees, 10° each by default.
    /// </summary>
    [FieldMember(desc = "停车控制：Stanley横向修正上限(deg)")]
    public float ParkingMaximumCrossTrackCorrectionDegrees = 10.0f;

    [FieldMember(desc = "停车控制：Stanley航向修正上限(deg)")]
    public float ParkingMaximumHeadingCorrectionDegrees = 10.0f;

    [FieldMember(desc = "停车控制：纵向速度Kp")]
    public float ParkingLongitudinalKp = 0.5f;

    /// <summary>
    /// Caps the integral contribution at 0.05 m/s; Ki is 0 by default, so it matters only once Ki
    /// is set.
    /// </summary>
    [FieldMember(desc = "停车控制：纵向积分修正上限(m/s)")]
    public float ParkingMaximumIntegralCorrection = 0.05f;

    /// <summary>
    /// Speed errors inside ±0.025 m/s fall in the deadband.
    /// </summary>
    [FieldMember(desc = "停车控制：纵向速度误差死区(m/s)")]
    public float ParkingLongitudinalSpeedErrorDeadband = 0.025f;

    /// <summary>
    /// 0.5 m/s, above the 0.4 m/s straight speed the composite test plans.
    /// </summary>
    [FieldMember(desc = "停车控制：最大命令速度(m/s)")]
    public float ParkingMaximumCommandSpeed = 0.5f;

    [FieldMember(desc = "停车控制：原地自转Kp")]
    public float InPlaceRotateKp = 1.03f;

    /// <summary>
    /// 1.5°, tighter than the 3° parking finish heading tolerance.
    /// </summary>
    [FieldMember(desc = "停车控制：原地自转到位角度容差(deg)")]
    public float InPlaceRotateArriveDeg = 1.5f;

    /// <summary>
    /// The steering wheels must be within 2° of alignment before rotation starts.
    /// </summary>
    [FieldMember(desc = "停车控制：原地自转起转前舵轮对齐容差(deg)")]
    public float InPlaceRotateWheelAlignDeg = 2.0f;

    [FieldMember(desc = "停车控制：原地自转最小有效角速度(deg/s)")]
    public float InPlaceRotateMinimumSpeed = 1.0f;

    /// <summary>
    /// At 60 deg/s², reaching 47.5 deg/s takes about 0.79 s and covers about 18.8°.
    /// </summary>
    [FieldMember(desc = "停车控制：原地自转最大角速度(deg/s)")]
    public float InPlaceRotateMaxSpeed = 47.5f;

    [FieldMember(desc = "停车控制：原地自转角加速度(deg/s²)")]
    public float InPlaceRotateAcc = 60.0f;

    /// <summary>
    /// A rotation running longer than 15 s exceeds this timeout.
    /// </summary>
    [FieldMember(desc = "停车控制：原地自转超时(s)")]
    public float InPlaceRotateTimeoutSec = 15.0f;

    [FieldMember(desc = "停车控制：舵轮回正到位容差(deg)")]
    public float ParkingWheelForwardToleranceDegrees = 2.0f;

    [FieldMember(desc = "停车控制：舵轮回正稳定确认时间(s)")]
    public float ParkingWheelForwardStableSeconds = 0.3f;

    /// <summary>
    /// The description marks 0 as turning this timeout off.
    /// </summary>
    [FieldMember(desc = "停车控制：舵轮回正超时(s，0关闭)")]
    public float ParkingWheelForwardTimeoutSeconds = 10.0f;

    [FieldMember(desc = "停车控制：最大GCP转角(deg)")]
    public float ParkingMaximumGcpAngleDegrees = 45.0f;

    /// <summary>
    /// At 15 deg/s, swinging from 0 to the 45° limit takes 3 s.
    /// </summary>
    [FieldMember(desc = "停车控制：最大GCP转角速度(deg/s)")]
    public float ParkingMaximumGcpAngleRateDegreesPerSecond = 15.0f;

    /// <summary>
    /// The composite test sets its own first-segment values of 0.05 m, 0.03 m/s and 3°.
    /// </summary>
    [FieldMember(desc = "停车控制：终点距离容差(m)")]
    public float ParkingFinishDistance = 0.03f;

    [FieldMember(desc = "停车控制：终点速度容差(m/s)")]
    public float ParkingFinishSpeed = 0.02f;

    [FieldMember(desc = "停车控制：终点航向容差(deg)")]
    public float ParkingFinishHeadingToleranceDegrees = 3.0f;

    /// <summary>
    /// Braking preview distance in metres, 0.02 by default.
    /// </summary>
    [FieldMember(desc = "停车控制：终点制动预瞄距离(m)")]
    public float ParkingTerminalBrakingPreview = 0.02f;

    [FieldMember(desc = "停车控制：终点单向逼近范围(m)")]
    public float ParkingTerminalApproachDistance = 0.1f;

    /// <summary>
    /// A gain in 1/s times the remaining metres gives m/s. At the 0.1 m range edge that is 0.08
    /// m/s, above the 0.05 m/s cap below.
    /// </summary>
    [FieldMember(desc = "停车控制：终点单向逼近增益(1/s)")]
    public float ParkingTerminalApproachGain = 0.8f;

    [FieldMember(desc = "停车控制：终点单向逼近最大速度(m/s)")]
    public float ParkingTerminalMaximumApproachSpeed = 0.05f;

    /// <summary>
    /// Limit on how far from the trajectory the vehicle may be, 0.3 m by default.
    /// </summary>
    [FieldMember(desc = "停车控制：最大轨迹偏离距离(m)")]
    public float ParkingMaximumDistanceToTrajectory = 0.3f;

    /// <summary>
    /// A trajectory execution running longer than 120 s exceeds this timeout.
    /// </summary>
    [FieldMember(desc = "停车控制：轨迹执行超时(s)")]
    public float ParkingExecutionTimeoutSeconds = 120.0f;

    /// <summary>
    /// Line-track settings: Kp defaults to 0.2, while LineTrackKi and LineTrackKd above stay 0.
    /// </summary>
    [FieldMember(desc = "直线行走距离")]   public float LineTrackDistance = 1000f;
    [FieldMember(desc = "直线行走最大速度")]  public float LineTrackMaxSpeed = 0.3f;
    [FieldMember(desc = "直线行走Kp")]     public float LineTrackKp = 0.2f;
    [FieldMember(desc = "直线行走DeadZone")] public float LineTrackDeadZone = 50f;

    [FieldMember(desc = "终点跟踪:速度")] public float DstTrackerMaxSpeed = 0.3f;
    /// <summary>
    /// Comma-separated, so more than one lidar can be listed; two are listed by default.
    /// </summary>
    [FieldMember(desc = "2腿检测：雷达名（逗号分隔可多个）")] public string TwoLegLidarName = "rear_left_lidar_1,rear_right_lidar_1";
    /// <summary>
    /// The initial guess is 2000 mm ahead in the vehicle body frame.
    /// </summary>
    [FieldMember(desc = "2腿检测：初始猜测X(mm, 车体坐标系)")] public float TwoLegGuessX = 2000f;
    [FieldMember(desc = "2腿检测：两腿间距(mm)")]              public float TwoLegWidth = 800f;
    /// <summary>
    /// With an 800 mm width, a ±100 mm error accepts 700 to 900 mm.
    /// </summary>
    [FieldMember(desc = "2腿检测：两腿间距允许误差(mm)")]      public float TwoLegWidthErr = 100f;
    [FieldMember(desc = "2腿检测：聚类点间距(mm)")]            public float TwoLegBlobDist = 100f;
    [FieldMember(desc = "2腿检测：聚类尺寸(mm)")]              public float TwoLegBlobSize = 200f;
    [FieldMember(desc = "2腿检测：聚类最小点数")]              public int   TwoLegBlobPtCount = 5;
    [FieldMember(desc = "2腿检测：聚类 padding")]              public int   TwoLegPadding = 5;
    [FieldMember(desc = "2腿检测：腿柱搜索范围")]              public int   TwoLegPillarFindingScope = 20;
    /// <summary>
    /// Only the signs +1 and -1 are meant, as the description says.
    /// </summary>
    [FieldMember(desc = "2腿检测：方向符号(±1)")]              public int   TwoLegSgnDir = 1;
    /// <summary>
    /// The ROI box is 1800 × 600 mm by default.
    /// </summary>
    [FieldMember(desc = "2腿检测：ROI滤波框长(mm)")]           public float TwoLegFilterLength = 1800f;
    [FieldMember(desc = "2腿检测：ROI滤波框宽(mm)")]           public float TwoLegFilterWidth = 600f;

    //轮胎识别
    [FieldMember(desc = "轮胎识别:识别框长")]           public float TireFilterLength = 1800f;
    [FieldMember(desc = "轮胎识别:识别框宽")]           public float TireFilterWidth = 600f;
    [FieldMember(desc = "轮胎识别:轮胎间距")]           public float TireTwoLegWidth = 800f;
    [FieldMember(desc = "轮胎识别:轮胎识别允许误差")]   public float TireTwoLegWidthErr = 100f;
    /// <summary>
    /// Needs 15 points per cluster, against 5 for two-leg detection.
    /// </summary>
    [FieldMember(desc = "轮胎识别:轮胎聚类最小点云数")] public int TireTwoLegBlobPtCount = 15;
    [FieldMember(desc = "轮胎识别:前雷达参数")]         public float TireFrontTwoLegBlobDist = 100f;
    [FieldMember(desc = "轮胎识别:前雷达参数")]         public float TireFrontTwoLegBlobSize = 200f;
    [FieldMember(desc = "轮胎识别:前雷达参数")]         public int   TireFrontPadding = 5;
    [FieldMember(desc = "轮胎识别:前雷达参数")]         public int   TireFrontTwoLegPillarFindingScope = 20;
    [FieldMember(desc = "轮胎识别:前雷达参数")]         public int   TireFrontTwoLegSgnDir = 1;
    [FieldMember(desc = "轮胎识别:后雷达参数")]         public float TireBackTwoLegBlobDist = 100f;
    [FieldMember(desc = "轮胎识别:后雷达参数")]         public float TireBackTwoLegBlobSize = 200f;
    [FieldMember(desc = "轮胎识别:后雷达参数")]         public int   TireBackPadding = 5;
    [FieldMember(desc = "轮胎识别:后雷达参数")]         public int   TireBackTwoLegPillarFindingScope = 20;
    [FieldMember(desc = "轮胎识别:后雷达参数")]         public int   TireBackTwoLegSgnDir = 1;

    /// <summary>
    /// Tire-following distances and speed; the maximum speed defaults to 0.2.
    /// </summary>
    [FieldMember(desc = "轮胎跟踪:切换至盲走距离")]  public float TireFollowingWalkBlindSwitchingDistance = 1200f;
    [FieldMember(desc = "轮胎跟踪:识别第一对轮胎的初始距离")]  public float TireFollowingStage1GuessX = 2000f;
    [FieldMember(desc = "轮胎跟踪:识别第二对轮胎的初始距离")]  public float TireFollowingStage2GuessX = 2475f;
    [FieldMember(desc = "轮胎跟踪:盲走停止距离")]  public float TireFollowingWalkBlindFinishDistance = 10f;
    [FieldMember(desc = "轮胎跟踪:减速距离")] public float TireFollowingSlowDistance = 200f;
    [FieldMember(desc = "轮胎跟踪:最大速度")] public float TireFollowingMaxSpeed = 0.2f;

    /// <summary>
    /// Path offsets applied to the front and back lidar results.
    /// </summary>
    [FieldMember(desc = "轮胎跟踪:前雷达识别路径偏移X")] public float TireFollowingFrontLidarPathTransformationX = 253f;
    [FieldMember(desc = "轮胎跟踪:前雷达识别路径偏移Y")] public float TireFollowingFrontLidarPathTransformationY = 13f;
    [FieldMember(desc = "轮胎跟踪:前雷达识别路径偏移Th")] public float TireFollowingFrontLidarWalkBlindTh = -1f;
    [FieldMember(desc = "轮胎跟踪:后雷达识别路径偏移X")] public float TireFollowingBackLidarPathTransformationX = 148f;
    [FieldMember(desc = "轮胎跟踪:后雷达识别路径偏移Y")] public float TireFollowingBackLidarPathTransformationY = 2f;
    [FieldMember(desc = "轮胎跟踪:离车时后雷达识别路径偏移X")] public float TireFollowingLeaveCarBackLidarPathTransformationX = 1500f;
    [FieldMember(desc = "轮胎跟踪:离车时切换至盲走距离")]  public float TireFollowingLeaveCarWalkBlindSwitchingDistance = 1200f;
    /// <summary>
    /// Number of tires to pass in a test run, 1 by default.
    /// </summary>
    [FieldMember(desc = "轮胎跟踪:测试钻轮胎数量")]  public int TireFollowingTireNum = 1;
    [FieldMember(desc = "轮胎跟踪:过近距离")] public float TireFollowingCloseDistance = 1400f;
    [FieldMember(desc = "轮胎跟踪:距离过近角度忽略阈值")] public float TireFollowingAngleIgnoreThr = 0.2f;
    [FieldMember(desc = "轮胎跟踪:Y最大平均数")] public int TireFollowingYAverageFrameCount = 5;
    [FieldMember(desc = "轮胎跟踪:释放锁点距离")] public float TireFollowingReleaseDistance = 1600f;

    //角度调整pid
    [FieldMember(desc = "轮胎跟踪:角度调整kp")] public float TireFollowingThkp = 0.05f;
    [FieldMember(desc = "轮胎跟踪:角度调整ki")] public float TireFollowingThki = 0.01f;
    [FieldMember(desc = "轮胎跟踪:角度调整SpeedAcc")] public float TireFollowingThSpeedAccPerSec = 1f;
    [FieldMember(desc = "轮胎跟踪:角度调整Thresh")] public float TireFollowingThThresh = 0.1f;
    [FieldMember(desc = "轮胎跟踪:角度调整DeadZone")] public float TireFollowingThDeadZone = 5f;
    /// <summary>
    /// Integral limit for this PID, 0.01 by default.
    /// </summary>
    [FieldMember(desc = "轮胎跟踪:角度调整MaxI")] public float TireFollowingThMaxI = 0.01f;

    //抱夹pid
    [FieldMember(desc = "抱夹控制pid:Kp")] public float ClampControlKp = 0.1f;
    [FieldMember(desc = "抱夹控制pid:Ki")] public float ClampControlKi;
    [FieldMember(desc = "抱夹控制pid:Kd")] public float ClampControlKd;
    [FieldMember(desc = "抱夹控制pid:Acc")] public float ClampControlSpeedAcc = 1f;
    [FieldMember(desc = "抱夹控制pid:Thresh")] public float ClampControlThresh = 0.2f;
    [FieldMember(desc = "抱夹控制pid:DeadZone")] public float ClampControlDeadZone = 5f;
    [FieldMember(desc = "抱夹控制pid:MaxI")] public float ClampControlMaxI;

    /// <summary>
    /// Clamp speed limit, 1.5 by default.
    /// </summary>
    [FieldMember(desc = "抱夹最大速度")]  public float MaxClampSpeed = 1.5f;

}
