using System;
using System.Numerics;

namespace CommonUsage.Chassis
{
    /// <summary>
    /// A drive wheel at a position on the chassis (mm). Speeds (m/s) go out through the writer and
    /// come back through the reader; the last speed sent is kept.
    /// </summary>
    public class Wheel
    {
        private readonly Action<float> _speedWriter;
        private readonly Func<float> _speedReader;
        internal float _sendSpeed;

        public Vector2 Position { get; set; }

        public Wheel(Vector2 position, Action<float> speedWriter, Func<float> speedReader)
        {
            Position = position;
            _speedWriter = speedWriter;
            _speedReader = speedReader;
        }

        public void WriteSpeed(float speed)
        {
            _speedWriter(_sendSpeed = speed);
        }

        public float ReadSpeed()
        {
            return _speedReader();
        }

        public float GetSendSpeed()
        {
            return _sendSpeed;
        }
    }
}
