/*
 * Error message fields. The strings default to empty, so serialization writes "" rather than null
 * for them.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class errorMessage
    {
        public DateTime timestamp;
        public string serialNumber = "";
        public string errorCode = "";
        public string description = "";
        public string severity = "";
    }
}
