/*
 * Velocity components vx, vy and omega, reported in the state message.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class velocity
    {
        public double vx;
        public double vy;
        public double omega;
    }
}
