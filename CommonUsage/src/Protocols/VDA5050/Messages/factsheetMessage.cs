/*
 * Factsheet payload sent by PublishFactSheet. Header strings default to empty, while the nested
 * description objects stay null, and serialize as null, unless they are assigned.
 */
using CommonUsage.Protocols.VDA5050.Objects;
using System;

namespace CommonUsage.Protocols.VDA5050.Messages
{
    public class factsheetMessage
    {
        public int headerId;
        public DateTime timestamp;
        public string version = "";
        public string manufacturer = "";
        public string serialNumber = "";
        public typeSpecification typeSpecification;
        public physicalParameters physicalParameters;
        public protocolLimits protocolLimits;
        public protocolFeatures protocolFeatures;
        public agvGeometry agvGeometry;
    }
}
