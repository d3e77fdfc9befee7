/*
 * Outside ghost mode, each scan reads UseLessTag and discards the value.
 */
using CartActivator;

namespace DaldaVel.Medulla.Chassis
{
    public class BasicQrRoutine<T> : LadderLogic<T> where T:BasicCartDefinition
    {
        public override void Operation(int iteration)
        {
            if (!cart.GhostMode)
            {
                _ = cart.UseLessTag;
            }
        }
    }
}
