namespace CommonUsage.Chassis
{
    /// <summary>
    /// One wheel's command for MultiWheelChassis.ApplyWheelTargets; a DiffSteerWheel also needs
    /// its left and right drive speeds.
    /// </summary>
    public class WheelTarget
    {
        public SteerWheel Wheel { get; set; }
        public double SteeringAngleRadians { get; set; }
        public double SpeedMetersPerSecond { get; set; }
        public double? LeftSpeedMetersPerSecond { get; set; }
        public double? RightSpeedMetersPerSecond { get; set; }
    }
}
