using System;
using System.Numerics;

namespace CommonUsage.Chassis
{
    /// <summary>
    /// A drive wheel that is also steered. Its angle (degrees) is in the wheel's own frame, which
    /// is the chassis frame turned by ZeroDirection. PhysicalPosition is where it is mounted;
    /// Position is that place after the chassis origin bias.
    /// </summary>
    public class SteerWheel : Wheel
    {
        private readonly Action<float> _angleWriter;
        private readonly Func<float> _angleReader;
        private float _sendAngle;

        public Vector2 PhysicalPosition { get; }
        public float ZeroDirection { get; set; }
        public float AngleLowerLimit;
        public float AngleUpperLimit;
        public float AngleLimitMarginDeg;

        public SteerWheel(Vector2 position, float angleLowerLimit, float angleUpperLimit,
            Action<float> speedWriter, Func<float> speedReader, Action<float> angleWriter,
            Func<float> angleReader, float angleLimitMarginDeg = 15) : base(position, speedWriter, speedReader)
        {
            PhysicalPosition = position;
            AngleLowerLimit = angleLowerLimit;
            AngleUpperLimit = angleUpperLimit;
            _angleWriter = angleWriter;
            _angleReader = angleReader;
            AngleLimitMarginDeg = angleLimitMarginDeg;
        }

        public void WriteAngle(float angle)
        {
            _angleWriter(_sendAngle = angle);
        }

        public float ReadAngle()
        {
            return _angleReader();
        }

        public float GetSendAngle()
        {
            return _sendAngle;
        }

        public float GetAngleRelativeToChassis()
        {
            return ReadAngle() + ZeroDirection;
        }
    }
}
