/*
 * Maps a protocol name to a VDA5050 transport. "http" yields an HTTPCommunication and "mqtt" an
 * MQTTCommunication, each built on the given host and port.
 */
using System;

namespace CommonUsage.Protocols.VDA5050
{
    public class CommunicationProtocolFactory
    {
        public static IVDACommunicationProtocol CreateProtocol(string protocolType, string host, int port)
        {
            // Lower-casing makes "MQTT" or "Http" match. A null name throws here, and any other
            // name reaches the default case.
            switch (protocolType.ToLower())
            {
                case "http":
                    return new HTTPCommunication(host, port);
                case "mqtt":
                    return new MQTTCommunication(host, port);
                default:
                    throw new NotSupportedException($"Protocol {protocolType} is not supported");
            }
        }
    }
}
