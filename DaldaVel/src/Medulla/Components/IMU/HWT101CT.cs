/*
 * Polls an angle sensor over a 9600-baud serial port and keeps the last angle in degrees. The
 * constructor starts a thread that sends a fixed 8-byte request every 50 ms through ReadAfterSend
 * and passes the reply to ProcessBuffer; any exception is reported and the loop goes on.
 * ProcessBuffer runs a byte-level state machine that looks for the header 0x50, 0x03, 0x06,
 * collects an 11-byte frame and turns bytes 7 and 8 into the angle. GetAngle and GetUpdateTime
 * return the last value and its time.
 */
using RJCP.IO.Ports;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FundamentalLib;
using DaldaVel.Commons.Communications;

namespace DaldaVel.Medulla.Components.IMU
{
    public class HWT101CT
    {
        private FreeSerialPort _serialPort;
        /// <summary>
        /// Last angle, from 0 up to just under 360 degrees.
        /// </summary>
        private float _th;
        private DateTime _updateTime;
        /// <summary>
        /// Longest gap allowed between bytes of one frame before a partial frame is dropped.
        /// </summary>
        private const int TIMEOUT_MS = 500;
        private DateTime _lastReceiveTime;
        private bool _runImu = false;
        private byte _imuState = 0;

        /// <summary>
        /// Frame under assembly. The poll thread also assigns the raw reply here, and state 0
        /// clears it for every byte it sees.
        /// </summary>
        private List<byte> _receiveList = new List<byte>();
        /// <summary>
        /// 0 waits for 0x50, 1 for 0x03, 2 for 0x06, and 3 collects the rest of the frame.
        /// </summary>
        private int _state = 0;
        private readonly object _lock = new object();

        public HWT101CT(string comName)
        {
            _serialPort = new FreeSerialPort();
            _serialPort.SerialPortInit(comName, 9600, Parity.None, StopBits.One);
            new Thread(() =>
            {
                byte[] cmd = new byte[] { 0x50, 0x03, 0x00, 0x3d, 0x00, 0x03, 0x99, 0x86 };
                while (true)
                {
                    Thread.Sleep(50);
                    try
                    {
                        // A new list replaces _receiveList outside the lock; ProcessBuffer works
                        // on an array copy of it.
                        _receiveList = _serialPort.ReadAfterSend(cmd).ToList();
                        Hedingben.ToastText(BitConverter.ToString(_receiveList.ToArray()),"HWT101CT");
                        ProcessBuffer(_receiveList.ToArray());
                    }
                    catch (Exception ex)
                    {
                        Hedingben.ToastText(ex.ToString(), "HWT101CTerror");
                    }
                }
            }).Start();
        }
        /// <summary>
        /// State and the partial frame persist across calls, so a frame split over two replies is
        /// still joined if the second arrives within TIMEOUT_MS.
        /// </summary>
        private void ProcessBuffer(byte[] buffer)
        {
            Hedingben.ToastText($"processing buffer:{buffer.Length},receive list:{_receiveList.Count}", "HWT101CTDebug11111");

            lock (_lock)
            {
                for (int i = 0; i < buffer.Length; i++)
                {
                    Hedingben.ToastText($"processing buffer:{buffer.Length},receive list:{_receiveList.Count}", "HWT101CTDebug22222");

                    byte data = buffer[i];
                    // 检查是否超时
                    if (_state != 0 && (DateTime.Now - _lastReceiveTime).TotalMilliseconds > TIMEOUT_MS)
                    {
                        // Drops a partial frame whose previous byte came more than 500 ms ago; the
                        // current byte is then examined as a possible header.
                        _state = 0;
                        _receiveList.Clear();
                    }

                    _lastReceiveTime = DateTime.Now;
                    Hedingben.ToastText($"processing buffer:{buffer.Length},receive list:{_receiveList.Count}", "HWT101CTDebug2");

                    switch (_state)
                    {
                        case 0:
                            _receiveList.Clear();
                            if (data == 0x50)
                            {
                                _receiveList.Add(data);
                                _state = 1;
                            }
                            break;
                        // Bytes other than 0x03 are skipped while staying in this state, unlike
                        // state 2, which restarts on a mismatch.
                        case 1:
                            if (data == 0x03)
                            {
                                _receiveList.Add(data);
                                _state = 2;
                            }
                            break;
                        case 2:
                            if (data == 0x06)
                            {
                                _receiveList.Add(data);
                                _state = 3;
                            }
                            else
                            {
                                // The mismatched byte is dropped, not rechecked as a new 0x50.
                                _state = 0;
                            }
                            break;
                        case 3:
                            _receiveList.Add(data);
                            if (_receiveList.Count == 11) // 接收到完整的报文
                            {
                                _state = 0;
                                byte[] fullData = _receiveList.ToArray();
                                DLog.Log(BitConverter.ToString(fullData), "HWT101CT");

                                // Byte 7 is the high byte and byte 8 the low byte, giving 0 to
                                // 65535, scaled by 180/32768: 0x4000 (16384) gives 90° and 0xFFFF
                                // gives about 359.99°.
                                int gyrosThetaSrcDate = (_receiveList[7] << 8) | _receiveList[8];
                                _th = (float)((double)gyrosThetaSrcDate / 32768 * 180);
                              
                                Hedingben.ToastText($"gyrosThetaSrcDate:{gyrosThetaSrcDate}", "HWT101CT1");
                                _updateTime = DateTime.Now;
                                // A raw zero is logged together with the whole frame.
                                if (gyrosThetaSrcDate == 0)
                                {
                                    Hedingben.ToastText(BitConverter.ToString(fullData), "HWT101CT2");
                                    DLog.Log("receive th 0 :" + BitConverter.ToString(fullData), "HWT101CT");
                                }
                                _receiveList.Clear();
                            }
                            else if (_receiveList.Count() > 11)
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

        /// <summary>
        /// Read without the lock, unlike GetAngle; DateTime.MinValue until the first frame.
        /// </summary>
        public DateTime GetUpdateTime()
        {
            return _updateTime;
        }

        public int GetIMUState()
        {
            lock (_lock)
            {
                return _imuState;
            }
        }

        public void ControlIMURun(bool run)
        {
            _runImu = run;
        }
    }
}
