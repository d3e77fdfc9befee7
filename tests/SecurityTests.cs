/*
 * Checks the high-level safety rules: how many lost-mapping checks pass before relocalising, when
 * a mission is allowed, and when a lidar counts as down.
 */
using System.Linq;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Sensors.Lidar;
using DaldaVel.Clumsy.HighLevelSecurity;
using Xunit;

namespace Tests
{
    public class SecurityTests
    {
        [Fact]
        public void LostMappingNeedsEightChecksBeforeRelocalisingAndWaitsForTheCartToStop()
        {
            var security = new HighLevelSecurity { ActualSpeed = () => 1, ChassisMode = () => 0 };
            // Counted relative to before, because the localisation service's request log is shared
            // with other tests.
            int before = LocalisationService.Requests.Count(r => r == "/relocalize");
            DetourInterface.Pose.l_step = 30;
            try
            {
                var checks = Enumerable.Range(0, 8).Select(_ => security.SlamLoseLocation()).ToList();
                // Seven checks report the loss without acting; the eighth also reports the action,
                // yet no request is sent while ActualSpeed is 1.
                Assert.All(checks.Take(7), c => Assert.Equal((true, false), c));
                Assert.Equal((true, true), checks[7]);
                Assert.Equal(before, LocalisationService.Requests.Count(r => r == "/relocalize")); // still moving
            }
            finally
            {
                DetourInterface.Pose.l_step = 0;
            }
            Assert.Equal((false, false), security.SlamLoseLocation());
            Assert.True(security.MissionAbility(-1, 0, false));
            Assert.False(security.MissionAbility(true, 0, false));
        }

        [Fact]
        public void LidarIsDownWhenMissingOrItsFramesStopComing()
        {
            var monitor = new LidarMonitor();
            monitor.UpdateLidarStatus("nolidar");
            Assert.False(monitor.IsOperational);
            var lidar = new Lidar2D { name = "watchedlidar" };
            Configuration.conf.layout.components.Add(lidar);
            lidar.Feed(new LidarPoint2D[0]);
            monitor.UpdateLidarStatus("watchedlidar");
            Assert.True(monitor.IsOperational);
            // After a frame, checks one to seven report the lidar up and the eighth without a new
            // frame reports it down; an empty frame still counts as fresh.
            for (int i = 0; i < 6; i++) monitor.UpdateLidarStatus("watchedlidar");
            Assert.True(monitor.IsOperational);
            monitor.UpdateLidarStatus("watchedlidar");
            Assert.False(monitor.IsOperational);
            lidar.Feed(new LidarPoint2D[0]);
            monitor.UpdateLidarStatus("watchedlidar");
            Assert.True(monitor.IsOperational);
        }
    }
}
