/*
 * Node position given by x, y and theta, each zero by default.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class nodePosition
    {
        public double x;
        public double y;
        public double theta;
    }
}
