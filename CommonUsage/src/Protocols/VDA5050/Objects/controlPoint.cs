/*
 * Weighted control point. Newtonsoft matches the single constructor's x, y and weight parameters
 * by name.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class controlPoint
    {
        public float x;
        public float y;
        public float weight;

        public controlPoint(float x, float y, float weight)
        {
            this.x = x;
            this.y = y;
            this.weight = weight;
        }
    }
}
