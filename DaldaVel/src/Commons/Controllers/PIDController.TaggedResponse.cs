/*
 * Computes one PID step toward setPoint from the reader's value: P, D and a Gaussian-weighted
 * integral (cleared on large errors, clamped to MaxI) are summed, bounded by the output
 * thresholds, then ramped so the output's magnitude grows by at most SpeedAccPerSec per second.
 */
using System;
using CommonUsage.Mathematics;
using Foundation;


namespace DaldaVel.Commons.Controllers
{
    /// <summary>
    /// Keeps the integral, last error and ramped output between calls, so each control loop needs
    /// its own instance. This part holds the form whose fourth argument is a toast tag; it always
    /// integrates.
    /// </summary>
    public partial class PIDController
    {
        public float GetResponse(float setPoint, bool circular, bool controlDead, string tag)
        {
            _circular = circular;
            _setPoint = setPoint;
            _curPoint = _reader();
            // A stored time ahead of now is reset, so the elapsed time used by the ramp is never
            // negative.
            if (_lastMoveTime > DateTime.Now)
            {
                _lastMoveTime = DateTime.Now;
            }
            var err = circular ? CommonMath.ThDiff(setPoint, _curPoint) : (setPoint - _curPoint);
            // Inside the dead zone the error counts as zero unless controlDead is set;
            // notArriveTime is refreshed only outside it.
            if (Math.Abs(err) < DeadZone)
            {
                if (!controlDead)
                    err = 0;
            }
            else
            {
                notArriveTime = DateTime.Now;
            }
            // The weight shrinks as the error grows: at err = SigI each call adds about
            // 0.61·Ki·err.
            _i += Ki * err * CommonMath.gaussmf(err, SigI, 0)
                ;
            if(Math.Abs(err) > SigI * 3 || Math.Abs(err) > IntegrateClearThreshold)
            {
                _i = 0;
            }
            if (Math.Abs(_i) > MaxI)
            {
                _i = Math.Sign(_i) * MaxI;
            }
            _p = Kp * err;
            _d = Kd * (err - _lastErr);
            var response = _p + _i + _d;
            _lastErr = err;
            _ret = response;
            if (OutputUpperThreshold > 0)
            {
                _ret = Math.Abs(response) > OutputUpperThreshold ? Math.Sign(response) * OutputUpperThreshold : response;
            }
            // A threshold of zero or below is off; a zero output stays zero here because
            // Math.Sign(0) is 0.
            if(OutputLowerThreshold>0)
            {
                _ret = Math.Abs(_ret) < OutputLowerThreshold ? Math.Sign(_ret) * OutputLowerThreshold : _ret;
            }
            // Only growth is ramped: from 0 toward 1 at SpeedAccPerSec 2, 0.1 s later the output
            // is 0.2, while a drop or sign flip, such as 1 to -0.5, is taken at once.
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
    }

}
