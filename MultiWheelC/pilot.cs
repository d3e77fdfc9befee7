/*
 * Defines the multi-wheel pilot's tunable configuration and its pilot definition. PilotConfig adds
 * line-tracking, destination-tracking, in-place rotation and test settings to the base multi-wheel
 * configuration, each tagged with a FieldMember description. PilotDefinition binds that
 * configuration type and itself as generic arguments, so PilotDefinition.Conf exposes these
 * fields, as DstTracker and RotateToAngleTest use them. It also adds car size and number fields.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Machine;
using ClumsyCore.Pilot;
using DaldaVel.Clumsy.Pilot.MultiWheel;
using System.Numerics;
using DaldaVel.Clumsy.Tracks;
using DaldaVel.Commons.Controllers;
using DaldaVel.Clumsy.MotionControllers;
using CommonUsage.Chassis;
using static ClumsyCore.DTools.Painter;
using ClumsyCore.DTools.Modifiers;
using ClumsyCore.Utilities;

namespace MultiWheelC
{
    public class PilotConfig : MultiWheelPilotConfig
    {
        [FieldMember(desc = "直线行走距离")]
        public float LineTrackDistance = 1000;

        [FieldMember(desc = "直线行走最大速度")]
        public float LineTrackMaxSpeed = 0.3f;

        [FieldMember(desc = "直线行走Kp")]
        public float LineTrackKp = 0.2f;

        [FieldMember(desc = "直线行走Ki")]
        public float LineTrackKi = 0;

        [FieldMember(desc = "直线行走Kd")]
        public float LineTrackKd = 0;

        [FieldMember(desc = "直线行走DeadZone")]
        public float LineTrackDeadZone = 50f;


        /// <summary>
        /// Becomes the Speed of the single LineTrack that DstTracker follows.
        /// </summary>
        [FieldMember(desc = "终点跟踪:速度")]
        public float DstTrackerMaxSpeed = 0.3f;

        /// <summary>
        /// The tunables from here down to the timeout give their units in their descriptions:
        /// degrees, degrees per second and seconds.
        /// </summary>
        [FieldMember(desc = "原地旋转：目标朝向(世界坐标系, deg)")]
        public float InPlaceRotateTargetWorldDeg = 90;

        [FieldMember(desc = "原地旋转：旋转角速度(deg/s)")]
        public float InPlaceRotateSpeed = 30;

        /// <summary>
        /// RotateToAngleTest passes this as the PID DeadZone.
        /// </summary>
        [FieldMember(desc = "原地旋转：到位角度精度(deg)")]
        public float InPlaceRotateArriveDeg = 1;

        [FieldMember(desc = "原地旋转：起转前舵轮对齐精度(deg)")]
        public float InPlaceRotateWheelAlignDeg = 2.0f;

        [FieldMember(desc = "原地旋转：旋转过程中舵轮偏差重对齐阈值(deg)")]
        public float InPlaceRotateActiveWheelAlignDeg = 10.0f;

        /// <summary>
        /// Kp, Ki, Kd and MaxI feed the PIDParams that RotateToAngleTest gives
        /// MultiWheelRotateInPlace.
        /// </summary>
        [FieldMember(desc = "原地旋转Kp")]
        public float InPlaceRotateKp = 0.05f;

        [FieldMember(desc = "原地旋转Ki")]
        public float InPlaceRotateKi = 0.01f;

        [FieldMember(desc = "原地旋转Kd")]
        public float InPlaceRotateKd = 0;

        [FieldMember(desc = "原地旋转积分限幅")]
        public float InPlaceRotateMaxI = 0.01f;

        /// <summary>
        /// Mapped to the PID OutputUpperThreshold in RotateToAngleTest.
        /// </summary>
        [FieldMember(desc = "原地旋转最大角速度(deg/s)")]
        public float InPlaceRotateMaxSpeed = 30;

        /// <summary>
        /// Mapped to the PID SpeedAccPerSec in RotateToAngleTest.
        /// </summary>
        [FieldMember(desc = "原地旋转角加速度(deg/s²)")]
        public float InPlaceRotateAcc = 30;

        [FieldMember(desc = "原地旋转超时(s)")]
        public float InPlaceRotateTimeoutSec = 15f;

        [FieldMember(desc = "Playground WebAPI 基地址")]
        public string PlaygroundWebApiUrl = "http://localhost:18090";

        [FieldMember(desc = "Playground 小车名称（场景 robots[].name）")]
        public string PlaygroundRobotName = "agv_multi_1";

        [FieldMember(desc = "Playground 邻车名称（仅主车用于原地旋转位姿诊断）")]
        public string PlaygroundNeighborRobotName = "agv_multi_2";

        [FieldMember(desc = "旋转位姿诊断开关(simulation only)")]
        public bool MultiVehicleRotatePoseWebApiDiagEnabled = false;

        [FieldMember(desc = "WebAPI 平移测试：平移距离(mm)")]
        public float WebApiTranslateMm = 100f;

        [FieldMember(desc = "WebAPI 旋转测试：旋转角度(deg)")]
        public float WebApiRotateDeg = 5f;
    }

    public class PilotDefinition : MultiWheelPilotDefinition<PilotConfig, PilotDefinition>
    {
        public float CarLength = 1472;
        public float CarWidth = 948;

        /// <summary>
        /// Marked with AsLowerIO, unlike the plain size fields above it.
        /// </summary>
        [AsLowerIO(desc = "车号")]
        public int CarNum = 1;

        /// <summary>
        /// Empty override, so this definition runs no initialization of its own here.
        /// </summary>
        public override void StandardInit()
        {
        }
    }
}
