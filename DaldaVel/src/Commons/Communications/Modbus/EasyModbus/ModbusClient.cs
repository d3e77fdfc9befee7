/*
 * Builds Modbus requests from a function code plus big-endian 16-bit words, sends them over the
 * serial port or the TCP stream, and decodes the replies into coil bits or register values. Each
 * public read or write goes through Request, which picks the RTU or TCP exchange by whether
 * serialport is set. ReadExactly then pulls exactly the reply length the protocol implies. Connect
 * must succeed before any request, because the exchanges use serialport or _stream directly. The
 * exchanges overwrite receiveData on every call, and TCP requests advance _transactionId.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using RJCP.IO.Ports;

namespace DaldaVel.Commons.Communications.Modbus.EasyModbus
{
    /// <summary>
    /// Modbus master. Made with a port name it speaks RTU on that serial port (frames closed by
    /// CRC16); made with an address it speaks Modbus TCP (MBAP header). Each request goes to
    /// UnitIdentifier, and the whole reply is kept in receiveData. An exception reply throws.
    /// </summary>
    public class ModbusClient
    {
        public bool debug;
        public SerialPortStream serialport;
        public TcpClient tcpClient;
        public int Baudrate = 9600;
        public Parity Parity = Parity.None;
        public StopBits StopBits = StopBits.One;
        public int ConnectionTimeout = 1000;
        public byte UnitIdentifier = 1;
        public byte[] receiveData;

        private string _ipAddress;
        private int _port;
        private NetworkStream _stream;
        /// <summary>
        /// Incremented before each TCP frame is built, so the first request carries 1, and the
        /// ushort wraps from 65535 back to 0.
        /// </summary>
        private ushort _transactionId;

        public ModbusClient(string serialPort)
        {
            serialport = new SerialPortStream(serialPort);
        }

        public ModbusClient(string ipAddress, int port)
        {
            _ipAddress = ipAddress;
            _port = port;
        }

        /// <summary>
        /// A client made with a port name reports only the serial state, even if tcpClient is later
        /// set.
        /// </summary>
        public bool Connected => serialport != null ? serialport.IsOpen : tcpClient != null && tcpClient.Connected;

        public void Connect()
        {
            if (serialport == null)
            {
                Connect(_ipAddress, _port);
                return;
            }
            serialport.BaudRate = Baudrate;
            serialport.Parity = Parity;
            serialport.StopBits = StopBits;
            serialport.DataBits = 8;
            // ConnectionTimeout also bounds each serial read and write, so a slow or missing reply
            // makes Read throw rather than hang.
            serialport.ReadTimeout = serialport.WriteTimeout = ConnectionTimeout;
            serialport.Open();
        }

        public void Connect(string ipAddress, int port)
        {
            _ipAddress = ipAddress;
            _port = port;
            tcpClient = new TcpClient();
            // Wait returns false once ConnectionTimeout ms pass without a connection, and that
            // becomes a TimeoutException.
            if (!tcpClient.ConnectAsync(ipAddress, port).Wait(ConnectionTimeout))
                throw new TimeoutException($"no connection to {ipAddress}:{port}");
            _stream = tcpClient.GetStream();
            _stream.ReadTimeout = ConnectionTimeout;
        }

        public void Disconnect()
        {
            if (serialport != null)
            {
                if (serialport.IsOpen) serialport.Close();
                return;
            }
            _stream?.Close();
            tcpClient?.Close();
        }

        public bool[] ReadCoils(int startingAddress, int quantity) => Bits(Request(1, Words(startingAddress, quantity)), quantity);

        public bool[] ReadDiscreteInputs(int startingAddress, int quantity) => Bits(Request(2, Words(startingAddress, quantity)), quantity);

        public int[] ReadHoldingRegisters(int startingAddress, int quantity) => Registers(Request(3, Words(startingAddress, quantity)), quantity);

        public int[] ReadInputRegisters(int startingAddress, int quantity) => Registers(Request(4, Words(startingAddress, quantity)), quantity);

        /// <summary>
        /// Modbus encodes ON as 0xFF00 and OFF as 0x0000 in the value word.
        /// </summary>
        public void WriteSingleCoil(int startingAddress, bool value) => Request(5, Words(startingAddress, value ? 0xFF00 : 0));

        public void WriteSingleRegister(int startingAddress, int value) => Request(6, Words(startingAddress, value));

        public void WriteMultipleCoils(int startingAddress, bool[] values)
        {
            // Coils pack eight per byte, least significant bit first: 10 values give 2 bytes, and
            // value 9 lands in byte 1, bit 1.
            var packed = new byte[(values.Length + 7) / 8];
            for (int i = 0; i < values.Length; i++)
                if (values[i]) packed[i / 8] |= (byte)(1 << (i % 8));
            Request(15, Words(startingAddress, values.Length).Append((byte)packed.Length).Concat(packed).ToArray());
        }

        public void WriteMultipleRegisters(int startingAddress, int[] values)
        {
            var data = values.SelectMany(v => Words(v)).ToArray();
            // The byte count is the packed data length: values {1, 258} give data 00 01 01 02 and
            // count 4.
            Request(16, Words(startingAddress, values.Length).Append((byte)data.Length).Concat(data).ToArray());
        }

        /// <summary>
        /// Keeps only the low 16 bits of each int, high byte first: Words(0x1234, 5) gives 12 34 00
        /// 05.
        /// </summary>
        private static byte[] Words(params int[] words) => words.SelectMany(w => new[] { (byte)(w >> 8), (byte)w }).ToArray();

        /// <summary>
        /// pdu[0] is the function and pdu[1] the byte count, so bits start at pdu[2]: coil 9 is bit
        /// 1 of pdu[3].
        /// </summary>
        private static bool[] Bits(byte[] pdu, int quantity) =>
            Enumerable.Range(0, quantity).Select(i => (pdu[2 + i / 8] >> (i % 8) & 1) == 1).ToArray();

        /// <summary>
        /// Registers are big-endian pairs after the byte count: register 1 is pdu[4] &lt;&lt; 8 |
        /// pdu[5].
        /// </summary>
        private static int[] Registers(byte[] pdu, int quantity) =>
            Enumerable.Range(0, quantity).Select(i => pdu[2 + 2 * i] << 8 | pdu[3 + 2 * i]).ToArray();

        /// <summary>Sends function and data, returns the reply's function code and data.</summary>
        private byte[] Request(byte function, byte[] data)
        {
            var pdu = new[] { function }.Concat(data).ToArray();
            var reply = serialport != null ? ExchangeRtu(pdu) : ExchangeTcp(pdu);
            // A set high bit in the echoed function marks an exception reply, whose next byte is
            // the exception code.
            if ((reply[0] & 0x80) != 0)
                throw new IOException($"Modbus exception {reply[1]} for function {function}");
            return reply;
        }

        private byte[] ExchangeRtu(byte[] pdu)
        {
            var frame = new[] { UnitIdentifier }.Concat(pdu).ToArray();
            frame = frame.Concat(BitConverter.GetBytes(Crc16(frame, frame.Length))).ToArray();
            Log("Send ModbusRTU-Data: ", frame);
            // Stale input is dropped first so the bytes read next belong to this request's reply.
            serialport.DiscardInBuffer();
            serialport.Write(frame, 0, frame.Length);
            // Unit and function first; the function decides how much follows.
            var head = ReadExactly(serialport.Read, 2);
            // An exception reply has 3 bytes left (code plus CRC). Functions 1 to 4 send a byte
            // count, and the others echo address and value, 4 bytes plus CRC, so 6.
            int rest = (head[1] & 0x80) != 0 ? 3 : head[1] <= 4 ? -1 : 6;
            if (rest < 0)
            {
                var count = ReadExactly(serialport.Read, 1);
                head = head.Concat(count).ToArray();
                // The counted data plus the 2 CRC bytes: reading 2 registers gives count 4, so 6
                // more bytes.
                rest = count[0] + 2;
            }
            receiveData = head.Concat(ReadExactly(serialport.Read, rest)).ToArray();
            Log("Receive ModbusRTU-Data: ", receiveData);
            // The CRC covers every byte but the last two, which are read back as a UInt16 the same
            // way BitConverter wrote the request's CRC.
            if (Crc16(receiveData, receiveData.Length - 2) != BitConverter.ToUInt16(receiveData, receiveData.Length - 2))
                throw new IOException("Modbus reply CRC does not match");
            // Drops the unit byte and the 2 CRC bytes, leaving function and data.
            return receiveData.Skip(1).Take(receiveData.Length - 3).ToArray();
        }

        private byte[] ExchangeTcp(byte[] pdu)
        {
            // MBAP header: transaction id, protocol id 0, then a length that counts the unit byte
            // plus the PDU. A 5-byte PDU gives length 6 and a 12-byte frame.
            var frame = Words(++_transactionId, 0, pdu.Length + 1).Append(UnitIdentifier).Concat(pdu).ToArray();
            Log("Send ModbusTCP-Data: ", frame);
            _stream.Write(frame, 0, frame.Length);
            var header = ReadExactly(_stream.Read, 7);
            // Header bytes 4 and 5 hold the length, which includes the unit byte already read as
            // header[6], hence the minus one.
            receiveData = header.Concat(ReadExactly(_stream.Read, (header[4] << 8 | header[5]) - 1)).ToArray();
            Log("Receive ModbusTCP-Data: ", receiveData);
            // Skipping the 7 header bytes leaves the function code first, as Request expects.
            return receiveData.Skip(7).ToArray();
        }

        private static byte[] ReadExactly(Func<byte[], int, int, int> read, int count)
        {
            var buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = read(buffer, done, count - done);
                // A read of zero bytes means the stream closed before the reply was complete.
                if (n <= 0) throw new IOException("Modbus reply ended early");
                done += n;
            }
            return buffer;
        }

        /// <summary>CRC-16/Modbus: start 0xFFFF, reflected polynomial 0xA001, low byte sent first.</summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        private void Log(string what, byte[] frame)
        {
            // Frames are logged only while debug is true, as space-separated hex bytes.
            if (debug)
                StoreLogData.Instance.Store(what + string.Join(" ", frame.Select(b => $"{b:X2}")), DateTime.Now);
        }
    }
}
