/*
 * Plain data holder for PID gains, an integral limit, output bounds, a dead zone and an
 * acceleration rate.
 */
namespace DaldaVel.Commons.Controllers
{
    public class PIDParams
    {
        public float Kp;
        public float Ki;
        public float Kd;

        public float MaxI;

        public float OutputUpperThreshold;
        public float OutputLowerThreshold;

        public float DeadZone;

        public float SpeedAccPerSec;
    }
}
