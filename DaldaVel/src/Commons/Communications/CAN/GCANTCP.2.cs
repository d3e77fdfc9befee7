/*
 * Sends and receives CAN frames over one or two TCP connections to a gateway, using a 13-byte
 * frame made of one flag byte, a four-byte big-endian identifier and eight data bytes. The
 * constructor connects at once through CANRead. CANRead opens the first port and, when the second
 * port is non-zero, the second, and starts one reader thread per connection. Each reader runs ls,
 * which reassembles 13-byte frames and stores the latest payload per identifier in canRecv, one
 * dictionary shared by both connections. The send methods build frames the same way and write them
 * straight to the matching stream.
 */
using FundamentalLib;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace DaldaVel.Commons.Communications.CAN
{
    public class GCANTCP
    {
        private TcpClient can1;
        private TcpClient can2;

        /// <summary>
        /// Streams written by the send methods and read by the reader threads. They are set only in
        /// CANRead, so can2ns stays null when port2 is 0 and SendCAN2 needs a second port to have
        /// been opened.
        /// </summary>
        private NetworkStream can1ns;
        private NetworkStream can2ns;

        public void SendCAN1(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            // The flag byte starts at 8; remoteFlag 1 adds 0x40 and externFlat 1 adds 0x80, so a
            // remote extended frame gets 0xC8. Any other flag value leaves its bit clear.
            byte flag = 8;
            if (remoteFlag == 1)
                flag |= 0x40;
            if (externFlat == 1)
                flag |= 0x80;
            // The identifier bytes are reversed from BitConverter order, which on a little-endian
            // host gives big-endian order, e.g. id 0x18FF50E5 is sent as 18 FF 50 E5. Data shorter
            // than 8 bytes is zero-padded to 13 bytes in total; longer data gets no padding, so
            // the frame is longer than 13 bytes.
            var msg = new byte[] { flag }
                .Concat(BitConverter.GetBytes(id).Reverse())
                .Concat(data)
                .Concat(new byte[Math.Max(0, 8 - data.Length)]) // padded: the gateway reads fixed 13-byte frames
                .ToArray();
            Hedingben.ToastText(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), String.Format("can1Send:{0:x2}", id));
            can1ns.Write(msg, 0, msg.Length);
            can1ns.Flush();
        }

        /// <summary>
        /// Builds the same frame without zero padding, so its length is 5 plus data.Length, e.g. 7
        /// bytes for a 2-byte payload.
        /// </summary>
        [Obsolete]
        public void sendCAN1(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte flag = 8;
            if (remoteFlag == 1)
                flag |= 0x40;
            if (externFlat == 1)
                flag |= 0x80;
            var msg = new byte[] { flag }
                .Concat(BitConverter.GetBytes(id).Reverse())
                .Concat(data)
                .ToArray();
            Hedingben.ToastText(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), String.Format("can1Send:{0:x2}", id));
            can1ns.Write(msg, 0, msg.Length);
            can1ns.Flush();
        }

        /// <summary>
        /// Uses the same frame layout and padding as SendCAN1, written to the second connection.
        /// </summary>
        public void SendCAN2(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte flag = 8;
            if (remoteFlag == 1)
                flag |= 0x40;
            if (externFlat == 1)
                flag |= 0x80;
            var msg = new byte[] { flag }
                .Concat(BitConverter.GetBytes(id).Reverse())
                .Concat(data)
                .Concat(new byte[Math.Max(0, 8 - data.Length)])
                .ToArray();
            Hedingben.ToastText(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), String.Format("can1Send:{0:x2}", id));
            can2ns.Write(msg, 0, msg.Length);
            can2ns.Flush();
        }

        [Obsolete]
        public void sendCAN2(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            byte flag = 8;
            if (remoteFlag == 1)
                flag |= 0x40;
            if (externFlat == 1)
                flag |= 0x80;
            var msg = new byte[] { flag }
                .Concat(BitConverter.GetBytes(id).Reverse())
                .Concat(data)
                .ToArray();
            Hedingben.ToastText(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), String.Format("can1Send:{0:x2}", id));
            can2ns.Write(msg, 0, msg.Length);
            can2ns.Flush();
        }

        /// <summary>
        /// Holds the latest payload and local receive time per identifier, written by both reader
        /// threads. A frame from either connection replaces any earlier entry with the same
        /// identifier.
        /// </summary>
        public ConcurrentDictionary<uint, (byte[], DateTime)> canRecv = new ConcurrentDictionary<uint, (byte[], DateTime)>();

        public GCANTCP(string IP, int port1, int port2)
        {
            CANRead(IP, port1, port2);
        }

        /// <summary>
        /// Connects synchronously, so a failed connection throws from the TcpClient constructor
        /// before any reader starts. A port2 of 0 skips the second connection and its reader.
        /// </summary>
        public void CANRead(string IP, int port1 = 0, int port2 = 0)
        {
            can1 = new TcpClient(IP, port1);

            can1ns = can1.GetStream();
            new Thread(() =>
            {
                ls(can1ns, "can1");
            }).Start();
            if (port2 != 0)
            {
                can2 = new TcpClient(IP, port2);

                can2ns = can2.GetStream();
                new Thread(() =>
                {
                    ls(can2ns, "can2");
                }).Start();
            }
        }

        private void ls(NetworkStream ns, string name)
        {
            Console.WriteLine("start " + name + " read...");
            byte[] all = new byte[13];
            while (true)
            {
                int pos = 0;
                // NetworkStream.Read may return fewer bytes than asked for, so reading repeats
                // until 13 bytes are collected. A return of 0 means the peer closed the
                // connection, and the thread ends.
                while (pos != 13)
                {
                    int n = ns.Read(all, pos, 13 - pos);
                    if (n == 0)
                        return;
                    pos += n;
                }
                // Bytes 1 to 4 form the identifier, most significant first, matching the send
                // order. The flag byte at index 0 is not read here.
                uint id = (uint)all[1] << 24 |
                    (uint)all[2] << 16 |
                    (uint)all[3] << 8 |
                    (uint)all[4];
                // The payload is always 8 bytes, whatever data length the sender used.
                byte[] data = all.Skip(5).ToArray();
                canRecv[id] = (data, DateTime.Now);

                Hedingben.ToastText(String.Join(" ", data.Select(p => string.Format("{0:X2}", p))),
                    String.Format("{0}Read:{1:X8}", name, id));
                // Pauses 30 ms after each frame before reading the next.
                Thread.Sleep(30);
            }
        }
    }
}
