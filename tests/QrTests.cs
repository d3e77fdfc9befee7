/*
 * Checks QR tag handling: the pose maths that moves a tag reading into the cart frame, reading a
 * tag only with a fresh camera frame, PID alignment against a simulated tag, localisation from a
 * saved pose and a tag map, and parsing a pose camera's TCP stream. TagUnderCart stands in for a
 * floor tag, integrating the velocities the aligner commands so each reading answers the previous
 * move.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Camera;
using ClumsyDance.Sensors;
using DaldaVel.Clumsy.Movements;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A marker tag on the floor as the cart's camera sees it: a move of the cart moves the tag the
    /// other way in the cart's frame.
    /// </summary>
    sealed class TagUnderCart
    {
        public float X, Y, Th;
        /// <summary>
        /// Velocity of the last Move, applied over the time since the previous Step.
        /// </summary>
        float _vx, _vy, _w;
        DateTime _last = DateTime.Now;

        public TagUnderCart(float x, float y, float th) => (X, Y, Th) = (x, y, th);

        public void Move(float vx, float vy, float w)
        {
            // The old velocity is integrated up to now before the new one is stored, so each
            // velocity covers only its own interval.
            Step();
            (_vx, _vy, _w) = (vx, vy, w);
        }

        public (bool, float, float, float, int) Seen()
        {
            Step();
            return (true, X, Y, Th, 5);
        }

        void Step()
        {
            // Reading the clock, resetting _last and moving the pose happen under one lock.
            // Example: _vx 10 held for 0.5 s lowers X by 5.
            lock (this)
            {
                float dt = (float)(DateTime.Now - _last).TotalSeconds;
                _last = DateTime.Now;
                X -= _vx * dt;
                Y -= _vy * dt;
                Th -= _w * dt;
            }
        }
    }

    public class QrTests
    {
        /// <summary>
        /// Rounding each component keeps float noise from the trigonometry out of exact
        /// comparisons.
        /// </summary>
        static (int, int, int) Round(Tuple<float, float, float> pose) =>
            ((int)MathF.Round(pose.Item1), (int)MathF.Round(pose.Item2), (int)MathF.Round(pose.Item3));

        [Fact]
        public void TagPosesComposeIntoTheCartFrame()
        {
            var tag = QrCorrection.TransTag2Car(Tuple.Create(10f, 0f, 0f), Tuple.Create(100f, 50f, 90f));
            // The camera sits at (100, 50) turned 90 degrees, so a tag 10 along the camera's x
            // lands 10 along the cart's y: (100, 60, 90).
            Assert.Equal((100, 60, 90), Round(tag));
            var up = QrCorrection.TransTag2Car(Tuple.Create(10f, 0f, 0f), Tuple.Create(100f, 50f, 90f), true);
            Assert.Equal((100, -60, -90), Round(up)); // an upward camera sees the floor mirrored
            // TransOnceTag2Car takes the tag's cart pose and its camera reading and returns the
            // camera pose (100, 50, 90), undoing the first call.
            var cam = QrCorrection.TransOnceTag2Car(tag, Tuple.Create(10f, 0f, 0f));
            Assert.Equal((100, 50, 90), Round(cam));
            // Round90 snaps to the nearest multiple of 90: 134 to 90, 170 to 180, -100 to -90.
            Assert.Equal((90f, 180f, -90f), (QrCorrection.Round90(134), QrCorrection.Round90(170), QrCorrection.Round90(-100)));
        }

        [Fact]
        public void TagReadingNeedsAFreshCameraFrame()
        {
            var camera = new DownCamera { name = "qrcam", x = 100, y = 50, th = 90 };
            var reader = new LessTag { name = "qrtag" };
            // Components stay in the shared layout after the test, so their names must not clash
            // with those of other tests.
            Configuration.conf.layout.components.AddRange(new ClumsyCore.LayoutDefinition.Component[] { camera, reader });
            reader.Feed(7, 10, 0, 0);
            camera.Feed(new System.Drawing.Bitmap(4, 4));
            var (valid, x, y, th, id) = QrCorrection.GetQR(false, "qrcam", "qrtag", 2);
            // With the last argument 2, x and y come out twice the composed (100, 60) while th
            // stays 90.
            Assert.Equal((true, (200, 120, 90), 7), (valid, Round(Tuple.Create(x, y, th)), id));
            reader.Feed(-1, 0, 0, 0);
            // An id of -1 from the reader comes through as the result's id.
            Assert.Equal(-1, QrCorrection.GetQR(false, "qrcam", "qrtag").Item5);
            reader.Feed(7, 10, 0, 0);
            Thread.Sleep(350);
            Assert.False(QrCorrection.GetQR(false, "qrcam", "qrtag").Item1); // the frame is stale
        }

        [Fact]
        public void OmniAlignmentTurnsThenCentresOnTheTag()
        {
            var tag = new TagUnderCart(30, -20, 10);
            // MoveAction passes each commanded velocity to the simulated tag and tag.Seen reads
            // the outcome back, closing the loop.
            var correction = new QrCorrection
            {
                debug = false, print = null, MoveAction = tag.Move,
                GetThPIDParams = () => (2, 0, 0, 0, 0.5f, 60), GetXYPIDParams = () => (2, 0, 0, 0, 1, 100)
            };
            // The drive runs on its own thread so Join can bound it to 20 s; a hung alignment
            // fails the test instead of blocking it.
            var task = new Thread(() => new DriveTask(correction.OmniAdjustTo(tag.Seen, mode: 2)).Wait());
            task.Start();
            Assert.True(task.Join(TimeSpan.FromSeconds(20)));
            Assert.InRange(tag.Th, -1, 1);
            Assert.InRange(tag.X, -2, 2);
            Assert.InRange(tag.Y, -2, 2);
        }

        [Fact]
        public void QrLocalisationStartsFromTheSavedPoseAndJumpsToMappedTags()
        {
            Folder.Fresh(() =>
            {
                // Tags 5, 6 and 7 share one position and differ only in heading: 90, 179 and -179.
                var map = new MyDict<int, (float, float, float)>();
                map[5] = (1000f, 2000f, 90f);
                (map[6], map[7]) = ((1000f, 2000f, 179f), (1000f, 2000f, -179f));
                map.SaveToFile("./QrMap.json");
                File.WriteAllText("./init_pos.txt", "10,20,30");
                (bool, float, float, float, int) seen = (false, 0, 0, 0, -1);
                bool qrMode = true, control = false;
                // The lambdas capture seen, qrMode and control as variables, so the assignments
                // below steer the running QrPosition.
                var position = new QrPosition
                {
                    GetTagFunc = () => seen, GetGyroscopeThFuc = () => 0, GetSpeedFuc = () => 0,
                    GetQrModeFuc = () => qrMode, GetMagModeFuc = () => false, GetGhostModeFuc = () => true,
                    ClumsyControl = () => control
                };
                position.Start();
                try
                {
                    // The first pose comes from init_pos.txt, before any tag is seen.
                    Assert.True(Wait.Until(() => DetourInterface.getCartLocation() is { x: 10, y: 20, th: 30 }));
                    seen = (true, 100, 0, 0, 5); // the tag is 100 mm ahead of the cart
                    // Tag 5 is mapped at (1000, 2000) with heading 90 and seen 100 ahead, so the
                    // cart stands 100 back along that heading: (1000, 1900, 90).
                    Assert.True(Wait.Until(() => DetourInterface.getCartLocation() is { x: > 999 and < 1001, y: > 1899 and < 1901, th: 90 }));
                    // The new pose is also written back to init_pos.txt.
                    Assert.True(Wait.Until(() => File.ReadAllText("./init_pos.txt").Split(',')[1].StartsWith("1900")));
                    seen = (true, 100, 0, 0, 6);
                    Assert.True(Wait.Until(() => DetourInterface.getCartLocation() is { th: > 178 and < 180 }));
                    control = true; // while driving, a tag 2 degrees away across 180 is taken
                    seen = (true, 100, 0, 0, 7);
                    Assert.True(Wait.Until(() => DetourInterface.getCartLocation() is { th: > -180 and < -178 }));
                }
                finally
                {
                    qrMode = false;
                    Thread.Sleep(100);
                    DetourInterface.locationGetter = null;
                }
                return 0;
            });
        }

        [Fact]
        public void PoseCameraReportsTenthsFromItsStreamAndLosesTheTagAfterTwoEmptyPackets()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The camera connects as a client to the test's listener, and the accepted socket
            // plays the device.
            var camera = new DaldaVel.Clumsy.Movements.Huaray3051Camera("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, "down");
            var poses = new System.Collections.Concurrent.ConcurrentQueue<(double, double, double, int, int)>();
            camera.OnPoseChanged += (x, y, th, tag, found, _) => poses.Enqueue((x, y, th, tag, found));
            camera.Start();
            using var device = listener.AcceptTcpClient();
            var stream = device.GetStream();
            try
            {
                stream.Write(Encoding.ASCII.GetBytes("(1234;-50;300;17)"));
                Assert.True(Wait.Until(() => poses.Count == 1));
                var (x, y, th, tag, found) = poses.ToArray()[0];
                // Each field is a tenth of the number sent and the heading's sign is flipped: 1234
                // gives 123.4, -50 gives -5.0, 300 gives -30.0.
                Assert.Equal((123.4, -5.0, -30.0, 17, 1), (Math.Round(x, 1), Math.Round(y, 1), Math.Round(th, 1), tag, found));
                foreach (var packet in new[] { "noise", "more noise" })
                {
                    stream.Write(Encoding.ASCII.GetBytes(packet));
                    // The pause keeps the two writes apart in time.
                    Thread.Sleep(100);
                }
                Assert.True(Wait.Until(() => poses.Count == 2));
                // After the two unparsable packets, one more event reports tag -2 and found 0.
                Assert.Equal((-2, 0), (poses.ToArray()[1].Item4, poses.ToArray()[1].Item5));
            }
            finally
            {
                camera.Stop();
                listener.Stop();
            }
        }
    }
}
