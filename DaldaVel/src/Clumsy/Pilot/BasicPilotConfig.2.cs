/*
 * Configuration for the chassis motion controller, kept as public fields with default values and a
 * FieldMember description each. The fields cover path slowing and finishing, in-place rotation at
 * start, curvature look-ahead speed limits, deviation alarms, obstacle avoidance zones, camera
 * mounting poses, localization-loss thresholds and several fault detectors. The multi-wheel and
 * steer-wheel configs inherit it. Field names matter: SteerWheelPilotDefinition.LoadParams copies
 * values into algorithm parameter objects by matching field names through reflection.
 */
using ClumsyCore;
using ClumsyCore.Pilot;

namespace DaldaVel.Clumsy.Pilot
{
    /// <summary>
    ///     运控系统基础配置类
    /// </summary>
    public class BasicPilotConfig : PilotConfig
    {
        /// <summary>
        /// Debug output is on by default; DebugCurvature below has no initializer, so it starts
        /// false.
        /// </summary>
        [FieldMember(desc = "底盘运控：打印运动输出")] public bool MotionDebugPrint = true;

        [FieldMember(desc = "底盘运控：曲率信息可视化")] public bool DebugCurvature;

        [FieldMember(desc = "底盘运控：路径减速距离")] public float SlowDistance = 2000;

        [FieldMember(desc = "底盘运控：路径减速距离")] public float SlowingPow = 0.8f;

        /// <summary>
        /// FinishDistance and FinishSpeed are a pair of limits for ending a path, one on remaining
        /// distance and one on speed.
        /// </summary>
        [FieldMember(desc = "底盘运控：路径结束距离")] public float FinishDistance = 5;

        [FieldMember(desc = "底盘运控：路径结束速度")] public float FinishSpeed = 0.02f;

        [FieldMember(desc = "底盘运控：启动时原地旋转角度精度")]
        public float FirstThAccuracy = 0.3f;

        /// <summary>
        /// Much looser than FirstThAccuracy (10 against 0.3), so a stop to rotate during continuous
        /// travel happens only on a large heading gap.
        /// </summary>
        [FieldMember(desc = "底盘运控：连续行走时触发停车原地旋转的角度精度")]
        public float ThContinuousThreshold = 10f;

        [FieldMember(desc = "底盘运控：启动时原地旋转系数")]
        public float FirstRotateSpeedFac = 1;

        /// <summary>
        /// The three FirstRotate limits are given in degrees per the descriptions, and the default
        /// deceleration (30) is larger than the acceleration (20).
        /// </summary>
        [FieldMember(desc = "底盘运控：启动时原地旋转最大角速度°/s")]
        public float FirstRotateMaxSpeed = 30;

        [FieldMember(desc = "底盘运控：启动时原地旋转最大角加速度°/s")]
        public float FirstRotateAcc = 20;

        [FieldMember(desc = "底盘运控：启动时原地旋转最大角减速度°/s")]
        public float FirstRotateDeAcc = 30;

        [FieldMember(desc = "底盘运控：运控下发加速度")]
        public float SpeedAccPerSecond = 0.6f;

        /// <summary>
        /// The default deceleration (1) is larger than the acceleration (0.6), so commanded speed
        /// falls faster than it rises.
        /// </summary>
        [FieldMember(desc = "底盘运控：运控下发减速度")]
        public float SpeedDeAccPerSecond = 1f;

        [FieldMember(desc = "底盘运控：判定路径不连续角度阈值")]
        public float NotContinuousAngle = 3;

        /// <summary>
        /// The look-ahead windows differ: curvature is averaged over 100 ahead, its maximum is
        /// taken over 1500 ahead, and its rate of change over 1000 ahead and 200 behind.
        /// </summary>
        [FieldMember(desc = "底盘运控：前向曲率取平均距离")]
        public float PowerSteeringLookAhead = 100;

        [FieldMember(desc = "底盘运控：前向取曲率最大值距离")]
        public float SpeedLookAhead = 1500;

        [FieldMember(desc = "底盘运控：前向取曲率变化率最大值距离")]
        public float SpeedLookAheadCurveDiff = 1000;

        [FieldMember(desc = "底盘运控：后向取曲率最大值距离")]
        public float SpeedLookBackCurveDiff = 200;

        /// <summary>
        /// Both minimums put a floor of 0.2 under the speed limits derived from curvature and its
        /// rate of change.
        /// </summary>
        [FieldMember(desc = "底盘运控：曲率变化率限速最小值")]
        public float SpeedLimitCurveDiffMin = 0.2f;

        [FieldMember(desc = "底盘运控：曲率限速最小值")]
        public float SpeedLimitCurveMin = 0.2f;

        [FieldMember(desc = "底盘运控：（限制速度）跟踪最大角速度")]
        public float MaxRotateSpeedCurveLimit = 30;

        [FieldMember(desc = "底盘运控：（限制速度）跟踪最大角加速度")]
        public float MaxRotateAccCurveLimit = 30;

        [FieldMember(desc = "运控报警: 距离偏离报警阈值")] public float BaisAlarmValue = 100;

        [FieldMember(desc = "运控报警: 角度偏离报警阈值")] public float DthAlarmValue = 5;

        /// <summary>
        /// Avoidance is off by default; ShieldAutoObstacle and ShieldAutoAvoidance below are
        /// separate switches with their own defaults.
        /// </summary>
        [FieldMember(desc = "是否启用自动避障")] public bool UseAutoAvoidance = false;

