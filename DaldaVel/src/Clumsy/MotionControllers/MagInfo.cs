/*
 * Holds one magnetic-sensor reading: car pose, a validity flag, and front and rear strip bias.
 */
namespace DaldaVel.Clumsy.MotionControllers
{
    public class MagInfo
    {
        public float CarX;
        public float CarY;
        public float CarTh;
        public bool Valid = false;
        public float FrontMagBias = 0;
        public float RearMagBias = 0;
    }
}
