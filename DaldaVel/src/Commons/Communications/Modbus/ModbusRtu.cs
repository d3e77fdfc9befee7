/*
 * Wraps an EasyModbus ModbusClient so the rest of the program can talk Modbus over a serial port
 * (StartCom) or TCP (StartTcpRtu, StartTcp). One of the Start methods must run before anything
 * else; each creates the client and stores the connection flag. Every function-code method follows
 * the same path: reconnect if the client reports a lost connection, set the slave address, make
 * the call, and on failure log, disconnect and rethrow. WriteCom and ReadCom use the serial stream
 * taken from the client in StartCom for raw frames, which they check byte by byte.
 */
using System;
using System.Net.Sockets;
using RJCP.IO.Ports;
using System.IO.Ports;
using System.Threading;
using System.Diagnostics;
using Foundation;
using System.Linq;

namespace DaldaVel.Commons.Communications.Modbus
{
    public class ModbusRtu
    {
        public bool IsDebug { get; set; }

        /// <summary>
        /// Raw response of the last write method. It is null while a write is in progress or after
        /// it fails.
        /// </summary>
        public byte[] ReceiveAfterSend;
        public EasyModbus.ModbusClient modbusRtu;
        /// <summary>
        /// Set only by the Start methods. Reconnection in CheckModbusConnected does not update it,
        /// yet WriteCom and ReadCom rely on it.
        /// </summary>
        public bool isConnected;
        public TcpClient tcpClient;
        /// <summary>
        /// Only StartCom assigns this. WriteCom and ReadCom write and read through it.
        /// </summary>
        public SerialPortStream serialPort;

        /// <summary>
        /// Only StartTcp assigns this, so after StartCom or StartTcpRtu the error logs carry no
        /// address.
        /// </summary>
        string _ip;
        public void StartCom(string com, int baudRate, RJCP.IO.Ports.Parity parity = RJCP.IO.Ports.Parity.None, RJCP.IO.Ports.StopBits stopBits = RJCP.IO.Ports.StopBits.One, int timeOut = 500)
        {
            // Building the client from a port name puts it in serial mode; the settings below must
            // be applied before Connect opens the port.
            modbusRtu = new EasyModbus.ModbusClient(com);
            modbusRtu.debug = IsDebug;
            serialPort = modbusRtu.serialport;
            modbusRtu.Baudrate = baudRate;
            modbusRtu.Parity = parity;
            modbusRtu.StopBits = stopBits;
            modbusRtu.ConnectionTimeout = timeOut;
            modbusRtu.Connect();
            isConnected = modbusRtu.Connected;
        }

        public void StartTcpRtu(string ip, int port)
        {
            modbusRtu = new EasyModbus.ModbusClient(ip, port);
            tcpClient = modbusRtu.tcpClient;
            // Unlike StartTcp, a failed connect here throws straight to the caller.
            modbusRtu.Connect(ip, port);
            modbusRtu.debug = IsDebug;
            isConnected = modbusRtu.Connected;
        }
        public void StartTcp(string ip, int port)
        {
            modbusRtu = new EasyModbus.ModbusClient(ip, port);
            tcpClient = modbusRtu.tcpClient;
            _ip = ip;
            // Blocks the caller until a connection succeeds, retrying every 500 ms.
            while (true)
            {
                try
                {
                    modbusRtu.Connect(ip, port);
                }
                catch (Exception ex)
                {
                    Chronicle.Log($"Modbus error:{ip}{ex.Message}{ex.StackTrace}");
                    // Disconnects the half-open client before the next attempt.
                    Close();
                    Thread.Sleep(500);
                    continue;
                }
                break;
            }
            modbusRtu.debug = IsDebug;
            isConnected = modbusRtu.Connected;
        }

        public void Close()
        {
            modbusRtu.Disconnect();
        }

