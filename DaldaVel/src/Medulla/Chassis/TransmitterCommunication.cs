/*
 * Reads fixed-length frames from a serial transmitter. InitializeTransmitter opens the port once
 * with 8 data bits, no parity and one stop bit, and it must succeed before ReadCompleteFrame is
 * called. ReadCompleteFrame polls the port every 5 ms, appends received bytes to _buffer and
 * returns the first 35-byte frame starting at a 0x0F byte, or null on timeout or error. Bytes left
 * in _buffer carry over to the next call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace DaldaVel.Medulla.Chassis {
    public class TransmitterCommunication {
        
        List<byte> _receiveList = new List<byte>();
        private SerialPort _port;

        public bool InitializeTransmitter(string name, int baudRate) {
            // 初始化串口（示例配置）
            
            try {
                // An already open port is kept as is and reported as success, even if the name or
                // baud rate differ.
                if (_port?.IsOpen == true) return true;
                    
                _port = new SerialPort(name, baudRate) {
                    Parity = Parity.None,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Handshake = Handshake.None,
                    ReadTimeout = 3000
                };

                _port.Open();
                Console.WriteLine("成功打开串口 " + name);
                return true;
            }
            catch (Exception ex) {
                // Open failures are logged and reported as false.
                Console.WriteLine($"初始化异常: {ex.Message}");
            }

            return false;
        }
        // 核心读取方法
        public byte[] ReadCompleteFrame(int timeoutMs = 1000)
        {
            if (!_port.IsOpen) return null;
            var stopwatch = Stopwatch.StartNew();
    
            try
            {
                while (stopwatch.ElapsedMilliseconds < timeoutMs)
                {
                    if (_port.BytesToRead > 0)
                    {
                        var buffer = new byte[_port.BytesToRead];
                        var read = _port.Read(buffer, 0, buffer.Length);
                        _buffer.AddRange(buffer.Take(read));
                        var frame = TryExtractFrame();
                        if (frame != null) return frame;
                    }
                    Thread.Sleep(5); // 防止空转烧CPU
                }
                return null;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"帧解析错误: {ex.Message}");
                // After an exception the partial data is dropped, so the next call starts from an
                // empty buffer.
                _buffer.Clear();
                return null;
            }
        }

        // 帧提取逻辑
        private const int FrameSize = 35;  // 固定帧长
        private const byte FrameHeader = 0x0F;
        private readonly List<byte> _buffer = new List<byte>(70);
        private byte[] TryExtractFrame()
        {
            const byte FRAME_HEADER = 0x0F;
    
            int headerIndex = _buffer.FindIndex(b => b == FRAME_HEADER);
            // With a header found but fewer than 35 bytes from it, nothing is consumed, and later
            // bytes complete the frame.
            if (headerIndex < 0 || _buffer.Count - headerIndex < FrameSize)
                return null;

            var frame = _buffer
                .Skip(headerIndex)
                .Take(FrameSize)
                .ToArray();

            // 清除已处理数据
            _buffer.RemoveRange(0, headerIndex + FrameSize);
    
            return frame;
        }
    }

}
