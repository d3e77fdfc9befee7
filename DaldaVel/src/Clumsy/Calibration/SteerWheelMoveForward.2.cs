/*
 * Drives a single steer-wheel chassis straight ahead at steering angle zero until the PID
 * controller reports arrival, then stops the wheels. The controller is fed the distance from the
 * starting pose. All driving happens before the first yield, so the first MoveNext blocks.
 */
using CommonUsage.Chassis;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using DaldaVel.Commons.Controllers;
using System.Collections.Generic;
using System.Net.Http;

namespace DaldaVel.Clumsy.Calibration
{
    public class SteerWheelMoveForward : MovementDefinition
    {
        public SingleSteerChassis Chassis;
        public float Speed = 0.2f;
        public float Kp = 0.1f;
        public bool IsCalibrating = false;
        private PIDController _pid;
        private HttpClient _hc;

        public override IEnumerable<bool> Get()
        {
            float distance = 0;
            _hc = new HttpClient();
            // The lambda captures distance, so each response uses the value measured in the
            // previous pass of the loop.
            _pid = new PIDController(() => distance, Kp, 0, 0, 0, 10, Speed, -1)
            {
                SpeedAccPerSec = Speed / 2,
            };
            Location pos = DetourInterface.getCartLocation();
            bool first = true;
            while (true)
            {
                if (_pid.IsArrived())
                    break;

                var speed = _pid.GetResponse(5000);
                var nowpos = DetourInterface.getCartLocation();
                distance = (float)LessMath.dist(nowpos.x, nowpos.y, pos.x, pos.y);
                // In calibration mode the pose is reset once, after passing 300, so later heading
                // readings start from that point.
                if (IsCalibrating && distance > 300 && first)
                {
                    _hc.GetStringAsync(@"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait(); //重置起始位置
                    first = false;
                }

                Chassis.SendSteerMotion(speed, 0);
            }

            Chassis.SendSteerMotion(0, 0);
            yield return true;
        }
    }
}
