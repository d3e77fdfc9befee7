/*
 * Base for single-steer-wheel pilots. It links a SingleSteerChassis to four IO fields,
 * dead-reckons the pose from the wheel's speed and angle, copies config values into drive plans by
 * field name, and turns tag camera readings into vehicle poses. The static conf and Self fields
 * exist once per closed generic type. conf is not assigned here, so it must be set before
 * GetConfig, LoadParams or UpdateTagFunc read it. DefineChassisLayout must run before
 * DefineGhostLogic, which casts the shared BasicPilotBase.Chassis back to SingleSteerChassis.
 */
using System;
using System.Reflection;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Commons.ChassisInitializers;


namespace DaldaVel.Clumsy.Pilot.SteerWheel
{
    public abstract class SteerWheelPilotDefinition<T, R> : BasicPilotBase
        where T : SteerWheelPilotConfig
        where R : SteerWheelPilotDefinition<T, R>
    {
        public static T conf;
        public static R Self;

        public static T Conf => conf;

        public override BasicPilotConfig GetConfig()
        {
            return Conf;
        }

        protected SteerWheelPilotDefinition()
        {
            // Each construction overwrites Self, so with several instances it points at the last
            // one built.
            Self = (R) this;
        }

        [AsUpperIO(timeOutReset = true, desc = "下发速度")]
        public float Speed;

        [AsLowerIO(desc = "实际速度")]
        public float ActualSpeed;

        [AsUpperIO(timeOutReset = true, desc = "下发角度")]
        public float Angle;

        [AsLowerIO(desc = "实际角度")]
        public float ActualAngle;

        public sealed override void DefineChassisLayout()
        {
            SteerWheelChassisInitializer tinitializer = new SteerWheelChassisInitializer();
            SingleSteerChassis steerChassis = new SingleSteerChassis();
            BasicPilotBase.Chassis = steerChassis;
            // The callbacks capture this instance, so the chassis writes commands into Speed and
            // Angle and reads ActualSpeed and ActualAngle back from it.
            tinitializer.Initialize(steerChassis,
                speed => { Speed = speed; },
                () => { return ActualSpeed; },
                angle => { Angle = angle; },
                () => { return ActualAngle; });
        }

        private DateTime _curTime = DateTime.Now;
        private DateTime _lastTime = DateTime.Now;

        public sealed override ValueTuple<float, float, float> DefineGhostLogic(Painter painter, float x, float y,
            float th)
        {
            _curTime = DateTime.Now;
            // Elapsed milliseconds since the previous call, or since construction on the first
            // call.
            double deltaT = (_curTime - _lastTime).TotalSeconds * 1000;

            var steerChassis = (SingleSteerChassis) BasicPilotBase.Chassis;
            var wheelChassis = steerChassis.GetSteerWheel();
            // Speed times milliseconds; for example, speed 0.5 over 20 ms gives 10 distance units.
            float deltaDist = wheelChassis.ReadSpeed() * (float) deltaT;
            double rad = wheelChassis.ReadAngle() / 180 * Math.PI;
            float dx = deltaDist * (float) Math.Cos(rad);
            float dy = deltaDist * (float) Math.Sin(rad);
            var steerCenter = wheelChassis.Position.X;
            // The lateral part becomes a heading change rather than a sideways shift: dy divided
            // by the wheel's X offset, turned from radians into degrees. For example, dy 10 with
            // offset 1000 gives 0.01 rad, about 0.57°.
            var transform = LessMath.Transform2D(Tuple.Create(x, y, th),
                Tuple.Create(dx, 0f, (float) (dy / steerCenter / Math.PI) * 180f));

            float ret_x = transform.Item1;
            float ret_y = transform.Item2;
            float ret_th = transform.Item3;

            // Updated only after the pose is computed, so the next call measures from this one.
            _lastTime = _curTime;
            return new ValueTuple<float, float, float>(ret_x, ret_y, ret_th);
        }

        public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes)
            where TDrivePlan : new()
        {
            return LoadParams(new TDrivePlan(), postfixes);
        }

        public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes)
        {
            TDrivePlan plan = tobj;
            // Uses the static type TDrivePlan, not tobj's runtime type. For each public field it
            // tries T's field with each postfix in order, then the bare name; for example, QE with
            // postfixes "A" and "B" tries QEA, QEB, then QE.
            foreach (FieldInfo field in typeof(TDrivePlan).GetFields())
            {
                FieldInfo taim = null;

                foreach (var postfix in postfixes)
                {
                    taim = typeof(T).GetField(field.Name + postfix);
                    if (taim != null)
                        break;
                }

                if (taim == null)
                    taim = typeof(T).GetField(field.Name);

                // Fields with no match keep their current value, and a type mismatch makes
                // SetValue throw.
                if (taim != null)
                    field.SetValue(plan, taim.GetValue(Conf));
            }

            return plan;
        }

        /// <summary>
        /// Returns (found, x, y, th, tag id). With UseLessTag the camera is read through
        /// QrCorrection.GetQR; otherwise the stored QR reading becomes a vehicle pose using the
        /// camera mounting pose from Conf.
        /// </summary>
        public override ValueTuple<bool, float, float, float, int> UpdateTagFunc(bool isUp, bool setCamCenter = false)
        {
            if (UseLessTag)
            {
                return isUp
                    ? QrCorrection.GetQR(true, "topcam", "topLesstag", 1, setCamCenter)
                    : QrCorrection.GetQR(false, "downcam", "downLesstag", 1, setCamCenter);
            }

            if (isUp)
            {
                var data = QrCorrection.TransTag2Car(Tuple.Create(TopQrX, TopQrY, TopQrTh),
                    Tuple.Create(Conf.UpCamPoseX, Conf.UpCamPoseY, Conf.UpCamPoseTh), true);
                // A tag id of -1 yields (false, 0, 0, 0, -1), and the transform computed just
                // before is dropped.
                if (TopQrTagLower != -1)
                    return new ValueTuple<bool, float, float, float, int>(true, data.Item1, data.Item2, data.Item3,
                        TopQrTagLower);

                return new ValueTuple<bool, float, float, float, int>(false, 0, 0, 0, -1);
            }
            else
            {
                var data = QrCorrection.TransTag2Car(Tuple.Create(DownQrX, DownQrY, DownQrTh),
                    Tuple.Create(Conf.DownCamPoseX, Conf.DownCamPoseY, Conf.DownCamPoseTh), false);
                if (DownQrTagLower != -1)
                    return new ValueTuple<bool, float, float, float, int>(true, data.Item1, data.Item2, data.Item3,
                        DownQrTagLower);

                return new ValueTuple<bool, float, float, float, int>(false, 0, 0, 0, -1);
            }
        }
    }
}
