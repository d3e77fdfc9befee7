namespace CommonUsage.Protocols.VDA5050.Objects
{
    /// <summary>
    /// All fields default to 0 or false until set; no range is enforced on the percent values.
    /// </summary>
    public class batteryState
    {
        public double batteryCharge; // Remaining battery capacity in percent
        public double batteryVoltage;
        public double batteryHealth; // How long battery can last
        public bool charging; // If battery is charging
        public int reach;
    }
}
