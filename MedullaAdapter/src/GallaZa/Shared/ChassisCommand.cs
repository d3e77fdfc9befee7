/*
 * Immutable value pairing a vehicle id with a twist; Stop builds one carrying Twist2D.Zero for the
 * given vehicle.
 */
namespace GallaZa.Shared
{
    public readonly struct ChassisCommand
    {
        public ChassisCommand(int vehicleId, Twist2D bodyTwist)
        {
            VehicleId = vehicleId;
            BodyTwist = bodyTwist;
        }
        public int VehicleId { get; }
        public Twist2D BodyTwist { get; }
        public static ChassisCommand Stop(int vehicleId) =>
        new ChassisCommand(vehicleId, Twist2D.Zero);
    }
}
