/*
 * Extends a steer wheel with separate left and right speed outputs for a differential drive unit.
 * It keeps the last value written to each side so callers can read back what was last commanded.
 */
using CommonUsage.Mathematics;
using System;
using System.Numerics;

namespace CommonUsage.Chassis
{
    public class DiffSteerWheel : SteerWheel
    {
        /// <summary>
        /// Spacing between the two drives, stored for callers; nothing in this class reads it.
        /// </summary>
        public float WheelDistance;
        private readonly Action<float> _leftSpeedWriter;
        private readonly Action<float> _rightSpeedWriter;
        private float _leftSendSpeed;

        private float _rightSendSpeed;

        public DiffSteerWheel(float wheelDistance, Vector2 position, float angleLowerLimit, float angleUpperLimit,
            Action<float> speedWriter, Func<float> speedReader, Action<float> angleWriter,
            Func<float> angleReader, Action<float> leftSpeedWriter, Action<float> rightSpeedWriter,
            float angleLimitMarginDeg = 15) : base(position,
            angleLowerLimit, angleUpperLimit, speedWriter, speedReader, angleWriter, angleReader,
            angleLimitMarginDeg)
        {
            _leftSpeedWriter = leftSpeedWriter;
            _rightSpeedWriter = rightSpeedWriter;
            WheelDistance = wheelDistance;
        }

        public float GetLeftSendSpeed()
        {
            return _leftSendSpeed;
        }

        public float GetRightSendSpeed()
        {
            return _rightSendSpeed;
        }


        /// <summary>
        /// The value is stored before the writer runs, so GetLeftSendSpeed reports it even if the
        /// writer throws; the right side works the same way.
        /// </summary>
        public void WriteLeftSpeed(float speed)
        {
            _leftSpeedWriter(_leftSendSpeed = speed);
        }

        public void WriteRightSpeed(float speed)
        {
            _rightSpeedWriter(_rightSendSpeed = speed);
        }
    }
}
