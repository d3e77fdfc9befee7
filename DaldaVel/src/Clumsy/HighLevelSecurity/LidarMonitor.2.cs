/*
 * Tracks whether a named 2D lidar still produces frames by comparing its frame tick between calls.
 * UpdateLidarStatus must be called periodically, and IsOperational starts false until a new tick
 * is seen.
 */
using ClumsyCore;
using ClumsyCore.Sensors.Lidar;

namespace DaldaVel.Clumsy.HighLevelSecurity {
    public class LidarMonitor {
        private const int MaxAllowedFailures = 6; // 定义最大允许失败次数

        private long _lastFrameTick = 0; // 存储上一个帧序
        private int _failureCount = 0; // 存储当前失败次数

        public bool IsOperational { get; private set; } = false;

        public void UpdateLidarStatus(string lidarName) {
            var lidar = Configuration.conf.layout.FindByName<Lidar2D>(lidarName);


            if (lidar == null) {
                IsOperational = false;
                return;
            }

            // A missing status yields a tick of -1.
            var currentTick = (lidar.getStatus() as Lidar2DStat)?.lidar_tick ?? -1;
            if (_lastFrameTick == currentTick) {
                _failureCount++;
                // The check is greater than 6, so the seventh consecutive call with an unchanged
                // tick marks the lidar down.
                if (_failureCount > MaxAllowedFailures) {
                    IsOperational = false;
                }
            }
            else {
                _lastFrameTick = currentTick;
                _failureCount = 0; // 重置失败次数
                IsOperational = true;
            }
        }
    }
}
