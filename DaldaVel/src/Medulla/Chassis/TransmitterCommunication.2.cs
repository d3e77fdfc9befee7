/*
 * Opens a serial port and reads fixed-size 35-byte frames from it. InitializeTransmitter must
 * succeed first, because ReadCompleteFrame returns null while the port is closed.
 * ReadCompleteFrame polls the port, appends the new bytes to the shared _buffer and asks
 * TryExtractFrame for a frame starting at the first 0x0F byte. Bytes left after a frame stay in
 * _buffer for the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace DaldaVel.Medulla.Chassis
{
    public class TransmitterCommunication
    {
        private SerialPort _port;
        /// <summary>
        /// Holds received bytes across calls until a full frame can be cut from them; the initial
        /// capacity of 70 fits two frames.
        /// </summary>
        private readonly List<byte> _buffer = new(70);
        private List<byte> _receiveList = new List<byte>();
        private const int FrameSize = 35;
        private const byte FrameHeader = 0x0F;
        public bool InitializeTransmitter(string name, int baudRate)
        {
            try
            {
                // An already-open port is reused, so a later call with a different name or baud
                // rate keeps the first port.
                if (_port?.IsOpen == true) return true;

                _port = new SerialPort(name, baudRate)
                {
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadTimeout = 3000,

                };
                _port.Open();
                Console.WriteLine("成功打开串口 " + name);
                return true;
            }
            catch (Exception ex)
            {
                // Any failure while opening is logged and reported as false.
                Console.WriteLine($"初始化异常: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// 获取一个完整的数据帧
        /// </summary>
        /// <param name="timeoutMs">单位为ms</param>
        public byte[]? ReadCompleteFrame(int timeoutMs = 1000)
        {
            if (_port?.IsOpen != true) return null;

            var timer = Stopwatch.StartNew();

            try
            {
                // Polls every 5 ms until timeoutMs passes. A frame is only attempted after new
                // bytes arrive, so bytes left from an earlier call are not searched until more
                // data comes in.
                while (timer.ElapsedMilliseconds < timeoutMs)
                {
                    if (_port.BytesToRead > 0)
                    {
                        byte[] tempBuffer = new byte[_port.BytesToRead];
                        int bytesRead = _port.Read(tempBuffer, 0, tempBuffer.Length);
                        _buffer.AddRange(tempBuffer.Take(bytesRead));

                        // 尝试从缓冲区提取有效帧
                        byte[]? frame = TryExtractFrame();
                        if (frame != null) return frame;
                    }
                    Thread.Sleep(5);
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"帧解析错误: {ex.Message}");
                // Clearing drops any partial frame, so the next read starts from fresh data.
                _buffer.Clear();
                return null;
            }
        }
        /// <summary>
        /// Bytes before the first header are discarded together with the frame; with the header at
        /// index 2, indexes 0 through 36 are removed.
        /// </summary>
        private byte[]? TryExtractFrame()
        {
            // 寻找帧头
            int headerIndex = _buffer.FindIndex(b => b == FrameHeader);
            // Example: with the header at index 3 and 30 bytes buffered, only 27 bytes follow it,
            // fewer than 35, so nothing is taken and the bytes wait for more data.
            if (headerIndex < 0 || _buffer.Count - headerIndex < FrameSize)
                return null;

            // 提取完整帧
            byte[] frame = _buffer
                .Skip(headerIndex)
                .Take(FrameSize)
                .ToArray();

            // 移除已处理的数据
            _buffer.RemoveRange(0, headerIndex + FrameSize);
            return frame;
        }
    }
}
