namespace CommonUsage.RobotControllers
{
    /// <summary>
    /// Who drives the chassis, as a cart's int ChassisMode field holds it: 0 the pilot, 1 the
    /// operator's manual buttons, 2 moving the cart by hand (slow, allowed under alarm).
    /// </summary>
    public enum ChassisMode
    {
        Automatic = 0,
        Slow = 1,
        HardwareRemotePara = 2
    }
}
