/*
 * Wraps a two-channel CAN adapter reached through P/Invoke calls into controlcan.dll. The
 * constructor opens device index 0, then initializes and starts channel 0 and after it channel 1,
 * using timing bytes looked up by baud rate. Only when both channels have started does it launch
 * the CANRead loop. That loop polls both channels and stores the latest payload and arrival time
 * for each frame ID in canRecv and canRecv2, which ReadCan1 and ReadCan2 hand out as the same
 * objects. The Send methods transmit one frame on channel 0 or 1, and CloseCan ends the loop and
 * closes the device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using FundamentalLib;

namespace DaldaVel.Commons.Communications.CAN
{
    public class ZLGCAN
    {
        /// <summary>
        /// Device-type codes for the first argument of the native calls; several names share a
        /// value, for example VCI_USBCAN2 and VCI_USBCAN2A are both 4, and VCI_CANETUDP and
        /// VCI_CANETE are both 12.
        /// </summary>
        private const int VCI_PCI5121 = 1;
        private const int VCI_PCI9810 = 2;
        private const int VCI_USBCAN1 = 3;
        private const int VCI_USBCAN2 = 4;
        private const int VCI_USBCAN2A = 4;
        private const int VCI_PCI9820 = 5;
        private const int VCI_CAN232 = 6;
        private const int VCI_PCI5110 = 7;
        private const int VCI_CANLITE = 8;
        private const int VCI_ISA9620 = 9;
        private const int VCI_ISA5420 = 10;
        private const int VCI_PC104CAN = 11;
        private const int VCI_CANETUDP = 12;
        private const int VCI_CANETE = 12;
        private const int VCI_DNP9810 = 13;
        private const int VCI_PCI9840 = 14;
        private const int VCI_PC104CAN2 = 15;
        private const int VCI_PCI9820I = 16;
        private const int VCI_CANETTCP = 17;
        private const int VCI_PEC9920 = 18;
        private const int VCI_PCI5010U = 19;
        private const int VCI_USBCAN_E_U = 20;
        private const int VCI_USBCAN_2E_U = 21;
        private const int VCI_PCI5020U = 22;
        private const int VCI_EG20T_CAN = 23;
        private const uint STATUS_OK = 1;

        /// <summary>
        /// Each native entry point returns a uint. The constructor treats 0 from OpenDevice as
        /// failure and anything but 1 from InitCAN and StartCAN as failure.
        /// </summary>
        [DllImport("controlcan.dll")]
        static extern uint VCI_OpenDevice(UInt32 DeviceType, UInt32 DeviceInd, UInt32 Reserved);

        [DllImport("controlcan.dll")]
        static extern uint VCI_CloseDevice(UInt32 DeviceType, UInt32 DeviceInd);

        [DllImport("controlcan.dll")]
        static extern uint VCI_InitCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_INIT_CONFIG pInitConfig);

        [DllImport("controlcan.dll")]
        static extern uint VCI_ReadBoardInfo(UInt32 DeviceType, UInt32 DeviceInd, ref VCI_BOARD_INFO pInfo);

        [DllImport("controlcan.dll")]
        static extern uint VCI_GetReceiveNum(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

        [DllImport("controlcan.dll")]
        static extern uint VCI_ClearBuffer(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

        [DllImport("controlcan.dll")]
        static extern uint VCI_StartCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

        [DllImport("controlcan.dll")]
        static extern uint VCI_ResetCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd);

        /// <summary>
        /// Len is the number of frames at pSend; the Send methods always pass one frame by ref.
        /// </summary>
        [DllImport("controlcan.dll")]
        static extern uint VCI_Transmit(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_OBJ pSend, UInt32 Len);

        /// <summary>
        /// Receives up to Len frames into consecutive structs starting at pReceive; CANRead uses
        /// the return value as the count of frames written.
        /// </summary>
        [DllImport("controlcan.dll")]
        static extern uint VCI_Receive(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_OBJ pReceive, UInt32 Len, Int32 WaitTime);

        /// <summary>
        /// Init allocates szpwd and szdesip at the lengths their ByValArray attributes declare; a
        /// default instance leaves both arrays null.
        /// </summary>
        public struct CHGDESIPANDPORT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] szpwd;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] szdesip;
            public int desport;

            public void Init()
            {
                szpwd = new byte[10];
                szdesip = new byte[20];
            }
        }

        public struct VCI_AUTO_SEND_OBJ
        {
            public byte Enable;
            public byte Index;
            public UInt32 Interval;

            public VCI_CAN_OBJ obj;
        }

        /// <summary>
        /// The ByValArray attributes fix the marshaled lengths of the serial, type and reserved
        /// byte arrays at 20, 40 and 8.
        /// </summary>
        public struct VCI_BOARD_INFO
        {
            public UInt16 hw_Version;
            public UInt16 fw_Version;
            public UInt16 dr_Version;
            public UInt16 in_Version;
            public UInt16 irq_Num;
            public byte can_Num;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] str_Serial_Num;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] str_hw_Type;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] Reserved;
        }

        /// <summary>
        /// One CAN frame. Data and Reserved are fixed buffers inside the struct, so an array of
        /// these can be filled in place by VCI_Receive, and reading or writing the bytes needs
        /// unsafe pointer code.
        /// </summary>
        public struct VCI_CAN_OBJ
        {
            public uint ID;
            public uint TimeStamp;
            public byte TimeFlag;
            public byte SendType;
            public byte RemoteFlag;
            public byte ExternFlag;
            public byte DataLen;
            public unsafe fixed byte Data[8];
            public unsafe fixed byte Reserved[3];
        }

        public struct VCI_CAN_STATUS
        {
            public byte ErrInterrupt;
            public byte regMode;
            public byte regStatus;
            public byte regALCapture;
            public byte regECCapture;
            public byte regEWLimit;
            public byte regRECounter;
            public byte regTECounter;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] Reserved;
        }

        public struct VCI_ERR_INFO
        {
            public UInt32 ErrCode;
            public byte Passive_ErrData1;
            public byte Passive_ErrData2;
            public byte Passive_ErrData3;
            public byte ArLost_ErrData;
        }

        public struct VCI_FILTER_RECORD
        {
            public uint ExtFrame;
            public uint Start;
            public uint End;
        }

        public struct VCI_INIT_CONFIG
        {
            public uint AccCode;
            public uint AccMask;
            public uint Reserved;
            public byte Filter;
            public byte Timing0;
            public byte Timing1;
            public byte Mode;
        }

        private static uint[] GCanBrTab = new uint[] { 0x060003, 0x060004, 0x060007, 0x1C0008, 0x1C0011, 0x160023, 0x1C002C, 0x1600B3, 0x1C00E0, 0x1C01C1 };

        /// <summary>
        /// Device type and index are static, so every instance shares them and each constructor
        /// call reassigns them for all instances.
        /// </summary>
        private static uint m_devind = 0;
        private static uint m_devtype = VCI_USBCAN2;
        private static uint m_canind = VCI_USBCAN2A;

        /// <summary>
        /// Public and handed out as this same object by ReadCan1, so callers see new channel 0
        /// frames appear as the read thread stores them.
        /// </summary>
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> canRecv = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();

        /// <summary>
        /// Channel 1 counterpart of canRecv, handed out by ReadCan2.
        /// </summary>
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> canRecv2 = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();

        /// <summary>
        /// Holds 1000 frames, matching the Len passed to VCI_Receive; each pass copies channel 0's
        /// frames out before channel 1's receive overwrites it.
        /// </summary>
        private VCI_CAN_OBJ[] m_recobj = new VCI_CAN_OBJ[1000];

        /// <summary>
        /// Marked volatile so the read thread sees the false written by CloseCan; the loop checks
        /// it only between passes.
        /// </summary>
        private volatile bool m_reading = false;

        /// <summary>
        /// Same body as SendCan1, marked Obsolete.
        /// </summary>
        [Obsolete]
        public unsafe int sendCan1(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
            obj.RemoteFlag = remoteFlag;
            obj.ExternFlag = externFlat;
            obj.ID = (uint)id;
            obj.DataLen = (byte)(data.Length);
            Marshal.Copy(data, 0, new IntPtr(obj.Data), data.Length);
            Hedingben.ToastText(string.Format("{0:X2}: {1}", id,
                string.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), $"can1Send:{id:x2}");
            DLog.Log($"can1Send:{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", "CanDebug");
            return (int)VCI_Transmit(m_devtype, m_devind, 0, ref obj, 1);
        }

        /// <summary>
        /// Sends one frame on channel 0 and returns VCI_Transmit's result cast to int. data must
        /// not be null and must hold at most 8 bytes, the size of the fixed Data buffer; its length
        /// becomes DataLen.
        /// </summary>
        public unsafe int SendCan1(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
            obj.RemoteFlag = remoteFlag;
            obj.ExternFlag = externFlat;
            obj.ID = (uint)id;
            obj.DataLen = (byte)(data.Length);
            // obj is a local struct, so the address of its fixed buffer can be taken for the copy
            // without pinning.
            Marshal.Copy(data, 0, new IntPtr(obj.Data), data.Length);
            // Example: id 0x201 with data {0x01, 0x02} formats as "201: 01 02", keyed
            // "can1Send:201", because X2 pads to two digits but never truncates.
            Hedingben.ToastText(string.Format("{0:X2}: {1}", id,
                string.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), $"can1Send:{id:x2}");
            DLog.Log($"can1Send:{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", "CanDebug");
            // The third argument 0 selects the first channel, and the trailing 1 is the frame
            // count.
            return (int)VCI_Transmit(m_devtype, m_devind, 0, ref obj, 1);
        }

        /// <summary>
        /// Same body as SendCan2, marked Obsolete.
        /// </summary>
        [Obsolete]
        public unsafe int sendCan2(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
            obj.RemoteFlag = remoteFlag;
            obj.ExternFlag = externFlat;
            obj.ID = (uint)id;
            obj.DataLen = (byte)(data.Length);
            Marshal.Copy(data, 0, new IntPtr(obj.Data), data.Length);
            Hedingben.ToastText(string.Format("{0:X2}: {1}", id,
                string.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), $"can2Send:{id:x2}");
            DLog.Log($"can2Send:{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", "CanDebug");
            return (int)VCI_Transmit(m_devtype, m_devind, 1, ref obj, 1);
        }

        /// <summary>
        /// Mirror of SendCan1 that transmits on channel index 1.
        /// </summary>
        public unsafe int SendCan2(int id, byte[] data, byte remoteFlag = 0, byte externFlat = 0)
        {
            VCI_CAN_OBJ obj = new VCI_CAN_OBJ();
            obj.RemoteFlag = remoteFlag;
            obj.ExternFlag = externFlat;
            obj.ID = (uint)id;
            obj.DataLen = (byte)(data.Length);
            Marshal.Copy(data, 0, new IntPtr(obj.Data), data.Length);
            Hedingben.ToastText(string.Format("{0:X2}: {1}", id,
                string.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), $"can2Send:{id:x2}");
            DLog.Log($"can2Send:{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", "CanDebug");
            return (int)VCI_Transmit(m_devtype, m_devind, 1, ref obj, 1);
        }

        /// <summary>
        /// Baud rates are in kbit/s and must be exact keys of the table below (e.g. 500 or 33.33f);
        /// any other value throws KeyNotFoundException, which the catch writes to the console,
        /// leaving the device open but no channel started.
        /// </summary>
        public ZLGCAN(float can1BaudRate, float can2BaudRate)
        {
            // Every failure below either returns early or reaches the catch, so the constructor
            // never throws; only console output shows whether both channels started.
            try
            {
                //通用USBCAN设备
                m_devtype = VCI_USBCAN2;
                m_devind = 0;

                // A zero result means the open failed; the thrown exception goes straight to the
                // catch below.
                if (VCI_OpenDevice(m_devtype, m_devind, 0) == 0)
                {
                    throw new Exception("ZLGCAN打开设备失败,请检查设备类型和设备索引号是否正确");
                }

                // Maps kbit/s to the Timing0 and Timing1 bytes, in that order. Lookups need the
                // exact float key, so 33.33f matches but 33.3f does not.
                Dictionary<float, byte[]> kvs = new Dictionary<float, byte[]>();
                kvs.Add(10, new byte[] { 0x31, 0x1c });
                kvs.Add(20, new byte[] { 0x18, 0x1c });
                kvs.Add(40, new byte[] { 0x87, 0xff });
                kvs.Add(50, new byte[] { 0x09, 0x1C});
                kvs.Add(80, new byte[] { 0x83, 0xff });
                kvs.Add(100, new byte[] { 0x04, 0x1c });
                kvs.Add(125, new byte[] { 0x03, 0x1c });
                kvs.Add(200, new byte[] { 0x81, 0xfa });
                kvs.Add(250, new byte[] { 0x01, 0x1c });
                kvs.Add(400, new byte[] { 0x80, 0xfa });
                kvs.Add(500, new byte[] { 0x00, 0x1c });
                kvs.Add(666, new byte[] { 0x80, 0xb6 });
                kvs.Add(800, new byte[] { 0x00, 0x16 });
                kvs.Add(1000, new byte[] { 0x00, 0x14 });
                kvs.Add(33.33f, new byte[] { 0x09, 0x6F });
                kvs.Add(66.66f, new byte[] { 0x04, 0x6F });
                kvs.Add(83.33f, new byte[] { 0x03, 0x6F });

                // Both channels get the same AccCode, AccMask, Filter and Mode values; only their
                // timing bytes can differ.
                VCI_INIT_CONFIG initConf = new VCI_INIT_CONFIG();
                initConf.AccCode = 0;
                initConf.AccMask = 0xFFFFFFFF;
                initConf.Timing0 = kvs[can1BaudRate][0];
                initConf.Timing1 = kvs[can1BaudRate][1];
                initConf.Filter = 0;
                initConf.Mode = 0;
                // A channel must be initialized before StartCAN. On failure the constructor
                // returns with the device still open and CANRead never started.
                if (VCI_InitCAN(m_devtype, m_devind, 0, ref initConf) != 1)
                {
                    Console.WriteLine("initialization can 1 failed");
                    return;
                }
                Console.WriteLine("init can1 ok...");
                if (VCI_StartCAN(m_devtype, m_devind, 0) != 1)
                {
                    Console.WriteLine("start can1 failed");
                    return;
                }
                
                // Channel 1 is configured only after channel 0 has started. An unknown
                // can2BaudRate therefore throws here, with channel 0 already running and no read
                // thread.
                VCI_INIT_CONFIG initConf2 = new VCI_INIT_CONFIG();
                initConf2.AccCode = 0;
                initConf2.AccMask = 0xFFFFFFFF;
                initConf2.Timing0 = kvs[can2BaudRate][0];
                initConf2.Timing1 = kvs[can2BaudRate][1];
                initConf2.Filter = 0;
                initConf2.Mode = 0;
                if (VCI_InitCAN(m_devtype, m_devind, 1, ref initConf2) != 1)
                {
                    Console.WriteLine("initialization can 2 failed");
                    return;
                }
                Console.WriteLine("init can2 ok...");
                if (VCI_StartCAN(m_devtype, m_devind, 1) != 1)
                {
                    Console.WriteLine("start can2 failed");
                    return;
                }

                Console.WriteLine("start can ok...");
                // Reached only when both channels started, so the read loop runs only on a fully
                // started device.
                CANRead();
            }
            catch(Exception e)
            {
                Console.WriteLine("ZLGCAN init failed: " + e);
            }
        }
        
        /// <summary>
        /// Stops the read loop and closes the device.
        /// </summary>
        public void CloseCan()
        {
            // The flag is cleared before closing, and the thread is not joined, so CloseCan
            // returns without waiting for the loop to finish its current pass.
            m_reading = false;
            VCI_CloseDevice(m_devtype, m_devind);
        }

        /// <summary>
        /// Returns the live dictionary, not a snapshot; its entries keep changing while the read
        /// thread runs.
        /// </summary>
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> ReadCan1()
        {
            return canRecv;
        }

        /// <summary>
        /// Channel 1 counterpart of ReadCan1.
        /// </summary>
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> ReadCan2()
        {
            return canRecv2;
        }

        /// <summary>
        /// Starts a background thread that loops until CloseCan is called. Both channels are read
        /// one after the other through the same buffer.
        /// </summary>
        public unsafe void CANRead()
        {
            // Set before the thread starts, so the loop condition holds on its first check.
            m_reading = true;
            // Started as a background thread, so it does not keep the process alive on exit.
            new Thread(() =>
            {
                Console.WriteLine("start can read...");
                while (m_reading)
                {
                    // Each pass sleeps 30 ms, then each VCI_Receive call may block for its
                    // WaitTime argument of 100.
                    Thread.Sleep(30);
                    // Frames are written into m_recobj from index 0, and l1 bounds the copy loop.
                    var l1 = VCI_Receive(m_devtype, m_devind, 0, ref m_recobj[0], 1000, 100);
                    for (var i = 0; i < l1; i++)
                    {
                        // p is a local copy of the frame, so the address of its fixed Data buffer
                        // can be taken directly.
                        var p = m_recobj[i];
                        byte[] data = new byte[8];
                        // All 8 bytes are copied whatever DataLen says, so every stored payload is
                        // exactly 8 bytes long.
                        Marshal.Copy(new IntPtr(p.Data), data, 0, 8);
                        // The timestamp is the local time of the copy, not the frame's TimeStamp
                        // field.
                        var d = new Tuple<byte[], DateTime>(data, DateTime.Now);
                        // Replaces the entry for a known ID or adds a new one, so only the newest
                        // frame per ID is kept and earlier frames with that ID are lost.
                        if (canRecv.ContainsKey(p.ID))
                            canRecv[p.ID] = d;
                        else
                            canRecv.TryAdd(p.ID, d);
                        // The toast key formats the ID with X8 but the log uses X2, so ID 0x181
                        // appears as can1Read:00000181 in one and can1Read:181 in the other.
                        Hedingben.ToastText(string.Join(" ", d.Item1.Select(p => $"{p:X2}")), $"can1Read:{p.ID:X8}");
                        DLog.Log($"can1Read:{p.ID:X2}: {string.Join(" ", d.Item1.Select(p => $"{p:X2}"))}", "CanDebug");
                    }

                    // Reuses m_recobj from index 0; channel 0's payloads were already copied into
                    // new byte arrays above.
                    var l2 = VCI_Receive(m_devtype, m_devind, 1, ref m_recobj[0], 1000, 100);
                    for (var i = 0; i < l2; i++)
                    {
                        var p = m_recobj[i];
                        byte[] data = new byte[8];
                        Marshal.Copy(new IntPtr(p.Data), data, 0, 8);
                        var d = new Tuple<byte[], DateTime>(data, DateTime.Now);
                        // Same keep-newest update as channel 0, stored in canRecv2.
                        if (canRecv2.ContainsKey(p.ID))
                            canRecv2[p.ID] = d;
                        else
                            canRecv2.TryAdd(p.ID, d);
                        Hedingben.ToastText(string.Join(" ", d.Item1.Select(p => $"{p:X2}")), $"can2Read:{p.ID:X8}");
                        DLog.Log($"can2Read:{p.ID:X2}: {string.Join(" ", d.Item1.Select(p => $"{p:X2}"))}", "CanDebug");
                    }
                }
            }) { IsBackground = true }.Start();
        }


    }
}
