/*
 * Provides a generic base for differential-wheel pilots. R is the concrete subclass, stored in the
 * static Self when constructed, and T is its config type, reached through the static Conf. Wheel
 * speed commands and feedback are declared as IO fields and wired into a DifferentialChassis.
 * DefineGhostLogic integrates the measured wheel speeds into a dead-reckoned pose. LoadParams
 * copies matching config fields into drive-plan objects by reflection, and UpdateTagFunc turns QR
 * readings into car-frame corrections.
 */
using ClumsyCore.Pilot;
using CommonUsage.Mathematics;
using ClumsyCore;
using System;
using CommonUsage.Chassis;
using ClumsyCore.Interfaces;
using System.Reflection;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Commons.ChassisInitializers;

namespace DaldaVel.Clumsy.Pilot.DiffWheel
{
    public abstract class DiffWheelPilotDefinition<T, R> : BasicPilotBase
        where T : DiffWheelPilotConfig
        where R : DiffWheelPilotDefinition<T, R>
    {
        /// <summary>
        /// Statics exist once per closed generic type, so each T/R pair has its own Conf and Self.
        /// </summary>
        public static T Conf { get => DiffWheelPilotDefinition<T, R>.conf; }

        [Obsolete]
        public static T conf;

        public static R Self;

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

        [AsLowerIO(desc = "左轮错误字")]
        public int LeftErrorCode;

        [AsLowerIO(desc = "右轮错误字")]
        public int RightErrorCode;

        private DateTime _curTime = DateTime.Now;

        private DateTime _lastTime = DateTime.Now;

        protected DiffWheelPilotDefinition()
        {
            // Every construction overwrites Self, so it refers to the most recently constructed
            // instance.
            DiffWheelPilotDefinition<T, R>.Self = ((R)this);
        }

        public override BasicPilotConfig GetConfig()
        {
            return DiffWheelPilotDefinition<T, R>.Conf;
        }

        /// <summary>
        /// Binds the chassis wheel setters and getters to the four speed IO fields, so chassis
        /// commands land in SpeedLeft/SpeedRight and feedback comes from the Actual fields.
        /// </summary>
        public sealed override void DefineChassisLayout()
        {
            var chassis = new CommonUsage.Chassis.DifferentialChassis();
            Chassis = chassis;
            new DiffWheelChassisInitializer().Initialize(
                chassis,
                (speed) => this.SpeedLeft = speed,
                () => this.ActualSpeedLeft,
                (speed) => this.SpeedRight = speed,
                () => this.ActualSpeedRight
                );
        }

        /// <summary>
        /// Dead reckoning: dt is wall-clock milliseconds since the previous call (since
        /// construction on the first call). Forward travel is the mean wheel speed × dt, and
        /// turning is the speed difference × dt over the wheel spacing in Y, converted from radians
        /// to degrees and composed onto the given pose. For example, speeds 1 and 1.5, dt 20 and
        /// wheels at ±250 give 25 forward and 0.02 rad ≈ 1.15°.
        /// </summary>
        public sealed override (float, float, float) DefineGhostLogic(ClumsyCore.DTools.Painter painter, float x, float y, float th)
        {
            var c = (DifferentialChassis)Chassis;
            var (l, r) = c.GetWheels();

            _curTime = DateTime.Now;

            var dt = (_curTime - _lastTime).TotalSeconds * 1000;

            var deltaPosX = (ActualSpeedLeft + ActualSpeedRight) / 2 * dt;
            var deltaTheta = (ActualSpeedRight - ActualSpeedLeft) * dt
                / Math.Abs(l.Position.Y - r.Position.Y);

            var deltaPos
                = CommonMath.Transform2D(
                new Tuple<float, float, float>(x, y, th),
                new Tuple<float, float, float>((float)deltaPosX, 0, (float)(deltaTheta / Math.PI * 180)));

            var (fx, fy, fth) = deltaPos;

            _lastTime = DateTime.Now;
            return (fx, fy, fth);
        }

        /// <summary>
        /// Convenience overload that creates a fresh drive plan and fills it.
        /// </summary>
        public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes)
            where TDrivePlan : new()
        {
            var drivePlan = new TDrivePlan();
            return LoadParams<TDrivePlan>(drivePlan, postfixes);
        }

        /// <summary>
        /// For each public field of the plan, the T fields named field+postfix are tried in the
        /// order given, and the first match wins. Otherwise the plain field name is used, and
        /// fields with no match are left unchanged. For example, with postfix "Slow", QE takes
        /// QESlow if T has it, else QE. Values are read from Conf.
        /// </summary>
        public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes)
        {
            var drivePlan = tobj;
            foreach (FieldInfo p in typeof(TDrivePlan).GetFields())
            {
                FieldInfo source = null;
                foreach (var item in postfixes)
                {
                    source = typeof(T).GetField(p.Name + item);
                    if (source != null) break;
                }
                if (source == null) source = typeof(T).GetField(p.Name);
                if (source == null) continue;
                p.SetValue(drivePlan, source.GetValue(Conf));
            }
            return drivePlan;
        }

        /// <summary>
        /// Returns (found, x, y, th, tag). With QR off it reports not found with tag −1. LessTag
        /// mode asks QrCorrection.GetQR for the top or down camera. Otherwise the stored QR pose is
        /// transformed through the camera pose from Conf into the car frame, and it counts as found
        /// only when the tag value is not negative.
        /// </summary>
        public override (bool, float, float, float, int) UpdateTagFunc(bool isUp, bool setCamCenter = false)
        {
            if (!UseQr)
            {
                return (false, 0, 0, 0, -1);
            }
            else if (UseLessTag)
            {
                if (isUp)
                {
                    return QrCorrection.GetQR(true, "topcam", "topLesstag", 1, setCamCenter);
                }
                else
                {
                    return QrCorrection.GetQR(false, "downcam", "downLesstag", 1, setCamCenter);
                }
            }
            else
            {
                if (isUp)
                {
                    var res_to_car = QrCorrection.TransTag2Car(
                        Tuple.Create(this.TopQrX, this.TopQrY, this.TopQrTh),
                        Tuple.Create(
                            Conf.UpCamPoseX,
                            Conf.UpCamPoseY,
                            Conf.UpCamPoseTh),
                        true);

                    if (TopQrTagLower >= 0)
                        return (true, res_to_car.Item1, res_to_car.Item2, res_to_car.Item3, TopQrTagLower);
                    else return (false, 0, 0, 0, -1);

                }
                else
                {
                    var res_to_car = QrCorrection.TransTag2Car(
                        Tuple.Create(this.DownQrX, this.DownQrY, this.DownQrTh),
                        Tuple.Create(
                            Conf.DownCamPoseX,
                            Conf.DownCamPoseY,
                            Conf.DownCamPoseTh),
                        false);

                    if (DownQrTagLower >= 0)
                        return (true, res_to_car.Item1, res_to_car.Item2, res_to_car.Item3, DownQrTagLower);
                    else return (false, 0, 0, 0, -1);
                }
            }
        }
    }
}
