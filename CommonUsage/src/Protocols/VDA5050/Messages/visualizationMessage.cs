/*
 * Visualization payload that carries only the vehicle position.
 */
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class visualizationMessage
    {
        public agvPosition agvPosition;
    }
}
