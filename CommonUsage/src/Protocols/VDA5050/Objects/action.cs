/*
 * An action as listed on the nodes and edges of an order.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class action
    {
        public string actionId { get; set; }
        public string actionType { get; set; }
        public string actionDescription { get; set; }
        public string blockingType { get; set; }
    }
}
