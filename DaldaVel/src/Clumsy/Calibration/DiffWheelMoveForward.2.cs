/*
 * Drives a differential chassis straight ahead until a PID controller reports that the distance
 * from the starting pose has reached Distance, 5000 by default. The whole drive runs in one loop
 * inside the first enumeration step, which then stops the chassis and yields true once.
 */
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Movements.Chassis;
using ClumsyCore.Movements.Velocity;
using DaldaVel.Commons.Controllers;
using CommonUsage.Chassis;
using ClumsyCore.Utilities;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using ClumsyCore.Pilot;

namespace DaldaVel.Clumsy.Calibration
{
    public class DiffWheelMoveForward : MovementDefinition
    {
        public float Speed = 0.2f;
        public float Kp = 0.1f;
        public bool IsCalibrating = false;
        public DifferentialChassis Chassis;
        PIDController _pid;
        public float Distance=5000;
        private HttpClient _hc;
        public override IEnumerable<bool> Get()
        {
            float distance = 0;
            if (this.Chassis == null)
            {
                Console.WriteLine("底盘对象为空，请传入正确参数");
                // A null chassis is logged and rejected before any HTTP client or controller is
                // created.
                throw new ArgumentNullException(nameof(Chassis)); 
            }
            _hc = new HttpClient();
            // The lambda captures the local distance, so the controller always reads the value the
            // loop below updates.
            _pid = new PIDController(() => distance, Kp, 0, 0, 0, 10, Speed, -1) { SpeedAccPerSec = Speed / 2 };
            Location pos = DetourInterface.getCartLocation();
            bool _firstLoopChecked = false;

            while (true)
            {
                if (_pid.IsArrived())
                {
                    break;
                }
                var speed = _pid.GetResponse(Distance);
                Location nowPos = DetourInterface.getCartLocation();
                distance = (float)LessMath.dist(nowPos.x, nowPos.y, pos.x, pos.y);
                // When calibrating, the pose is zeroed once after the first 300 units, so later
                // position and heading are measured from that point rather than from the start.
                if (IsCalibrating && distance > 300 && !_firstLoopChecked)
                {
                    _hc.GetStringAsync($"http://127.0.0.1:4321/setLocation?x=0&y=0&th=0").Wait();
                    _firstLoopChecked = true;
                }

                Chassis.SendSpeed(speed);
            }

            Chassis.SendSpeed(0);
            yield return true;
        }
    }
}
