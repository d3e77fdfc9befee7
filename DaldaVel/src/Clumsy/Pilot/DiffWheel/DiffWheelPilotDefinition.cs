/*
 * Base class for differential-wheel pilots. Each closed generic type holds its own static config
 * and a Self reference that the constructor sets to the latest instance. The class wires the left
 * and right wheel IO fields into a DifferentialChassis through delegates, and dead-reckons a ghost
 * pose from actual wheel speeds and elapsed time. It also copies config fields into drive-plan
 * objects by name, preferring postfixed variants, and reads QR tags from the top or down camera.
 */
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using DaldaVel.Clumsy.Movements;
using System;
using System.Numerics;

namespace DaldaVel.Clumsy.Pilot.DiffWheel
{
    public abstract class DiffWheelPilotDefinition<T,R> : BasicPilotBase where T : DiffWheelPilotConfig where R : DiffWheelPilotDefinition<T,R>
    {
        public static T conf;
        /// <summary>
        /// Overwritten by every constructed instance.
        /// </summary>
        public static R Self;

        public static T Conf => conf;

        [AsUpperIO(desc = "左轮下发速度。", timeOutReset = true)]
        public float SpeedLeft;

        [AsLowerIO(desc = "左轮实际速度。", upload = true)]
        public float ActualSpeedLeft;

        [AsUpperIO(desc = "右轮下发速度。", timeOutReset = true)]
        public float SpeedRight;

        [AsLowerIO(desc = "右轮实际速度。", upload = true)]
        public float ActualSpeedRight;

        [AsLowerIO(desc = "轮里程计系数")]
        public float WheelEncoderFac;

        [AsLowerIO(desc = "左轮实际位置")]
        public float ActualPosLeft;

        [AsLowerIO(desc = "右轮实际位置")]
        public float ActualPosRight;

        protected DiffWheelPilotDefinition()
        {
            Self = (R)this;
        }

        public override BasicPilotConfig GetConfig()
        {
            return Conf;
        }

        public sealed override void DefineChassisLayout()
        {
            // Chassis is assigned inside the call; the delegates write SpeedLeft/SpeedRight and
            // read the actual wheel speeds.
            new DaldaVel.Commons.ChassisInitializers.DiffWheelChassisInitializer().Initialize((DifferentialChassis)(Chassis=new DifferentialChassis()),
                speed => SpeedLeft = speed,
                () => ActualSpeedLeft,
                speed => SpeedRight = speed,
                () => ActualSpeedRight);
        }

        private DateTime _curTime = DateTime.Now;
        /// <summary>
        /// Time of the previous ghost update; the first call measures from construction.
        /// </summary>
        private DateTime _lastTime = DateTime.Now;

        public sealed override (float gPosX, float gPosY, float gPosTh) DefineGhostLogic(Painter painter, float x, float y,
            float th)
        {
            var (wheelLeft, wheelRight) = ((DifferentialChassis)Chassis).GetWheels();

            {
                _curTime = DateTime.Now;
                // Elapsed time in milliseconds.
                var deltaT = (_curTime - _lastTime).TotalSeconds * 1000;
                var deltaL = (float)((ActualSpeedLeft + ActualSpeedRight) / 2);
                // Turn rate is the wheel speed difference over the wheel spacing along Y,
                // converted to degrees below; equal speeds of 1.0 over 20 ms give a 20-unit
                // straight step.
                var deltaA =
                    (float) ((ActualSpeedRight - ActualSpeedLeft) / Math.Abs(wheelLeft.Position.Y - wheelRight.Position.Y));

                deltaL *= (float) deltaT;
                deltaA *= (float) deltaT;
                deltaA = (float) (deltaA / Math.PI * 180);

                // Applies the step (deltaL forward, no sideways, deltaA turn) in the frame of the
                // input pose.
                var (item1, item2, item3) =
                    CommonMath.Transform2D(Tuple.Create(x, y, th), Tuple.Create(deltaL, 0f, deltaA));

                _lastTime = DateTime.Now;

                return (item1, item2, item3);
            }
        }

        public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes) where TDrivePlan : new()
        {
            var drivePlan = new TDrivePlan();
            return LoadParams(drivePlan, postfixes);
        }

        /// <summary>
        /// For each public field, tries the config field named field plus postfix in postfix order,
        /// then the bare name, and leaves the field unchanged if none exists; with postfix "Fetch",
        /// MaxSpeed reads MaxSpeedFetch, else MaxSpeed.
        /// </summary>
        public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes) 
        {
            var re = tobj;
            var confType = typeof(T);

            foreach (var field in typeof(TDrivePlan).GetFields())
            {
                var confField = (System.Reflection.FieldInfo) null;

                foreach (var postFix in postfixes)
                {
                    confField = confType.GetField(field.Name + postFix);
                    if (confField != null)
                        break;
                }
                
                if (confField == null)
                    confField = confType.GetField(field.Name);

                if (confField == null)
                    continue;

                // Reads the value from the static Conf instance; reflection throws if the types
                // are not assignable.
                field.SetValue(re, confField.GetValue(Conf));
            }

            return re;
        }

        public override (bool isFind, float remainDist, float angleBias, float testOutputData,
            int tag) UpdateTagFunc(bool isUp, bool setCamCenter = false)
        {
            // The tag path delegates detection to QrCorrection.GetQR with the matching camera
            // names.
            if (UseLessTag)
            {
                if (isUp)
                    return QrCorrection.GetQR(true, "topcam", "topLesstag", 1f, setCamCenter);
                else
                    return QrCorrection.GetQR(false, "downcam", "downLesstag", 1f, setCamCenter);
            }

            if (isUp)
            {
                // Converts the raw tag reading through the camera's mounting pose; a tag id of -1
                // means no tag, and the method then returns zeros with found set to false.
                var (item1, item2, item3) = QrCorrection.TransTag2Car(Tuple.Create(TopQrX, TopQrY, TopQrTh),
                    Tuple.Create(conf.UpCamPoseX, conf.UpCamPoseY, conf.UpCamPoseTh), true);
                if (TopQrTagLower != -1)
                    return (true, item1, item2, item3, TopQrTagLower);
                else
                    return (false, 0f, 0f, 0f, -1);
            }
            else
            {
                var (item1, item2, item3) = QrCorrection.TransTag2Car(Tuple.Create(DownQrX, DownQrY, DownQrTh),
                    Tuple.Create(conf.DownCamPoseX, conf.DownCamPoseY, conf.DownCamPoseTh), false);

                if (DownQrTagLower != -1)
                    return (true, item1, item2, item3, DownQrTagLower);
                else
                    return (false, 0f, 0f, 0f, -1);
            }
        }
    }
}
