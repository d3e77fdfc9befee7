/*
 * Holds the tunable parameters shared by the pilot base classes. Their descriptions group them
 * into path motion control, deviation alarms, automatic obstacle avoidance, tag camera mounting
 * poses and fault detection. Every setting is a public field that starts from an initializer or
 * its type default, and a FieldMember attribute's desc text labels it; the class adds no logic to
 * PilotConfig. MultiWheelPilotConfig and SteerWheelPilotConfig extend it.
 * SteerWheelPilotDefinition returns the config through GetConfig, reads the camera poses in
 * UpdateTagFunc, and lets LoadParams copy any field by its exact name, so renaming a field changes
 * what gets copied.
 */
using ClumsyCore;
using ClumsyCore.Pilot;


namespace DaldaVel.Clumsy.Pilot
{
    // ReSharper disable UnassignedField.Global
    public class BasicPilotConfig : PilotConfig
    {
        // 底盘正常运控参数

        [FieldMember(desc = "底盘运控：打印运动输出")]
        public bool MotionDebugPrint = true;

        /// <summary>
        /// No initializer, so curvature visualization starts off (false), unlike MotionDebugPrint
        /// above it.
        /// </summary>
        [FieldMember(desc = "底盘运控：曲率信息可视化")]
        public bool DebugCurvature;

        [FieldMember(desc = "底盘运控：路径减速距离")]
        public float SlowDistance = 2000;

        [FieldMember(desc = "底盘运控：路径减速距离")]
        public float SlowingPow = 0.8f;

        [FieldMember(desc = "底盘运控：路径结束距离")]
        public float FinishDistance = 5;

        [FieldMember(desc = "底盘运控：路径结束速度")]
        public float FinishSpeed = 0.02f;

        [FieldMember(desc = "底盘运控：启动时原地旋转角度精度")]
        public float FirstThAccuracy = 0.3f;

        [FieldMember(desc = "底盘运控：启动时原地旋转系数")]
        public float FirstRotateSpeedFac = 1.0f;

        [FieldMember(desc = "底盘运控：启动时原地旋转最大角速度°/s")]
        public float FirstRotateMaxSpeed = 30;

        [FieldMember(desc = "底盘运控：启动时原地旋转最大角加速度°/s")]
        public float FirstRotateAcc = 20;

        [FieldMember(desc = "底盘运控：启动时原地旋转最大角减速度°/s")]
        public float FirstRotateDeAcc = 30;

        [FieldMember(desc = "底盘运控：运控下发加速度")]
        public float SpeedAccPerSecond = 0.6f;

        [FieldMember(desc = "底盘运控：运控下发减速度")]
        public float SpeedDeAccPerSecond = 1.0f;

        [FieldMember(desc = "底盘运控：判定路径不连续角度阈值")]
        public float NotContinuousAngle = 3f;

        [FieldMember(desc = "底盘运控：前向曲率取平均距离")]
        public float PowerSteeringLookAhead = 100f;

        /// <summary>
        /// The three look-ahead defaults shrink from 1500 to 1000 to 200, and the description of
        /// the last one says it looks backward.
        /// </summary>
        [FieldMember(desc = "底盘运控：前向取曲率最大值距离")]
        public float SpeedLookAhead = 1500f;

        [FieldMember(desc = "底盘运控：前向取曲率变化率最大值距离")]
        public float SpeedLookAheadCurveDiff = 1000f;

        [FieldMember(desc = "底盘运控：后向取曲率最大值距离")]
        public float SpeedLookBackCurveDiff = 200f;

        [FieldMember(desc = "底盘运控：曲率变化率限速最小值")]
        public float SpeedLimitCurveDiffMin = 0.2f;

        [FieldMember(desc = "底盘运控：曲率限速最小值")]
        public float SpeedLimitCurveMin = 0.2f;

        [FieldMember(desc = "底盘运控：（限制速度）跟踪最大角速度")]
        public float MaxRotateSpeedCurveLimit = 30;

        [FieldMember(desc = "底盘运控：（限制速度）跟踪最大角加速度")]
        public float MaxRotateAccCurveLimit = 30;

        // 运控报警参数

        [FieldMember(desc = "运控报警: 距离偏离报警阈值")]
        public float BaisAlarmValue = 1500;

        [FieldMember(desc = "运控报警: 角度偏离报警阈值")]
        public float DthAlarmValue = 150;

        // 自动避障参数

