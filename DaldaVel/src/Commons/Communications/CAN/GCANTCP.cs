/*
 * Bridges two CAN channels over TCP, with each channel a TcpClient connection whose stream carries
 * fixed 13-byte frames. The constructor connects through CANRead and starts one reader thread per
 * connection. Each reader decodes frames and records the latest payload and arrival time per CAN
 * ID in canRecv, which both channels share. The send methods write a header byte, a big-endian
 * 4-byte ID and the payload to the channel's stream, so CANRead must have connected before any
 * send.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DaldaVel.Commons.Communications.CAN
{
    public class GCANTCP
    {
        TcpClient can1;
        TcpClient can2;
        NetworkStream can1ns;
        NetworkStream can2ns;
        /// <summary>
        /// Holds only the most recent payload per ID with its local receive time; frames from can1
        /// and can2 with the same ID overwrite each other.
        /// </summary>
        public ConcurrentDictionary<uint, (byte[] bytes, DateTime date)> canRecv = new ConcurrentDictionary<uint, (byte[] bytes, DateTime date)>();
        public void SendCAN1(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte[] head = new byte[] { 0 };   //标准数据帧
            // The header starts at 8; a remote frame adds bit 0x40 and an extended frame adds
            // 0x80, so a remote extended frame gets 0xC8.
            head[0] = 8;
            if (remoteFlag == 1)
                head[0] |= 0x40   ;
            if (externFlat == 1)
                head[0] |= 0x80;
            // Reversing the BitConverter bytes gives big-endian order on little-endian hosts: id
            // 0x123 becomes 00 00 01 23, the order the reader decodes. With 8 data bytes the
            // message is 13 bytes, the reader's frame size.
            var sendbytes = head.Concat(BitConverter.GetBytes(id).Reverse()).Concat(data).ToArray();
            Foundation.Chronicle.Toast($"{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", $"can1Send:{id:x2}");
            can1ns.Write(sendbytes, 0, sendbytes.Length);
            can1ns.Flush();
        }
        /// <summary>
        /// Builds and writes the same frame as SendCAN1 on the can1 stream.
        /// </summary>
        public void sendCAN1(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte[] head = new byte[] { 0 };   //标准数据帧
            head[0] = 8;
            if (remoteFlag == 1)
                head[0] |= 0x40;
            if (externFlat == 1)
                head[0] |= 0x80;
            var sendbytes = head.Concat(BitConverter.GetBytes(id).Reverse()).Concat(data).ToArray();
            Foundation.Chronicle.Toast($"{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", $"can1Send:{id:x2}");
            can1ns.Write(sendbytes, 0, sendbytes.Length);
            can1ns.Flush();
        }
        /// <summary>
        /// Same framing as SendCAN1, written to the can2 stream, which exists only when CANRead was
        /// given a nonzero port2.
        /// </summary>
        public void SendCAN2(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte[] head = new byte[] { 0 };   //标准数据帧
            head[0] = 8;
            if (remoteFlag == 1)
                head[0] |= 0x40;
            if (externFlat == 1)
                head[0] |= 0x80;
            var sendbytes = head.Concat(BitConverter.GetBytes(id).Reverse()).Concat(data).ToArray();
            Foundation.Chronicle.Toast($"{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", $"can1Send:{id:x2}");
            can2ns.Write(sendbytes, 0, sendbytes.Length);
            can2ns.Flush();
        }
        /// <summary>
        /// Builds and writes the same frame as SendCAN2 on the can2 stream.
        /// </summary>
        public void sendCAN2(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte[] head = new byte[] { 0 };   //标准数据帧
            head[0] = 8;
            if (remoteFlag == 1)
                head[0] |= 0x40;
            if (externFlat == 1)
                head[0] |= 0x80;
            var sendbytes = head.Concat(BitConverter.GetBytes(id).Reverse()).Concat(data).ToArray();
            Foundation.Chronicle.Toast($"{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", $"can1Send:{id:x2}");
            can2ns.Write(sendbytes, 0, sendbytes.Length);
            can2ns.Flush();
        }
        public GCANTCP(string IP,int port1,int port2)
        {
            CANRead(IP, port1, port2);
        }
        public void CANRead(string IP, int port1 = 0, int port2 = 0)
        {
            // TcpClient's host and port constructor connects synchronously, so an unreachable or
            // refusing endpoint throws here and the GCANTCP constructor fails.
            can1 = new TcpClient(IP, port1);
            can1ns = can1.GetStream();

            // New threads are foreground by default, so these readers keep the process
            // running until their connection closes.
            new Thread(() =>
            {
                loop(can1ns, "can1");
            }).Start();

            // Port 0 means no second channel, and can2 and can2ns stay null.
            if (port2 != 0)
            {
                can2 = new TcpClient(IP, port2);
                can2ns = can2.GetStream();

                new Thread(() =>
                {
                    loop(can2ns, "can2");
                }).Start();
            }
        }
        private void loop(NetworkStream ns, string name)
        {
            Console.WriteLine("start " + name + " read...");
            var buffer = new byte[13];
            while (true)
            {
                var read = 0;
                // A network read may return fewer bytes than asked, so this loop accumulates until
                // a whole 13-byte frame (header, 4 ID bytes, 8 data bytes) is in the buffer.
                while (read != 13)
                {
                    var n = ns.Read(buffer, read, (13 - read));
                    // Read returns 0 when the peer closes the connection; the thread then ends and
                    // any partly read frame is dropped.
                    if (n == 0)
                        return;
                    read += n;
                }

                // The ID is bytes 1 to 4 read big-endian, e.g. 00 00 01 23 gives 0x123; the header
                // byte at index 0 is not kept.
                var canId = ((uint)buffer[1] << 24) + ((uint)buffer[2] << 16) + ((uint)buffer[3] << 8) + (uint)buffer[4];
                var data = buffer.Skip(5).ToArray();
                canRecv[canId] = (data, DateTime.Now);
                Foundation.Chronicle.Toast($"{string.Join(" ", data.Select(p => $"{p:X2}"))}", $"{name}Read:{canId:X8}");
                // Pauses 30 ms after each decoded frame before reading the next.
                Thread.Sleep(30);
            }
        }
    }
}
