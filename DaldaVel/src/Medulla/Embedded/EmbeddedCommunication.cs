/*
 * Talks to an embedded board over a serial port that is opened at construction with 8 data bits,
 * no parity, one stop bit and no handshake. SendMessage writes raw bytes, while the DataReceived
 * handler reads frames that start with 0xBB 0xAA and end in 0xEE and stores the latest one for
 * GetMessage. The handler keeps looping until no frame completes within 200 ms or an exception
 * occurs, and then it sets CommunicationError.
 */
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;

namespace DaldaVel.Medulla.Embedded
{
    public class EmbeddedCommunication
    {
        readonly SerialPortStream _port;
        /// <summary>
        /// Latest frame stored by the receive handler; it stays null until the handler stores one.
        /// </summary>
        byte[] _recvBytes;
        /// <summary>
        /// The handler sets this to true after a heartbeat gap or an exception, and nothing in this
        /// class sets it back to false.
        /// </summary>
        public bool CommunicationError = false;
        public EmbeddedCommunication(string name, int baudrate)
        {
            _port = new();
            _port.PortName = name;
            _port.BaudRate = baudrate;
            _port.Parity = Parity.None;
            _port.DataBits = 8;
            _port.StopBits = StopBits.One;
            _port.Handshake = Handshake.None;
            _port.ReadTimeout = 200;
            _port.Open();

            // 注册异步接收数据的事件处理程序
            _port.DataReceived += DataReceivedHandler;
        }
        public void SendMessage(byte[] data)
        {
            _port.Write(data, 0, data.Length);
        }

        public byte[] GetMessage()
        {
            return _recvBytes;
        }
        /// <summary>
        /// A single event runs a read loop that stays inside the handler across many frames, rather
        /// than returning after each event.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                List<byte> receivedBytes = new List<byte>();
                // Time of the last complete frame, starting from entry to the handler, used for
                // the 200 ms heartbeat check.
                var communicationErrorTime = DateTime.Now;
                //检测状态头
                while (true)
                {
                    var received = _port.ReadByte();
                    if (received == 0xBB)
                    {
                        receivedBytes.Add((byte)received);
                        // Bytes that follow 0xBB are dropped until an 0xAA arrives, and then the
                        // frame body is read.
                        while (true)
                        {
                            received = _port.ReadByte();
                            if (received == 0xAA)
                            {
                                receivedBytes.Add((byte)received);
                                while (true)
                                {
                                    // Waits 10 ms before reading each body byte.
                                    System.Threading.Thread.Sleep(10);
                                    received = _port.ReadByte();
                                    receivedBytes.Add((byte)received);
                                    // The frame ends at the first 0xEE read after its length,
                                    // data and CRC (7 bytes more than the data), and that byte is
                                    // kept; an 0xEE inside them does not end it.
                                    if (received == 0xEE && receivedBytes.Count >= 7
                                        && receivedBytes.Count >= 7 + (receivedBytes[2] | receivedBytes[3] << 8))
                                    {
                                        communicationErrorTime = DateTime.Now;
                                        break;
                                    }
                                }
                                break;
                            }
                        }

                    }
                    // Checked once per loop pass, so a pass that ends 250 ms after the last
                    // complete frame stops the loop.
                    if ((DateTime.Now - communicationErrorTime).TotalMilliseconds > 200)
                    {
                        CommunicationError = true;
                        Console.WriteLine("200ms未收到心跳");
                        break;
                    }
                    // Replaces the stored frame with a new array, so a caller that already holds
                    // an earlier array keeps it unchanged.
                    _recvBytes = receivedBytes.ToArray();
                    Console.WriteLine("recv from embedded:" + string.Join(" ", _recvBytes));
                    receivedBytes.Clear();
                }
            }
            catch (Exception ex)
            {
                // Any exception in the loop, such as one raised by a read, also ends the loop and
                // marks the error.
                CommunicationError = true;
                Console.WriteLine("DataReceivedHandler 错误: " + ex.Message);
            }
        }
    }
}
