/*
 * Drives a single-steer chassis straight ahead until a PID on distance travelled reports arrival
 * at a fixed target of 5000. Distance travelled is the straight-line distance from the pose read
 * at the start. When IsCalibrating is set, the service pose is reset to the origin once, after
 * more than 300 of travel.
 */
using ClumsyCore.Pilot;
using CommonUsage.Chassis;
using System.Collections.Generic;
using System.Net.Http;
using DaldaVel.Commons.Controllers;
using ClumsyCore.Interfaces;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Calibration
{
    public class SteerWheelMoveForward : MovementDefinition
    {
        public float Speed = 0.2f;

        HttpClient _hc;
        public bool IsCalibrating = false;

        public SingleSteerChassis Chassis;

        public float Kp = 0.1f;

        private PIDController _pid;

        public override IEnumerable<bool> Get()
        {
            float distance = 0f;
            _hc = new HttpClient();
            // The PID reads the captured local distance, which the loop updates only after asking
            // for a response, so each command uses the distance measured on the previous pass.
            _pid = new PIDController(() => distance, Kp, 0f, 0f, 0f, 10f, Speed, -1f)
            {
                SpeedAccPerSec = Speed / 2f
            };
            // 初始化，需要在重定位之前，单独进行触发
            Location lastAbsolutePosition = DetourInterface.getCartLocation();    // 上一次的绝对位置点
            bool isRestarted = true;
            while (true)
            {
                {
                    if (_pid.IsArrived(0f))
                    {
                        break;
                    }
                    // The target is fixed at 5000, and unlike DiffWheelMoveForward there is no
                    // field for it.
                    var v = _pid.GetResponse(5000f, false, false, "");
                    var nowPosition = DetourInterface.getCartLocation();
                    distance = (float)LessMath.dist(nowPosition.x, nowPosition.y, lastAbsolutePosition.x, lastAbsolutePosition.y);
                    // isRestarted limits the pose reset to once per run.
                    if (IsCalibrating && distance > 300f && isRestarted)
                    {
                        _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
                        isRestarted = false;
                    }
                    Chassis.SendSteerMotion((float)v, 0f, null);
                };
            }
            // The steering motion is stopped after arrival, before the single yield.
            Chassis.SendSteerMotion(0f, 0f, null);
            yield return true;
        }
    }
}
