/*
 * Builds framed packets for the embedded board. BasePack wraps a payload as 0xBB 0xAA, a two-byte
 * little-endian length, the payload, a CRC-16 and a closing 0xEE, which matches the frames the
 * receiver looks for. ControlPack, SetConfigPack, ReadConfigPack, DownloadCodePack and
 * HeartBeatPack each build a payload in their constructor and pass it to SetData, after which
 * GetPack returns the bytes to send. Those payloads begin with 1 and a command byte of 0, 16, 17
 * or 0xF0.
 */
using System;

namespace DaldaVel.Medulla.Embedded
{
    public class BasePack
    {
        byte[] _data;
        /// <summary>
        /// Reflected CRC-16 with start value 0xFFFF and polynomial 0xA001, the form Modbus RTU
        /// uses: each byte is XORed in, then eight shift steps XOR in the polynomial whenever the
        /// bit shifted out was 1.
        /// </summary>
        static ushort CalculateCRC16(byte[] data)
        {
            ushort crc = 0xffff;  // 初始值
            foreach (byte b in data)
            {
                crc ^= b;

                for (int i = 0; i < 8; i++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc >>= 1;
                        crc ^= 0xa001;  // 多项式
                    }
                    else
                    {
                        crc >>= 1;

                    }
                }
            }
            return crc;  // LSB高字节在前，MSB低字节在后
        }
        /// <summary>
        /// Keeps the caller's array itself, so later changes to that array show up in GetPack; it
        /// must be called before GetPack.
        /// </summary>
        public void SetData(byte[] data)
        {
            _data = data;
        }
        public byte[] GetPack()
        {
            // Adds seven framing bytes (two header, two length, two CRC and one end byte), so a
            // 3-byte payload gives a 10-byte packet.
            var pack = new byte[_data.Length + 7];
            pack[0] = 187;
            pack[1] = 170;
            // Only the low two bytes of the length are sent, so a payload must stay under 65536
            // bytes.
            var lenBytes = BitConverter.GetBytes(_data.Length);
            pack[2] = lenBytes[0];
            pack[3] = lenBytes[1];
            for (int i = 0; i < _data.Length; i++)
            {
                pack[4 + i] = _data[i];
            }
            // The CRC covers the length field and the payload, which is data.Length + 2 bytes from
            // index 2, so for a 10-byte packet it covers indices 2 through 6.
            var calculatedBytes = new byte[pack.Length - 5];
            Array.Copy(pack, 2, calculatedBytes, 0, calculatedBytes.Length);
            // On a little-endian host crcBytes[0] is the low byte, and it is placed first, two
            // positions before the closing 0xEE.
            var crcBytes = BitConverter.GetBytes(CalculateCRC16(calculatedBytes));
            pack[^1] = 0xEE;
            pack[^2] = crcBytes[1];
            pack[^3] = crcBytes[0];
            return pack;
        }
    }

    /// <summary>
    /// 控制开关
    /// </summary>
    public class ControlPack : BasePack
    {
        /// <summary>
        /// 控制开关
        /// </summary>
        /// <param name="controlCode">Bit0=响灯，Bit1=声灯，Bit2=报警，Bit3=Reset，Bit4=Start，Bit5=Stop</param>
        public ControlPack(byte controlCode)
        {
            // Command byte 0 followed by the control bit field, which gives a 10-byte packet.
            var data = new byte[] { 1, 0, controlCode };
            SetData(data);
        }
    }
    /// <summary>
    /// 设置Embedded
    /// </summary>
    public class SetConfigPack : BasePack
    {
        /// <summary>
        /// The payload is 48 bytes: 1 and 16, then a 1 followed by the upper and lower sizes as
        /// four bytes each, then the bytes 5 and 0, then five 7-byte entries, each holding a tag
        /// (0, 16, 16, 16, 32), a four-byte baud rate and the two-byte size 64.
        /// </summary>
        public SetConfigPack(int canBaudRate, int modbus0BaudRate, int modbus1BaudRate, int modbus2BaudRate, int serialBaudrate, int upperSize = 1024, int lowerSize = 1024)
        {
            var upperTxRxSizeBytes = BitConverter.GetBytes(upperSize);
            var lowerTxRxSizeBytes = BitConverter.GetBytes(lowerSize);
            var canBaudRateBytes = BitConverter.GetBytes(canBaudRate);
            var modbus0BaudBytes = BitConverter.GetBytes(modbus0BaudRate);
            var modbus1BaudBytes = BitConverter.GetBytes(modbus1BaudRate);
            var modbus2BaudBytes = BitConverter.GetBytes(modbus2BaudRate);
            var serialBaudrateBytes = BitConverter.GetBytes(serialBaudrate);
            // Only the low two bytes are placed in each entry, which are 0x40 and 0x00 on a
            // little-endian host.
            var commpontSize = BitConverter.GetBytes(64);
            var data = new byte[]{ 1, 16,
                                1, upperTxRxSizeBytes[0], upperTxRxSizeBytes[1], upperTxRxSizeBytes[2], upperTxRxSizeBytes[3],
                                lowerTxRxSizeBytes[0], lowerTxRxSizeBytes[1], lowerTxRxSizeBytes[2], lowerTxRxSizeBytes[3],
                                5,0,
                                0,canBaudRateBytes[0], canBaudRateBytes[1], canBaudRateBytes[2], canBaudRateBytes[3], commpontSize[0], commpontSize[1],
                                16, modbus0BaudBytes[0], modbus0BaudBytes[1], modbus0BaudBytes[2], modbus0BaudBytes[3], commpontSize[0], commpontSize[1],
                                16, modbus1BaudBytes[0], modbus1BaudBytes[1], modbus1BaudBytes[2], modbus1BaudBytes[3], commpontSize[0], commpontSize[1],
                                16, modbus2BaudBytes[0], modbus2BaudBytes[1], modbus2BaudBytes[2], modbus2BaudBytes[3], commpontSize[0], commpontSize[1],
                                32, serialBaudrateBytes[0], serialBaudrateBytes[1], serialBaudrateBytes[2], serialBaudrateBytes[3], commpontSize[0], commpontSize[1]
            };
            SetData(data);
        }
    }
    public class ReadConfigPack : BasePack
    {
        public ReadConfigPack()
        {
            // Uses the same command byte 16 as SetConfigPack, but with a single 0 where
            // SetConfigPack puts a 1 followed by the settings.
            var data = new byte[] { 1, 16, 0 };
            SetData(data);
        }
    }
    public class DownloadCodePack : BasePack
    {
        public DownloadCodePack(int totalLength, int offset, int currentLength, byte[] codeBytes)
        {
            // Builds a 12-byte header of 1, command 17, the total length and the offset as four
            // bytes each, and the current length as two bytes, and follows it with all of
            // codeBytes.
            var data = new byte[12 + codeBytes.Length];
            data[0] = 1;
            data[1] = 17;
            var totalLengthBytes = BitConverter.GetBytes(totalLength);
            for (int i = 0; i < 4; i++)
            {
                data[2 + i] = totalLengthBytes[i];
            }
            var offsetBytes = BitConverter.GetBytes(offset);
            for (int i = 0; i < 4; i++)
            {
                data[6 + i] = offsetBytes[i];
            }
            var currentLengthBytes = BitConverter.GetBytes(currentLength);
            // currentLength is written as given and is never compared with codeBytes.Length.
            for (int i = 0; i < 2; i++)
            {
                data[10 + i] = currentLengthBytes[i];
            }
            for (int i = 0; i < codeBytes.Length; i++)
            {
                data[12 + i] = codeBytes[i];
            }
            SetData(data);
        }
    }


    public class HeartBeatPack : BasePack
    {
        public HeartBeatPack(int state, int error)
        {
            var errorBytes = BitConverter.GetBytes(error);
            // Only the low byte of state and the low two bytes of error are sent.
            var data = new byte[] { 1, 0xF0,  (byte)state, errorBytes[0], errorBytes[1] };
            SetData(data);
        }
    }

    public class UpperIOPack : BasePack
    {
        public UpperIOPack()
        {
        }
    }
}
