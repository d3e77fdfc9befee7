using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommonUsage.Chassis;
using DaldaVel.Commons;
using DaldaVel.Commons.ChassisInitializers;
using DaldaVel.Commons.Communications;
using DaldaVel.Commons.Communications.CAN;
using DaldaVel.Commons.Communications.Modbus;
using DaldaVel.Commons.Controllers;
using FundamentalLib;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class CommonsTests
    {
        /// <summary>
        /// A huge SpeedAccPerSec keeps the rate limit from shaping the response, so it reflects
        /// only the gains; the third coefficient is passed as 0.
        /// </summary>
        static PIDController Pid(Func<float> reader, float kp, float ki = 0, float maxI = 0, float deadZone = 0) =>
            new(reader, kp, ki, 0, maxI, deadZone) { SpeedAccPerSec = 1e9f };

        [Fact]
        public void PidTracksItsSetPointAndArrivesOnceTheDeadZoneHolds()
        {
            float value = 0;
            var pid = Pid(() => value, 0.5f, deadZone: 1);
            var until = DateTime.Now.AddSeconds(5);
            // A crude plant: each step moves the value by 0.2 of the response, with kp 0.5, so the
            // first step from 0 to a set point of 10 adds 1. It gives up after five seconds.
            while (!pid.IsArrived() && DateTime.Now < until)
            {
                value += pid.GetResponse(10) * 0.2f;
                Thread.Sleep(10);
            }
            Assert.True(pid.IsArrived());
            // The dead zone of 1 means arrival anywhere within 9 to 11.
            Assert.InRange(value, 9, 11);
        }

        [Fact]
        public void PidTakesTheShortWayRoundAndItsFourthArgumentPicksTheIntegral()
        {
            // The reading is 170 and the set point is −170; going up by 20 is shorter than going
            // down by 340.
            var angle = Pid(() => 170, 1);
            angle.GetResponse(-170, true);
            // With kp 1, the second response equals that short-way error, 20.
            Assert.Equal(20, angle.GetResponse(-170, true), 3);

            // The tag form always integrates; the bool form only when asked.
            var tagged = Pid(() => 0, 0, ki: 1, maxI: 100);
            var plain = Pid(() => 0, 0, ki: 1, maxI: 100);
            var allowed = Pid(() => 0, 0, ki: 1, maxI: 100);
            tagged.GetResponse(10, false, false, "t");
            plain.GetResponse(10, false, false);
            allowed.GetResponse(10, false, false, true);
            Assert.True(tagged.GetResponse(10, false, false, "t") > 19);
            Assert.Equal(0, plain.GetResponse(10));
            Assert.True(allowed.GetResponse(10, false, false, true) > 19);
        }

        static void InFreshFolder(Action<string> test) =>
            Folder.Fresh(() => { test(Path.Combine(Directory.GetCurrentDirectory(), "..", "chassis.json")); return 0; });

        [Fact]
        public void ChassisInitializersWriteDefaultsThenReadTheFile()
        {
            InFreshFolder(file =>
            {
                float l = 0, r = 0;
                var diff = new DifferentialChassis();
                new DiffWheelChassisInitializer().Initialize(diff, v => l = v, () => l, v => r = v, () => r);
                // With no file present, the initializer writes one holding its defaults and
                // applies them.
                Assert.True(File.Exists(file));
                Assert.Equal(new System.Numerics.Vector2(0, 300), diff.GetWheels().Item1.Position);
                Assert.Equal(2f, diff.MaxSpeed);

                var json = JObject.Parse(File.ReadAllText(file));
                json["MaxSpeed"] = 3;
                // Editing one value in the written file is enough to check that the next
                // initialization reads the file.
                File.WriteAllText(file, json.ToString());
                diff = new DifferentialChassis();
                new DiffWheelChassisInitializer().Initialize(diff, v => l = v, () => l, v => r = v, () => r);
                Assert.Equal(3f, diff.MaxSpeed);
                diff.SendSpeed(0.1f, 0, TimeSpan.FromSeconds(1));
                // A straight command with no turn gives both wheels the same 0.1 within the
                // one-second step.
                Assert.Equal((0.1f, 0.1f), (l, r));
            });
            InFreshFolder(_ =>
            {
                float s = 0;
                var multi = new MultiWheelChassis();
                // One variable serves all four wheels; this check looks only at configuration, not
                // at motion.
                Func<float> read = () => s;
                Action<float> write = v => s = v;
                // The sixteen delegates are a speed writer and reader, then an angle writer and
                // reader, for each of four wheels.
                new MultiWheelChassisInitializer().Initialize(multi, write, read, write, read, write, read, write, read,
                    write, read, write, read, write, read, write, read);
                Assert.Equal(4, multi.GetSteerWheels().Count);
                Assert.Equal(750, multi.GetSteerWheels()[0].Position.X);
                Assert.Equal(-120, multi.GetSteerWheels()[0].AngleLowerLimit);
            });
            InFreshFolder(_ =>
            {
                float speed = 0, angle = 0;
                var steer = new SingleSteerChassis();
                new SteerWheelChassisInitializer().Initialize(steer, v => speed = v, () => speed, a => angle = a, () => angle);
                Assert.Equal(new System.Numerics.Vector2(1000, 0), steer.GetSteerWheel().Position);
                Assert.Equal((0.5f, 1f), (steer.AccPerSecond, steer.DeAccPerSecond));
            });
        }

        [Fact]
        public void FreeSerialPortExchangesFramesWithADevice()
        {
            using var pty = new PtyPair();
            var port = new FreeSerialPort();
            // The code under test opens the Agv end; the device task below answers on the other
            // end.
            port.SerialPortInit(pty.Agv, 9600, RJCP.IO.Ports.Parity.None, RJCP.IO.Ports.StopBits.One);

            var device = Task.Run(() =>
            {
                // The device expects exactly the two request bytes, then answers with a four-byte
                // frame.
                Assert.Equal(new byte[] { 0x50, 0x03 }, pty.Read(2));
                pty.Device.Write(new byte[] { 0x50, 0x03, 0x01, 0x02 }, 0, 4);
            });
            // The returned reply is the frame the device wrote back.
            Assert.Equal(new byte[] { 0x50, 0x03, 0x01, 0x02 }, port.ReadAfterSend(new byte[] { 0x50, 0x03 }, true));
            // Rethrows any assertion failure from the device task.
            device.Wait();

            // A send that fails gives nothing back and frees the port for the next exchange.
            Assert.Empty(port.ReadAfterSend(Array.Empty<byte>()));

            // A stray leading 0x11 precedes the frame; asking for four bytes from 0x68 returns the
            // frame without it.
            pty.Device.Write(new byte[] { 0x11, 0x68, 0x1F, 0x0A, 0x0B }, 0, 5);
            Assert.Equal(new byte[] { 0x68, 0x1F, 0x0A, 0x0B }, port.ReadOnly(4, 0x68));

            // Reconnecting closes the old stream, and a reply awaited on it ends empty at once.
            var waiting = Task.Run(() => port.ReadAfterSend(new byte[] { 0x50, 0x03 }, true));
            // Gives the waiting call time to block on the old stream before the port is reopened.
            Thread.Sleep(300);
            port.SerialPortInit(pty.Agv, 9600, RJCP.IO.Ports.Parity.None, RJCP.IO.Ports.StopBits.One);
            Assert.True(waiting.Wait(2000));
            Assert.Empty(waiting.Result);
        }

        [Fact]
        public void ModbusRtuReadsAndWritesRegistersOverRtu()
        {
            using var pty = new PtyPair();
            var registers = new ushort[] { 100, 200, 300, 0 };
            var slave = Task.Run(() =>
            {
                // Two requests come: one read, then one write.
                for (int i = 0; i < 2; i++)
                {
                    // An RTU request is slave id, function, two address bytes, two count or value
                    // bytes and a two-byte CRC.
                    var request = pty.Read(8);
                    // The CRC covers the first six bytes and is read back with BitConverter, low
                    // byte first, as Modbus RTU sends it.
                    Assert.Equal(Modbus.Crc16(request, 6), BitConverter.ToUInt16(request, 6));
                    // The reply echoes the slave id and ends with a new CRC; the five bytes
                    // between id and CRC are the PDU.
                    var reply = Modbus.WithCrc(new[] { request[0] }.Concat(Modbus.Answer(request.Skip(1).Take(5).ToArray(), registers)).ToArray());
                    pty.Device.Write(reply, 0, reply.Length);
                }
            });
            var modbus = new ModbusRtu();
            modbus.StartCom(pty.Agv, 9600);
            // Slave 7, from register 1, two registers: 200 and 300.
            Assert.Equal(new[] { 200, 300 }, modbus.ReadRegisterBuffer_03(7, 1, 2));
            modbus.WriteSingleRegister_06(7, 3, 0x1234);
            Assert.True(slave.Wait(5000));
            Assert.Equal(0x1234, registers[3]);
            // A function 6 reply echoes the request, so the last frame received equals the write
            // request itself.
            Assert.Equal(Modbus.WithCrc(7, 6, 0, 3, 0x12, 0x34), modbus.ReceiveAfterSend);
        }

        [Fact]
        public void ModbusRtuReadsAndWritesRegistersOverTcp()
        {
            // Port 0 lets the system pick a free port, read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var registers = new ushort[8];
            var slave = Task.Run(() =>
            {
                using var stream = listener.AcceptTcpClient().GetStream();
                for (int i = 0; i < 2; i++)
                {
                    // The 7-byte Modbus TCP header holds transaction id, protocol id, a big-endian
                    // length and the unit id.
                    var header = new byte[7];
                    stream.ReadExactly(header);
                    // The length counts the unit id plus the PDU, hence minus one.
                    var pdu = new byte[(header[4] << 8 | header[5]) - 1];
                    stream.ReadExactly(pdu);
                    var answer = Modbus.Answer(pdu, registers);
                    // The reply keeps the transaction and protocol ids, then gives the new length
                    // and the same unit id.
                    var reply = header.Take(4).Concat(new[] { (byte)0, (byte)(answer.Length + 1), header[6] }).Concat(answer).ToArray();
                    stream.Write(reply);
                }
            });
            var modbus = new ModbusRtu();
            modbus.StartTcp("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // Writes 7 and 0x0102 into registers 2 and 3; the read that follows returns them
            // big-endian as 0, 7, 1, 2.
            modbus.WriteMultipleRegisters_16(1, 2, new[] { 7, 0x0102 });
            Assert.Equal(new byte[] { 0, 7, 1, 2 }, modbus.ReadRegisterBuffer_03_Byte(1, 2, 2));
            Assert.True(slave.Wait(5000));
            listener.Stop();
        }

        /// <summary>
        /// The native libraries export these calls so a test can inject a received frame on a
        /// channel, or take back the frame the card sent; take returns 1 when a frame was waiting.
        /// </summary>
        [DllImport("CanCmd.dll")] internal static extern void CAN_StandInInject(uint channel, ref LAIKECAN.CAN_DataFrame frame);
        [DllImport("CanCmd.dll")] internal static extern uint CAN_StandInTakeSent(uint channel, out LAIKECAN.CAN_DataFrame frame);
        [DllImport("controlcan.dll")] static extern void VCI_StandInInject(uint channel, ref ZLGCAN.VCI_CAN_OBJ frame);
        [DllImport("controlcan.dll")] static extern uint VCI_StandInTakeSent(uint channel, out ZLGCAN.VCI_CAN_OBJ frame);

        /// <summary>
        /// Polls up to 200 times, 10 ms apart (about two seconds), for frames that reader threads
        /// deliver asynchronously; null on timeout makes the following access fail the test.
        /// </summary>
        internal static T Eventually<T>(Func<T> get) where T : class
        {
            for (int i = 0; i < 200; i++)
            {
                var value = get();
                if (value != null) return value;
                Thread.Sleep(10);
            }
            return null;
        }

        [Fact]
        public unsafe void LaikeCanSendsAndReceivesFrames()
        {
            // The shared card is used because every LAIKECAN instance starts its own reader on the
            // same channels.
            var can = CanCards.Laike;
            Assert.Equal(1, can.SendCan1(0x201, new byte[] { 1, 2, 3 }));
            // SendCan1 goes out on channel 0, so channels are numbered from zero.
            Assert.Equal(1u, CAN_StandInTakeSent(0, out var sent));
            Assert.Equal((0x201u, (byte)3, (byte)2), (sent.uID, sent.nDataLen, sent.arryData[1]));

            var frame = new LAIKECAN.CAN_DataFrame { uID = 0x181, nDataLen = 8 };
            frame.arryData[0] = 0x27;
            CAN_StandInInject(1, ref frame);
            // A frame injected on channel 1 shows up in canRecv2, keyed by its id.
            var received = Eventually(() => can.canRecv2.TryGetValue(0x181, out var t) ? t : null);
            Assert.Equal(0x27, received.Item1[0]);
        }

        [Fact]
        public unsafe void ZlgCanSendsAndReceivesFrames()
        {
            var can = new ZLGCAN(500, 33.33f);
            Assert.Equal(1, can.SendCan2(0x301, new byte[] { 9 }));
            // SendCan2 uses channel 1.
            Assert.Equal(1u, VCI_StandInTakeSent(1, out var sent));
            Assert.Equal((0x301u, (byte)9), (sent.ID, sent.Data[0]));

            var frame = new ZLGCAN.VCI_CAN_OBJ { ID = 0x182, DataLen = 8 };
            frame.Data[7] = 0x55;
            VCI_StandInInject(0, ref frame);
            // Injected on channel 0, the frame is read back through ReadCan1.
            Assert.Equal(0x55, Eventually(() => can.ReadCan1().TryGetValue(0x182, out var t) ? t : null).Item1[7]);
        }

        static readonly List<Socket> Gateway = new(); // kept open: the reader threads never end

        [Fact]
        public void GcanTcpSendsAndReceivesThirteenByteFrames()
        {
            // One listener per CAN channel; the client connects to the first for CAN1 and the
            // second for CAN2.
            var ports = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            foreach (var l in ports) l.Start();
            var can = new GCANTCP("127.0.0.1", ((IPEndPoint)ports[0].LocalEndpoint).Port, ((IPEndPoint)ports[1].LocalEndpoint).Port);
            // Accepted in port order, so Gateway[^2] is the CAN1 socket and Gateway[^1] the CAN2
            // socket of this test.
            Gateway.AddRange(ports.Select(l => l.AcceptSocket()));

            can.SendCAN1(0x10, new byte[] { 0xAA, 0xBB }); // a short frame is padded to eight data bytes
            can.SendCAN1(0x123, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, externFlat: 1);
            var frame = new byte[26];
            // TCP can split the two frames, so reading continues until all 26 bytes have arrived.
            for (int n = 0; n < 26;) n += Gateway[^2].Receive(frame, n, 26 - n, SocketFlags.None);
            // Each frame is 13 bytes: a length byte, a 4-byte big-endian id and 8 data bytes. The
            // extended flag turns the length byte 0x08 into 0x88.
            Assert.Equal(new byte[] { 0x08, 0, 0, 0, 0x10, 0xAA, 0xBB, 0, 0, 0, 0, 0, 0, 0x88, 0, 0, 1, 0x23, 1, 2, 3, 4, 5, 6, 7, 8 }, frame);

            // An incoming frame on the CAN2 socket with id 0x281 and first data byte 9.
            Gateway[^1].Send(new byte[] { 0x08, 0, 0, 2, 0x81, 9, 8, 7, 6, 5, 4, 3, 2 });
            Assert.Equal(9, Eventually(() => can.canRecv.TryGetValue(0x281, out var t) ? t.Item1 : null)[0]);
        }

        [Fact]
        public void TightCouplerPostsTheFeedToItsSharedObject()
        {
            // Posts the feed into the shared object named cart_odometry.
            TightCoupler.PostExternalFeed(new TightCoupler.ExternalFeed { name = "wheel", counter = 5, is2D = true, x = 1.5f, th = 90 }, "cart_odometry");
            // Reads the object back in the order the feed is laid out: name, counter, six flags, a
            // long, then x, two more floats and th.
            using var reader = new BinaryReader(new MemoryStream(new DObject("cart_odometry", 1024).Read()));
            Assert.Equal(("wheel", 5L), (reader.ReadString(), reader.ReadInt64()));
            Assert.Equal(new[] { false, false, false, true, false, false }, Enumerable.Range(0, 6).Select(_ => reader.ReadBoolean()));
            reader.ReadInt64();
            Assert.Equal(1.5f, reader.ReadSingle());
            reader.ReadSingle();
            reader.ReadSingle();
            Assert.Equal(90f, reader.ReadSingle());
        }

        [Fact]
        public void CopyingAMissingEmbeddedFileOnlyLogs()
        {
            // A resource that is not embedded must neither throw nor create the file; the failure
            // only goes to the host log.
            DaldaVel.Utilities.CopyFileFromEmbeddedResources("absent.dll");
            Assert.False(File.Exists("absent.dll"));
            Assert.Contains("Failed to copy absent.dll", File.ReadAllText(HostLog.FilePath));
        }
    }
}
