/*
 * Drives the full start program as a separate HostProcess and checks its movement tests, orders
 * and control panel through its text console and the pilot's HTTP handler on port 8007.
 * StartedHost is shared by every MultiWheelCTests test through xUnit's class fixture, so the
 * vehicle's pose carries over from one test to the next. Each test either resets it with AtOrigin
 * or takes the settled pose as its start. Host.Ask is given a command, or an empty one to only
 * wait, plus a predicate for the line it returns and an optional limit. PilotSettingsFileTests
 * starts a host of its own with a settings file in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using CommonUsage.Mathematics;
using Xunit;

namespace Tests
{
    /// <summary>The start program with its default Diver cart in ghost mode and the MultiWheelC pilot.</summary>
    public sealed class StartedHost : IDisposable
    {
        /// <summary>
        /// One host lives for the fixture's whole lifetime; Dispose quits it and then disposes it.
        /// </summary>
        public readonly HostProcess Host = new();

        public StartedHost()
        {
            // Waits for the cart's start message before anything is sent.
            Host.Ask("", l => l == "cart Init finish", 30);
            Host.Pose(); // answered once the pilot runs
        }

        /// <summary>Puts the ghost vehicle at the origin, heading along x, through the pilot's HTTP handler.</summary>
        /// <summary>Waits until the vehicle stands still, as a movement left it.</summary>
        public (float x, float y, float th) Settled()
        {
            // Polls the pose every 300 ms, up to 100 times, and returns the first pose equal to
            // the one before. If none repeats, the last pose read comes back after about 30
            // seconds.
            var last = Host.Pose();
            for (int i = 0; i < 100; i++)
            {
                Thread.Sleep(300);
                var now = Host.Pose();
                if (now == last) return now;
                last = now;
            }
            return last;
        }

        public void AtOrigin()
        {
            Settled();
            var http = new HttpClient();
            for (int i = 0; i < 20; i++)
            {
                // Each field is written by its own request, so a read in between can find only
                // some of them reset.
                foreach (var field in new[] { "x", "y", "th" })
                    http.GetStringAsync($"http://127.0.0.1:8007/setValue?FieldName={field}&Value=0").Wait();
                Thread.Sleep(100);
                var (x, y, th) = Host.Pose();
                // After 20 tries it returns without failing; callers that check the pose will
                // catch a vehicle left elsewhere.
                if (Math.Abs(x) < 1 && Math.Abs(y) < 1 && Math.Abs(th) < 0.5) return; // the ghost may have written over it
            }
        }

        /// <summary>Runs a movement test, answering its prompts, and waits for it to end.</summary>
        public string Test(string name, params string[] answers)
        {
            // Answers are sent straight after the command, in order, without waiting for the
            // test's prompts.
            Host.Send("test " + name);
            foreach (var answer in answers) Host.Send(answer);
            // The closing line starts with "test", the name and a space. The rest, such as done or
            // ended, is returned for the caller to check.
            return Host.Ask("", l => l.StartsWith($"test {name} "), 120);
        }

        public void Dispose()
        {
            Host.Quit();
            Host.Dispose();
        }
    }

    public class MultiWheelCTests : IClassFixture<StartedHost>
    {
        readonly StartedHost host;

        public MultiWheelCTests(StartedHost host) => this.host = host;

        /// <summary>
        /// Heading is ignored; only the x and y of the pose are measured against the point.
        /// </summary>
        static float Distance((float x, float y, float th) a, float x, float y) => Vector2.Distance(new Vector2(a.x, a.y), new Vector2(x, y));

        [Fact]
        public void HostListsTheMovementTests()
        {
            // The listing is checked by two of its entries only.
            host.Host.Send("tests");
            Assert.Equal("准备：四个舵轮与车头方向一致", host.Host.Ask("", l => l.StartsWith("准备")));
            Assert.Equal("夹臂启动测试", host.Host.Ask("", l => l == "夹臂启动测试"));
        }

        [Fact]
        public void ChassisTurnsToTheTypedHeadingAndANonNumberEndsTheTest()
        {
            host.AtOrigin();
            // A non-number answer ends the test as ended and leaves the heading where it was.
            Assert.Contains("ended", host.Test("底盘旋转测试", "abc"));
            Assert.Equal(0, host.Host.Pose().th, 0);
            Assert.EndsWith("done", host.Test("底盘旋转测试", "90"));
            Assert.InRange(host.Host.Pose().th, 86, 94);
            // From 90 to -170 the short way turns left through 180, never back past 0.
            host.Host.Send("test 底盘旋转测试");
            host.Host.Send("-170");
            // Each pose line's third field is the heading. RoundTh brings it into one turn before
            // the check. The loop polls every 100 ms and stops at the test's closing line.
            for (string line; !(line = host.Host.Ask("pose", l => l.StartsWith("test 底盘旋转测试 ") || HostProcess.PoseLine.IsMatch(l), 60)).StartsWith("test "); Thread.Sleep(100))
                Assert.True(Math.Abs(CommonMath.RoundTh(float.Parse(line.Split(' ')[2]))) > 80, line);
            // The settled heading must come within 4 degrees of -170 once RoundTh has normalised
            // it.
            Assert.InRange(CommonMath.RoundTh(host.Settled().th), -174, -166);
        }

        [Fact]
        public void DestinationTrackerDrivesForwardThenBackward()
        {
            host.AtOrigin();
            // Two points are typed at the test's prompts, and the vehicle must end within 60 of
            // the second.
            Assert.EndsWith("done", host.Test("测试终点跟踪动作-前进", "0 0", "1500 0"));
            var ahead = host.Host.Pose();
            Assert.True(Distance(ahead, 1500, 0) < 60, ahead.ToString());
            Assert.EndsWith("done", host.Test("测试终点跟踪动作-后退", "1500 0", "0 0"));
            var back = host.Host.Pose();
            Assert.True(Distance(back, 0, 0) < 60, back.ToString());
            Assert.InRange(back.th, -5, 5); // it backed, facing the same way
        }

        [Fact]
        public void InPlaceTurnTurnsByTheTypedAngleAndTheWheelsAlignForwardAfter()
        {
            host.AtOrigin();
            // Turns 30 degrees from the origin, ending within 3 degrees of that heading and within
            // 30 of where it began.
            Assert.EndsWith("done", host.Test("SendXYThSpeed：输入角度原地自转", "30"));
            var turned = host.Host.Pose();
            Assert.InRange(turned.th, 27, 33);
            Assert.True(Distance(turned, 0, 0) < 30);
            // Afterwards each wheel's ActualTh is read through get and must lie within 2 of 0.
            Assert.EndsWith("done", host.Test("准备：四个舵轮与车头方向一致"));
            foreach (var wheel in new[] { "LeftFront", "LeftRear", "RightFront", "RightRear" })
                Assert.InRange(float.Parse(host.Host.Ask("get ActualTh" + wheel, l => float.TryParse(l, out _))), -2, 2);
        }

        [Theory]
        [InlineData("新版控制器：4m直线轨迹跟踪", 4000, 10)]
        [InlineData("新版控制器：4m直线倒车轨迹跟踪", 4000, 10)]
        [InlineData("新版控制器：4m直线倒车轨迹跟踪", 4000, -5)]
        [InlineData("新版控制器：45°蟹行4m直线轨迹跟踪", 4000, 0)]
        [InlineData("新版控制器：直线-左半圆-直线轨迹跟踪", 1000, 0)]
        [InlineData("新版控制器：直线-圆弧-折线组合测试", 1000, 0)]
        public void NewControllerFollowsItsTrajectoryAndWritesItsRecords(string name, float leastTravel, int offsetCentimeters)
        {
            // Starts from wherever the vehicle settled, not from the origin, so each trajectory is
            // measured from its own start.
            var start = host.Settled();
            var records = Path.Combine(AppContext.BaseDirectory, "TrackingExperiments");
            // Counts the existing CSV records so a new one can be detected; the folder may not
            // exist before the first run.
            int before = Directory.Exists(records) ? Directory.GetFiles(records, "*.csv").Length : 0;
            Assert.EndsWith("done", host.Test(name, offsetCentimeters.ToString()));
            var end = host.Settled();
            // Allows 100 of slack below the least travel the case gives.
            Assert.True(Distance(end, start.x, start.y) >= leastTravel - 100);
            if (offsetCentimeters != 0) // the line lies that far left of the start, and the vehicle ends on it
            {
                float th = start.th * MathF.PI / 180;
                // Projects the displacement onto the left normal of the start heading. With
                // heading 0 and an end at (4000, 100), left is 100, which is 10 cm times 10 and
                // within the 30 tolerance. For -5 the vehicle must end about 50 to the right.
                float left = -(end.x - start.x) * MathF.Sin(th) + (end.y - start.y) * MathF.Cos(th);
                Assert.InRange(left, offsetCentimeters * 10 - 30, offsetCentimeters * 10 + 30);
            }
            var files = Directory.GetFiles(records, "*.csv");
            Assert.True(files.Length > before);
            // Takes the newest record that is not a timing file. The first column of its last row
            // is read as elapsed seconds, with the invariant culture.
            var rows = File.ReadAllLines(files.Where(f => !f.EndsWith("_timing.csv")).OrderBy(File.GetLastWriteTime).Last());
            // Rows after the header must exceed 40 per second; an 8-second record needs more than
            // 320.
            Assert.True(rows.Length - 1 > 40 * double.Parse(rows[^1].Split(',')[0], System.Globalization.CultureInfo.InvariantCulture)); // 50 samples a second
        }

        [Theory]
        [InlineData("夹臂关闭测试", 1, 5927610, 5927610)]
        [InlineData("夹臂启动测试", -1, -10000, -17295)]
        public void ClampTestDrivesTheArmsToTheirLimitsThroughTheCart(string name, int direction, int left, int right)
        {
            // Started by hand rather than through Test, because the arm positions must be set
            // while the test runs.
            host.Host.Send("test " + name);
            // The test plays the arm drives: the speed the cart is told, then the limit reached.
            float speed = 0;
            // Polls up to 50 times, 100 ms apart, until the cart is told a non-zero left arm
            // speed.
            for (int i = 0; i < 50 && speed == 0; i++, Thread.Sleep(100))
                speed = float.Parse(host.Host.Ask("get SpeedLeftArm", l => float.TryParse(l, out _)));
            // The command stays on the cart's field: nothing writes over it between two links.
            for (int i = 0; i < 30; i++, Thread.Sleep(10))
                Assert.Equal(direction, Math.Sign(float.Parse(host.Host.Ask("get SpeedLeftArm", l => float.TryParse(l, out _)))));
            // Setting both arm positions to the case's values lets the test see its limits reached
            // and finish.
            host.Host.Send($"set ActualPosLeftArm {left}");
            host.Host.Send($"set ActualPosRightArm {right}");
            Assert.EndsWith("done", host.Host.Ask("", l => l.StartsWith($"test {name} "), 30));
            // Once finished, the arm speed reads back as the text 0.
            Assert.Equal("0", host.Host.Ask("get SpeedLeftArm", l => float.TryParse(l, out _)));
        }

        [Theory]
        [InlineData(2000, 0, "0")]
        [InlineData(2000, 2000, "1 0 2000 2000 -90 0")]
        [InlineData(2000, 1000, "2 3 0 0 1000 0 2000 1000")]
        [InlineData(2000, 1000, "3 3 0 0 1000 0 2000 1000 1 1 1")]
        public void OrderDrivesItsTrackToTheDestination(float dstX, float dstY, string trackTypeInfo)
        {
            host.AtOrigin();
            // Only trackTypeInfo changes between cases. The call returns once the host prints its
            // sequential task message, within 60.
            host.Host.Ask($"agv BasicGo 0 0 1 {dstX} {dstY} 2 7 0.3 false 0 false 0 0 false {trackTypeInfo}",
                l => l == "sequential go task done...", 60);
            var end = host.Settled();
            Assert.True(Distance(end, dstX, dstY) < 100, end.ToString()); // the controller ends curves within about a tenth of a metre
        }

        [Fact]
        public void PanelDrivesWhileHeldThenLeavesTheCartToThePilot()
        {
            var start = host.Settled();
            // Sets the panel's speed threshold, then holds the pad, which drives the wheels until
            // it is released.
            host.Host.Send("control SpeedThreshold 0.5");
            host.Host.Send("control SpeedPad 0 1");
            Thread.Sleep(2000);
            Assert.True(float.Parse(host.Host.Ask("get ActualSpeedLeftFront", l => float.TryParse(l, out _))) > 0.3f);
            // Releasing the pad lets the cart stop, and Settled waits for that.
            host.Host.Send("control SpeedPad 0 0");
            var stopped = host.Settled();
            Assert.True(Distance(stopped, start.x, start.y) > 300, stopped.ToString());
            // The tracker test starts from the stopped pose and passes only if the panel has given
            // the cart back to the pilot.
            Assert.EndsWith("done", host.Test("测试终点跟踪动作-前进", $"{stopped.x} {stopped.y}", $"{stopped.x + 800} {stopped.y}"));
            Assert.True(Distance(host.Host.Pose(), stopped.x + 800, stopped.y) < 60);
        }

        [Fact]
        public void StopEndsATrackerTestAtOnceAndTheVehicleHalts()
        {
            host.AtOrigin();
            host.Host.Send("test 测试终点跟踪动作-前进");
            host.Host.Send("0 0");
            host.Host.Send("5000 0");
            Thread.Sleep(2000);
            var stop = DateTime.Now;
            // Ask sends stop and waits for the tracker test's closing line, which must come within
            // 3 seconds of the stop.
            host.Host.Ask("stop", l => l.StartsWith("test 测试终点跟踪动作-前进 "), 30);
            Assert.True(DateTime.Now - stop < TimeSpan.FromSeconds(3));
            // After about 2 seconds towards 5000, the vehicle halts between 100 and 2500 along x.
            Assert.InRange(host.Settled().x, 100, 2500);

            host.Host.Send("test 新版控制器：4m直线轨迹跟踪");
            host.Host.Send("0");
            Thread.Sleep(2000);
            // Stopping a new-controller test still ends it as done.
            Assert.EndsWith("done", host.Host.Ask("stop", l => l.StartsWith("test 新版控制器：4m直线轨迹跟踪 "), 30));
        }

        [Fact]
        public void QrOrderDrivesItsLineUntilItsDestinationTagIsRead()
        {
            host.AtOrigin();
            host.Host.Send("set DownQrTagLower 7");
            host.Host.Ask("agv QrGo 0 0 1 5 1000 0 2 7 3 -1 false 0 false 0", l => l == "sequential go task done...", 60);
            // The tag value is put back to -1 after the order, so later tests start without it.
            host.Host.Send("set DownQrTagLower -1");
            Assert.True(Distance(host.Settled(), 1000, 0) < 60);
        }

        [Fact]
        public void SleepOrderHoldsTheHostForItsSeconds()
        {
            var start = DateTime.Now;
            host.Host.Send("agv Sleep 1");
            // Pose is awaited after the sleep order; at least a second must pass before it
            // returns, so the host holds its console for the sleep.
            host.Host.Pose();
            Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(1));
        }
    }

    public class PilotSettingsFileTests
    {
        [Fact]
        public void SettingsFileTurnsOnTheSchedulerHeartbeat()
        {
            // The settings file is written next to the test binaries before this host starts, and
            // deleted in finally even if the test fails.
            var file = Path.Combine(AppContext.BaseDirectory, "pilot_config.json");
            File.WriteAllText(file, "{ \"UseSimpleDetector\": true, \"LoseConnectionTime\": 600 }");
            try
            {
                using var host = new HostProcess();
                host.Ask("", l => l == "cart Init finish", 30);
                host.Pose();
                // One signal goes through the pilot's HTTP handler; the host must then report
                // LoseSimpleConnection as True.
                new HttpClient().GetStringAsync("http://127.0.0.1:8007/setValue?FieldName=SimpleSignal&Value=1").Wait();
                Assert.True(Wait.Until(() => host.Ask("get LoseSimpleConnection", l => l == "True" || l == "False") == "True"));
                host.Quit();
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
