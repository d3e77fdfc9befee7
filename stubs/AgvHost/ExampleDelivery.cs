// The mission author's part: the concrete chained-delivery mission the fleet host runs, and its
// delivery.
using DaldaVel.Simple.MissionTypes;

namespace AgvHost
{
    public class ExampleDelivery : AbstractChainedDelivery
    {
        public class Delivery : AbstractDelivery
        {
        }
    }
}
