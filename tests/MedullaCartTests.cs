/*
 * Tests for cart definitions and their routines, panels, transmitter link, motor routine and
 * adapter timeouts. Attributes on MultiCart list three ladder routines, each scanned every 20, and
 * a manual panel. The IoRoutine found in host.Routines shows they are attached to the running
 * host. Most tests build a CartHost inside Folder.Fresh, set panel controls by name through
 * Control, and wait with Wait.Until for cart fields to follow. Other tests call a panel or the
 * motor routine directly. Tests that leave a cart in ghost mode turn it off at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using AgvHost;
using CartActivator;
using CommonUsage.Mathematics;
using DaldaVel.Medulla.Chassis;
using DaldaVel.Medulla.Chassis.DiffWheel;
using DaldaVel.Medulla.Chassis.MultiWheel;
using DaldaVel.Medulla.Chassis.SteerWheel;
using Newtonsoft.Json;
using NSubstitute;
using Xunit;

namespace Tests
{
    // The cart author's part: concrete carts that pick their routines and panels.
    [UseLadderLogic(logic = typeof(BasicBatteryRoutine<MultiCart>), scanInterval = 20)]
    [UseLadderLogic(logic = typeof(MultiWheelAlarmRoutine<MultiCart>), scanInterval = 20)]
    [UseLadderLogic(logic = typeof(IoRoutine), scanInterval = 20)]
    [UseManualController(manualController = typeof(MultiWheelRemote<MultiCart>))]
    public class MultiCart : MultiWheelCartDefinition
    {
        /// <summary>
        /// An empty override; these carts run without any communication setup of their own.
        /// </summary>
        public override void CommunicationInit() { }
    }

    // Its IO routine hands the chosen light code and obstacle area to its hardware.
    public class IoRoutine : BasicIoRoutine<MultiCart>
    {
        /// <summary>
        /// The IO routine stores what it writes in these fields, so tests can read what the routine
        /// chose.
        /// </summary>
        public string Light;
        public int Area;
        public override void WriteLight(string code) => Light = code;
        public override void WriteIOObstacleArea(int area) => Area = area;
    }

    public class DiffCart : DiffWheelCartDefinition
    {
        public override void CommunicationInit() { }
    }

    public class SteerCart : SteerWheelCartDefinition
    {
        public override void CommunicationInit() { }
    }

    // A hardware adapter of the cart author's with two timestamped devices.
    public abstract class TimedAdapter : ComponentAdapter
    {
        /// <summary>
        /// Each timestamp is paired with a device name for ReadTimeOutDevices. Lidar sets a timeout
        /// of 100; imu uses the attribute's default, which the last test shows is shorter than one
        /// second.
        /// </summary>
        [CanTimeout("lidar", 100)] public DateTime Lidar;
        [CanTimeout("imu")] public DateTime Imu;
    }

    public class MedullaCartTests
    {
        static CartHost Start(Type cart) => Folder.Fresh(() => new CartHost(cart));

        [Fact]
        public void GhostCartFollowsItsPanelAndTakesPropertiesOverHttp()
        {
            // The port is read before the host starts and is then used for the HTTP calls.
            int port = Pico.Port;
            var host = Start(typeof(MultiCart));
            var cart = (MultiCart)host.Cart;
            // Control sets a panel control by name; the values are strings, and a stick takes two
            // of them.
            host.Control("SpeedThreshold", "0.5");
            host.Control("SpeedPad", "0", "1");
            // The wheels are commanded forward, and the ghost updaters bring their feedback along.
            Assert.True(Wait.Until(() => cart.SpeedLeftFront > 0.1f && cart.ActualSpeedLeftFront > 0.05f));

            // A GET with FieldName and Value sets the named cart field; the reply text reports
            // success.
            var reply = new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/setCartProperty?FieldName=ManualSpeed&Value=0.3").Result;
            Assert.Contains("successfully updated", reply);
            Assert.Equal(0.3f, cart.ManualSpeed);
            // Without Value the request is refused and ChargePort keeps its false value.
            reply = new HttpClient().GetStringAsync($"http://127.0.0.1:{port}/setCartProperty?FieldName=ChargePort").Result;
            Assert.Equal(("Missing fieldName or value", false), (reply, cart.ChargePort));

            // Panel modes: the sway turns front and rear alike, crab turns every wheel sideways,
            // spin puts each wheel across its radius.
            host.Control("SpeedPad", "0.5", "0.2");
            // With sideways deflection, front and rear left wheels turn to opposite sides in the
            // normal mode.
            Assert.True(Wait.Until(() => cart.ThLeftFront < -1 && cart.ThLeftRear > 1));
            host.Control("SwayMode", "true");
            // Sway mode makes front and rear angles take the same sign.
            Assert.True(Wait.Until(() => cart.ThLeftFront < -1 && cart.ThLeftRear < -1));
            host.Control("SwayMode", "false");
            host.Control("SpeedPad", "0", "0.2");
            host.Control("CrabMode", "true");
            Assert.True(Wait.Until(() => Math.Abs(Math.Abs(cart.ThLeftFront) - 90) < 1 && Math.Abs(Math.Abs(cart.ThRightRear) - 90) < 1));
            host.Control("CrabMode", "false");
            host.Control("SpinMode", "true");
            // ThDiff is used instead of plain subtraction to compare the angle with the expected
            // spin angle.
            Assert.True(Wait.Until(() => Math.Abs(CommonMath.ThDiff(cart.ThLeftFront, -56.31f)) < 1));
            host.Control("SpinMode", "false");
            host.Control("SpeedPad", "0", "0");
            cart.GhostMode = false; // its ghost thread stops simulating, for the carts of later tests
        }

        [Fact]
        public void RoutinesRaiseAlarmsSimulateTheBatteryAndOpenTheChargePort()
        {
            var host = Start(typeof(MultiCart));
            var cart = (MultiCart)host.Cart;
            // With State 0, pressing the emergency stop raises alarm level 2 and adds its entry to
            // AlarmInfo.
            cart.State = 0;
            cart.EmergencyPressed = 1;
            Assert.True(Wait.Until(() => cart.AlarmLevel == 2 && cart.AlarmInfo.Contains("1.急停报警")));
            cart.ChassisMode = 2;
            // In chassis mode 2 the alarm level drops to -1.
            Assert.True(Wait.Until(() => cart.AlarmLevel == -1));

            cart.GhostEnableSimBattery = true;
            // With simulated battery on, Soc drains from 50 until it is below 49.
            cart.GhostTimeBatteryFac = 1;
            cart.Soc = 50;
            Assert.True(Wait.Until(() => cart.Soc < 49));
            cart.OpenChargeByClumsy = true;
            // Opening the charge port makes the simulated Soc rise above 55.
            Assert.True(Wait.Until(() => cart.ChargePort && cart.Soc > 55));
            cart.SpeedX = 0.1f;
            // Any forward speed closes the charge port again.
            Assert.True(Wait.Until(() => !cart.ChargePort));
            cart.GhostMode = false;

            // Out of ghost mode the IO routine writes out the area of a turn and the light of a cart waiting for its start.
            var io = host.Routines.OfType<IoRoutine>().Single();
            (cart.SpeedX, cart.SpeedW) = (0, 5);
            // Turning on the spot (SpeedX 0, SpeedW 5) makes the IO routine write RotateIoArea.
            Assert.True(Wait.Until(() => io.Area == cart.RotateIoArea));
            cart.WaitStart = true;
            Assert.True(Wait.Until(() => io.Light == "010"));
            (cart.SpeedW, cart.WaitStart) = (0, false);
        }

        /// <summary>
        /// A panel of the kind the host runs, for a cart with only its chassis made: one process
        /// holds one ghost cart, the multi-wheel one above.
        /// </summary>
        static P Panel<P, C>(C cart, float x, float y) where P : BasicRemote<C>, new() where C : BasicCartDefinition
        {
            // ChassisInit runs inside Folder.Fresh; the 0 is only there so the lambda returns a
            // value.
            Folder.Fresh(() => { cart.ChassisInit(); return 0; });
            // Throttle 1 and both shield switches are set so the panel has every control its
            // Operation reads.
            var panel = new P { cart = cart, SpeedPad = new Stick { x = x, y = y }, SpeedThreshold = new Throttle { val = 1 }, ShieldBumper = new Switch(), ShieldObstacle = new Switch() };
            // A single Operation call is one control step, which the speed checks below depend on.
            panel.Operation();
            return panel;
        }

        [Fact]
        public void DifferentialAndSteerPanelsDriveTheirChassis()
        {
            var diff = new DiffCart();
            Panel<DiffWheelRemote<DiffCart>, DiffCart>(diff, 0, 0.5f);
            Assert.Equal(0.05f, diff.SpeedLeft, 4); // one 50 ms step at 1 m/s²
            Assert.Equal(diff.SpeedLeft, diff.SpeedRight);

            var steer = new SteerCart();
            Panel<SteerWheelRemote<SteerCart>, SteerCart>(steer, 0.5f, 0.5f);
            // Equal stick deflection on both axes gives a steering angle of -45 degrees.
            Assert.Equal(-45, steer.Angle);
            Assert.Equal(0.025f, steer.Speed, 4); // one 50 ms step at 0.5 m/s²
        }

        [Fact]
        public void ReceiverFramesSetTheTransmitterFields()
        {
            using var pty = new PtyPair(115200);
            var host = Folder.Fresh(() =>
            {
                // The parameter file is written before the host is built, so the cart starts with
                // the transmitter on and listening on the Agv end of the pair.
                File.WriteAllText(CartDefinition.ParamFile, JsonConvert.SerializeObject(new { UseTransmitter = true, TransmitterCOMNum = pty.Agv }));
                return new CartHost(typeof(MultiCart));
            });
            var cart = (MultiCart)host.Cart;
            var frame = new byte[35];
            frame[0] = 0x0F;
            new byte[] { 0x04, 0x00, 0x04, 0x00, 0x00, 0x10, 0x04, 0x00, 0x01, 0x61, 0x04, 0x00, 0x06, 0x9E, 0x06, 0x9E }.CopyTo(frame, 1);
            // This must come after the CopyTo, which also writes index 1.
            frame[1] = 0x02; // right stick X at 512: full deflection one way
            // The frame is resent every 100 ms, at most 20 times (about 2 s), until the cart
            // reports switch SA.
            for (int i = 0; i < 20 && !cart.Transmitter_SA; i++)
            {
                pty.Device.Write(frame, 0, frame.Length);
                System.Threading.Thread.Sleep(100);
            }
            Assert.True(cart.TransmitterConnected && cart.Transmitter_SA);
            Assert.Equal(BasicCartDefinition.TransmitterState.Mode1, cart.Transmitter_SB);
            Assert.Equal(3, cart.Transmitter_SC);
            Assert.Equal(BasicCartDefinition.TransmitterState.Mode1, cart.Transmitter_SD);
            Assert.Equal(16, cart.Transmitter_T3);
            cart.GhostMode = false;
        }

        [Fact]
        public void MotorRoutineCapsAndRampsTheSpeedLimitAndConvertsRpm()
        {
            // With ghost mode off and State 0, the motor routine works through the adapter instead
            // of simulating.
            var cart = Folder.Fresh(() => { var c = new MultiCart { GhostMode = false, State = 0 }; c.ChassisInit(); return c; });
            var adapter = Substitute.For<MultiWheelComponentAdapter>();
            cart.MultiWheelComponentAdapter = adapter;
            // 1 m/s is 1000 mm/s; divided by the 150π ≈ 471.2 mm wheel circumference that is 2.122
            // rev/s. That is 127.3 rpm at the wheel and about 2546 rpm at the motor after the
            // reduction of 20.
            float rpmPerMps = 1 / (MathF.PI * 150) * 20 * 60 * 1000; // wheel 150 mm, reduction 20
            // The adapter reports the motor rpm for 0.5 m/s, so the routine should convert it back
            // to 0.5.
            adapter.ReadLeftFrontWheelSpeed().Returns(0.5f * rpmPerMps);
            (cart.SpeedLeftFront, cart.SpeedLeftRear, cart.SpeedRightFront, cart.SpeedRightRear) = (1, 0.5f, 0.5f, 0.5f);
            (cart.ThresSpeed, cart.SendThresSpeed) = (1, 0.3f);
            // Runs one cycle of the motor routine directly, without a host.
            new MultiWheelMotorRoutine<MultiCart> { cart = cart }.Operation(0);

            // The limit ramps toward ThresSpeed; the wheels keep their ratios under it.
            Assert.InRange(cart.SendThresSpeed, 0.3f, 0.4f);
            // The 1 m/s front wheel is cut to the 0.3 limit, scaling every wheel by 0.3. The 0.5
            // m/s rear wheel therefore goes to 0.15 m/s.
            adapter.Received().WriteLeftFrontWheelSpeed(Arg.Is<float>(v => Math.Abs(v - 0.3f * rpmPerMps) < 0.1f * rpmPerMps));
            adapter.Received().WriteLeftRearWheelSpeed(Arg.Is<float>(v => Math.Abs(v - 0.15f * rpmPerMps) < 0.05f * rpmPerMps));
            Assert.Equal(0.5f, cart.ActualSpeedLeftFront, 3);

            // A diff-steer cart waiting for its start sends its wheels no speed either.
            (cart.IsDiffSteer, cart.WaitStart, cart.SpeedLeftFrontLeft, cart.SpeedLeftFrontRight) = (true, true, 0.5f, 0.5f);
            new MultiWheelMotorRoutine<MultiCart> { cart = cart }.Operation(0);
            // A wheel of a diff-steer cart that waits for its start is sent 0 even though 0.5 was
            // requested.
            adapter.Received().WriteLeftFrontLeftWheelSpeed(0);
        }

        [Fact]
        public void AdapterListsTheDevicesWhoseTimestampIsTooOld()
        {
            // ForPartsOf keeps ReadTimeOutDevices real; only unimplemented members are stubbed.
            var adapter = Substitute.ForPartsOf<TimedAdapter>();
            adapter.Lidar = DateTime.Now.AddSeconds(-1);
            adapter.Imu = DateTime.Now;
            Assert.Equal("lidar", adapter.ReadTimeOutDevices());
            adapter.Imu = DateTime.Now.AddSeconds(-1);
            // Several timed-out devices are joined with ", ".
            Assert.Equal("lidar, imu", adapter.ReadTimeOutDevices());
        }
    }
}
