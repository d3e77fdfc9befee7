/*
 * Drives a two-channel USB CAN adapter through the native CanCmd.dll functions declared in CanCmd.
 * The constructor opens the device and starts channel 0 and then channel 1, using bit-timing bytes
 * looked up from the requested rates. Only when both starts succeed does it launch the polling
 * thread in CANRead. That thread calls Read and Read2 every 30 ms; each drains the driver's
 * receive buffer for its channel and keeps the latest data frame per identifier in canRecv or
 * canRecv2. SendCan1 and SendCan2 copy a payload into a CAN_DataFrame and send it on channel 0 or
 * 1. The device handle and channel numbers are static, so all instances share them.
 */
using FundamentalLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaldaVel.Commons.Communications.CAN
{
    /// <summary>
    /// A failed channel start is reported through bCanCreateFail and console output instead of an
    /// exception.
    /// </summary>
    public class LAIKECAN
    {
        /// <summary>
        /// Device index; the constructor overwrites the initial 1 with 0.
        /// </summary>
        private static uint m_devind = 1;//device index
        /// <summary>
        /// Channel numbers used by Read and Read2. The send methods use m_dwChannel and
        /// m_dwChannel2, which hold the same values, 0 and 1.
        /// </summary>
        private static uint m_canind = 0;
        private static uint m_canind2 = 1;
        /// <summary>
        /// Device type passed to CAN_DeviceOpen; 2 equals both LCUSB_132B and LCMiniPcie_432 in
        /// CanCmd.
        /// </summary>
        private static uint m_devtype = 2;
        /// <summary>
        /// Handle returned by CAN_DeviceOpen and passed to every later driver call.
        /// </summary>
        private static uint m_DeviceHandle = 0;
        private static uint m_dwChannel = 0;
        private static uint m_dwChannel2 = 1;

        private static uint con_maxlen = 50;
        //canio workaround
        public bool bCanCreateFail = false;


        /*****************CAN_DataFrame*****************/
        [StructLayout(LayoutKind.Sequential)]
        public unsafe struct CAN_DataFrame
        {
            /// <summary>
            /// Sequential layout with a fixed 8-byte buffer gives the struct a fixed size. This
            /// lets it be passed by ref to CAN_ChannelSend and stepped through in the receive
            /// buffer, so field order must match the driver's frame structure. Under this layout it
            /// is 20 bytes, with uID at offset 8 and arryData at offset 12.
            /// </summary>
            public uint uTimeFlag;         //time stamp
            public byte nSendType;         //sentTypw
            public byte bRemoteFlag;       //if remote frame
            public byte bExternFlag;       //if extended frame
            public byte nDataLen;             //the number of data
            public uint uID;               //frame ID
            public fixed byte arryData[8];//data array，最大为8字节，即8个无符号字符
        };

        /// <summary>
        /// Latest data frame and local receive time per identifier for channel 0; canRecv2 holds
        /// the same for channel 1. Remote frames are never stored.
        /// </summary>
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> canRecv = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> canRecv2 = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();

        /// <summary>
        /// data must hold at most 8 bytes, the size of arryData, because the copy writes
        /// data.Length bytes into it. nSendType and uTimeFlag stay 0. Returns CAN_ChannelSend's
        /// result cast to int: 1 when the one frame is sent, while the documented failure value
        /// 0xFFFFFFFF becomes -1.
        /// </summary>
        public int SendCan1(int id, byte[] data,
            byte remoteFlag = 0, byte externFlag = 0)
        {
            CAN_DataFrame sendobj = new CAN_DataFrame
            {
                bRemoteFlag = remoteFlag, //0:數據幀，1:遠程幀
                bExternFlag = externFlag,     //0:11位ID，1:29位ID
                uID = (UInt32)id,
                nDataLen = (byte)data.Length,
            };
            unsafe
            {
                // The fixed buffer belongs to a local struct variable, so its address is taken
                // directly without a fixed statement.
                Marshal.Copy(data, 0, (IntPtr)sendobj.arryData, data.Length);
            }
            // The payload is shown in hex through Hedingben.ToastText and DLog.Log before the
            // send, so it appears even when the send fails.
            Hedingben.ToastText(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), String.Format("can1Send:{0:x2}", id));
            DLog.Log(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0: X2}", p)))), String.Format("can1Send:{0:x2}", id));
            // Sends exactly one frame, Len 1, on channel m_dwChannel (0).
            uint dwRel = CanCmd.CAN_ChannelSend((UInt32)m_DeviceHandle,
                (UInt32)m_dwChannel,
                ref sendobj, 1);
            return (int)dwRel;
        }

        /// <summary>
        /// Works like SendCan1 but sends on channel m_dwChannel2 (1) and tags its output can2Send.
        /// </summary>
        public int SendCan2(int id, byte[] data,
            byte remoteFlag = 0, byte externFlag = 0)
        {
            CAN_DataFrame sendobj = new CAN_DataFrame
            {
                bRemoteFlag = remoteFlag, //0:數據幀，1:遠程幀
                bExternFlag = externFlag,     //0:11位ID，1:29位ID
                uID = (UInt32)id,
                nDataLen = (byte)data.Length,
            };
            unsafe
            {
                Marshal.Copy(data, 0, (IntPtr)sendobj.arryData, data.Length);
            }
            Hedingben.ToastText(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0:X2}", p)))), String.Format("can2Send:{0:x2}", id));
            DLog.Log(String.Format("{0:X2}: {1}", id, String.Join(" ", data.Select(p => string.Format("{0: X2}", p)))), String.Format("can2Send:{0:x2}", id));
            uint dwRel = CanCmd.CAN_ChannelSend((UInt32)m_DeviceHandle,
                (UInt32)m_dwChannel2,
                ref sendobj, 1);
            return (int)dwRel;
        }
#pragma warning restore 162
        /*****************CAN_DataFrame*****************/

        public LAIKECAN(float can1BaudRate, float can2BaudRate)
        {
            m_devtype = 2; //設備類型--USBCAN，指示需要打開的設備類型
            m_devind = 0;//設備索引號--0，當只有1個USBCAN設備時，索引號為0。在PC上再插入1個USBCAN設備時，索引號為1。索引順序和插入順序有關。
            m_canind = 0;//CAN通道索引--0，指示打開的哪路CAN通道，CAN0指定為0，CAN1指定為1
            char c = '0'; ;
            // Stores the handle returned by this first open call for all later calls.
            m_DeviceHandle = CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref c);
            // Construction stops with an exception when this open call returns 0, before any
            // channel is started.
            if (CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref c) == 0u)
            {
                throw new Exception("CAN打开设备失败,请检查设备类型和设备索引号是否正确");
            }

            // Bit-timing byte pairs (BTR0, BTR1) keyed by the rate passed to the constructor, e.g.
            // 125 picks 0x03 and 0x1C. A rate missing from the table makes the lookup throw
            // KeyNotFoundException; for can2BaudRate this happens only once channel 0 has started.
            Dictionary<float, byte[]> baudList = new Dictionary<float, byte[]>() {
                {5,   new byte[]{(byte)0xBF,(byte)0xFF} },
                {10,  new byte[]{(byte)0x31,(byte)0x1C} },
                {20,  new byte[]{(byte)0x18,(byte)0x1C} },
                {50,  new byte[]{(byte)0x09,(byte)0x1C} },
                {100, new byte[]{(byte)0x04,(byte)0x1C} },
                {125, new byte[]{(byte)0x03,(byte)0x1C} },
                {250, new byte[]{(byte)0x01,(byte)0x1C} },
                {500, new byte[]{(byte)0x00,(byte)0x1C} },
                {800, new byte[]{(byte)0x00,(byte)0x16} },
                {1000, new byte[]{(byte)0x00,(byte)0x14} },
            };

            // An acceptance mask of all ones with nFilter 0 lets every identifier through. dwBtr2,
            // dwBtr3 and dwReserved stay 0.
            CAN_InitConfig init_config = new CAN_InitConfig
            {
                dwAccCode = 0,
                dwAccMask = 0xffffffff,
                dwBtr0 = baudList[can1BaudRate][0],
                dwBtr1 = baudList[can1BaudRate][1],
                nFilter = 0,
                nBtrType = 1,
                bMode = 0
            };

            // Any result other than 1 (CAN_RESULT_OK) counts as failure. Channel 1 is then not
            // started and no polling thread runs.
            if (CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel, ref init_config) != 1u)
            {
                Console.WriteLine("initialization failed");
                bCanCreateFail = true;
                // These diagnostic lines call open and start again and print the results, so the
                // driver receives these calls a second time.
                Console.WriteLine("DeviceHandle:" + CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref c));
                Console.WriteLine("channelStart:" + CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel, ref init_config));
            }
            else
            {
                Console.WriteLine("init can1 ok...");
                bCanCreateFail = false;
                // Channel 1 gets its own rate lookup and is reached only after channel 0 has
                // started.
                CAN_InitConfig init_config2 = new CAN_InitConfig
                {
                    dwAccCode = 0,
                    dwAccMask = 0xffffffff,
                    dwBtr0 = baudList[can2BaudRate][0],
                    dwBtr1 = baudList[can2BaudRate][1],
                    nFilter = 0,
                    nBtrType = 1,
                    bMode = 0
                };

                if (CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel2, ref init_config2) != 1u)
                {
                    Console.WriteLine("initialization failed");
                    bCanCreateFail = true;
                    Console.WriteLine("DeviceHandle:" + CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref c));
                    Console.WriteLine("channelStart:" + CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel2, ref init_config2));
                }
                else
                {
                    Console.WriteLine("init can2 ok...");
                    bCanCreateFail = false;
                    Console.WriteLine("start can ok...");
                    // Polling starts only when both channels started; on any failure canRecv and
                    // canRecv2 stay empty.
                    CANRead();
                }
            }
        }

        /// <summary>
        /// The thread is a background thread, so it does not keep the process alive. Calling this
        /// method again adds another poller on the same channels.
        /// </summary>
        public void CANRead()
        {
            new Thread(new ThreadStart(() =>
            {
                while(true)
                {
                    // Each cycle waits 30 ms first, then drains channel 0 and then channel 1.
                    Thread.Sleep(30);
                    try
                    {
                        Read();
                        Read2();
                        // Each cycle that finishes without an exception sets bCanCreateFail to
                        // false.
                        bCanCreateFail = false;
                    }
                    catch (Exception e)
                    {
                        // An exception from Read skips Read2 for that cycle, and the loop keeps
                        // running.
                        Console.WriteLine("Can读取数据错误"+e.ToString());
                    }
                }

            })) { IsBackground = true }.Start();
        }

        private CAN_DataFrame[] m_recobj = new CAN_DataFrame[1000];
        private IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAN_DataFrame)) * (int)con_maxlen);

        /// <summary>
        /// Handles channel 0 (m_canind). It asks how many frames are waiting, reads up to 1000 of
        /// them into a temporary unmanaged buffer, and records each data frame in canRecv.
        /// </summary>
        private void Read()
        {
            uint dwRel;
            dwRel = CanCmd.CAN_GetReceiveCount(m_DeviceHandle, m_canind);
            // When nothing is waiting, no buffer is allocated and the dictionary is left
            // unchanged.
            if (dwRel == 0) return;
            uint canLen = 1000;
            // The buffer has room for 1000 frames and is released by FreeHGlobal at the end of the
            // method.
            IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAN_DataFrame)) * (int)canLen);
            // Passes the 1000-frame limit and a wait time of 100 to the driver; dwRel becomes the
            // number of frames read.
            dwRel = CanCmd.CAN_ChannelReceive((UInt32)m_DeviceHandle, m_canind, pt, (UInt32)canLen, 100);
            // When no frames are read, CAN_GetErrorInfo is called for this channel instead of
            // running the loop.
            if (0 == dwRel)
            {
                CAN_ErrorInformation temp = new CAN_ErrorInformation();
                var resultId = CanCmd.CAN_GetErrorInfo(m_DeviceHandle, m_canind, ref temp);
                if (resultId == 1u)
                {
                }
                else
                {
                }
            }
            else
            {
                // Both bounds are checked because a non-zero dwRel can exceed the buffer, e.g. the
                // documented failure value 0xFFFFFFFF. The canLen bound stops the loop at 1000
                // frames, the buffer's capacity.
                for (uint i = 0; i < dwRel && i < canLen; i++)
                {
                    unsafe
                    {
                        // Frame i starts i struct sizes past the buffer start, e.g. with the
                        // 20-byte struct, frame 2 begins at offset 40.
                        IntPtr temp = (IntPtr)((Int64)pt + i * Marshal.SizeOf(typeof(CAN_DataFrame)));
                        CAN_DataFrame recobj = (CAN_DataFrame)Marshal.PtrToStructure(temp, typeof(CAN_DataFrame));
                        // Only data frames (bRemoteFlag 0) are stored; remote frames are skipped.
                        if (recobj.bRemoteFlag == 0)
                        {
                            byte[] data = new byte[8];
                            // All 8 bytes are copied whatever nDataLen says, so stored arrays are
                            // always 8 bytes long.
                            Marshal.Copy((IntPtr)recobj.arryData, data, 0, 8);
                            var t = Tuple.Create(data, DateTime.Now);
                            // Either branch leaves the dictionary holding this frame, replacing
                            // any older entry for the same identifier.
                            if (canRecv.ContainsKey((UInt32)recobj.uID))
                                canRecv[(UInt32)recobj.uID] = t;
                            else
                                canRecv.TryAdd((UInt32)recobj.uID, t);
                            Hedingben.ToastText(String.Join(" ", t.Item1.Select(p => string.Format("{0:X2}", p))),
                                String.Format("can1Read:{0:X8}", recobj.uID));
                            DLog.Log(String.Join(" ", t.Item1.Select(p => string.Format("{0:X2}", p))),
                                String.Format("can1Read:{0:X8}", recobj.uID));
                        }
                    }
                }
            }
            // Releases the buffer on both the frames-read path and the zero-frames path.
            Marshal.FreeHGlobal(pt);
        }

        /// <summary>
        /// Works like Read for channel 1 (m_canind2) and stores into canRecv2 under can2Read tags.
        /// </summary>
        private void Read2()
        {
            uint dwRel;
            dwRel = CanCmd.CAN_GetReceiveCount(m_DeviceHandle, m_canind2);
            if (dwRel == 0) return;
            uint canLen = 1000;
            IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAN_DataFrame)) * (int)canLen);
            dwRel = CanCmd.CAN_ChannelReceive((UInt32)m_DeviceHandle, m_canind2, pt, (UInt32)canLen, 100);
            if (0 == dwRel)
            {
                CAN_ErrorInformation temp = new CAN_ErrorInformation();
                var resultId = CanCmd.CAN_GetErrorInfo(m_DeviceHandle, m_canind2, ref temp);
                if (resultId == 1u)
                {
                }
                else
                {
                }
            }
            else
            {
                for (uint i = 0; i < dwRel && i < canLen; i++)
                {
                    unsafe
                    {
                        IntPtr temp = (IntPtr)((Int64)pt + i * Marshal.SizeOf(typeof(CAN_DataFrame)));
                        CAN_DataFrame recobj = (CAN_DataFrame)Marshal.PtrToStructure(temp, typeof(CAN_DataFrame));
                        if (recobj.bRemoteFlag == 0)
                        {
                            byte[] data = new byte[8];
                            Marshal.Copy((IntPtr)recobj.arryData, data, 0, 8);
                            var t = Tuple.Create(data, DateTime.Now);
                            if (canRecv2.ContainsKey(recobj.uID))
                                canRecv2[recobj.uID] = t;
                            else
                                canRecv2.TryAdd((UInt32)recobj.uID, t);
                            Hedingben.ToastText(String.Join(" ", t.Item1.Select(p => string.Format("{0:X2}", p))),
                                String.Format("can2Read:{0:X8}", recobj.uID));
                            DLog.Log(String.Join(" ", t.Item1.Select(p => string.Format("{0:X2}", p))),
                                String.Format("can2Read:{0:X8}", recobj.uID));
                        }
                    }
                }
            }
            Marshal.FreeHGlobal(pt);
        }
        /// <summary>
        /// P/Invoke declarations for the driver library. The class above calls DeviceOpen,
        /// ChannelStart, ChannelSend, GetReceiveCount, ChannelReceive and GetErrorInfo.
        /// </summary>
        public static class CanCmd
        {

            /*************返回值定义*************/
            public const UInt32 CAN_RESULT_OK = 1;
            public const UInt32 CAN_RESULT_ERROR = 0;


            //設備類型
            public const UInt32 LCUSB_131B = 1;
            /// <summary>
            /// Device-type codes overlap: 1 and 2 each name two types, so the value alone does not
            /// tell those types apart.
            /// </summary>
            public const UInt32 LCUSB_132B = 2;
            public const UInt32 LCPCI_252 = 4;
            public const UInt32 LCMiniPcie_431 = 1;
            public const UInt32 LCMiniPcie_432 = 2;
            public const UInt32 USBCAN_1CH = 13;
            public const UInt32 USBCAN_C_1CH = 14;
            public const UInt32 USBCAN_E_1CH = 15;
            public const UInt32 USBCAN_E_2CH = 16;
            public const UInt32 MPCIeCAN_1CH = 17;
            public const UInt32 MPCIeCAN_2CH = 18;

            /*****************CAN_DeviceOpen*****************/
            /*功能說明：打開設備，訪問設備前必須先調用該函數打開設備，程序退出前需要調用CAN_DeviceClose關閉設備
            *參數:
            *    dwType 設備類型，當前可用 USBCAN_1CH 表示USBCAN-1CH設備類型
            *    dwIndex 從0開始，當有多個設備時，通過DeviceIndex指定要打開的是哪一臺設備（類似同類設備ID），可從0開始
            *    pDescription adapter type=USBCAN I，統一默認填0
            *返回值：成功返回設備索引號，失敗返回0xFFFFFFFF*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_DeviceOpen(UInt32 dwType, UInt32 dwIndex, ref char pDescription);


            /*****************CAN_DeviceClose*****************/
            /*功能說明：關閉設備
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_DeviceClose(UInt32 dwDeviceHandle);


            /*****************CAN_ChannelStart*****************/
            /*功能說明：啟動指定通道的CAN通訊功能
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 啟動哪路CAN通道，USBCAN1設備，只有一路CAN，統一填0；USBCAN2設備，CAN0通道填0，CAN1通道填1
            *    pInitConfig 初始化CAN通道的參數
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_ChannelStart(UInt32 dwDeviceHandle, UInt32 dwChannel, ref LAIKECAN.CAN_InitConfig pInitConfig);


            /*****************CAN_ChannelStop*****************/
            /*功能說明：停止指定通道的CAN通訊功能
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 停止哪路CAN通道，USBCAN1設備，只有一路CAN，統一填0；USBCAN2設備，CAN0通道填0，CAN1通道填1
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_ChannelStop(UInt32 dwDeviceHandle, UInt32 dwChannel);


            /*****************CAN_GetDeviceInfo*****************/
            /*功能說明：獲取設備信息
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    pInfo 用於存放設備信息的結構體地址
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_GetDeviceInfo(UInt32 dwDeviceHandle, ref CAN_DeviceInformation pInfo);



            /*****************CAN_GetParam*****************/
            /*功能說明：USBCAN-I設備的上位機參數讀取接口函數
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 讀哪路CAN通道的參數，USBCAN-I設備，只有一路CAN，統一填0
            *    RefType 要讀取的參數代碼
            *    pData 返回參數值時的存儲區地址，參數值具體含義參見下面列出的參數代碼的描述
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_GetParam(UInt32 dwDeviceHandle, UInt32 dwChannel, UInt32 RefType, ref byte pData);


            /*****************CAN_SetParam*****************/
            /*功能説明：USBCAN-I設備的上位機參數設置接口函數
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 設置哪路CAN通道的參數，USBCAN-I設備，只有一路CAN，統一填0
            *    RefType 要設置的參數代碼
            *    pData 設置參數時的存儲區地址
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_SetParam(UInt32 dwDeviceHandle, UInt32 dwChannel, UInt32 RefType, ref byte pData);

            /*****************CAN_ReadRegister*****************/
            /*功能說明：CAN控制器的讀寄存器操作
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 操作哪路CAN通道，USBCAN1設備，只有一路CAN，統一填0；USBCAN2、USBCAN-E-U、USBCAN-2E-U設備，CAN0通道填0，CAN1通道填1
            *    RefType 要操作的寄存器地址
            *    pData 寄存器值
            *    len 讀寄存器長度，最多16字節
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_ReadRegister(UInt32 dwDeviceHandle, UInt32 dwChannel, UInt32 RegAddr, ref byte pData, UInt16 len);


            /*****************CAN_WriteRegister*****************/
            /*功能說明：CAN控制器的寫寄存器操作
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 操作哪路CAN通道，USBCAN1設備，只有一路CAN，統一填0；USBCAN2、USBCAN-E-U、USBCAN-2E-U 設備，CAN0通道填0，CAN1通道填1
            *    RefType 要操作的寄存器地址
            *    pData 寄存器值
            *    len 寫寄存器長度，最多16字節
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_WriteRegister(UInt32 dwDeviceHandle, UInt32 dwChannel, UInt32 RegAddr, ref byte pData, UInt16 len);



            /***************CAN_ChannelSend*****************/
            /*功能說明：發送數據函數，此函數用於PC向CAN總線發送數據
                *參數:
                *   dwDeviceHandle  打開設備時，返回的設備索引號
                *   dwChannel  向哪路CAN通道發送數據 當為USBCAN-I設備時，只有一路CAN，固定為0
                *   pSend 要發送數據幀結構體的存儲區地址
                *   Len  函數調用一次要發送CAN幀的幀數，最大幀數1000幀
                *返回值：成功返回實際發送幀數，錯誤返回 0xFFFFFFFF*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_ChannelSend(UInt32 dwDeviceHandle, UInt32 dwChannel, ref LAIKECAN.CAN_DataFrame pSend, UInt32 Len);


            /*****************CAN_GetReceiveCount*****************/
            /*功能說明：獲取CAN消息FIFO中可讀取幀數
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel USBCAN-I設備只有一路CAN，固定為0
            *返回值：執行成功時返回FIFO中可讀取幀數，失敗時返回0xFFFFFFFF*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_GetReceiveCount(UInt32 dwDeviceHandle, UInt32 dwChannel);

            /*****************CAN_ClearReceiveBuffer*****************/
            /*功能說明：清除緩衝區中CAN消息FIFO中可讀取幀數
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel USBCAN-I設備只有一路CAN，固定為0
            *返回值：執行成功時返回FIFO中可讀取幀數，失敗時返回0xFFFFFFFF*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_ClearReceiveBuffer(UInt32 dwDeviceHandle, UInt32 dwChannel);

            /*****************CAN_ChannelReceive*****************/
            /*功能說明：CAN數據幀讀取函數
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 讀取哪路CAN通道接收到的幀，USBCAN-I設備只有一路CAN，固定為0
            *    pReceive 接收數據幀結構體的存儲區地址
            *    Len 想要讀取CAN數據幀的幀數
            *    WaitTime 讀幀超時時間
            *返回值：執行成功時返回實際讀取到的幀數，失敗時返回0xFFFFFFFF*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll", CharSet = CharSet.Ansi)]
            public static extern UInt32 CAN_ChannelReceive(UInt32 dwDeviceHandle, UInt32 dwChannel, IntPtr pReceive, UInt32 Len, int WaitTime);

            /*****************CAN_GetErrorInfo*****************/
            /*功能說明：獲取指定通道的ERROR信息
            *參數:
            *    dwDeviceHandle 打開設備時，返回的設備索引號
            *    dwChannel 獲取哪路CAN通道的錯誤信息
            *    pErrInfo 錯誤信息結構體的存儲區
            *返回值：調用成功返回CAN_RESULT_OK，調用失敗返回CAN_RESULT_ERROR*/
            [System.Runtime.InteropServices.DllImport("CanCmd.dll")]
            public static extern UInt32 CAN_GetErrorInfo(UInt32 dwDeviceHandle, UInt32 dwChannel, ref CAN_ErrorInformation pErrInfo);
        }

        /*******************CAN_ErrorCode*******************/
        [Flags]
        public enum CAN_ErrorCode : uint
        {
            /// <summary>
            /// Because this is a Flags enum, uErrorCode may combine several bits, e.g. 0x11 is
            /// CAN_E_OVERFLOW plus CAN_E_BUSERROR. HasFlag(CAN_E_NOERROR) is true for every value,
            /// so test for no error by comparing with 0.
            /// </summary>
            CAN_E_NOERROR = 0x00000000,    //no error
            CAN_E_OVERFLOW = 0x00000001,    //receive buffer cover
            CAN_E_ERRORALARM = 0x00000002,    //error warning
            CAN_E_PASSIVE = 0x00000004,    //passive error
            CAN_E_LOSE = 0x00000008,    //lose arbitration
            CAN_E_BUSERROR = 0x00000010,    //bus error
            CAN_E_DEVICEOPENED = 0x00000100,    //old failed
            CAN_E_DEVICEOPEN = 0x00000200,    //open device fail
            CAN_E_DEVICENOTOPEN = 0x00000400,    //devive not open
            CAN_E_BUFFEROVERFLOW = 0x00000800,    //software cache over
            CAN_E_DEVICENOTEXIST = 0x00001000,    //device not exist
            CAN_E_LOADKERNELDLL = 0x00002000,    //load dll fail
            CAN_E_CMDFAILED = 0x00004000,    //fail to exec cmd
            CAN_E_BUFFERCREATE = 0x00008000    //fail to create cache
        }

        /*****************CAN_ErrorInformation*****************/
        [StructLayout(LayoutKind.Sequential)]
        public struct CAN_ErrorInformation // CAN錯誤狀態信息
        {
            /// <summary>
            /// Filled by CAN_GetErrorInfo through ref; the four bytes follow the 32-bit code in
            /// declaration order.
            /// </summary>
            public CAN_ErrorCode uErrorCode;       //[out]Error information
            public byte PassiveErrData1;
            public byte PassiveErrData2;
            public byte PassiveErrData3;
            public byte ArLostErrData;
        }

        /********************CAN_InitConfig********************/
        /*波特率索引表
        *125kbps波特率：BTR0：03；BTR1：1C
        *250kbps波特率：BTR0：01；BTR1：1C
        *500kbps波特率：BTR0：00；BTR1：1C
        *800kbps波特率：BTR0：00；BTR1：16
        *1000kbps波特率：BTR0：00；BTR1：14
        */

        [StructLayout(LayoutKind.Sequential)]
        public struct CAN_InitConfig // CAN定義結構體
        {
            /// <summary>
            /// Passed by ref to CAN_ChannelStart, so field order and sizes must match the driver's
            /// structure: six bytes, two 32-bit values, then two bytes.
            /// </summary>
            public byte bMode;                 //ctrl mode，0，Normal mode; set Loopback mode 1
            public byte nBtrType;              //btr type,select  cia mode
            public byte dwBtr0;                //baud rate0
            public byte dwBtr1;                //baud rate1
            public byte dwBtr2;
            public byte dwBtr3;
            public UInt32 dwAccCode;                //identifier
            public UInt32 dwAccMask;                //mask
            public byte nFilter;               //device filter method，set 0 ,received all
            public byte dwReserved;
        };

        /*******************CAN_DeviceInformation*******************/
        [StructLayout(LayoutKind.Sequential)]
        public struct CAN_DeviceInformation
        {
            /// <summary>
            /// Filled by CAN_GetDeviceInfo. The three byte arrays are marshaled inline at their
            /// SizeConst lengths of 20, 40 and 20 bytes.
            /// </summary>
            public ushort uHardWareVersion;         //hardware revision
            public ushort uFirmWareVersion;         //firmware version

            public ushort uDriverVersion;           //driver
            public ushort uInterfaceVersion;        //interface version
            public ushort uInterruptNumber;         //interrupt
            public byte bChannelNumber;            //channel number
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] szSerialNumber;           //serial number
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public byte[] szHardWareType;           //hardware type
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public byte[] szDescription;            //manufacturer name

        };

    }
}
