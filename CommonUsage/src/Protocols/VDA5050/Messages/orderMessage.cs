/*
 * Order message parsed from incoming JSON. Header values are public fields, while order id, update
 * id, nodes and edges are properties.
 */
using CommonUsage.Protocols.VDA5050.Objects;

namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class orderMessage
    {
        public uint headerId;
        public string timestamp = "";
        public string version = "";
        public string manufacturer = "";
        public string serialNumber = "";
        public string orderId { get; set; }
        public uint orderUpdateId { get; set; }
        public node[] nodes { get; set; }
        public edge[] edges { get; set; }
    }
}
