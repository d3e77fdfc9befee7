/*
 * A PID loop that reads the measured value through a delegate on every call and returns a drive
 * value. GetResponse computes the error, applies the dead zone, a gated and clamped integral, and
 * a per-call derivative. It then clamps the output magnitude and limits how fast that magnitude
 * may grow. IsArrived reuses the setpoint and circular mode stored by the latest GetResponse, so
 * it needs at least one GetResponse call before it.
 */
using System;
using CommonUsage.Mathematics;
using FundamentalLib;

namespace DaldaVel.Commons.Controllers
{
    public partial class PIDController
    {
        /// <summary>
        /// Cap on the integral's magnitude. With the default 0, the integral is always clamped to
        /// zero.
        /// </summary>
        public float MaxI;
        public float DeadZone;
        public float Kp;
        public float Ki;
        public float Kd;
        public string HedingbenTag = "";
        /// <summary>
        /// The integral is cleared when the error exceeds 3 × SigI or IntegrateClearThreshold; with
        /// both at 500, the 500 limit is the one that applies.
        /// </summary>
        public float SigI = 500;
        public float IntegrateClearThreshold = 500;
        public string SegmentMaxI = "";

        private float _p;
        private float _i;
        private float _d;
        private float _ret;
        private float _lastErr = 0;
        private readonly Func<float> _reader;
        private bool _circular;
        private DateTime notArriveTime = DateTime.Now;
        private float _setPoint;
        private float _sendSpeed = 0;
        /// <summary>
        /// A value of 0 or below disables the clamp; the same holds for the lower threshold.
        /// </summary>
        public float OutputUpperThreshold = -1;
        //？？可能跳变咋办
        public float OutputLowerThreshold = -1;
        /// <summary>
        /// Largest growth in output magnitude per second of time between calls.
        /// </summary>
        public float SpeedAccPerSec = 10; //10％max per sec；
        /// <summary>
        /// MaxValue marks that GetResponse has not run yet.
        /// </summary>
        private DateTime _lastMoveTime = DateTime.MaxValue;
        private float _curPoint = float.MinValue;

        public PIDController(Func<float> readFunc, float kp, float ki = 0f, float kd = 0f, float maxI = 0f,
            float deadZone = 0f, float upperThreshold = -1, float lowerThreshold = -1)
        {
            Kp = kp;
            Ki = ki;
            Kd = kd;
            MaxI = maxI;
            OutputUpperThreshold = upperThreshold;
            OutputLowerThreshold = lowerThreshold;
            DeadZone = deadZone;
            _reader = readFunc;
        }

        /// <summary>
        /// 两个PID目标？
        /// </summary>
        /// <param name="setPoint"></param>
        /// <param name="circular"></param>
        /// <param name="controlDead"></param>
        /// <param name="allowKiCalculate"></param>
        /// <returns></returns>
        public float GetResponse(float setPoint, bool circular = false, bool controlDead = false,
            bool allowKiCalculate = false)
        {
            _circular = circular;
            _setPoint = setPoint;
            _curPoint = _reader();
            //first time
            if (_lastMoveTime > DateTime.Now) _lastMoveTime = DateTime.Now;
            float err = circular ? CommonMath.ThDiff(setPoint, _curPoint) : setPoint - _curPoint; // 计算Es ;
            if (Math.Abs(err) < DeadZone)
            {
                // With controlDead, small errors still drive the output instead of being zeroed.
                if (!controlDead)
                    err = 0;
            }
            else
            {
                // Refreshed whenever the error is outside the dead zone; IsArrived measures from
                // this time.
                notArriveTime = DateTime.Now;
            }

            if (allowKiCalculate)
                _i += Ki * err * CommonMath.gaussmf(err, SigI, 0f); // 计算积分
            else
                _i = 0;
            // Also runs when allowKiCalculate is false, where the integral is already 0.
            if (Math.Abs(err) > SigI * 3f || Math.Abs(err) > IntegrateClearThreshold)
                _i = 0;
            // Example: MaxI 20 and an accumulated -35 give -20.
            if (Math.Abs(_i) > MaxI) _i = Math.Sign(_i) * MaxI;
            _p = (Kp * err);
            // Uses the change since the previous call, not a rate over time.
            _d = Kd * (err - _lastErr);

            var tmp = _p + _i + _d;
            _lastErr = err;
            _ret = tmp;
            if (OutputUpperThreshold > 0)
                _ret = Math.Abs(tmp) > OutputUpperThreshold ? Math.Sign(tmp) * OutputUpperThreshold : tmp;
            if (OutputLowerThreshold > 0)
                _ret = Math.Abs(_ret) < OutputLowerThreshold ? Math.Sign(_ret) * OutputLowerThreshold : _ret;

            // Example: SpeedAccPerSec 10, last call 0.1 s ago, _sendSpeed 0 and _ret 50 give 1. A
            // smaller magnitude, even with the sign flipped, is applied at once.
            if (Math.Abs(_ret) > Math.Abs(_sendSpeed))
                _sendSpeed += Math.Sign(_ret - _sendSpeed) * Math.Min(Math.Abs(_ret - _sendSpeed),
                    SpeedAccPerSec * (float) (DateTime.Now - _lastMoveTime).TotalSeconds);
            else
                _sendSpeed = _ret;

            Hedingben.ToastText($"s:{_sendSpeed:0.0}, err:{err:0.0}, cur:{_curPoint:0.0}, set:{_setPoint}, _lastErr:{_lastErr:0.0}, _i:{_i:0.0}",
                "PID" + HedingbenTag);
            _lastMoveTime = DateTime.Now;
            return _sendSpeed;
        }

        public bool IsArrived(float precision = 0)
        {
            var current = _reader();
            float err = _circular ? CommonMath.ThDiff(_setPoint, current) : _setPoint - current;
            // A precision of 0 or below falls back to DeadZone.
            precision = precision > 0 ? precision : DeadZone;
            var waitTime = (DateTime.Now - notArriveTime).TotalSeconds;
            Hedingben.ToastText($"err:{err:0.00}, precision:{precision:0.00}, not arrived {waitTime:0.0}s before",
                "PID" + HedingbenTag + "-Arrival");
            // Arrival also needs more than 0.3 s since the error was last outside the dead zone
            // (or since Reset).
            return (waitTime > 0.3) && Math.Abs(err) <= precision;
        }

        public void ChangeParameters(float kp, float ki = 0f, float kd = 0f, float maxI = 0f,
            float deadZone = 0f, float threshold = 0f, float speedAccPerSec = 0f)
        {
            Kp = kp;
            Ki = ki;
            Kd = kd;
            MaxI = maxI;
            DeadZone = deadZone;
            // The threshold also replaces the upper clamp, where 0 disables it.
            // OutputLowerThreshold is left as it was, and omitted gains fall back to 0.
            OutputUpperThreshold = threshold;
            if (speedAccPerSec != 0) SpeedAccPerSec = speedAccPerSec;
        }

        public void Reset()
        {
            // _sendSpeed and _lastMoveTime are kept, so the ramp continues from the last value
            // sent.
            _p = _i = _d = _lastErr = 0;
            notArriveTime = DateTime.Now;
        }

        public string ShowPid()
        {
            return
                $"pid: err:{_lastErr:f2}  set:{_setPoint:f2}, cur:{_curPoint:f2}, P:{_p:f2}, I:{_i:f2}, D:{_d:f2}, ret:{_ret:f2},_send:{_sendSpeed:f2}";
        }
    }
}