        /// <summary>
        /// With the defaults, the stop zone (1500) lies inside the slow zone (3000).
        /// </summary>
        [FieldMember(desc = "自动避障参数：停止区长度")]
        public float ObstacleStopDistance = 1500;

        [FieldMember(desc = "自动避障参数：减速区长度")]
        public float ObstacleSlowDistance = 3000;

        [FieldMember(desc = "自动避障参数：膨胀系数")]
        public float CoefficientOfExpansion = 1;

        [FieldMember(desc = "避障区域最大时运行速度")] public float TargetSpeed = 0.7f;

        [FieldMember(desc = "自动避障参数：空载车辆长度")]
        public float EmptyCartLength = 1000f;

        [FieldMember(desc = "自动避障参数：空载车辆宽度")]
        public float EmptyCartWidth = 800f;

        /// <summary>
        /// The rotation factor for the stop zone (1.3) stays below the one for the slow zone (1.6).
        /// </summary>
        [FieldMember(desc = "自动避障参数：旋转停止区系数")]
        public float RotateStopFac = 1.3f;

        [FieldMember(desc = "自动避障参数：旋转减速区系数")]
        public float RotateSlowFac = 1.6f;

        [FieldMember(desc = "自动避障参数：减速幂数")] public float SlowPow = 1f;

        [FieldMember(desc = "自动避障参数：屏蔽")] public bool ShieldAutoObstacle = false;

        [FieldMember(desc = "自动避障雷达名")] public string LidarName = "frontlidar";

        [FieldMember(desc = "避障恢复时间")] public int ObstacleRecoveryTime = 2000;

        [FieldMember(desc = "是否启用避障相机")] public bool UseCameraAvoidance = false;

        [FieldMember(desc = "生效手动遥控避障")] public bool UseManualContorolAvoidance = true;

        /// <summary>
        /// The remote-control zones keep the same order: slow at 500, stop at 300.
        /// </summary>
        [FieldMember(desc = "生效手动遥控避障减速范围")]
        public float ManualAutoAvoidcaneSlowDistance = 500;

        [FieldMember(desc = "生效手动遥控避障停止范围")]
        public float ManualAutoAvoidcaneStopDistance = 300;

        [FieldMember(desc = "屏蔽激光避障")] public bool ShieldAutoAvoidance = false;

        /// <summary>
        /// UpdateTagFunc in the steer-wheel definition passes the up and down camera poses to
        /// QrCorrection.TransTag2Car when it converts a tag reading into a vehicle pose.
        /// </summary>
        [FieldMember(desc = "上视相机相对车体位姿X")] public float UpCamPoseX = 0;

        [FieldMember(desc = "上视相机相对车体位姿Y")] public float UpCamPoseY = 0;

        [FieldMember(desc = "上视相机相对车体位姿Th")] public float UpCamPoseTh = 0;

        [FieldMember(desc = "下视相机相对车体位姿X")] public float DownCamPoseX = 0;

        [FieldMember(desc = "下视相机相对车体位姿Y")] public float DownCamPoseY = 0;

        [FieldMember(desc = "下视相机相对车体位姿Th")] public float DownCamPoseTh = 0;

        [FieldMember(desc = "定位丢失启用")] public bool OutMapEnable = true;

        [FieldMember(desc = "地纹脱轨阈值")] public float GroundLossThreshold = 5;

        [FieldMember(desc = "激光丢定位阈值")] public float LaserLossThreshold = 15;

        [FieldMember(desc = "定位不安全减速阈值")] public float RiskSlowdownThreshold = 15;

        [FieldMember(desc = "启用调度心跳检测")] public bool UseSimpleDetector;

        [FieldMember(desc = "调度失联时间阈值")] public int LoseConnectionTime = 5000;

        [FieldMember(desc = "地纹相机掉线报警检测时间ms")]
        public int GroundCameraDisconnectAlarmTime = 200;

        /// <summary>
        /// The default is the literal string "null", not a null reference.
        /// </summary>
        [FieldMember(desc = "前雷达名称-用于掉线检测不填写不生效")]
        public string FrontLidarName = "null";

        [FieldMember(desc = "后雷达名称-用于掉线检测不填写不生效")]
        public string RearLidarName = "null";

        [FieldMember(desc = "是否启用打滑检测")] public bool UseSkidDetector = true;

        [FieldMember(desc = "打滑持续时间阈值")] public int SkidTimeThreshold = 3000;

        /// <summary>
        /// SkidFacThreshold is a float, while GyrosErrorFac further down is an int.
        /// </summary>
        [FieldMember(desc = "打滑倍数阈值")] public float SkidFacThreshold = 3f;

        [FieldMember(desc = "任务前警示时间")] public int MissionWarningTime = 3000;

        [FieldMember(desc = "是否启用陀螺仪数据检测")]
        public bool UseGyrosDetector;

        [FieldMember(desc = "陀螺仪异常时间阈值")] public int GyrosErrorTime = 3000;

        [FieldMember(desc = "陀螺仪异常倍数")] public int GyrosErrorFac = 10;

        /// <summary>
        /// The description says a value of 1 makes the vehicle stop at once; the default 0.1 is
        /// gentler.
        /// </summary>
        [FieldMember(desc = "避障停止减速率,如果需要立马停止可以给1")] public float ObstacleStopDec = .1f;
    }
}
