/*
 * Connection message fields. The string fields default to empty, so they serialize as "" rather
 * than null.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class connectionMessage
    {
        public int headerId;
        public DateTime timestamp;
        public string version = "";
        public string manufacturer = "";
        public string serialNumber = "";
        public string connectionState = "";
    }
}
