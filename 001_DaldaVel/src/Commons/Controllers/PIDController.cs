using System;
using CommonUsage.Mathematics;
using Foundation;


namespace DaldaVel.Commons.Controllers
{
    /// <summary>
    /// Keeps the integral, last error and ramped output between calls, so each control loop needs
    /// its own instance.
    /// </summary>
    public class PIDController
    {
        public float SigI = 500;  //用于控制k的曲线
        public float IntegrateClearThreshold = 500;
        public float Kp, Ki, Kd, MaxI,
            OutputUpperThreshold = -1,
            OutputLowerThreshold = -1
            ;
        public float SpeedAccPerSec = 10;
        public string SegmentMaxI;
        private float _p, _i, _d;
        private float _ret;
        // 最小不响应信号，一般为一些阈值
        public float DeadZone;
        private readonly Func<float> _reader;
        DateTime notArriveTime = DateTime.Now;
        private float _lastErr;
        private float _sendSpeed;
        private bool _circular;
        private float _setPoint;

        /// <summary>
        /// Starts at MaxValue so the first GetResponse resets it to now; the first ramp step then
        /// has zero elapsed time and a rising output stays at 0 on that call.
        /// </summary>
        private DateTime _lastMoveTime = DateTime.MaxValue;
        private float _curPoint = float.MinValue;

        public PIDController(Func<float> readFunc, float kp, float ki = 0, float kd = 0, float maxI = 0, float deadZone = 0,
            float upperThreshold=-1,float lowerThreshold=-1)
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

        public float GetResponse(float setPoint, bool circular = false, bool controlDead = false,string tag = "")
        {
            _circular = circular;
            _setPoint = setPoint;
            _curPoint = _reader();
            if (_lastMoveTime > DateTime.Now)
            {
                _lastMoveTime = DateTime.Now;
            }
            var err = circular ? MathTools.ThDiff(setPoint, _curPoint) : (setPoint - _curPoint);
            // Inside the dead zone the error is zeroed unless controlDead is set, and
            // notArriveTime is not refreshed, so IsArrived measures time spent inside the dead
            // zone.
            if (Math.Abs(err) < DeadZone)
            {
                if (!controlDead)
                    err = 0;
            }
            else
            {
                notArriveTime = DateTime.Now;
            }
            _i += Ki * err * CommonMath.gaussmf(err, SigI, 0)
                ;
            // The integral is dropped when the error is far off: with both defaults at 500, any
            // |err| above 500 clears it.
            if(Math.Abs(err) > SigI * 3 || Math.Abs(err) > IntegrateClearThreshold)
            {
                _i = 0;
            }
            // MaxI defaults to 0, which clamps the integral to 0, so Ki has no effect until MaxI
            // is positive.
            if (Math.Abs(_i) > MaxI)
            {
                _i = Math.Sign(_i) * MaxI;
            }
            _p = Kp * err;
            _d = Kd * (err - _lastErr);
            var response = _p + _i + _d;
            _lastErr = err;
            _ret = response;
            // A threshold of 0 or below disables that clamp. With a lower threshold of 5, a
            // response of 2 becomes 5 and -2 becomes -5, while 0 stays 0.
            if (OutputUpperThreshold > 0)
            {
                _ret = Math.Abs(response) > OutputUpperThreshold ? Math.Sign(response) * OutputUpperThreshold : response;
            }
            if(OutputLowerThreshold>0)
            {
                _ret = Math.Abs(_ret) < OutputLowerThreshold ? Math.Sign(_ret) * OutputLowerThreshold : _ret;
            }
            // Only a growing magnitude is ramped; a shrinking one is applied at once. With
            // SpeedAccPerSec 10, 0.2 s since the last call and a target of 8 from 0, the output
            // becomes 2.
            if(Math.Abs(_ret) > Math.Abs(_sendSpeed))
            {
                _sendSpeed += Math.Sign(_ret - _sendSpeed) * Math.Min(Math.Abs(_ret - _sendSpeed), SpeedAccPerSec * (float)(DateTime.Now - _lastMoveTime).TotalSeconds);
            }
            else
            {
                _sendSpeed = _ret;
            }

            Chronicle.Toast($"s:{_sendSpeed:0.0}, err:{err:0.0}, cur:{_curPoint:0.0}, set:{_setPoint}, _lastErr:{_lastErr:0.0}, _i:{_i:0.0}", "PID" + tag);
            _lastMoveTime = DateTime.Now;
            return _sendSpeed;
        }


        /// <summary>
        /// Uses the set point and reading from the last GetResponse, and needs at least 0.3 s since
        /// the error last left the dead zone or since Reset. A precision of 0 or below falls back
        /// to DeadZone.
        /// </summary>
        public bool IsArrived(float precision = 0)
        {
            var err = _circular ? MathTools.ThDiff(_setPoint, _curPoint) : (_setPoint - _curPoint);
            precision = precision > 0 ? precision : DeadZone;
            return (DateTime.Now - notArriveTime).TotalSeconds > 0.3 && Math.Abs(err) <= precision;
        }

        /// <summary>
        /// Omitted arguments reset to 0, so the upper clamp is switched off unless threshold is
        /// given. The lower threshold is left as it was, and speedAccPerSec 0 keeps the current
        /// ramp rate.
        /// </summary>
        public void ChangeParameters(float kp, float ki = 0, float kd = 0, float maxI = 0, float deadZone = 0,
            float threshold = 0, float speedAccPerSec = 0)
        {
            Kp = kp;
            Ki = ki;
            Kd = kd;
            MaxI = maxI;
            DeadZone = deadZone;
            OutputUpperThreshold = threshold;

            if (speedAccPerSec != 0)
            {
                SpeedAccPerSec = speedAccPerSec;
            }
        }

        /// <summary>
        /// The ramped output and the last move time are kept, so the next output ramps on from the
        /// last value sent.
        /// </summary>
        public void Reset()
        {
            _p=_i=_d = 0;
            _lastErr = 0;
            
            notArriveTime = DateTime.Now;
        }

        public string ShowPid()
        {
            return $"pid: err:{_lastErr:f2}  set:{_setPoint:f2}, cur:{_curPoint:f2}, P:{_p:f2}, I:{_i:f2}, D:{_d:f2}, ret:{_ret:f2},_send:{_sendSpeed:f2}";
        }
    }

}
