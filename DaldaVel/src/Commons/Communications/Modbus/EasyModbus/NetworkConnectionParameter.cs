/*
 * Bundles a network stream, a byte buffer, a port and an IP address into one value type.
 */
using System;
using System.Net.Sockets;
using System.Net;

namespace DaldaVel.Commons.Communications.Modbus.EasyModbus
{
    internal struct NetworkConnectionParameter
    {
        public NetworkStream stream;
        public Byte[] bytes;
        public int portIn;
        public IPAddress ipAddressIn;

    }
}
