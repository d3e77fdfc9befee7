/*
 * Drives a two-channel CAN adapter through the native CanCmd.dll. The constructor opens the device
 * and starts channel 0 and then channel 1, using bit timings looked up from the requested baud
 * rates. Only when both channels start does it launch a background thread that polls both
 * channels. That thread copies received data frames into canRecv (channel 0) and canRecv2 (channel
 * 1), keeping the latest payload per ID, while SendCan1 and SendCan2 transmit single frames on the
 * same channels. The device handle and channel numbers are static, so all instances share them and
 * the last constructor to run sets the handle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DaldaVel.Commons.Communications.CAN
{
    public class LAIKECAN
    {
        /// <summary>
        /// Device index; the constructor resets it to 0 before opening.
        /// </summary>
        private static uint m_devind = 1;
        //CAN  channel
        private static uint m_canind = 0;
        /// <summary>
        /// Channel polled by Read2; it has the same number as m_dwChannel2, which starts and sends
        /// on the second channel.
        /// </summary>
        private static uint m_canind2 = 1;
        //Device type
        private static uint m_devtype = CanCmd.LCUSB_132B;
        //Device handle
        private static uint m_DeviceHandle = 0;
        /// <summary>
        /// Channel that the constructor starts for CAN1 and that SendCan1 uses; Read polls the same
        /// channel number through m_canind.
        /// </summary>
        private static uint m_dwChannel = 0;
        private static uint m_dwChannel2 = 1;
        //do task to data size
        private static uint con_maxlen = 50;
        /// <summary>
        /// Set true when starting either channel fails; the polling thread sets it back to false
        /// after each pass in which both reads finish without an exception.
        /// </summary>
        public bool bCanCreateFail = false;

        /// <summary>
        /// Sends one frame on channel 0 and returns CAN_ChannelSend's result cast to int, passing a
        /// frame count of 1. uTimeFlag and nSendType stay 0, which the struct's comment lists as
        /// normal sending. The payload is copied into the frame's fixed 8-byte arryData, so data
        /// must hold at most 8 bytes, and nDataLen carries its length.
        /// </summary>
        public unsafe int SendCan1(int id, byte[] data, byte remoteFlag = 0, byte externFlag = 0)
        {
           
            CAN_DataFrame canframes = new CAN_DataFrame();
            canframes.bRemoteFlag = remoteFlag;
            canframes.bExternFlag = externFlag;
            canframes.uID = (uint)id;
            canframes.nDataLen = (byte)data.Length;
            Marshal.Copy(data,0, (IntPtr)canframes.arryData, data.Length);
            Foundation.Chronicle.Toast($"{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", $"can1Send:{id:x2}");
            return (int)CanCmd.CAN_ChannelSend(m_DeviceHandle, m_dwChannel, ref canframes, 1);
        }
        /// <summary>
        /// Same as SendCan1, sent on channel 1 with the log key can2Send.
        /// </summary>
        public unsafe int SendCan2(int id, byte[] data, byte remoteFlag = 0, byte externFlag = 0)
        {

            CAN_DataFrame canframes = new CAN_DataFrame();
            canframes.bRemoteFlag = remoteFlag;
            canframes.bExternFlag = externFlag;
            canframes.uID = (uint)id;
            canframes.nDataLen = (byte)data.Length;
            Marshal.Copy(data, 0, (IntPtr)canframes.arryData, data.Length);
            Foundation.Chronicle.Toast($"{id:X2}: {string.Join(" ", data.Select(p => $"{p:X2}"))}", $"can2Send:{id:x2}");
            return (int)CanCmd.CAN_ChannelSend(m_DeviceHandle, m_dwChannel2, ref canframes, 1);
        }
        /// <summary>
        /// Latest payload per ID on channel 0 with its local receive time, written only by Read;
        /// canRecv2 is the same for channel 1 and is filled by Read2.
        /// </summary>
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> canRecv = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();
        public ConcurrentDictionary<uint, Tuple<byte[], DateTime>> canRecv2 = new ConcurrentDictionary<uint, Tuple<byte[], DateTime>>();
        private CAN_DataFrame[] m_recobj = new CAN_DataFrame[1000];
        private IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAN_DataFrame)) * (int)con_maxlen);

        //-------------------------------------------------
        //Device information
        public struct CAN_DeviceInformation
        {
            /// <summary>
            /// Fields follow the native structure in order; the ByValArray sizes give the inline
            /// lengths (20, 40 and 20 bytes) that marshaling lays out.
            /// </summary>
            public UInt16 uHardWareVersion;   //Hardware version number
            public UInt16 uFirmWareVersion;   //Firmware version number
            public UInt16 uDriverVersion;     //Driver version number
            public UInt16 uInterfaceVersion;  //Interface version number
            public UInt16 uInterruptNumber;   //Interrupt number
            public Byte bChannelNumber;       //Channel number
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public Byte[] szSerialNumber;     //Card serial number
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 40)]
            public Byte[] szHardWareType;     //Card standard types
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
            public Byte[] szDescription;      //Vendor name
        }

        //Device initialization configuration
        public struct CAN_InitConfig
        {
            public Byte bMode;                //Operation mode: 0 brevity, 1 listen only
            public Byte nBtrType;             //type of baud rate: 0:BTR1·¢,1:SJA1000(↑usbcan需要用)
            public Byte dwBtr0;               //SJA1000 bus interface timing register 0
            public Byte dwBtr1;               //SJA1000 bus interface timing register 1
            public Byte dwBtr2;               //reserved
            public Byte dwBtr3;               //reserved
            /// <summary>
            /// The constructor sets code 0 with an all-ones mask; in SJA1000 acceptance filtering a
            /// mask bit of 1 means don't care, so every ID is accepted.
            /// </summary>
            public uint dwAccCode;            //SJA1000 acceptance code register
            public uint dwAccMask;            //SJA1000 acceptance mask register
            public Byte nFilter;              //reserved
            public Byte dwReserved;           //reserved
        }

        //Can Error Code
        [Flags]
        public enum CAN_ErrorCode : uint
        {
            /// <summary>
            /// [Flags] values are separate bits, so one uErrorCode can combine several; e.g.
            /// 0x00000003 is overflow plus error alarm.
            /// </summary>
            CAN_E_NOERROR = 0,
            CAN_E_OVERFLOW = 0x00000001,         //CAN controller interval overflow
            CAN_E_ERRORALARM = 0x00000002,         //error alarm
            CAN_E_PASSIVE = 0x00000004,         //can controller in passive state
            CAN_E_LOSE = 0x00000008,         //arbitration loss
            CAN_E_BUSERROR = 0x00000010,         //Bus Error
            CAN_E_DEVICEOPENED = 0x00000100,         //device already open
            CAN_E_DEVICEOPEN = 0x00000200,         //open device falied
            CAN_E_DEVICENOTOPEN = 0x00000400,         //device not open
            CAN_E_BUFFEROVERFLOW = 0x00000800,         //upper layer cache overflow
            CAN_E_DEVICENOTEXIST = 0x00001000,         //device not exist
            CAN_E_LOADKERNELDLL = 0x00002000,         //load CAN driver failed
            CAN_E_CMDFAILED = 0x00004000,         //exec command failed
            CAN_E_BUFFERCREATE = 0x00008000,         //malloc temporary cache failed
        }
        //error information
        public struct CAN_ErrorInformation
        {
            public CAN_ErrorCode uErrorCode;       //error code of working
            public Byte PassiveErrData1;          //TXERR
            public Byte PassiveErrData2;          //RXERR
            public Byte PassiveErrData3;          //RX_TX
            public Byte ArLostErrData;            //ArLostErr  
        }

        /// <summary>
        /// Fields are laid out in declaration order, 20 bytes in all; arryData is an inline 8-byte
        /// fixed buffer, which is why the struct is unsafe and why payloads are copied out through
        /// a pointer.
        /// </summary>
        public unsafe struct CAN_DataFrame
        {
            public uint uTimeFlag;                //for receiveing data,timer flag,start with 0
            //, actually is raletive time which used difference vaule of int64               
            public byte nSendType;                //sending type 0:normal sending,1:once,2:spontaneous self-receiving not send
            public byte bRemoteFlag;              //0:data frame,1:remote
            public byte bExternFlag;              //std,ext
            public byte nDataLen;                 //data length( <= 8 byte)
            public uint uID;                      //frame ID
            public fixed byte arryData[8];        //8byte data
        }

        //-------------------------------------------------
        //DLL interface
        public static class CanCmd
        {
            /// <summary>
            /// The constructor compares CAN_ChannelStart results with CAN_RESULT_OK, and compares
            /// the CAN_DeviceOpen handle and the CAN_ChannelReceive count with CAN_RESULT_ERROR
            /// (0).
            /// </summary>
            public const uint CAN_RESULT_OK = 0x00000001;
            public const uint CAN_RESULT_ERROR = 0x00000000;

            /// <summary>
            /// USBCAN-I
            /// </summary>
            public const uint LCUSB_131B = 1;
            /// <summary>
            /// USBCAN-II(2 CAN Bus)
            /// </summary>
            public const uint LCUSB_132B = 2;
            /// <summary>
            /// PCI CAN
            /// </summary>
            public const uint LCPCI_252 = 4;
            /// <summary>
            /// miniPCI-e CAN 1.0
            /// </summary>
            public const uint LCMiniPcie_431 = 1;
            /// <summary>
            /// miniPCI-e CAN 2.0
            /// </summary>
            public const uint LCMiniPcie_432 = 2;
            /// <summary>
            /// USBCAN-I 1CH
            /// </summary>
            public const uint USBCAN_1CH = 13;
            /// <summary>
            /// USBCAN-C 1CH
            /// </summary>
            public const uint USBCAN_C_1CH = 14;
            /// <summary>
            /// USBCAN-E 1CH
            /// </summary>
            public const uint USBCAN_E_1CH = 15;
            /// <summary>
            /// USBCAN-E 2CH
            /// </summary>
            public const uint USBCAN_E_2CH = 16;
            /// <summary>
            /// miniPCIe-CAN 1CH
            /// </summary>
            public const uint MPCIeCAN_1CH = 17;
            /// <summary>
            /// miniPCIe-CAN 2CH
            /// </summary>
            public const uint MPCIeCAN_2CH = 18;

            /// <summary>
            /// Each entry point is bound by name from CanCmd.dll; if the DLL cannot be found, the
            /// first call throws DllNotFoundException.
            /// </summary>
            [DllImport("CanCmd.dll")]
            public static extern uint CAN_DeviceOpen(uint dwType, uint dwIndex, ref char pDescription);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_DeviceClose(uint dwDeviceHandle);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_ChannelStart(uint dwDeviceHandle, uint dwChannel, ref CAN_InitConfig pInitConfig);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_ChannelStop(uint dwDeviceHandle, uint dwChannel);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_GetDeviceInfo(uint dwDeviceHandle, ref CAN_DeviceInformation pInfo);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_GetParam(uint dwDeviceHandle, uint dwChannel, uint RefType, ref Byte pData);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_SetParam(uint dwDeviceHandle, uint dwChannel, uint RefType, ref Byte pData);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_ReadRegister(uint dwDeviceHandle, uint dwChannel, uint RegAddr, ref Byte pData, UInt16 len);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_WriteRegister(uint dwDeviceHandle, uint dwChannel, uint RegAddr, ref Byte pData, UInt16 len);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_ChannelSend(uint dwDeviceHandle, uint dwChannel, ref CAN_DataFrame pSend, uint Len);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_GetReceiveCount(uint dwDeviceHandle, uint dwChannel);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_ClearReceiveBuffer(uint dwDeviceHandle, uint dwChannel);

            /// <summary>
            /// Read and Read2 pass an unmanaged buffer sized for Len frames and a WaitTime of 100,
            /// and treat the return value as the number of frames written.
            /// </summary>
            [DllImport("CanCmd.dll", CharSet = CharSet.Ansi)]
            public static extern uint CAN_ChannelReceive(uint dwDeviceHandle, uint dwChannel, IntPtr pReceive, uint Len, Int32 WaitTime);

            [DllImport("CanCmd.dll")]
            public static extern uint CAN_GetErrorInfo(uint dwDeviceHandle, uint dwChannel, ref CAN_ErrorInformation pErrInfo);
        }

        /// <summary>
        /// Baud rates are dictionary keys in kbit/s and must match exactly (5, 10, 20, 50, 100,
        /// 125, 250, 500, 800 or 1000); any other value, such as 1000000, throws
        /// KeyNotFoundException when the config is built, after the device is already open.
        /// </summary>
        public LAIKECAN(float can1BaudRate, float can2BaudRate)//1000k = 1m
        {
            m_devtype = CanCmd.LCUSB_132B;
            m_devind = 0;
            m_canind = 0;
            char pDesc = '0';
            // Opens device type LCUSB_132B at index 0; a handle of 0 throws, so no channel is
            // started.
            m_DeviceHandle = CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref pDesc);
            if (m_DeviceHandle == CanCmd.CAN_RESULT_ERROR)
            {
                throw new Exception("CAN打开设备失败,请检查设备类型和设备索引号是否正确");
            }
            // Maps each baud rate in kbit/s to the two SJA1000 timing bytes written to dwBtr0 and
            // dwBtr1; e.g. 500 gives 0x00 and 0x1C.
            var dic = new Dictionary<float, byte[]> {
            { 5 , new byte[]{ 0XBF, 0XFF} },
            { 10 , new byte[]{ 0X31, 0X1C} },
            { 20 , new byte[]{ 0X18, 0X1C} },
            { 50 , new byte[]{ 0X09, 0X1C} },
            { 100 , new byte[]{ 0X04, 0X1C} },
            { 125 , new byte[]{ 0X03, 0X1C} },
            { 250 , new byte[]{ 0X01, 0X1C} },
            { 500 , new byte[]{ 0X00, 0X1C} },
            { 800 , new byte[]{ 0X00, 0X16} },
            { 1000 , new byte[]{ 0X00, 0X14} }
            };

            CAN_InitConfig config = new CAN_InitConfig()
            {
                dwAccCode = 0,
                dwAccMask = 0xFFFFFFFF,//usbcan1: 0xFFFFFF ,usbcan2: 0xFFFFFFFF
                dwBtr0 = dic[can1BaudRate][0],
                dwBtr1 = dic[can1BaudRate][1],
                nFilter = 0,
                nBtrType = 1,
                bMode = 0,
            };
            // Channel 0 must start successfully before channel 1 is attempted.
            if (CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel, ref config) != CanCmd.CAN_RESULT_OK)//init can-1
            {
                Console.WriteLine("initialization failed");
                bCanCreateFail = true;
                // On failure the diagnostics print the results of a further CAN_DeviceOpen and
                // CAN_ChannelStart. The method then returns with bCanCreateFail true and no reader
                // thread, so canRecv stays empty.
                Console.WriteLine("DeviceHandle:" + CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref pDesc));
                Console.WriteLine("channelStart:" + CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel, ref config));
                return;
            }
            Console.WriteLine("init can1 ok...");
            bCanCreateFail = false;

            {
                CAN_InitConfig config2 = new CAN_InitConfig()
                {
                    dwAccCode = 0,
                    dwAccMask = 0xFFFFFFFF,//usbcan1: 0xFFFFFF ,usbcan2: 0xFFFFFFFF
                    dwBtr0 = dic[can2BaudRate][0],
                    dwBtr1 = dic[can2BaudRate][1],
                    nFilter = 0,
                    nBtrType = 1,
                    bMode = 0,
                };
                // Channel 1 gets its own timing from can2BaudRate; if it fails to start, channel 0
                // stays running but no reader thread is started.
                if (CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel2, ref config2) != CanCmd.CAN_RESULT_OK)//init can-2
                {
                    Console.WriteLine("initialization failed");
                    bCanCreateFail = true;
                    Console.WriteLine("DeviceHandle:" + CanCmd.CAN_DeviceOpen(m_devtype, m_devind, ref pDesc));
                    Console.WriteLine("channelStart:" + CanCmd.CAN_ChannelStart(m_DeviceHandle, m_dwChannel2, ref config2));
                    return;
                }
                Console.WriteLine("init can2 ok...");
                bCanCreateFail = false;
            }

            Console.WriteLine("start can ok...");
            // Reached only when both channels started.
            CANRead();
        }

        public void CANRead()
        {

            // One background thread polls both channels every 30 ms for the life of the process.
            // An exception in either read is printed, and the next pass continues.
            new Thread(new ThreadStart(() =>
            {
                while (true)
                {
                    Thread.Sleep(30);
                  
                    try
                    {
                        Read();
                        Read2();
                        // Clears the flag after any pass in which both reads finish, even when
                        // they found no frames.
                        bCanCreateFail = false;
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine("Can读取数据错误"+ex.ToString());
                    }
                }

            })) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Drains channel 0 once. When GetReceiveCount reports no waiting frames, it returns before
        /// allocating anything. Otherwise it allocates room for 1000 frames, receives up to that
        /// many, walks the returned count and stores each data frame's payload in canRecv, then
        /// frees the buffer.
        /// </summary>
        private unsafe void Read()
        {
            uint rt = 0;
            rt = CanCmd.CAN_GetReceiveCount(m_DeviceHandle, m_canind);
            if (rt == 0)
            {
                return;
            }

            uint Len = 1000;//once read can length

            // Unmanaged block of 1000 × 20 bytes for the driver to fill; this local hides the pt
            // field of the same name.
            IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAN_DataFrame)) * (int)Len);//alloc mem

            // A result of 0 (CAN_RESULT_ERROR) takes the error branch, and any other value is used
            // as the count of frames received.
            rt = CanCmd.CAN_ChannelReceive(m_DeviceHandle, m_canind, pt, Len, 100);  //尝试大循环
            if (rt == CanCmd.CAN_RESULT_ERROR)
            {

                CAN_ErrorInformation ErrInfo = new CAN_ErrorInformation();

                //read error infomation
                if (CanCmd.CAN_GetErrorInfo(m_DeviceHandle, m_canind, ref ErrInfo) == CanCmd.CAN_RESULT_OK)
                {

                }
            }
            else
            {
              

                for (int m = 0; m < rt; m++)
                {
                    // Frame m starts at pt + m × 20 bytes; e.g. frame 2 begins 40 bytes in.
                    CAN_DataFrame data = (CAN_DataFrame)Marshal.PtrToStructure((IntPtr)((long)pt + m * Marshal.SizeOf(typeof(CAN_DataFrame))), typeof(CAN_DataFrame));

                    // Remote frames carry no data, so only data frames are recorded.
                    if (data.bRemoteFlag == 0)
                    {
                        byte[] buffer = new byte[8];
                        // All 8 bytes are copied whatever nDataLen is, so a 2-byte frame still
                        // yields an 8-byte array.
                        System.Runtime.InteropServices.Marshal.Copy((IntPtr)data.arryData, buffer, 0, 8);
                        var item = Tuple.Create(buffer, DateTime.Now);
                        // Replaces the entry for a known ID and adds one otherwise, so canRecv
                        // holds only the newest payload and its local time.
                        if (canRecv.ContainsKey(data.uID)) canRecv[data.uID] = item;
                        else canRecv.TryAdd(data.uID, item);
                        Foundation.Chronicle.Toast($"{string.Join(" ", item.Item1.Select(p => $"{p:X2}"))}", $"can1Read:{data.uID:X8}");
                    }
                }
            }

            Marshal.FreeHGlobal(pt);
        }
        /// <summary>
        /// Same steps as Read, for channel 1 (m_canind2), storing into canRecv2 under the log key
        /// can2Read.
        /// </summary>
        private unsafe void Read2()
        {
            uint rt = 0;
            rt = CanCmd.CAN_GetReceiveCount(m_DeviceHandle, m_canind2);
            if (rt == 0)
            {
                return;
            }

            uint Len = 1000;//once read can length

            IntPtr pt = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(CAN_DataFrame)) * (int)Len);//alloc mem

            rt = CanCmd.CAN_ChannelReceive(m_DeviceHandle, m_canind2, pt, Len, 100);  //尝试大循环

            if (rt == CanCmd.CAN_RESULT_ERROR)
            {

                CAN_ErrorInformation ErrInfo = new CAN_ErrorInformation();

                //read error infomation
                if (CanCmd.CAN_GetErrorInfo(m_DeviceHandle, m_canind2, ref ErrInfo) == CanCmd.CAN_RESULT_OK)
                {

                }
            }
            else
            {
                

                for (int m = 0; m < rt; m++)
                {
                    CAN_DataFrame data = (CAN_DataFrame)Marshal.PtrToStructure((IntPtr)((long)pt + m * Marshal.SizeOf(typeof(CAN_DataFrame))), typeof(CAN_DataFrame));

                    if (data.bRemoteFlag == 0)
                    {
                        byte[] buffer = new byte[8];
                        System.Runtime.InteropServices.Marshal.Copy((IntPtr)data.arryData, buffer, 0, 8);
                        var item = Tuple.Create(buffer, DateTime.Now);
                        if (canRecv2.ContainsKey(data.uID)) canRecv2[data.uID] = item;
                        else canRecv2.TryAdd(data.uID, item);
                        Foundation.Chronicle.Toast($"{string.Join(" ", item.Item1.Select(p => $"{p:X2}"))}", $"can2Read:{data.uID:X8}");
                    }
                }
            }
            
            Marshal.FreeHGlobal(pt);
        }
    }
}
