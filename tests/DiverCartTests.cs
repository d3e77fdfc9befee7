/*
 * Runs the Diver cart two ways. First it runs the start program as a child process and drives it
 * with text commands, checking the answers it prints. Then it runs the cart inside a CartHost,
 * reaching its MCU as an InMemoryMcu looked up by port name. The in-process tests push digital
 * inputs, CAN frames and serial replies into that MCU object. They then poll cart fields with
 * Wait.Until until the cart's routines have reacted, since the cart updates asynchronously.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using AgvHost;
using CartActivator;
using MCUSerialBridgeCLR;
using MedullaAdapter;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    public class DiverCartTests
    {
        /// <summary>The start program, run as the operator runs it, with its default Diver cart and no pilot.</summary>
        [Fact]
        public void StartProgramRunsTheGhostDiverCartFromItsCommands()
        {
            using var host = new HostProcess("MedullaAdapter.DiverCartDefinition none");
            // Ask returns an output line that the predicate accepts, so an empty command only
            // waits for one: first the definition banner, then the init message.
            Assert.Contains("MedullaAdapter.DiverCartDefinition", host.Ask("", l => l.StartsWith("cart definition")));
            host.Ask("", l => l == "cart Init finish");
            Assert.Equal("True", host.Ask("get GhostMode", l => l == "True" || l == "False"));
            host.Send("control SpeedThreshold 0.5");
            host.Send("control SpeedPad 0 1");
            // Three seconds lets the commanded speed settle. The assert rounds to one decimal, so
            // the left-front feedback must come out at about 0.5, which is full stick (1) times
            // the 0.5 threshold.
            Thread.Sleep(3000);
            Assert.Equal(0.5f, float.Parse(host.Ask("get ActualSpeedLeftFront", l => float.TryParse(l, out _))), 1);
            host.Send("control ArmSpeed 0.5");
            host.Send("control Open true");
            Thread.Sleep(300);
            var opening = float.Parse(host.Ask("get SpeedLeftArm", l => float.TryParse(l, out _)));
            host.Send("control Open false");
            host.Send("control Close true");
            Thread.Sleep(300);
            // Opening must drive the left arm at a negative speed and closing at exactly the
            // opposite value, both from the same 0.5 arm speed.
            Assert.True(opening < 0 && float.Parse(host.Ask("get SpeedLeftArm", l => float.TryParse(l, out _))) == -opening);
            host.Send("utility WheelReset");
            Assert.Equal("True", host.Ask("get ResetFromM", l => l == "True" || l == "False"));
            Assert.Contains("utility", host.Ask("help", l => l.StartsWith("commands:")));
            Assert.True(host.Quit());
        }

        /// <summary>A Diver cart in the cart host, its MCU the in-memory stand-in.</summary>
        static (DiverCartDefinition cart, InMemoryMcu mcu, CartHost host) Start(string port)
        {
            // Pico.Port must already be nonzero before a host is built.
            Assert.NotEqual(0, Pico.Port);
            var host = Folder.Fresh(() =>
            {
                // The parameter file is written before construction, turning ghost mode off and
                // naming the MCU port that the cart's bring-up then opens.
                File.WriteAllText(CartDefinition.ParamFile, JsonConvert.SerializeObject(new { GhostMode = false, MCUPort = port }));
                return new CartHost(typeof(DiverCartDefinition));
            });
            // TryGetValue leaves mcu null when no MCU object is registered for the port, as with
            // COM9, whose caller only uses the cart.
            MCUSerialBridge.Mcus.TryGetValue(port, out var mcu);
            return ((DiverCartDefinition)host.Cart, mcu, host);
        }

        /// <summary>
        /// DLC is taken from the payload length, so a four-byte payload yields a frame with DLC 4.
        /// </summary>
        static CANMessage Frame(ushort id, params byte[] payload) => new() { ID = id, DLC = (byte)payload.Length, Payload = payload };

        [Fact]
        public void OffGhostThePanelDrivesAllEightWheelsOfItsDiffSteerModules()
        {
            var (cart, _, host) = Start("standin:eight");
            host.Control("SpeedThreshold", "0.5");
            host.Control("SpeedPad", "0", "1");
            // With ghost mode off, the full forward stick must raise all eight diff-steer wheel
            // speeds above 0.1.
            Assert.True(Wait.Until(() => new[] { cart.SpeedLFL, cart.SpeedLFR, cart.SpeedRFL, cart.SpeedRFR, cart.SpeedLRL, cart.SpeedLRR, cart.SpeedRRL, cart.SpeedRRR }.All(s => s > 0.1f)));
            host.Control("SpeedPad", "0", "0");
        }

        [Fact]
        public void BringUpReadsTheMcuAndItsRoutinesFollowInputsAndFeedback()
        {
            // Bring-up against a port that does not exist leaves the cart with State -1 after a
            // short wait.
            var failed = Start("COM9").cart; // no such port: the bring-up fails
            Thread.Sleep(300);
            Assert.Equal(-1, failed.State);

            var (cart, mcu, _) = Start("standin:diver");
            Assert.Equal(0, cart.State);
            // A successful bring-up resets the MCU once and configures four ports, the first of
            // them a CAN port.
            Assert.Equal((1, 4), (mcu.Resets, mcu.Ports.Count));
            Assert.IsType<CANPortConfig>(mcu.Ports[0]);

            mcu.Inputs[0] = 0x01 | 0x04 | 0x10; // start, manual mode, e-stop released
            cart.ChargePort = true;
            // The routines must see the start bit, take manual mode as ChassisMode 1, and set bit
            // 0x01 of the first output byte once the charge port is on.
            Assert.True(Wait.Until(() => cart.Start && cart.ChassisMode == 1 && (mcu.Outputs[0] & 0x01) != 0));
            // Clearing bit 0x10 is what the cart reads as the e-stop being pressed.
            mcu.Inputs[0] = 0x01; // e-stop input low: pressed
            Assert.True(Wait.Until(() => cart.EmergencyPressed == 1));

            // Drive feedback: a short frame is ignored, a full one gives state, error and current.
            mcu.InjectCan(0, Frame(0x189, 1, 0, 2, 0));
            // The four-byte frame on 0x189 changes nothing. In this eight-byte frame, byte 0 gives
            // the state 0x37, and bytes 2 and 3 read little-endian give the error 0x7310.
            mcu.InjectCan(0, Frame(0x189, 0x37, 0, 0x10, 0x73, 0, 0xE8, 0x03, 0));
            Assert.True(Wait.Until(() => cart.LeftArmErrorCode == 0x7310));
            // Bytes 5 and 6 (0x03E8 = 1000) come out as a LeftArmElectric of 1.
            Assert.Equal((0x37, 1f), (cart.LeftArmStateCode, cart.LeftArmElectric));
            // A drive error raises alarm level 2 and adds its alarm text.
            Assert.True(Wait.Until(() => cart.AlarmInfo.Contains("左夹臂驱动报警") && cart.AlarmLevel == 2));

            // Steer angle: 4096 counts a motor turn, 5 turns a wheel turn.
            mcu.InjectCan(0, Frame(0x18B, BitConverter.GetBytes(4096)));
            // 4096 counts is one motor turn, which is a fifth of a wheel turn, so the wheel sits
            // at 360 / 5 = 72 degrees less the left-front bias.
            Assert.True(Wait.Until(() => Math.Abs(cart.ActualThLeftFront - (72 - cart.ThBiasLeftFront)) < 0.01));

            // Battery over the MCU's serial port 3: 52.0 V, 80 %.
            var reply = new byte[] { 0x01, 0x03, 0x08, 0x02, 0x08, 0x00, 0x50, 0x00, 0x64, 0xFF, 0xF6 };
            mcu.InjectSerial(3, Modbus.WithCrc(reply));
            Assert.True(Wait.Until(() => cart.Soc == 80 && Math.Abs(cart.Voltage - 52f) < 0.01));
            // The cart polls the battery itself, so a Modbus read (function 0x03) to unit 0x01
            // must appear among the frames it sent on port 3.
            Assert.Contains(mcu.SentSerial, s => s.port == 3 && s.data[0] == 0x01 && s.data[1] == 0x03);

            // The operator's wheel-speed recording writes CAN feedback and snapshots to CSV files.
            cart.WheelSpeedDiagnosticDirectory = Directory.CreateTempSubdirectory("diag").FullName;
            // Recording runs until it is stopped. The status text changes once when it starts and
            // again when the files are saved.
            cart.StartWheelSpeedDiagnostic();
            Assert.True(Wait.Until(() => cart.WheelSpeedDiagnosticStatus.StartsWith("记录中")));
            // This frame arrives while recording, so the feedback file gets a data row besides its
            // header.
            mcu.InjectCan(0, Frame(0x281, 0, 0, 0, 0, 0, 0, 0x10, 0));
            Thread.Sleep(200);
            cart.StopWheelSpeedDiagnostic();
            Assert.True(Wait.Until(() => cart.WheelSpeedDiagnosticStatus.StartsWith("已保存")));
            var files = Directory.GetFiles(cart.WheelSpeedDiagnosticDirectory, "*.csv");
            // Two CSV files are written, feedback and snapshots, and each must have more than one
            // line.
            Assert.Equal(2, files.Length);
            Assert.All(files, f => Assert.True(File.ReadAllLines(f).Length > 1));

            // The RC transmitter takes over while its enable switch is on and it addresses this car.
            cart.TransmitterConnected = true;
            // Setting SC to the cart's own number addresses it; turning SA on then hands control
            // to the transmitter and changes CarStatu.
            cart.Transmitter_SC = cart.CarNum;
            cart.Transmitter_SA = true;
            Assert.True(Wait.Until(() => cart.TransmitterControlEnable && cart.CarStatu == "实体遥控器控制"));
            // Turning SA off takes control back and restores the normal-running status.
            cart.Transmitter_SA = false;
            Assert.True(Wait.Until(() => !cart.TransmitterControlEnable && cart.CarStatu == "正常运行"));
        }
    }
}
