/*
 * Instant-action message read from the broker. Its actions are parsed as actionState items and
 * handed to the listener callback unchanged.
 */
using System.Collections.Generic;

using CommonUsage.Protocols.VDA5050.Objects;


namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class instanceAction
    {
        public uint headerId { get; set; }
        public string timestamp { get; set; }
        public string version { get; set; }
        public string manufacturer { get; set; }
        public string serialNumber { get; set; }
        public List<actionState> actions { get; set; }
    }
}
