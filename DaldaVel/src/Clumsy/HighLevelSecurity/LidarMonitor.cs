/*
 * Tracks whether a named lidar still produces new frames by comparing its lidar_tick between
 * calls, so it needs periodic calls; IsOperational reflects the latest one.
 */
using ClumsyCore;
using static ClumsyCore.Configuration;
using ClumsyCore.Sensors.Lidar;


namespace DaldaVel.Clumsy.HighLevelSecurity
{
    public class LidarMonitor
    {
        private long _lastFrameTick;
        private int _failureCount;
        private const int MaxAllowedFailures = 6;

        public bool IsOperational { get; private set; }

        public void UpdateLidarStatus(string lidarName)
        {
            var lidarDevice = conf.layout.FindByName<Lidar2D>(lidarName);
            if (lidarDevice == null)
            {
                IsOperational = false;
                return;
            }

            var currentStatus = (lidarDevice.getStatus() as Lidar2DStat);

            var currentTick = currentStatus?.lidar_tick ?? -1;
            // An unchanged tick counts as a failure, and a missing status reads as -1. The seventh
            // failure in a row clears IsOperational, while fewer leave it unchanged; a missing
            // device clears it at once.
            if (_lastFrameTick == currentTick)
            {
                _failureCount++;
                if (_failureCount > MaxAllowedFailures)
                {
                    IsOperational = false;
                    return;
                }
            }
            else
            {
                _lastFrameTick = currentTick;
                _failureCount = 0;
                IsOperational = true;
            }

        }
    }
}
