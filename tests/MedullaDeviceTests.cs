/*
 * Device driver tests in which each serial driver talks to the Agv end of a PtyPair while the test
 * plays the device on the Device end. Serve answers every request from a background task, and
 * other tests write frames and read replies inline. CAN tests push frames into channel 0 through
 * Inject and collect what the driver sent with LastSent. The camera test serves the driver over a
 * loopback TCP listener. The last two tests check the embedded link's framing and the encoder's
 * conversion to degrees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DaldaVel.Commons.Communications.CAN;
using DaldaVel.Medulla.Components.BatteryLibs;
using DaldaVel.Medulla.Components.Camera;
using DaldaVel.Medulla.Components.EncoderLibs;
using DaldaVel.Medulla.Components.IMU;
using DaldaVel.Medulla.Components.MotorDriver;
using DaldaVel.Medulla.Embedded;
using Xunit;

namespace Tests
{
    public class MedullaDeviceTests
    {
        /// <summary>The device answers every request of requestLength bytes until the pair closes.</summary>
        static void Serve(PtyPair pty, int requestLength, Func<byte[], byte[]> answer) => Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var reply = answer(pty.Read(requestLength));
                    pty.Device.Write(reply, 0, reply.Length);
                }
            }
            catch (Exception) { }
        });

        [Fact]
        public void Hwt101ctPollsTheYawRegisters()
        {
            using var pty = new PtyPair();
            Serve(pty, 8, request =>
            {
                // The driver's poll must equal these eight bytes exactly.
                Assert.Equal(new byte[] { 0x50, 0x03, 0x00, 0x3D, 0x00, 0x03, 0x99, 0x86 }, request);
                return Modbus.WithCrc(0x50, 0x03, 0x06, 0, 0, 0, 0, 0x40, 0x00);
            });
            var imu = new HWT101CT(pty.Agv);
            Assert.True(Wait.Until(() => Math.Abs(imu.GetAngle() - 90) < 0.01));
        }

        [Fact]
        public void Tl740dReadsBcdHeadingAndSendsRunOnceItReports()
        {
            using var pty = new PtyPair(115200);
            var imu = new TL740D(pty.Agv);
            // The driver sends this 6-byte command as soon as it is constructed.
            Assert.Equal(new byte[] { 0x68, 0x05, 0x00, 0xFD, 0x70, 0x72 }, pty.Read(6));
            var frame = new byte[32];
            frame[0] = 0x68;
            frame[1] = 0x1F;
            frame[10] = 0x11;
            frame[11] = 0x23;
            frame[12] = 0x45;
            // The last byte is the sum of bytes 1 to 30, truncated to 8 bits by the cast.
            frame[31] = (byte)frame.Skip(1).Take(30).Sum(b => b);
            pty.Device.Write(frame, 0, 32);
            Assert.True(Wait.Until(() => imu.GetIMUState() == 1));
            Assert.Equal(-123.45f, imu.GetAngle(), 3);

            imu.ControlIMURun(true);
            var seen = new List<byte>();
            // Skips any other traffic, byte by byte, until the last six bytes match the run
            // command; Read blocks if that command never comes.
            while (!seen.TakeLast(6).SequenceEqual(new byte[] { 0x68, 0x05, 0x00, 0xFE, 0x00, 0x03 }))
                seen.Add(pty.Read(1)[0]);
        }

        [Fact]
        public void Bmi088TurnsItsQuaternionIntoAngles()
        {
            var pty = new PtyPair().KeptUntilExit();
            var imu = new Bmi088(pty.Agv, () => 0);
            Assert.Equal(0xCC, pty.Read(1)[0]); // standing still
            float half = MathF.Sqrt(0.5f);
            // Four floats (16 bytes) plus 28 zeros make 44 bytes, the length put in the frame
            // header. The quaternion (√½, 0, 0, √½) is a rotation of 2·acos(√½) = 90°.
            var payload = new[] { half, 0, 0, half }.SelectMany(BitConverter.GetBytes).Concat(new byte[28]).ToArray();
            var frame = new byte[] { 0xBB, 0xAA, 44, 0 }.Concat(payload).Concat(new byte[] { 0, 0, 0xEE, 0xEE }).ToArray();
            pty.Device.Write(frame, 0, frame.Length);
            Assert.True(Wait.Until(() => Math.Abs(imu.GetAngle().Item3 - 90) < 0.1));
        }

        [Fact]
        public void BatteriesReadCurrentVoltageAndSocOverModbus()
        {
            var registers = new ushort[] { 2450, 4800, 0x1250 };
            using (var pty = new PtyPair())
            {
                // Each reply echoes the address byte, builds the body from request bytes 1–5 and
                // the registers, then adds the CRC.
                Serve(pty, 8, request => Modbus.WithCrc(new[] { request[0] }.Concat(Modbus.Answer(request.Skip(1).Take(5).ToArray(), registers)).ToArray()));
                // 2450 and 4800 come back divided by 100, and 0x1250 yields 0x50.
                Assert.Equal((24.5f, 48f, 0x50), new CommonBattery { Com = pty.Agv }.ReadBattery());
            }
            // A second pair, so the second battery class starts on a line with no leftover bytes.
            using (var pty = new PtyPair())
            {
                Serve(pty, 8, request => Modbus.WithCrc(new[] { request[0] }.Concat(Modbus.Answer(request.Skip(1).Take(5).ToArray(), registers)).ToArray()));
                Assert.Equal((24.5f, 48f, 0x50), new StandardBattery { Com = pty.Agv }.ReadBattery());
            }
        }

        /// <summary>
        /// Copies up to eight bytes into a frame marked as 8 bytes long and pushes it into channel
        /// 0 as if received.
        /// </summary>
        static unsafe void Inject(uint id, params byte[] data)
        {
            var frame = new LAIKECAN.CAN_DataFrame { uID = id, nDataLen = 8 };
            for (int i = 0; i < data.Length; i++) frame.arryData[i] = data[i];
            CommonsTests.CAN_StandInInject(0, ref frame);
        }

        /// <summary>
        /// Drains every sent frame and keeps the data of the last one with the given id, or null if
        /// none was sent.
        /// </summary>
        static unsafe byte[] LastSent(uint id)
        {
            byte[] last = null;
            while (CommonsTests.CAN_StandInTakeSent(0, out var f) == 1)
                if (f.uID == id)
                {
                    last = new byte[8];
                    for (int i = 0; i < 8; i++) last[i] = f.arryData[i];
                }
            return last;
        }

        [Fact]
        public void MotorDriverSendsTheSpeedWhileTheDriveReportsAndStopsWhenItIsSilent()
        {
            var can = CanCards.Laike;
            Inject(0x181, 0x02);
            Inject(0x281, BitConverter.GetBytes(1000));
            // Waits until the 0x281 frame has reached the card's receive table, so the driver sees
            // a reporting drive.
            CommonsTests.Eventually(() => can.canRecv.ContainsKey(0x281) ? "" : null);
            float actual = 0;
            bool fault = false;
            string error = "";
            Assert.Equal(2, new MotorDriver { SalveId = 1, LaikeCan = can }.DriverControl(0.5f, 1000, false, false, false, 1, ref actual, ref fault, ref error));
            Assert.Equal(1f, actual);
            // 0xF4, 0x01 is little-endian 500, which is 0.5 × 1000.
            Assert.Equal(new byte[] { 0xFD, 0x0F, 0, 0xF4, 0x01, 0, 0, 0 }, LastSent(0x201));

            // Drive 9 has reported nothing: the call returns 3 and sends zero speed to 0x209.
            Assert.Equal(3, new MotorDriver { SalveId = 9, LaikeCan = can }.DriverControl(0.5f, 1000, false, false, false, 1, ref actual, ref fault, ref error));
            Assert.Equal(new byte[] { 0xFD, 0x06, 0, 0, 0, 0, 0, 0 }, LastSent(0x209));
        }

        [Fact]
        public void HuarayCameraReportsThePoseItReads()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var camera = new HuarayCamera("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "cam");
            var poses = new System.Collections.Concurrent.BlockingCollection<(double, double, double, int)>();
            camera.OnPoseChanged += (x, y, th, tag, found, time) => poses.Add((x, y, th, tag));
            camera.Start();
            using var client = listener.AcceptTcpClient();
            client.GetStream().Write(Encoding.ASCII.GetBytes("(1000;2000;900;7)"));
            Assert.True(poses.TryTake(out var pose, 5000));
            // x and y are divided by 10 (1000 → 100, 2000 → 200), and 900 becomes -90.
            Assert.Equal((100.0, 200.0, -90.0, 7), pose);
            camera.Stop();
        }

        [Fact]
        public void EmbeddedLinkFramesPacksBothWays()
        {
            using var pty = new PtyPair(115200);
            var link = new EmbeddedCommunication(pty.Agv, 115200);
            link.SendMessage(new ControlPack(0x10).GetPack());
            var sent = pty.Read(10);
            // The packet is BB AA, five payload bytes, the CRC over those five bytes low byte
            // first, then EE.
            var crc = Modbus.Crc16(new byte[] { 3, 0, 1, 0, 0x10 }, 5);
            Assert.Equal(new byte[] { 0xBB, 0xAA, 3, 0, 1, 0, 0x10, (byte)crc, (byte)(crc >> 8), 0xEE }, sent);

            var heartbeat = new HeartBeatPack(1, 2).GetPack();
            pty.Device.Write(heartbeat, 0, heartbeat.Length);
            Assert.True(Wait.Until(() => link.GetMessage()?.SequenceEqual(heartbeat) == true));
            heartbeat = new HeartBeatPack(1, 0xEE).GetPack(); // an error code of 0xEE inside the data
            pty.Device.Write(heartbeat, 0, heartbeat.Length);
            // The whole packet must come back, so the receiver does not stop at a 0xEE inside the
            // data.
            Assert.True(Wait.Until(() => link.GetMessage()?.SequenceEqual(heartbeat) == true));
        }

        [Fact]
        public void TofiEncoderTurnsCountsIntoDegrees()
        {
            float angle = 0;
            // 1024 counts make 90°, so 4096 counts are one turn. -6144 is -540°, which is wrapped
            // to -180.
            new TofiEncoder().ReadAngle(ref angle, BitConverter.GetBytes(1024));
            Assert.Equal(90, angle);
            new TofiEncoder().ReadAngle(ref angle, BitConverter.GetBytes(-4096 - 2048));
            Assert.Equal(-180, angle);
        }
    }
}
