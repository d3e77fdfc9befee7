namespace CommonUsage.Protocols.VDA5050.Objects
{
    /// <summary>
    /// Plain doubles with no range checks; everything defaults to 0 until set.
    /// </summary>
    public class physicalParameters
    {
        public double speedMin; // Minimum speed when not navigating
        public double speedMax; // Maximum speed rate
        public double angularSpeedMin; // Minimum turning rate when not navigating
        public double angularSpeedMax; // Maximum turning rate
        public double accelerationMax; // Maximum acceleration
        public double decelerationMax; // Maximum deceleration
        public double heightMin; // Minimum distance between two layers if AGV is a multi-lift type
        public double heightMax; // Maximum distance between two layers
        public double width; // AGV width
        public double length; // AGV length
    }
}
