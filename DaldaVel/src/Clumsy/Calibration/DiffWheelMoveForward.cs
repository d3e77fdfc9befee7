/*
 * Drives a differential chassis straight ahead until a PID on distance travelled reports arrival
 * at Distance, which defaults to 5000. Distance travelled is the straight-line distance from the
 * pose read at the start. When IsCalibrating is set, the service pose is reset to the origin once,
 * after more than 300 of travel.
 */
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using DaldaVel.Commons.Controllers;
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace DaldaVel.Clumsy.Calibration
{
    public class DiffWheelMoveForward : MovementDefinition
    {
        public float Speed = 0.2f;
        public float Kp = 0.1f;
        public float Distance = 5000f;
        public DifferentialChassis Chassis;
        public bool IsCalibrating = false;


        private PIDController _pid;
        HttpClient _hc;
        public override IEnumerable<bool> Get()
        {
            float distance = 0f;
            // A null Chassis throws on the first pull, before anything moves.
            if (Chassis == null)
            {
                Console.WriteLine("底盘对象为空，请传入正确参数");
                throw new ArgumentNullException(nameof(Chassis));
            }
            _hc = new HttpClient();
            // The PID reads the captured local distance, which the loop updates only after asking
            // for a response. Each command therefore uses the distance measured on the previous
            // pass. 10 sits where DiffWheelRotateInPlace passes ArriveZone, and Speed is where it
            // passes MaxSpeed.
            _pid = new PIDController(() => distance, Kp, 0f, 0f, 0f, 10f, Speed, -1f)
            {
                SpeedAccPerSec = Speed / 2f
            };
            Location lastAbsolutePosition = DetourInterface.getCartLocation();    // 上一次的绝对位置点
            bool isRestarted = true;
            while (true)
            {
                {
                    if (_pid.IsArrived(0f))
                    {
                        break;
                    }
                    var v = _pid.GetResponse(Distance);
                    var nowPosition = DetourInterface.getCartLocation();
                    distance = (float)LessMath.dist(nowPosition.x, nowPosition.y, lastAbsolutePosition.x, lastAbsolutePosition.y);
                    // isRestarted limits the pose reset to once per run. The threshold of 300 is
                    // in the same units as Distance.
                    if (IsCalibrating && distance > 300f && isRestarted)
                    {
                        _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
                        isRestarted = false;
                    }
                    Chassis.SendSpeed((float)v, 0f, null);
                };
            }
            // The chassis is stopped after arrival, before the single yield.
            Chassis.SendSpeed(0f, 0f, null);
            yield return true;
        }
    }
}