        [FieldMember(desc = "是否启用自动避障")]
        public bool UseAutoAvoidance;

        /// <summary>
        /// The default stop length (1500) is half the slow length (3000), and the rotation factors
        /// below keep the same order: 1.3 for stop and 1.6 for slow.
        /// </summary>
        [FieldMember(desc = "自动避障参数：停止区长度")]
        public float ObstacleStopDistance = 1500f;

        [FieldMember(desc = "自动避障参数：减速区长度")]
        public float ObstacleSlowDistance = 3000f;

        [FieldMember(desc = "自动避障参数：膨胀系数")]
        public float CoefficientOfExpansion = 1;

        [FieldMember(desc = "避障区域最大时运行速度")]
        public float TargetSpeed = 0.7f;

        [FieldMember(desc = "自动避障参数：空载车辆长度")]
        public float EmptyCartLength = 1000;

        [FieldMember(desc = "自动避障参数：空载车辆宽度")]
        public float EmptyCartWidth = 800;

        [FieldMember(desc = "自动避障参数：旋转停止区系数")]
        public float RotateStopFac = 1.3f;

        [FieldMember(desc = "自动避障参数：旋转减速区系数")]
        public float RotateSlowFac = 1.6f;

        [FieldMember(desc = "自动避障参数：减速幂数")]
        public float SlowPow = 1;

        /// <summary>
        /// Obstacle avoidance names its lidar here, apart from FrontLidarName and RearLidarName,
        /// which the descriptions assign to dropout detection.
        /// </summary>
        [FieldMember(desc = "自动避障雷达名")]
        public string LidarName = "frontlidar";

        [FieldMember(desc = "避障恢复时间")] public int ObstacleRecoveryTime = 2000;

        // 标志码参数

        [FieldMember(desc = "上视相机相对车体位姿X")]
        public float UpCamPoseX;

        /// <summary>
        /// The three up-camera pose fields default to zero. Unless UseLessTag is set, UpdateTagFunc
        /// passes them as one (X, Y, Th) tuple to QrCorrection.TransTag2Car for the top tag.
        /// </summary>
        [FieldMember(desc = "上视相机相对车体位姿Y")]
        public float UpCamPoseY;

        [FieldMember(desc = "上视相机相对车体位姿Th")]
        public float UpCamPoseTh;


        /// <summary>
        /// Same role as the up-camera pose, but used by the down-facing branch of UpdateTagFunc.
        /// </summary>
        [FieldMember(desc = "下视相机相对车体位姿X")]
        public float DownCamPoseX;

        [FieldMember(desc = "下视相机相对车体位姿Y")]
        public float DownCamPoseY;

        [FieldMember(desc = "下视相机相对车体位姿Th")]
        public float DownCamPoseTh;

        //故障检测参数
        [FieldMember(desc = "定位丢失启用")] public bool OutMapEnable = true;

        [FieldMember(desc = "地纹脱轨阈值")] public float GroundLossThreshold = 5f;

        [FieldMember(desc = "激光丢定位阈值")] public float LaserLossThreshold = 15f;

        [FieldMember(desc = "定位不安全减速阈值")] public float RiskSlowdownThreshold = 15f;

        [FieldMember(desc = "调度失联时间阈值")] public int LoseConnectionTime = 5000;

        [FieldMember(desc = "地纹相机掉线报警检测时间ms")]
        public int GroundCameraDisconnectAlarmTime = 200;

        /// <summary>
        /// Defaults to the text "null", not a null reference; the description says dropout
        /// detection stays off while no name is filled in.
        /// </summary>
        [FieldMember(desc = "前雷达名称-用于掉线检测不填写不生效")]
        public string FrontLidarName = "null";

        [FieldMember(desc = "后雷达名称-用于掉线检测不填写不生效")]
        public string RearLidarName = "null";

        /// <summary>
        /// Heartbeat detection defaults to off (false), while skid detection below defaults to on.
        /// </summary>
        [FieldMember(desc = "启用调度心跳检测")]
        public bool UseSimpleDetector;

        [FieldMember(desc = "是否启用打滑检测")]
        public bool UseSkidDetector = true;

        [FieldMember(desc = "打滑持续时间阈值")]
        public int SkidTimeThreshold = 3000;

        [FieldMember(desc = "打滑倍数阈值")]
        public float SkidFacThreshold = 3.0f;

        [FieldMember(desc = "任务前警示时间")] public int MissionWarningTime = 3000;

    }
}
