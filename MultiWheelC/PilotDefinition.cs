/*
 * Holds the vehicle's shared values as fields of one pilot definition, which the other files reach
 * through the generic base's static Self. In the shown code, ClampToTarget writes SpeedLeftArm and
 * SpeedRightArm each tick and reads ActualPosLeftArm and ActualPosRightArm as PID feedback. The
 * clamp tests read the four arm limit fields as targets, and trajectory tracking reads CarNum. The
 * AsUpperIO and AsLowerIO attributes carry a Chinese description for each field.
 */
namespace MultiWheelC
{
    public class PilotDefinition : DaldaVel.Clumsy.Pilot.MultiWheel.MultiWheelPilotDefinition<PilotConfig, PilotDefinition>
    {
        [ClumsyCore.Pilot.AsUpperIO(desc = "左夹臂下发速度")]
        public float SpeedLeftArm;

        [ClumsyCore.Pilot.AsUpperIO(desc = "右夹臂下发速度")]
        public float SpeedRightArm;

        [ClumsyCore.Pilot.AsLowerIO(desc = "左夹臂实际位置")]
        public float ActualPosLeftArm;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右夹臂实际位置")]
        public float ActualPosRightArm;

        [ClumsyCore.Pilot.AsUpperIO(desc = "夹臂不同步报警")]
        public bool ClampOutOfSync;

        [ClumsyCore.Pilot.AsLowerIO(desc = "左前左轮实际位置")]
        public float LFLActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "左前右轮实际位置")]
        public float LFRActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右前左轮实际位置")]
        public float RFLActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右前右轮实际位置")]
        public float RFRActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "左后左轮实际位置")]
        public float LRLActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "左后右轮实际位置")]
        public float LRRActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右后左轮实际位置")]
        public float RRLActualPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右后右轮实际位置")]
        public float RRRActualPos;

        /// <summary>
        /// The clamp tests use these ints as targets: the Upper pair when closing and the Lower
        /// pair when opening.
        /// </summary>
        [ClumsyCore.Pilot.AsLowerIO(desc = "左夹臂低限位")]
        public int LeftArmLowerPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "左夹臂高限位")]
        public int LeftArmUpperPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右夹臂低限位")]
        public int RightArmLowerPos;

        [ClumsyCore.Pilot.AsLowerIO(desc = "右夹臂高限位")]
        public int RightArmUpperPos;
        [ClumsyCore.Pilot.AsUpperIO(desc = "从C往驱动器下使能")]
        public bool DisableFromC;

        [ClumsyCore.Pilot.AsUpperIO(desc = "从C上复位")]
        public bool ResetFromC;

        public override void StandardInit()
        {
        }

        public float CarLength = 1472;
        public float CarWidth = 948;

        /// <summary>
        /// Trajectory tracking passes this to the chassis adapter. The default is 1.
        /// </summary>
        [ClumsyCore.Pilot.AsLowerIO(desc = "车号")]
        public int CarNum = 1;

        [ClumsyCore.Pilot.AsLowerIO(desc = "驱动轮使能状态")]
        public bool WheelAbleState = true;
    }
}
