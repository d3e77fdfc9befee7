/*
 * Abstract base for single steer-wheel pilots, using the R type parameter so static members belong
 * to each concrete pilot type. DefineChassisLayout wires a SingleSteerChassis to the commanded and
 * actual Speed/Angle IO fields. DefineGhostLogic advances a pose by dead reckoning from the
 * wheel's speed and angle over the wall-clock time since its last call. LoadParams copies config
 * fields into algorithm parameter objects by name, and UpdateTagFunc turns a camera tag reading
 * into a vehicle pose.
 */
using DaldaVel.Clumsy.Movements;
using System;
using System.Reflection;
using DaldaVel.Commons.ChassisInitializers;
using ClumsyCore;
using CommonUsage.Chassis;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Pilot.SteerWheel
{
    /// <typeparam name="T">舵轮基础配置类型</typeparam>
    /// <typeparam name="R">具体配置的舵轮类型</typeparam>
    public abstract class SteerWheelPilotDefinition<T, R> : BasicPilotBase where T : SteerWheelPilotConfig
        where R : SteerWheelPilotDefinition<T, R>
    {
        /// <summary>
        ///     底盘配置
        /// </summary>
        [Obsolete] public static T conf;

        /// <summary>
        /// Static per closed generic type; each new instance overwrites it, so it refers to the
        /// most recently constructed pilot.
        /// </summary>
        public static R Self;

        /// <summary>
        /// The (R) cast throws InvalidCastException if the object being built is not an R.
        /// </summary>
        protected SteerWheelPilotDefinition() => Self = (R) this;

        /// <summary>
        ///     对应舵轮的速度
        /// </summary>
        [AsUpperIO(desc = "下发速度", timeOutReset = true)]
        public float Speed;

        /// <summary>
        ///     对应轮的实际速度
        /// </summary>
        [AsLowerIO(desc = "实际速度")] public float ActualSpeed;

        /// <summary>
        ///     舵轮角度-角度制
        /// </summary>
        [AsUpperIO(desc = "下发角度", timeOutReset = true)]
        public float Angle;

        /// <summary>
        ///     对应轮的实际角度
        /// </summary>
        [AsLowerIO(desc = "实际角度")] public float ActualAngle;

        public static T Conf => conf;

        /// <summary>
        /// Both stamps start at construction, so the first ghost step measures time since the
        /// object was created.
        /// </summary>
        private DateTime _curTime = DateTime.Now;

        private DateTime _lastTime = DateTime.Now;

        public override BasicPilotConfig GetConfig()
        {
            return Conf;
        }

        public sealed override void DefineChassisLayout()
        {
            // Chassis is assigned before initialization; the lambdas let the chassis write Speed
            // and Angle and read ActualSpeed and ActualAngle.
            var chassis = new SingleSteerChassis();
            Chassis = chassis;
            new SteerWheelChassisInitializer().Initialize(chassis,
                speed => Speed = speed, () => ActualSpeed, angle => Angle = angle, () => ActualAngle);
        }

        public sealed override (float, float, float) DefineGhostLogic(Painter painter, float x, float y, float th)
        {
            _curTime = DateTime.Now;
            // Elapsed time is in milliseconds; for a 20 ms gap and speed 0.5, dDist is 10.
            var interval = (_curTime - _lastTime).TotalSeconds * 1000;
            var steerChassis = (SingleSteerChassis) Chassis;
            var dDist = steerChassis.GetSteerWheel().ReadSpeed() * (float) interval;
            // Converts the wheel angle from degrees to radians.
            var dth = steerChassis.GetSteerWheel().ReadAngle() / 180f * Math.PI;
            var dx = (float) (dDist * Math.Cos(dth));
            var dSide = (float) (dDist * Math.Sin(dth));
            float dy = 0;
            // Sideways motion becomes rotation only, since dy is fixed at 0. The sideways travel
            // is divided by the wheel's X offset and turned into degrees: for dSide 10 and X 1000
            // this gives 0.01 rad, about 0.573°.
            var dth2 = (float) (dSide / steerChassis.GetSteerWheel().Position.X / Math.PI) * 180f;
            var groundPose = Tuple.Create(x, y, th);
            var transPose = Tuple.Create(dx, dy, dth2);
            // Hands the ground pose and the body-frame increment to LessMath.Transform2D, which
            // produces the new pose.
            var newPose = LessMath.Transform2D(groundPose, transPose);
            var newX = newPose.Item1;
            var newY = newPose.Item2;
            var newTh = newPose.Item3;
            // Updated after the step, so the next interval counts from this call.
            _lastTime = _curTime;
            return (newX, newY, newTh);
        }

        /// <summary>
        ///     从配置文件中获取运控算法静态配置参数并自动填充
        /// </summary>
        /// <typeparam name="TDrivePlan">算法结构体类型，最终返回本类型</typeparam>
        /// <param name="postfixes">配置字段名后缀</param>
        /// <returns></returns>
        public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes) where TDrivePlan : new()
        {
            var tobj = new TDrivePlan();
            return LoadParams(tobj, postfixes);
        }

        public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes)
        {
            var curEvent = tobj;
            // GetFields() with no arguments returns only public fields, so non-public members of
            // TDrivePlan are never filled.
            var cfields = typeof(TDrivePlan).GetFields();
            //根据事件配置类型初始化配置参数指针
            foreach (var field in cfields)
            {
                FieldInfo cemTest = null;
                //尝试增加后缀
                foreach (var postfix in postfixes)
                {
                    cemTest = typeof(T).GetField(field.Name + postfix);
                    if (cemTest != null) break;
                }

                if (cemTest == null)
                    cemTest = typeof(T).GetField(field.Name);
                // Fields with no same-named config field keep whatever value they already had.
                if (cemTest == null)
                    continue;
                // Reads from the static conf; SetValue throws ArgumentException if the config
                // field's type cannot be assigned to the target field.
                field.SetValue(curEvent, cemTest.GetValue(conf));
            }

            return curEvent;
        }

        public override (bool, float, float, float, int) UpdateTagFunc(bool isUp, bool setCamCenter = false)
        {
            // In LessTag mode the fixed camera and tag names are used, and the configured camera
            // poses are not consulted.
            if (UseLessTag)
            {
                return isUp
                    ? QrCorrection.GetQR(true, "topcam", "topLesstag", 1f, setCamCenter)
                    : QrCorrection.GetQR(false, "downcam", "downLesstag", 1f, setCamCenter);
            }

            if (isUp)
            {
                // The last argument is true here and false in the down-camera branch.
                var qrCar = QrCorrection.TransTag2Car(Tuple.Create(TopQrX, TopQrY, TopQrTh),
                    Tuple.Create(Conf.UpCamPoseX, Conf.UpCamPoseY, Conf.UpCamPoseTh), true);
                // The pose is computed first but returned only when the tag value is positive;
                // otherwise the result is (false, 0, 0, 0, -1).
                return TopQrTagLower > 0
                    ? (true, qrCar.Item1, qrCar.Item2, qrCar.Item3, TopQrTagLower)
                    : (false, 0f, 0f, 0f, -1);
            }
            else
            {
                var qrCar = QrCorrection.TransTag2Car(Tuple.Create(DownQrX, DownQrY, DownQrTh),
                    Tuple.Create(Conf.DownCamPoseX, Conf.DownCamPoseY, Conf.DownCamPoseTh), false);
                return DownQrTagLower > 0
                    ? (true, qrCar.Item1, qrCar.Item2, qrCar.Item3, DownQrTagLower)
                    : (false, 0f, 0f, 0f, -1);
            }
        }
    }
}