        void CheckModbusConnected()
        {
            // Connect without arguments reuses the client's stored settings. This runs outside the
            // callers' try blocks, so a failed reconnect reaches the caller without being logged
            // or closed there.
            if (!modbusRtu.Connected)
            {
                Chronicle.Log("CheckModbusConnected(): Modbus connection lost...");
                Close();
                modbusRtu.Connect();
            }
        }
        // 读线圈 功能码 01
        public bool[] ReadCoilBuffer_01(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        // 驱动器：读开关量  
        {
            CheckModbusConnected();
            try
            {// 设置从站地址为电机控制器的 slaveAddress
                // Set on every call because the client keeps one unit id that all later requests
                // use.
                modbusRtu.UnitIdentifier = slaveAddress;
                bool[] Buffer = modbusRtu.ReadCoils(startAddress, numberOfPoints);
                return Buffer;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                // Disconnects and rethrows, leaving reconnection to CheckModbusConnected on the
                // next call.
                Close();
                throw;
            }
        }
        // 读输入离散量 功能码 02
        public bool[] ReadDiscreteInputs_02(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        // 驱动器：读开关量  
        {
            CheckModbusConnected();
            try
            {// 设置从站地址为电机控制器的 slaveAddress
                modbusRtu.UnitIdentifier = slaveAddress;
                bool[] Buffer = modbusRtu.ReadDiscreteInputs(startAddress, numberOfPoints);
                return Buffer;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }
        //读保持寄存器 功能码 03
        public int[] ReadRegisterBuffer_03(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckModbusConnected();
            try
            {// 设置从站地址为电机控制器的 slaveAddress
                modbusRtu.UnitIdentifier = slaveAddress;
                int[] Buffer = modbusRtu.ReadHoldingRegisters(startAddress, numberOfPoints);
                return Buffer;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }
        /// <summary>
        /// Same request as ReadRegisterBuffer_03, but returns the registers as bytes.
        /// </summary>
        public byte[] ReadRegisterBuffer_03_Byte(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckModbusConnected();
            try
            {
                modbusRtu.UnitIdentifier = slaveAddress;
                int[] intBuffer = modbusRtu.ReadHoldingRegisters(startAddress, numberOfPoints);
                byte[] Buffer = new byte[0];
                foreach (var i in intBuffer)
                {
                    // Each register is cut to 16 bits and reversed from BitConverter's machine
                    // byte order, so on a little-endian machine it comes out high byte first.
                    // Example: registers 0x1234 and 0x00FF give 12 34 00 FF.
                    Buffer = Enumerable.Concat(Buffer, Enumerable.Reverse(BitConverter.GetBytes((short)i))).ToArray();
                }
                return Buffer;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }
        //读输入寄存器 功能码 04
        public byte[] ReadInputBuffer_04(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        // 只读  驱动器：读输入的AI和BI
        {
            CheckModbusConnected();
            try
            {// 设置从站地址为电机控制器的 slaveAddress
                modbusRtu.UnitIdentifier = slaveAddress;
                int[] intBuffer = modbusRtu.ReadInputRegisters(startAddress, numberOfPoints);
                byte[] Buffer = new byte[0];
                foreach (var i in intBuffer)
                {
                    // Same conversion as ReadRegisterBuffer_03_Byte: two bytes per register, high
                    // byte first on a little-endian machine.
                    Buffer = Enumerable.Concat(Buffer, Enumerable.Reverse(BitConverter.GetBytes((short)i))).ToArray();
                }
                return Buffer;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }

        //写线圈 功能码 05
        public void WriteSingleCoil_05(byte slaveAddress, ushort startAddress, bool Buffer)
        {
            CheckModbusConnected();
            try
            {
                // Cleared first so that if the write fails, callers do not read the previous
                // write's response.
                ReceiveAfterSend = null;//清除数组  
                                        //进制需一致
                modbusRtu.UnitIdentifier = slaveAddress;
                // 设置设备默认的报址位置，也就是从站地址
                modbusRtu.WriteSingleCoil(startAddress, Buffer);
                // receiveData is the raw frame the client got back for this request.
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }

        //写保持寄存器 functionCode 06
        public void WriteSingleRegister_06(byte slaveAddress, ushort startAddress, int Buffer)
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;//清除数组  
                                        //进制需一致
                modbusRtu.UnitIdentifier = slaveAddress;
                // 设置设备默认的报址位置，也就是从站地址
                modbusRtu.WriteSingleRegister(startAddress, Buffer);
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }
        //写线圈 功能码 15
        public void WriteMultipleCoils_15(byte slaveAddress, ushort startAddress, bool[] Buffer)
        // 用在设置工作模式的时候
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;//清除数组  
                modbusRtu.UnitIdentifier = slaveAddress;
                // 设置设备默认的报址位置，也就是从站地址
                modbusRtu.WriteMultipleCoils(startAddress, Buffer);
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }
        //写保持寄存器 functionCode 16
        public void WriteMultipleRegisters_16(byte slaveAddress, ushort startAddress, int[] Buffers)
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;//清除数组  
                modbusRtu.UnitIdentifier = slaveAddress;
                // 设置设备默认的报址位置，也就是从站地址
                modbusRtu.WriteMultipleRegisters(startAddress, Buffers);
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception grossE)
            {
                Chronicle.Log($"Modbus error:{_ip}{grossE.Message}{grossE.StackTrace}");
                Close();
                throw;
            }
        }

        //////////////////////////////////////////////////COM read and write
        public virtual byte[] WriteCom(byte[] data = null, bool awaitData = false, int revNub = 0, Func<(byte val, int idx)>[] checkFunc = null, int timeout = 1000)
        {
            // A zero-filled array of revNub bytes is the result on every path that does not read
            // data.
            byte[] revAry = new byte[revNub];
            // When not connected, nothing is written unless awaitData is set.
            if (!isConnected && !awaitData)
            {
                return revAry;
            }

            if (data != null && data.Length > 0)
            {
                try
                {
                    Chronicle.Toast("send com:" + serialPort.PortName + ",data:" + string.Join(" ", data.Select(d => $"{d:X2}")), serialPort.PortName ?? "");
                    serialPort.Write(data, 0, data.Length);
                    // Reads once revNub bytes (at least one) are pending, or whatever has arrived
                    // when the timeout expires.
                    if (awaitData)
                    {
                        var currTime = DateTime.Now;
                        while (true)
                        {
                            Thread.Sleep(10);
                            try
                            {
                                // Example: revNub 8 and timeout 1000 read as soon as 8 bytes are
                                // pending, polling every 10 ms. With revNub 0, a single pending
                                // byte is enough.
                                if (serialPort.BytesToRead < Math.Max(revNub, 1))
                                {
                                    if ((DateTime.Now - currTime).TotalMilliseconds > timeout)
                                    {
                                        // On timeout a partial reply is still passed to ReadCom,
                                        // which then decides by the checks.
                                        if (serialPort.BytesToRead > 0)
                                        {
                                            revAry = ReadCom(revNub, checkFunc);
                                        }
                                        break;
                                    }
                                    if (awaitData)
                                    {
                                        continue;
                                    }
                                    break;
                                }
                                else
                                {
                                    revAry = ReadCom(revNub, checkFunc);
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Replaced by a generic exception, which the outer catch logs,
                                // after which revAry is returned.
                                throw new Exception("no data read,please check the device ");
                            }
                        }
                    }
                    else
                    {
                        // Without waiting for a reply, pending input is dropped, so a reply to
                        // this write does not mix into a later read.
                        serialPort.DiscardInBuffer();
                    }
                }
                catch (Exception ex)
                {
                    // Write errors are logged, not thrown; the caller receives the zero-filled
                    // array.
                    Chronicle.Toast("write to com:" + serialPort.PortName + " error" + ex.Message, "writeCom");
                }
            }
            return revAry;
        }

        /// <summary>
        /// 读串口数据
        /// </summary>
        /// <param name="revNum">数据回复长度</param>
        /// <param name="checkFunc">检验函数数组，每个数组提供一个微型匿名函数，用来检验每次发送回的对应位置的数据检验值</param>
        /// <returns></returns>
        public virtual byte[] ReadCom(int revNum, Func<(byte val, int idx)>[] checkFunc)
        {
            byte[] revAry = new byte[revNum];
            if (!isConnected)
            {
                return revAry;
            }

            try
            {
                // Takes every pending byte, which can be more or fewer than revNum.
                var num = serialPort.BytesToRead;
                var data = new byte[num];
                serialPort.Read(data, 0, num);
                // Anything that arrives between the read and this discard is lost.
                serialPort.DiscardInBuffer();
                int j = 0;
                foreach (var item in checkFunc)
                {
                    // Each check names an index and an expected byte, and each delegate is invoked
                    // twice. Example: a check returning (0x01, 0) passes when the reply starts
                    // with 01.
                    if (data[item.Invoke().idx] == item.Invoke().val)
                    {
                        j++;
                    }
                }
                // An empty checkFunc array passes with j at 0.
                if (j == checkFunc.Length)
                {
                    // The returned array has the length that was pending, not necessarily revNum.
                    revAry = data;
                }

                return revAry;
            }
            catch (Exception ex)
            {
                // A null checkFunc or a check index beyond the data ends here, and WriteCom then
                // returns this null.
                return null;
            }

        }
    }
}
