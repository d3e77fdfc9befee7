/*
 * Managed models for a serial bridge to an MCU: port settings serialized to fixed byte layouts,
 * marshalled version and state records, and a CAN frame codec. SerialPortConfig and CANPortConfig
 * fill packed interop structs whose first byte is the port type. PortStructHelper.StructToBytes
 * then copies such a struct through unmanaged memory into a byte array. CANMessage packs ID, RTR
 * and DLC into a two-byte header followed by the payload, and parses that layout back.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace MCUSerialBridgeCLR
{
    // 端口配置结构体内部辅助
    internal static class PortStructHelper
    {
        /// <summary>
        /// The size comes from the marshalled layout, so ByValArray fields count at their fixed
        /// length. The unmanaged buffer is freed in finally, even when marshalling throws.
        /// </summary>
        public static byte[] StructToBytes<T>(T str) where T : struct
        {
            int size = Marshal.SizeOf<T>();
            byte[] buffer = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                // fDeleteOld is false because the newly allocated block holds no earlier structure
                // to release.
                Marshal.StructureToPtr(str, ptr, false);
                Marshal.Copy(ptr, buffer, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return buffer;
        }

        /// <summary>
        /// Pack = 1 leaves no padding: 1 + 4 + 4 + 7 = 16 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct CANPortConfigC
        {
            public byte port_type;
            public uint baud;
            public uint retry_time_ms;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] reserved;
        }

        /// <summary>
        /// Same 16-byte shape as the CAN layout; only the meaning of the second uint differs.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SerialPortConfigC
        {
            public byte port_type;
            public uint baud;
            public uint receive_frame_ms;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] reserved;
        }
    }

    // 版本信息（文档 2.4.3）
    public struct VersionInfo
    {
        /// <summary>
        /// When marshalled from native memory, each string occupies a fixed inline buffer of the
        /// stated size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string ProductionName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string GitTag;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string GitCommit;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
        public string BuildTime;

        public override string ToString()
        {
            return $"Product: {ProductionName}, Tag: {GitTag}, Commit: {GitCommit}, Built: {BuildTime}";
        }
    }

    // MCU状态（文档 2.4.4）
    [StructLayout(LayoutKind.Explicit)]
    public struct MCUState
    {
        /// <summary>
        /// All four views overlap the same four bytes. On a little-endian host, RawValue 0x8000000F
        /// reads as Mode 0x80 and Substate0 0x0F.
        /// </summary>
        [FieldOffset(0)] public uint RawValue;
        [FieldOffset(0)] public byte Substate0;
        [FieldOffset(1)] public byte Substate1;
        [FieldOffset(2)] public byte Substate2;
        [FieldOffset(3)] public byte Mode;

        /// <summary>
        /// Only the top bit of Mode selects between the two modes; the lower bits are ignored here.
        /// </summary>
        public bool IsBridge => (Mode & 0x80) == 0;
        public bool IsDIVER => (Mode & 0x80) != 0;

        public override string ToString()
        {
            string mode = IsBridge ? "Bridge" : "DIVER";
            // The three substate bytes form a 24-bit value, low byte first. For example, Substate0
            // = 0x01 with the others zero gives "Configured".
            uint sub = (uint)Substate0 | ((uint)Substate1 << 8) | ((uint)Substate2 << 16);
            string dive = sub switch
            {
                0x00 => "Idle",
                0x0F => "Running",
                0xFF => "Error",
                0x01 => "Configured",
                0x8000000F => "Running",
                0x800000FF => "Error",
                _ => $"Unknown (0x{sub:X6})"
            };
            return $"{mode}: {dive}";
        }
    }

    // 端口配置抽象基类
    public abstract class PortConfig
    {
        public abstract byte PortType { get; }
        public abstract byte[] ToBytes();
    }

    // 串口配置（文档 2.4.5.1）
    public class SerialPortConfig : PortConfig
    {
        /// <summary>
        /// Becomes the first byte of the serialized serial layout.
        /// </summary>
        public override byte PortType => 1;
        public uint Baud { get; set; }
        public uint ReceiveFrameMs { get; set; }

        public SerialPortConfig(uint baud, uint receiveFrameMs)
        {
            Baud = baud;
            ReceiveFrameMs = receiveFrameMs;
        }

        public override byte[] ToBytes()
        {
            // reserved is always a fresh zeroed 7-byte array, matching its marshalled size.
            var cfg = new PortStructHelper.SerialPortConfigC
            {
                port_type = PortType,
                baud = Baud,
                receive_frame_ms = ReceiveFrameMs,
                reserved = new byte[7]
            };
            return PortStructHelper.StructToBytes(cfg);
        }
    }

    // CAN配置（文档 2.4.5.2）
    public class CANPortConfig : PortConfig
    {
        /// <summary>
        /// Becomes the first byte of the serialized CAN layout.
        /// </summary>
        public override byte PortType => 2;
        public uint Baud { get; set; }
        public uint RetryTimeMs { get; set; }

        public CANPortConfig(uint baud, uint retryTimeMs)
        {
            Baud = baud;
            RetryTimeMs = retryTimeMs;
        }

        public override byte[] ToBytes()
        {
            var cfg = new PortStructHelper.CANPortConfigC
            {
                port_type = PortType,
                baud = Baud,
                retry_time_ms = RetryTimeMs,
                reserved = new byte[7]
            };
            return PortStructHelper.StructToBytes(cfg);
        }
    }

    // CAN消息（文档 2.4.5.4）
    public class CANMessage
    {
        public ushort ID { get; set; }          // 11位，范围0~0x7FF
        public bool RTR { get; set; }
        public byte DLC { get; set; }           // 0-8
        public byte[] Payload { get; set; }     // 长度 = DLC

        /// <summary>
        /// 转换为小端字节流（用于发送）
        /// </summary>
        public byte[] ToBytes()
        {
            // A DLC above 8, or a payload whose length differs from DLC, throws. With DLC 0 the
            // payload is not read and may be null.
            if (DLC > 8) throw new ArgumentOutOfRangeException(nameof(DLC), "DLC must be 0-8");
            if (DLC > 0 && (Payload == null || Payload.Length != DLC))
                throw new ArgumentException("Payload length must equal DLC");

            // Header bits are 0–10 for ID, 11 for RTR and 12–15 for DLC; IDs above 0x7FF are
            // masked. Example: ID 0x123, RTR false, DLC 2 gives 0x2123.
            ushort header = 0;
            header |= (ushort)(ID & 0x07FF);
            if (RTR) header |= 0x0800;
            header |= (ushort)((DLC & 0x0F) << 12);

            // BitConverter uses host byte order, which puts 0x23 before 0x21 on a little-endian
            // machine. The result is 2 + DLC bytes.
            byte[] headerBytes = BitConverter.GetBytes(header);
            byte[] result = new byte[2 + DLC];
            result[0] = headerBytes[0];
            result[1] = headerBytes[1];
            if (DLC > 0)
                Buffer.BlockCopy(Payload, 0, result, 2, DLC);
            return result;
        }

        /// <summary>
        /// 从小端字节流解析
        /// </summary>
        public static CANMessage FromBytes(byte[] data, uint length)
        {
            // length is the count of valid bytes in data. The null test runs first, so data.Length
            // is only read on an actual array.
            if (data == null || length > data.Length || length < 2)
                throw new ArgumentException("Data must be at least 2 bytes");

            // Reads the header in host byte order and splits it with the same masks as ToBytes.
            ushort header = BitConverter.ToUInt16(data, 0);
            var msg = new CANMessage
            {
                ID = (ushort)(header & 0x07FF),
                RTR = (header & 0x0800) != 0,
                DLC = (byte)((header >> 12) & 0x0F)
            };
            if (msg.DLC > 0)
            {
                // The payload must fit inside the first length bytes.
                if (length < 2 + msg.DLC)
                    throw new ArgumentException("Data length less than DLC");
                msg.Payload = new byte[msg.DLC];
                Buffer.BlockCopy(data, 2, msg.Payload, 0, msg.DLC);
            }
            else
            {
                // A zero DLC yields an empty array rather than null.
                msg.Payload = Array.Empty<byte>();
            }
            return msg;
        }

        public override string ToString()
        {
            // Null and empty payloads both print as []; others print as space-separated hex bytes.
            string payloadStr = Payload == null || Payload.Length == 0 ? "[]" :
                "0x[" + string.Join(" ", Payload.Select(b => $"{b:X2}")) + "]";
            return $"CANMessage(ID=0x{ID:X3}, RTR={RTR}, DLC={DLC}, Payload={payloadStr})";
        }
    }
}
