/*
 * Reads attitude and acceleration frames from an IMU on a serial port and keeps the latest roll,
 * pitch, yaw and accelerations in fields. The constructor opens the port and starts a thread that
 * writes one byte every 50 ms, chosen by whether speedReader returns zero. Each DataReceived event
 * runs OnDataReceived, which waits for the 0xBB 0xAA start pair, collects a 52-byte frame and
 * hands it to ParseMessage, which turns a quaternion into Euler angles in degrees. GetAngle
 * returns the last angles. UpdatePos starts a thread that integrates the accelerations with yaw
 * into a position posted to TightCoupler.
 */
using DaldaVel.Commons;
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DaldaVel.Medulla.Components.IMU
{
    public class Bmi088
    {
        private const byte START_BYTE1 = 0xBB;
        private const byte START_BYTE2 = 0xAA;
        private const byte END_BYTE1 = 0xEE;
        private const byte END_BYTE2 = 0xEE;
        private const byte ERROR_CODE = 0x00;
        private const ushort CRC_POLY = 0x8005;
        private const ushort CRC_INIT = 0xFFFF;

        /// <summary>
        /// Last decoded values, written by ParseMessage and read without a lock by GetAngle and the
        /// UpdatePos thread.
        /// </summary>
        private float _roll;
        private float _pitch;
        private float _yaw;
        private float _xAcc;
        private float _yAcc;
        private float _zAcc;

        private SerialPortStream _serialPort;
        public Bmi088(string comName, Func<float> speedReader)
        {
            _serialPort = new SerialPortStream(comName);
            _serialPort.Open();
            _serialPort.BaudRate = 2000000;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.DataReceived += OnDataReceived;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(50);
                    var speed = speedReader();
                    // Speed is compared with exact equality, so any nonzero float, however small,
                    // selects 0xAA.
                    int actionCode = speed == 0 ? 0xCC : 0xAA;
                    _serialPort.Write(new byte[] { (byte)actionCode }, 0, 1);
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Reads one byte at a time, blocking, until it sees 0xBB. If the next byte is 0xAA, it
        /// keeps reading until the list holds 52 bytes, both start bytes included. Otherwise it
        /// stops with one byte, which ParseMessage rejects by length. Either way each event handles
        /// at most one frame.
        /// </summary>
        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {

            byte[] buffer = new byte[52];
            List<byte> buffer2 = new List<byte>();
            int bytes1;

            while (true)
            {
                bytes1 = _serialPort.ReadByte();
                if (bytes1 == 0xbb)
                {
                    buffer2.Add((byte)bytes1);
                    bytes1 = _serialPort.ReadByte();
                    if (bytes1 == 0xaa)
                    {
                        buffer2.Add((byte)bytes1);
                        while (true)
                        {
                            bytes1 = _serialPort.ReadByte();
                            buffer2.Add((byte)bytes1);
                            if (buffer2.Count == 52)
                            {
                                break;
                            }

                        }
                    }
                    break;
                }
            }
            buffer = buffer2.ToArray();
            ParseMessage(buffer);
        }

        /// <summary>
        /// Layout read here: 4 header bytes, then a 44-byte payload with quaternion W, X, Y, Z as
        /// floats at offsets 0, 4, 8 and 12, and X, Y, Z acceleration at 28, 32 and 36. The other
        /// bytes are not read.
        /// </summary>
        private void ParseMessage(byte[] message)
        {
            if (message.Length != 52)
            {
                Console.WriteLine("Invalid message length.");
                return;
            }

            byte[] payload = message.Skip(4).Take(44).ToArray();
            float q0 = BitConverter.ToSingle(payload, 0);
            float q1 = BitConverter.ToSingle(payload, 4);
            float q2 = BitConverter.ToSingle(payload, 8);
            float q3 = BitConverter.ToSingle(payload, 12);
            _xAcc = BitConverter.ToSingle(payload, 28);
            _yAcc = BitConverter.ToSingle(payload, 32);
            _zAcc = BitConverter.ToSingle(payload, 36);
            Quaternion quaternion = new Quaternion(q0, q1, q2, q3);
            (_roll, _pitch, _yaw) = QuaternionToEulerAngles(quaternion);
        }
        struct Quaternion
        {
            public float W { get; }
            public float X { get; }
            public float Y { get; }
            public float Z { get; }

            public Quaternion(float w, float x, float y, float z)
            {
                W = w;
                X = x;
                Y = y;
                Z = z;
            }
        }
        /// <summary>
        /// Roll about X and yaw about Z come from Atan2, and pitch about Y from Asin.
        /// </summary>
        static (float, float, float) QuaternionToEulerAngles(Quaternion q)
        {
            float roll, pitch, yaw;

            float sinr_cosp = 2 * (q.W * q.X + q.Y * q.Z);
            float cosr_cosp = 1 - 2 * (q.X * q.X + q.Y * q.Y);
            roll = (float)Math.Atan2(sinr_cosp, cosr_cosp);

            float sinp = 2 * (q.W * q.Y - q.Z * q.X);
            // Rounding can push sinp just past ±1, where Asin would return NaN, so pitch is
            // clamped to ±π/2 (±90° after conversion).
            if (Math.Abs(sinp) >= 1)
                pitch = (float)(CopySign((float)(Math.PI / 2), sinp));
            else
                pitch = (float)(Math.Asin(sinp));

            float siny_cosp = 2 * (q.W * q.Z + q.X * q.Y);
            float cosy_cosp = 1 - 2 * (q.Y * q.Y + q.Z * q.Z);
            yaw = (float)Math.Atan2(siny_cosp, cosy_cosp);

            // Convert from radians to degrees
            roll *= 57.295776f;
            pitch *= 57.295776f;
            yaw *= 57.295776f;
            // Normalize angles to the range [-180, 180]
            roll = NormalizeAngle(roll);
            pitch = NormalizeAngle(pitch);
            yaw = NormalizeAngle(yaw);

            return (roll, pitch, yaw);
        }
        static float CopySign(float magnitude, float sign)
        {
            return sign >= 0 ? Math.Abs(magnitude) : -Math.Abs(magnitude);
        }
        /// <summary>
        /// Uses the C# remainder, which keeps the sign of the input: 540 stays 180, 190 becomes
        /// -170 and -190 becomes 170.
        /// </summary>
        static float NormalizeAngle(float angle)
        {
            angle = angle % 360;
            if (angle > 180) angle -= 360;
            if (angle < -180) angle += 360;
            return angle;
        }
        /// <summary>
        /// Angles from the last parsed frame, in degrees within [-180, 180].
        /// </summary>
        public (float, float, float) GetAngle()
        {
            return (_roll, _pitch, _yaw);
        }
        /// <summary>
        /// Starts a background thread that integrates the latest accelerations every 40 ms and
        /// posts the result. The speed and position locals live only in this closure, so each call
        /// starts a separate integrator from zero.
        /// </summary>
        public void UpdatePos()
        {
            var startTime = DateTime.Now;
            double speedX = 0;
            double speedY = 0;
            double deltaPosX = 0;
            double deltaPosY = 0;
            double posX = 0;
            double posY = 0;
            int counter = 0;
            // Start time in milliseconds, since DateTime ticks are 100 ns.
            var startTick = DateTime.Now.Ticks / 10000;
            new Thread(() =>
            {
                while (true)
                {
                    // Elapsed time is measured from startTime, which is reset at the end of each
                    // pass. Each line reads DateTime.Now again, so the four intervals differ
                    // slightly.
                    speedX = speedX + _xAcc * (DateTime.Now - startTime).TotalSeconds;
                    speedY = speedY + _yAcc * (DateTime.Now - startTime).TotalSeconds;
                    deltaPosX = speedX * (DateTime.Now - startTime).TotalSeconds;
                    deltaPosY = speedY * (DateTime.Now - startTime).TotalSeconds;
                    // Rotates the displacement by yaw, converted from degrees to radians: with yaw
                    // 90, a displacement of (1, 0) adds (0, 1).
                    posX = posX + deltaPosX * Math.Cos(_yaw / 180 * Math.PI) - deltaPosY * Math.Sin(_yaw / 180 * Math.PI);
                    posY = posY + deltaPosX * Math.Sin(_yaw / 180 * Math.PI) + deltaPosY * Math.Cos(_yaw / 180 * Math.PI);
                    startTime = DateTime.Now;

                    // counter rises by one per post; th is yaw in degrees.
                    TightCoupler.PostExternalFeed(new TightCoupler.ExternalFeed() { name = "wheel", x = (float)posX, y = (float)posY, th = _yaw, hasTranslation = true, hasRotation = true, is2D = true, startingTick = startTick, counter = counter++, integrated = true }, "cart_odometry");
                    Thread.Sleep(40);
                }
            }) { IsBackground = true }.Start();
        }

    }
}
