/*
 * Reads a heading sensor over serial and keeps the latest heading, its update time and whether any
 * valid frame has arrived. The constructor opens the port at 115200 8N1, writes a fixed six-byte
 * command, then starts a thread that drains the available bytes every 5 ms into ProcessBuffer.
 * ProcessBuffer runs a three-state parser under _lock that finds 0x68 0x1F, collects 32 bytes,
 * checks the checksum and decodes the BCD heading into _th. ControlIMURun only records a run flag,
 * and the same thread periodically calls ControlIMU to turn it into a command.
 */
using RJCP.IO.Ports;
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;
using FundamentalLib;

namespace DaldaVel.Medulla.Components.IMU
{
    /// <summary>
    /// Reads 32-byte frames from a heading sensor at 115200 baud, starting 0x68 0x1F, polled every
    /// 5 ms.
    /// </summary>
    public class TL740D
    {
        private SerialPortStream _serialPort;
        private float _th;
        private DateTime _updateTime;
        /// <summary>
        /// A partial frame is dropped when more than this many milliseconds pass between two of its
        /// bytes.
        /// </summary>
        private const int TIMEOUT_MS = 500;
        private DateTime _lastReceiveTime;
        private bool _runImu = false;
        /// <summary>
        /// Starts at 0 and is set to 1 by the first frame that passes the checksum; nothing in this
        /// class sets it back to 0.
        /// </summary>
        private byte _imuState = 0;

        private List<byte> _receiveList = new List<byte>();
        /// <summary>
        /// Parser state shared across polls: 0 hunts for 0x68, 1 expects 0x1F, 2 collects the rest
        /// of the frame.
        /// </summary>
        private int _state = 0;
        private readonly object _lock = new object();

