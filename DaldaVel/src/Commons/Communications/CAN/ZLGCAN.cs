/*
 * Drives a two-channel CAN adapter through a native library. The constructor opens device index 0
 * of type 4, sets timing for both channels from a baud-rate table and starts them, then launches a
 * background reader. The reader polls both channels and keeps only the latest 8-byte payload and
 * local arrival time per frame ID in canRecv and canRecv2, which ReadCan1 and ReadCan2 hand out
 * directly. The send methods build one frame and transmit it on channel index 0 or 1. Device type
 * and index are static, so all instances share them; CloseCan stops the reader before closing the
 * device.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using Foundation;

namespace DaldaVel.Commons.Communications.CAN
{
    /// <summary>
    /// ZLG ZCAN_USBCAN2适配器通讯类
    /// </summary>
    public class ZLGCAN
    {
        #region 常量及结构
        #region 设备类型
        /// <summary>
        /// Device-type codes for the DeviceType argument of the native calls; the constructor sets
        /// m_devtype to 4, the value shared by VCI_USBCAN2 and VCI_USBCAN2A.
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
        private const int VCI_CANETUDP = 12; //2010年新增
        private const int VCI_CANETE = 12; //同VCI_CANETUDP
        private const int VCI_DNP9810 = 13;
        private const int VCI_PCI9840 = 14; //2009年新增
        private const int VCI_PC104CAN2 = 15;
        private const int VCI_PCI9820I = 16; //2009年新增
        private const int VCI_CANETTCP = 17; //2010年新增
        private const int VCI_PEC9920 = 18; //2010年新增
        private const int VCI_PCI5010U = 19; //2011年新增
        private const int VCI_USBCAN_E_U = 20; //2011年新增
        private const int VCI_USBCAN_2E_U = 21; //2011年新增
        private const int VCI_PCI5020U = 22; //2012年新增
        private const int VCI_EG20T_CAN = 23; //2013年新增
        #endregion

        #region  返回状态,错误码
        /// <summary>
        /// The constructor compares VCI_InitCAN results with this value; VCI_StartCAN results are
        /// compared with the literal 1, which is the same value.
        /// </summary>
        private const UInt32 STATUS_OK = 1;
        #endregion

        #region 波特率
        private static uint[] GCanBrTab = new uint[]
        {
                0x060003, 0x060004, 0x060007  //1Mbps 800Kbps 500Kbps
                ,0x1C0008,0x1C0011,0x160023  //250Kbps 200Kbps 125Kbps
                ,0x1C002C,0x1600B3,0x1C00E0
                ,0x1C01C1
        };
        #endregion

        #region 传参
        /// <summary>
        /// Static, so every ZLGCAN instance shares one device type and index; each constructor call
        /// rewrites them to 4 and 0, and all send, receive and close calls read them.
        /// </summary>
        private static UInt32 m_devind = 0;
        private static UInt32 m_devtype = 4;
        #endregion

        /// <summary>
        /// Sequential layout keeps the fields in declared order for the native InitCAN call; the
        /// constructor fills AccCode, AccMask, Timing0, Timing1, Filter and Mode and leaves
        /// Reserved at 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct VCI_INIT_CONFIG  //对应 VCI_INIT_CONFIG 结构体
        {
            public UInt32 AccCode;
            public UInt32 AccMask;
            public UInt32 Reserved;
            public byte Filter;
            public byte Timing0;
            public byte Timing1;
            public byte Mode;
        }

        /// <summary>
        /// The ByValArray fields are marshaled inline with fixed lengths of 20, 40 and 8 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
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
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] //保留字段
            public byte[] Reserved;
        }

        /// <summary>
        /// Only unmanaged fields and fixed buffers, so the struct is blittable: senders take the
        /// address of Data directly, and an array of these structs can be filled in place by
        /// VCI_Receive. Data holds at most 8 payload bytes and DataLen says how many are valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct VCI_CAN_OBJ  //对应 VCI_CAN_OBJ 结构体
        {
            public uint ID;
            public uint TimeStamp;
            public byte TimeFlag;
            public byte SendType;
            public byte RemoteFlag;
            public byte ExternFlag;
            public byte DataLen;
            public fixed byte Data[8];
            public fixed byte Reserved[3];
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct VCI_ERR_INFO  //对应 ZCAN_ERR_MSG 结构体
        {
            public UInt32 ErrCode;  //only remain bus error
            public byte Passive_ErrData1;// SJA1000 error code group1
            public byte Passive_ErrData2;// SJA1000 error code group2
            public byte Passive_ErrData3;// SJA1000 error code group3
            public byte ArLost_ErrData;// SJA1000 error code group4
        }

        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct VCI_CAN_STATUS  //对应 ZCAN_CHANNEL_CAN_STATUS_T 结构体
        {
            public byte ErrInterrupt;
            public byte regMode;
            public byte regStatus;
            public byte regALCapture;
            public byte regECCapture;
            public byte regEWLimit;
            public byte regRECounter;
            public byte regTECounter;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] //保留字段
            public byte[] Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct VCI_FILTER_RECORD  //对应 VCI_FILTER_RECORD 结构体
        {
            public UInt32 ExtFrame;
            public UInt32 Start;
            public UInt32 End;
        }

        /*定时发送数据*/
        [StructLayout(LayoutKind.Sequential)]
        public struct VCI_AUTO_SEND_OBJ
        {
            public byte Enable;
            public byte Index;
            public uint Interval;
            /// <summary>
            /// The frame is embedded by value, so its fixed Data buffer is part of this struct's
            /// own layout.
            /// </summary>
            public ZLGCAN.VCI_CAN_OBJ obj;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CHGDESIPANDPORT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public byte[] szpwd;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] szdesip;
            public int desport;

            /// <summary>
            /// 初始化用于修改设备目的IP和目的端口的结构体
            /// </summary>
            public void Init()
            {
                // Allocates 10 and 20 bytes, the values of VCI_ISA5420 and VCI_USBCAN_E_U, which
                // match the SizeConst of szpwd and szdesip.
                szpwd = new byte[VCI_ISA5420];
                szdesip = new byte[VCI_USBCAN_E_U];
            }
        }

        #endregion

        #region 动态库导入
        /// <summary>
        /// 打开设备
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="Reserved"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_OpenDevice(uint DeviceType, uint DeviceInd, uint Reserved);

        /// <summary>
        /// 关闭设备
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_CloseDevice(uint DeviceType, uint DeviceInd);

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pInitConfig"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern UInt32 VCI_InitCAN(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_INIT_CONFIG pInitConfig);

        /// <summary>
        /// 读取设备信息
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="pInfo"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_ReadBoardInfo(uint DeviceType, uint DeviceInd, ref VCI_BOARD_INFO pInfo);

        /// <summary>
        /// 获取缓冲区数据长度
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_GetReceiveNum(uint DeviceType, uint DeviceInd, uint CANInd);

        /// <summary>
        /// 清除缓冲区
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_ClearBuffer(uint DeviceType, uint DeviceInd, uint CANInd);

        /// <summary>
        /// 启动CAN
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_StartCAN(uint DeviceType, uint DeviceInd, uint CANInd);

        /// <summary>
        /// 复位CAN
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern uint VCI_ResetCAN(uint DeviceType, uint DeviceInd, uint CANInd);

        /// <summary>
        /// 发送1帧数据
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pSend"></param>
        /// <param name="Len"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern UInt32 VCI_Transmit(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_OBJ pSend, UInt32 Len);

        /// <summary>
        /// 接收数据
        /// </summary>
        /// <param name="DeviceType"></param>
        /// <param name="DeviceInd"></param>
        /// <param name="CANInd"></param>
        /// <param name="pReceive"></param>
        /// <param name="Len"></param>
        /// <param name="WaitTime"></param>
        /// <returns></returns>
        [DllImport("controlcan.dll")]
        static extern UInt32 VCI_Receive(UInt32 DeviceType, UInt32 DeviceInd, UInt32 CANInd, ref VCI_CAN_OBJ pReceive, UInt32 Len, Int32 WaitTime);
        #endregion

        #region CAN 发送/接收 函数
        /// <summary>
        /// 发送CAN1 数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="remoteFlag"></param>
        /// <param name="externFlat"></param>
        /// <returns></returns>
        public unsafe int sendCan1(int id, byte[] data, byte remoteFlag = (byte)0, byte externFlat = (byte)0)
        {
            // Starting from default leaves TimeStamp, TimeFlag, SendType and Reserved at 0; only
            // the flags, ID, length and payload are set.
            VCI_CAN_OBJ vci_can_obj = default(VCI_CAN_OBJ);
            vci_can_obj.RemoteFlag = remoteFlag;
            vci_can_obj.ExternFlag = externFlat;
            vci_can_obj.ID = ((uint)id);
            vci_can_obj.DataLen = ((byte)data.Length);
            // Copies the payload into the 8-byte fixed buffer; the caller must pass at most 8
            // bytes, since data.Length sets both the copy size and DataLen. The fixed field's
            // address can be taken without a fixed statement because vci_can_obj is a local.
            Marshal.Copy(data, 0, (IntPtr)((void*)vci_can_obj.Data), data.Length);

            // Logs the frame as hex text: id 0x1A with data {0x01,0x02} gives "1A: 01 02" under
            // the key "can1Send:1a", whose x2 format is lowercase.
            Chronicle.Toast(
                $@"{id:X2}: {
                        string.Join(" ", data.Select(p => $"{p:X2}"))}"
                , $"can1Send:{id:x2}");
            // Channel index 0 is CAN1 and the frame count is 1; the native return value is passed
            // back cast to int.
            return (int)VCI_Transmit(m_devtype, m_devind, (uint)0, ref vci_can_obj, (uint)1);
        }
        /// <summary>
        /// 发送CAN1 数据
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="remoteFlag"></param>
        /// <param name="externFlat"></param>
        /// <returns></returns>
        public unsafe int SendCan1(int id, byte[] data, byte remoteFlag = (byte)0, byte externFlat = (byte)0)
        {
            // Builds and sends the frame exactly as sendCan1 does, on channel index 0 with the
            // same log key.
            VCI_CAN_OBJ vci_can_obj = default(VCI_CAN_OBJ);
            vci_can_obj.RemoteFlag = remoteFlag;
            vci_can_obj.ExternFlag = externFlat;
            vci_can_obj.ID = ((uint)id);
            vci_can_obj.DataLen = ((byte)data.Length);
            Marshal.Copy(data, 0, (IntPtr)((void*)vci_can_obj.Data), data.Length);
            Chronicle.Toast(
                $@"{id:X2}: {
                        string.Join(" ", data.Select(p => $"{p:X2}"))}"
                , $"can1Send:{id:x2}");

            return (int)VCI_Transmit(m_devtype, m_devind, (uint)0, ref vci_can_obj, (uint)1);
        }

        /// <summary>
        /// 发送CAN2
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="remoteFlag"></param>
        /// <param name="externFlat"></param>
        /// <returns></returns>
        public unsafe int sendCan2(int id, byte[] data, byte remoteFlag = (byte)0, byte externFlat = (byte)0)
        {
            // Same frame construction as sendCan1, but logs under "can2Send:" and transmits on
            // channel index 1.
            VCI_CAN_OBJ vci_can_obj = default(VCI_CAN_OBJ);
            vci_can_obj.RemoteFlag = remoteFlag;
            vci_can_obj.ExternFlag = externFlat;
            vci_can_obj.ID = ((uint)id);
            vci_can_obj.DataLen = ((byte)data.Length);
            Marshal.Copy(data, 0, (IntPtr)((void*)vci_can_obj.Data), data.Length);
            Chronicle.Toast(
                $@"{id:X2}: {
                        string.Join(" ", data.Select(p => $"{p:X2}"))}"
                , $"can2Send:{id:x2}");

            return (int)VCI_Transmit(m_devtype, m_devind, (uint)1, ref vci_can_obj, (uint)1);
        }
        /// <summary>
        /// 发送CAN2
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        /// <param name="remoteFlag"></param>
        /// <param name="externFlat"></param>
        /// <returns></returns>
        public unsafe int SendCan2(int id, byte[] data, byte remoteFlag = (byte)0, byte externFlat = (byte)0)
        {
            // Identical to sendCan2: channel index 1, one frame, log key prefix "can2Send:".
            VCI_CAN_OBJ vci_can_obj = default(VCI_CAN_OBJ);
            vci_can_obj.RemoteFlag = remoteFlag;
            vci_can_obj.ExternFlag = externFlat;
            vci_can_obj.ID = ((uint)id);
            vci_can_obj.DataLen = ((byte)data.Length);
            Marshal.Copy(data, 0, (IntPtr)((void*)vci_can_obj.Data), data.Length);
            Chronicle.Toast(
                $@"{id:X2}: {
                        string.Join(" ", data.Select(p => $"{p:X2}"))}"
                , $"can2Send:{id:x2}");

            return (int)VCI_Transmit(m_devtype, m_devind, (uint)1, ref vci_can_obj, (uint)1);
        }


        /// <summary>
        /// Latest frame per CAN ID, from channel 0 into canRecv and from channel 1 into canRecv2.
        /// The reader thread replaces an ID's entry with each new frame, storing its 8 data bytes
        /// and the local time it was copied, so older frames for the same ID are lost.
        /// </summary>
        public ConcurrentDictionary<UInt32, Tuple<byte[], DateTime>> canRecv = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();
        public ConcurrentDictionary<UInt32, Tuple<byte[], DateTime>> canRecv2 = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();

        /// <summary>
        /// 接收数据缓冲区
        /// </summary>
        private ZLGCAN.VCI_CAN_OBJ[] m_recobj = new ZLGCAN.VCI_CAN_OBJ[1000];
        #endregion

        #region 构造函数
        /// <summary>
        /// Each baud rate must equal one of the float keys in baudrateDict exactly; any other
        /// value, or a failure to open the device, ends in the catch below with the reader never
        /// started.
        /// </summary>
        public ZLGCAN(float can1BaudRate, float can2BaudRate)
        {
            try
            {
                // Resets the shared static device settings, overwriting whatever another instance
                // had set.
                m_devtype = 4;
                m_devind = 0;
                // The adapter treats a return of 0 as failure. The throw below is caught by the
                // catch at the end, which writes it to the console, so the constructor returns
                // normally and callers get an instance whether or not the device opened.
                if (VCI_OpenDevice(m_devtype, m_devind, 0) == 0)//打开设备
                {
                    throw new Exception("ZLGCAN打开设备失败,请检查设备类型和设备索引号是否正确");
                }

                // Maps a baud-rate key to the Timing0 and Timing1 bytes for a channel. Float keys
                // match exactly, so 33.33f finds an entry but 33.3f throws KeyNotFoundException.
                Dictionary<float, byte[]> baudrateDict = new Dictionary<float, byte[]> {
                    {10f, new byte[]{0x31, 0x1c}},
                    {20, new byte[]{0x18, 0x1c}},
                    {40, new byte[]{ 0x87, 0xff}},
                    {50, new byte[]{ 0x09, 0x1c}},
                    {80, new byte[]{ 0x83, 0xff}},
                    {100, new byte[]{ 0x04, 0x1c}},
                    {125, new byte[]{ 0x03, 0x1c}},
                    {200, new byte[]{ 0x81, 0xfa}},
                    {250, new byte[]{ 0x01, 0x1c}},
                    {400, new byte[]{ 0x80, 0xfa}},
                    {500, new byte[]{ 0x00, 0x1c}},
                    {666, new byte[]{ 0x80, 0xb6}},
                    {800, new byte[]{ 0x00, 0x16}},
                    {1000, new byte[]{ 0x00, 0x14}},
                    {33.33f, new byte[]{ 0x09, 0x6f}},
                    {66.66f, new byte[]{ 0x04, 0x6f}},
                    {83.33f, new byte[]{ 0x03, 0x6f}},
                };
                // One config struct serves both channels; every field used is reassigned before
                // each VCI_InitCAN call, so nothing carries over from CAN1 to CAN2.
                VCI_INIT_CONFIG config = default(VCI_INIT_CONFIG);

                #region 初始化 CAN1

                // AccCode 0 with every AccMask bit set, plus Filter and Mode 0, are used
                // identically for both channels; only the timing bytes differ.
                config.AccCode = 0;
                config.AccMask = 0xFFFFFFFF;
                config.Timing0 = baudrateDict[can1BaudRate][0];
                config.Timing1 = baudrateDict[can1BaudRate][1];
                config.Filter = 0;
                config.Mode = 0;

                // On failure the constructor returns early without starting CAN2 or the reader, so
                // both receive dictionaries stay empty.
                if (VCI_InitCAN(m_devtype, m_devind, 0, ref config) != STATUS_OK)
                {
                    Console.WriteLine("initialization can 1 failed");
                    return;
                }
                else
                {
                    Console.WriteLine("init can1 ok...");
                }
                // A start failure also returns early, leaving the reader thread unstarted.
                if (VCI_StartCAN(m_devtype, m_devind, 0) != 1)
                {
                    Console.WriteLine("start can1 failed");
                    return;
                }
                #endregion

                #region 初始化 CAN2

                config.AccCode = 0;
                config.AccMask = 0xFFFFFFFF;
                config.Timing0 = baudrateDict[can2BaudRate][0];
                config.Timing1 = baudrateDict[can2BaudRate][1];
                config.Filter = 0;
                config.Mode = 0;

                // Channel index 1, with the same early return on failure as CAN1; by this point
                // CAN1 is already running.
                if (VCI_InitCAN(m_devtype, m_devind, 1, ref config) != STATUS_OK)
                {
                    Console.WriteLine("initialization can 2 failed");
                    return;
                }
                else
                {
                    Console.WriteLine("init can2 ok...");
                }
                if (VCI_StartCAN(m_devtype, m_devind, 1) != 1)
                {
                    Console.WriteLine("start can2 failed");
                    return;
                }
                #endregion


                Console.WriteLine("start can ok...");
                // Only reached after both channels initialise and start; the reader then polls
                // channels 0 and 1 until CloseCan.
                CANRead();
            }
            catch (Exception e)
            {
                // Catches the open failure thrown above, a missing baud-rate key, and runtime
                // errors such as DllNotFoundException when the native library cannot be loaded,
                // and only logs them.
                Console.WriteLine("ZLGCAN init failed: " + e);
            }
        }

        #endregion

        #region 关闭CAN
        /// <summary>
        /// 关闭CAN
        /// </summary>
        public void CloseCan()
        {
            // Clears the flag first, then waits for the reader to finish its current pass, so no
            // VCI_Receive call runs after VCI_CloseDevice. m_readThread is null if the reader
            // never started, and ?. then skips the wait.
            m_reading = false;
            m_readThread?.Join();
            VCI_CloseDevice(m_devtype, m_devind);
        }
        #endregion

        /// <summary>
        /// volatile makes the reader thread see CloseCan's write of false on its next loop check.
        /// </summary>
        private volatile bool m_reading;
        private Thread m_readThread;

        /// <summary>
        /// Returns the live dictionary the reader thread writes into, not a snapshot; entries can
        /// change while the caller reads them, which ConcurrentDictionary permits.
        /// </summary>
        public ConcurrentDictionary<UInt32, Tuple<byte[], DateTime>> ReadCan1()
        {
            return this.canRecv;
        }
        public ConcurrentDictionary<UInt32, Tuple<byte[], DateTime>> ReadCan2()
        {
            return this.canRecv2;
        }

        #region CAN 接收
        /// <summary>
        /// 接收数据
        /// </summary>
        public unsafe void CANRead()
        {
            // Each call creates a new thread; m_readThread keeps only the latest, and that is the
            // one CloseCan waits for.
            Thread readThread = new Thread(() =>
            {
                Console.WriteLine("start can read...");
                // This loop runs until CloseCan clears m_reading. The thread is a background
                // thread, so it does not keep the process alive.
                while (m_reading)
                {
                    // Pauses between passes; each pass then polls CAN1 and CAN2 in turn with
                    // VCI_Receive, passing 1000 as the buffer length and 100 as the wait time.
                    Thread.Sleep(30);
                    // CAN 1
                    var len = VCI_Receive(m_devtype, m_devind, 0, ref m_recobj[0], 1000, 100);
                    // len is the number of frames VCI_Receive wrote; passing m_recobj[0] by ref
                    // hands the native code the start of the 1000-element array, so frames fill
                    // consecutive elements.
                    for (int i = 0; i < len; i++)
                    {
                        // Copies the struct out of the array, so the fixed Data buffer is read
                        // from this local copy.
                        var obj = m_recobj[i];
                        byte[] data = new byte[8];
                        // DataLen is not consulted; every stored payload is 8 bytes long.
                        Marshal.Copy((IntPtr)((void*)obj.Data), data, 0, 8);
                        // DateTime.Now is the host time when the frame was copied, not the
                        // adapter's TimeStamp field.
                        var entry = Tuple.Create(data, DateTime.Now);

                        // Overwrites an existing ID's entry or adds a new one, so each ID maps to
                        // its most recent frame.
                        if (canRecv.ContainsKey(obj.ID)) canRecv[obj.ID] = entry;
                        else canRecv.TryAdd(obj.ID, entry);

                        // Logs the payload under a key with the ID as 8 uppercase hex digits, e.g.
                        // ID 0x201 gives "can1Read:00000201".
                        Chronicle.Toast(
                            string.Join(" ", entry.Item1.Select(p => $"{p:X2}"))
                            , $"can1Read:{obj.ID:X8}");

                    }

                    // CAN 2
                    var len2 = VCI_Receive(m_devtype, m_devind, 1, ref m_recobj[0], 1000, 100);
                    // Reuses m_recobj for channel 1; the CAN1 frames were already copied out
                    // above, so overwriting them loses nothing.
                    for (int i = 0; i < len2; i++)
                    {
                        var obj = m_recobj[i];
                        byte[] data = new byte[8];
                        Marshal.Copy((IntPtr)((void*)obj.Data), data, 0, 8);
                        var entry = Tuple.Create(data, DateTime.Now);

                        // Same latest-per-ID update as channel 0, into canRecv2.
                        if (canRecv2.ContainsKey(obj.ID)) canRecv2[obj.ID] = entry;
                        else canRecv2.TryAdd(obj.ID, entry);

                        Chronicle.Toast(
                            string.Join(" ", entry.Item1.Select(p => $"{p:X2}"))
                            , $"can2Read:{obj.ID:X8}");

                    }
                }
            });
            readThread.IsBackground = true;
            // Set before Start so the loop's first check sees true; setting it after Start could
            // let the thread exit at once.
            m_reading = true;
            m_readThread = readThread;
            readThread.Start();
        }
        #endregion
    }
}
