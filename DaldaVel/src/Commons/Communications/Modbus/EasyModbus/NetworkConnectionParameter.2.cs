/*
 * Groups a network stream, a byte buffer, an incoming port and an IP address into one struct.
 */
using System.Net.Sockets;
using System.Net;

namespace DaldaVel.Commons.Communications.Modbus.EasyModbus
{
    internal struct NetworkConnectionParameter
    {
        public NetworkStream stream;
        public byte[] bytes;
        public int portIn;
        public IPAddress ipAddressIn;
    }
}
