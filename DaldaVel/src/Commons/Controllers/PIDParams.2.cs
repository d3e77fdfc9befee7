/*
 * Plain container for PID gains, MaxI, output thresholds, dead zone and a per-second speed step;
 * it has no logic, so whatever reads it applies the values.
 */
namespace DaldaVel.Commons.Controllers
{
    public class PIDParams
    {
        // PID 参数
        public float Kp;
        public float Ki;
        public float Kd;

        public float MaxI;

        public float OutputUpperThreshold;  // 当前控制器的输出会被强制限制在该范围之内

        // 超出平衡位置多少之内将认为已经达到目标
        public float OutputLowerThreshold;

        // 死区大小，必须超过该值的控制输出才会生效，用于消除静摩擦
        //   Similar to OutputLowerThreshold
        public float DeadZone;
        public float SpeedAccPerSec;
    }
}
