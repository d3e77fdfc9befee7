/*
 * Provides the shared base for chassis drivers. Subclasses supply wheel computation, stopping and
 * speed reporting, while this base holds the heading offset, motion limits and state flags they
 * read and write. Callers go through the public wrappers ComputeWheelsGeometrically and DriveStop,
 * which add logging or a hook around the abstract steps. DirectionAngle runs AfterDirectionChanged
 * only when the stored heading differs from the previous one. Valid starts false and is left to
 * subclasses to set once their setup is done.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using CommonUsage.Mathematics;

namespace CommonUsage.Chassis
{
    public abstract class AbstractChassis
    {
        #region fields

        protected float _originBiasX; // 偏移中心的水平距离
        protected float _originBiasY; // 偏移中心的垂直距离
        protected float _originBiasTh; // 车头方向的角度
        /// <summary>
        /// Optional hook run by DriveStop after the subclass stop; when null, nothing extra runs.
        /// </summary>
        public Action CustomDriveStop;

        protected ChassisState State; //底盘状态
        protected string StateDescription; //状态描述
        public bool Debug;

        /// <summary>
        /// Set false by the constructor; a subclass sets it in Initialize and can use it to ignore
        /// calls made before setup.
        /// </summary>
        protected bool Valid;

        protected bool RotatingActive;
        protected bool GoingActive;
        protected bool GoingWheelAligned;
        /// <summary>
        /// Heading from the previous set of DirectionAngle, used to detect a change; it starts at
        /// 0, so assigning 0 first does not call AfterDirectionChanged.
        /// </summary>
        private float _lastDirectionAngle;
        /// <summary>
        /// Ramp rates for subclasses: AccPerSecond applies while a speed magnitude grows,
        /// DeAccPerSecond while it shrinks.
        /// </summary>
        public float AccPerSecond = 0.2F;
        public float DeAccPerSecond = 0.2F;
        public float MaxSpeed = 1.0F;
        /// <summary>
        /// Turn slowdown settings: MaxTurnThreshold caps the turn that counts, and MinTurnSpeedFac
        /// is the fraction of speed removed at that cap.
        /// </summary>
        public float MinTurnSpeedFac = 0.5F;
        public float MaxTurnThreshold = 90.0F;
        public float GcpThetaPerSecond = 10.0F;
        /// <summary>
        /// Start of the current motion phase; subclasses reset it when a phase begins and measure
        /// ramp intervals from it.
        /// </summary>
        public DateTime LastMoveTime = DateTime.MinValue;
        #endregion

        public abstract void Initialize();

        public abstract void Visualize();

        public abstract void AfterDirectionChanged();

        public abstract CarSpeed GetCarSpeed(bool isActual = false);


        /// <summary>
        /// Control points that drive wheel computation; subclasses fill it in Initialize, and the
        /// getter hands out this same list.
        /// </summary>
        protected List<GeometricControlPoint> GeometricControlPoints = new List<GeometricControlPoint>();

        protected abstract void DefineGeometricWheelComputation(float speed);

        public abstract void PredefinedDriveStop();
        public abstract bool ComputeRotateWheels(float rotSpeed);
        public abstract float CalculateTurningSpeedDecayFac(float turn);

        public float DirectionAngle
        {
            get { return _originBiasTh; }
            set
            {
                _originBiasTh = value;
                if (_originBiasTh != _lastDirectionAngle)
                {
                    AfterDirectionChanged();
                }

                _lastDirectionAngle = _originBiasTh;
            }
        }

        public Vector3 GetOriginBias()
        {
            return new Vector3(_originBiasX, _originBiasY, _originBiasTh);
        }

        public List<GeometricControlPoint> GetGeometricControlPoints()
        {
            return GeometricControlPoints;
        }


        protected AbstractChassis()
        {
            Valid = false;
        }

        /// <summary>
        /// Looks one stack frame up to log the caller's file and line with the speed under the
        /// WheelComputeCaller tag, then runs the subclass computation.
        /// </summary>
        public void ComputeWheelsGeometrically(float speed)
        {
            StackTrace st = new StackTrace(true);
            var sf = st.GetFrame(1);
            if (sf != null)
            {
                string fileName = sf.GetFileName();
                int lineNumber = sf.GetFileLineNumber();
                Foundation.Chronicle.Log($"s:{speed:0.000} from {fileName} ln.{lineNumber}", "WheelComputeCaller");
            }

            DefineGeometricWheelComputation(speed);
        }

        /// <summary>
        /// The subclass stop runs before the custom hook.
        /// </summary>
        public void DriveStop()
        {
            PredefinedDriveStop();
            CustomDriveStop?.Invoke();
        }

        public (ChassisState curState, string text) GetChassisState()
        {
            return (State, StateDescription);
        }

        public enum ChassisState
        {
            Standby, //待机
            Running, //运行中
            AbnormalFeedback, //底盘异常
            ExceedMotionAbility, //超出运动学范围
            Moving
        }

        public class CarSpeed
        {
            public float Vx;
            public float Vy;
            public float Vw;
        }
    }
}