        public TL740D(string comName)
        {
            _serialPort = new SerialPortStream(comName);
            _serialPort.BaudRate = 115200;
            _serialPort.Parity = Parity.None;
            _serialPort.DataBits = 8;
            _serialPort.StopBits = StopBits.One;
            _serialPort.Open();
            // The port must already be open for this write, which goes out once before the polling
            // thread starts.
            _serialPort.Write(new byte[] { 0x68, 0x5, 0x00, 0xfd, 0x70, 0x72 }, 0, 6);
            new Thread(() =>
            {
                int iter = 0;
                while (true)
                {
                    Thread.Sleep(5);                    
                    try
                    {
                        iter++;
                        // About every 30 polls, roughly 150 ms plus read time, the run/stop
                        // command is re-sent based on _runImu.
                        if (iter > 30)
                        {
                            Hedingben.ToastText($"_imuState1:{_imuState},_runImu:{_runImu}", "imu");
                            ControlIMU();
                            iter = 0;
                        }
                        // 检查缓冲区中是否有足够的数据来形成一个完整的帧
                        var n= _serialPort.BytesToRead;
                        Hedingben.ToastText($"bytes to read:{n},iter={iter},_imuState1:{_imuState},_runImu:{_runImu}", "tl740comDebug1");

                        DLog.Log($"bytes to read:{n}", "TL740D_origin");
                        if (n > 0)
                        {
                            byte[] receiveData = new byte[n];
                            _serialPort.Read(receiveData,0,n);
                            DLog.Log($"bytes to read:{n},{String.Join(" ", receiveData.Select(p => $"{p:X2}"))}", "TL740D_origin");
                            // Parser state lives in fields, so a frame split across two polls
                            // still assembles.
                            ProcessBuffer(receiveData);
                        }                        
                    }
                    catch (Exception ex)
                    {
                        // An exception on one pass is printed and the loop carries on with the
                        // next poll.
                        Console.WriteLine(ex + ex.StackTrace);
                    }
                }
            }).Start();
        }
        private void ProcessBuffer(byte[] buffer)
        {
            lock (_lock)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    byte data = buffer[i];
                    // 检查是否超时
                    if (_state != 0 && (DateTime.Now - _lastReceiveTime).TotalMilliseconds > TIMEOUT_MS)
                    {
                        // After a stale partial frame is discarded, the current byte is handled as
                        // state 0 input, so a 0x68 here starts a new frame.
                        _state = 0;
                        _receiveList.Clear();
                    }

                    // Updated on every byte, including ones skipped while hunting, so the timeout
                    // measures gaps between bytes rather than frame age.
                    _lastReceiveTime = DateTime.Now;

                    switch (_state)
                    {
                        case 0:
                            // Clearing on every state 0 byte keeps 0x68 at index 0 of each new
                            // frame.
                            _receiveList.Clear();
                            if (data == 0x68)
                            {
                                _receiveList.Add(data);
                                _state = 1;
                            }
                            break;
                        case 1:
                            if (data == 0x1F)
                            {
                                _receiveList.Add(data);
                                _state = 2;
                            }
                            else
                            {
                                // The mismatched byte is not re-examined as a possible 0x68, so in
                                // 0x68 0x68 0x1F the header is not found starting at the second
                                // 0x68.
                                _state = 0;
                            }
                            break;
                        case 2:
                            _receiveList.Add(data);
                            // Two header bytes plus 30 more make the 32-byte frame.
                            if (_receiveList.Count == 32)
                            {
                                _state = 0;
                                byte[] fullData = _receiveList.ToArray();
                                DLog.Log(BitConverter.ToString(fullData), "TL740D");

                                int sum = 0;
                                // The checksum is the low byte of the sum of bytes 1 through 30
                                // and must equal byte 31.
                                for (int j = 1; j < fullData.Length - 1; j++)
                                {
                                    sum += fullData[j];
                                }

                                // Only the low byte of the sum counts, so a sum of 0x1A3 must
                                // match 0xA3 in byte 31.
                                if ((ushort)(sum & 0xff) == fullData[31])
                                {
                                    // Heading is BCD: the high nibble of byte 10 is the sign, 1
                                    // meaning negative, then hundreds, tens, units, tenths and
                                    // hundredths, so 0x11 0x23 0x45 reads -123.45.
                                    int k = ((fullData[10] & 0xF0) >> 4) == 0x01 ? -1 : 1;
                                    double thetaDouble = (fullData[10] & 0x0F) * 100 +
                                                  (((fullData[11] & 0xF0) >> 4) * 10) +
                                                  (fullData[11] & 0x0F) +
                                                  (((fullData[12] & 0xF0) >> 4) * 0.1) +
                                                  ((fullData[12] & 0x0F) * 0.01);
                                    // Written under _lock, the same lock GetAngle takes, so a
                                    // reader sees a completed value.
                                    _th = k * (float)thetaDouble;
                                    _updateTime = DateTime.Now;
                                    _imuState = 1;
                                    // A zero magnitude is still stored; the raw frame is only
                                    // shown and logged for inspection.
                                    if (thetaDouble == 0)
                                    {
                                        Hedingben.ToastText(BitConverter.ToString(fullData), "TL740D");
                                        DLog.Log("receive th 0 :" + BitConverter.ToString(fullData), "TL740D");
                                    }
                                }
                                else
                                {
                                    DLog.Log("data error,"+BitConverter.ToString(fullData), "TL740D");
                                }
                                _receiveList.Clear();
                            }
                            else if (_receiveList.Count > 32)
                            {
                                _state = 0;
                                _receiveList.Clear();
                            }
                            break;
                    }
                }
            }

        }

        public float GetAngle()
        {
            lock (_lock)
            {
                return _th;
            }
        }

        public DateTime GetUpdateTime()
        {
            // Read without the lock, unlike the heading and state getters.
            return _updateTime;
        }
        private void ControlIMU()
        {
            // Nothing is sent when state 0 meets a run request or state 1 meets a stop request.
            if (_imuState == 0 && _runImu) //惯导断开连接
            {
                return;
            }
            else if (_imuState == 1 && !_runImu)  //惯导正在运行,请求关闭
            {
                return;
            }
            // With _imuState only ever 0 or 1, a stop command goes out while no valid frame has
            // arrived and run is off, and a run command once frames arrive and run is on.
            byte[] sendList = new byte[]
            {
                0x68, 0x5, 0x00, 0xFE, 0x00, 0x00
            };
            // Run sends 0x00 0x03 and stop sends 0x01 0x04 in the last two bytes.
            sendList[4] = (byte)(_runImu ? 0x00 : 0x01);
            sendList[5] = (byte)(_runImu ? 0x03 : 0x04);
            byte[] buf = sendList.ToArray();
            _serialPort.Write(buf, 0, 6);
        }
        public int GetIMUState()
        {

            lock (_lock)
            {
                
                return _imuState;
            }
        }
        /// <summary>
        /// Only stores the flag; the polling thread sends any command at its next ControlIMU pass,
        /// which comes after more than 30 polls.
        /// </summary>
        public void ControlIMURun(bool run)
        {
            _runImu = run;
        }
    }
}
