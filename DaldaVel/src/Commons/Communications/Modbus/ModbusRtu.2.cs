/*
 * Wraps an EasyModbus ModbusClient so callers can talk to Modbus devices over a serial port or
 * TCP, and adds a raw serial write/read path on the same port. One of the Start methods must run
 * first. It builds the client and copies its serial port or TCP client, and its connection state,
 * into fields that the other methods read. Each function-code method checks the link, sets the
 * unit identifier to the slave address, and calls the client. On an exception it logs, disconnects
 * and rethrows. WriteCom sends raw bytes on the shared serial port and can poll for a reply, which
 * ReadCom then checks against caller-supplied byte/position pairs.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using FundamentalLib;
using DaldaVel.Commons.Communications.Modbus.EasyModbus;
using RJCP.IO.Ports;

namespace DaldaVel.Commons.Communications.Modbus
{
    public class ModbusRtu
    {
        /// <summary>
        /// Holds the client's receiveData after a successful write. Each write method clears it
        /// first, so after a failed write it stays null.
        /// </summary>
        public byte[] ReceiveAfterSend;
        public ModbusClient modbusRtu;
        public TcpClient tcpClient;
        /// <summary>
        /// Taken from the client in StartCom; WriteCom and ReadCom use it directly, bypassing the
        /// Modbus framing.
        /// </summary>
        public SerialPortStream serialPort;
        public bool IsDebug { get; set; }

        /// <summary>
        /// start the COM as modbus
        /// </summary>
        /// <param name="com"></param>
        /// <param name="baudRate"></param>
        /// <param name="parity"></param>
        /// <param name="stopBits"></param>
        /// <param name="timeOut"></param>
        public void StartCom(string com, int baudRate, Parity parity = Parity.None, StopBits stopBits = StopBits.One,
            int timeOut = 500)
        {
            modbusRtu = new ModbusClient(com); //如果超时不对，则会报错：未将对象引用设置到对象的实例。
            modbusRtu.debug = IsDebug;
            // The port is copied before Connect so that WriteCom and ReadCom share the same stream
            // the Modbus client opens.
            serialPort = modbusRtu.serialport;
            modbusRtu.Baudrate = baudRate;
            // arduino的默认参数，原来4才行，打开配置器后恢复出厂就可以了
            modbusRtu.Parity = parity;
            modbusRtu.StopBits = stopBits;
            modbusRtu.ConnectionTimeout = timeOut;
            modbusRtu.Connect();
            // This snapshot gates WriteCom and ReadCom; Close does not reset it.
            isConnected = modbusRtu.Connected;
        }

        /// <summary>
        /// Connects once with no retry and does not set _ip, unlike StartTcp.
        /// </summary>
        [Obsolete]
        public void StartTcpRtu(string ip, int port)
        {
            modbusRtu = new ModbusClient(ip, port);
            tcpClient = modbusRtu.tcpClient;
            modbusRtu.Connect(ip, port);
            modbusRtu.debug = IsDebug;
            isConnected = modbusRtu.Connected;
        }


        /// <summary>
        /// Blocks the caller until a connection succeeds, retrying every 500 ms without limit and
        /// logging each failure.
        /// </summary>
        public void StartTcp(string ip, int port)
        {
            modbusRtu = new ModbusClient(ip, port);
            tcpClient = modbusRtu.tcpClient;
            _ip = ip;
            while (true)
            {
                try
                {
                    modbusRtu.Connect(ip, port);
                }
                catch (Exception e)
                {
                    DLog.Log($"Modbus error:{ip}{e.Message}{e.StackTrace}");
                    // Disconnects the half-opened client before the next attempt reuses it.
                    Close();
                    Thread.Sleep(500);
                    continue;
                }

                break;
            }

            modbusRtu.debug = IsDebug;
            isConnected = modbusRtu.Connected;
        }

        /// <summary>
        /// Only disconnects; the client object stays, so CheckModbusConnected can reconnect it
        /// later.
        /// </summary>
        public void Close()
        {
            modbusRtu.Disconnect();
        }

        /// <summary>
        /// Called at the start of every function-code method, so a link dropped by an earlier error
        /// is reopened with the parameterless Connect before the next request.
        /// </summary>
        private void CheckModbusConnected()
        {
            //断了再连上
            if (!modbusRtu.Connected)
            {
                DLog.Log("CheckModbusConnected(): Modbus connection lost...");
                Close();
                modbusRtu.Connect();
            }
        }

        //读
        /// <summary>
        /// 功能码01
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <returns></returns>
        public bool[] ReadCoilBuffer_01(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            // The reconnect runs outside the try, so a failure here reaches the caller without
            // logging or Close.
            CheckModbusConnected();
            try
            {
                modbusRtu.UnitIdentifier = slaveAddress;
                var buff = modbusRtu.ReadCoils(startAddress, numberOfPoints);
                return buff;
            }
            catch (Exception e)
            {
                // _ip is set only in StartTcp, so after StartCom these messages carry no address.
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                // Disconnecting after any error makes the next call's CheckModbusConnected
                // reconnect from scratch.
                Close();
                throw;
            }
        }

        /// <summary>
        /// 功能码02
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <returns></returns>
        public bool[] ReadDiscreteInputs_02(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckModbusConnected();
            try
            {
                modbusRtu.UnitIdentifier = slaveAddress;
                var buff = modbusRtu.ReadDiscreteInputs(startAddress, numberOfPoints);
                return buff;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// 功能码03
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <returns></returns>
        public int[] ReadRegisterBuffer_03(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckModbusConnected();
            try
            {
                modbusRtu.UnitIdentifier = slaveAddress;
                var buff = modbusRtu.ReadHoldingRegisters(startAddress, numberOfPoints);
                return buff;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// Same request as ReadRegisterBuffer_03, but it returns the registers as a big-endian byte
        /// stream, two bytes per register.
        /// </summary>
        public byte[] ReadRegisterBuffer_03_Byte(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckModbusConnected();
            try
            {
                modbusRtu.UnitIdentifier = slaveAddress;
                var buff = modbusRtu.ReadHoldingRegisters(startAddress, numberOfPoints);
                byte[] bytes = new byte[0];
                foreach (var b in buff)
                {
                    // Each register is cast to Int16 and its BitConverter bytes are reversed. On a
                    // little-endian machine 0x1234 gives 34 12, reversed to 12 34. A value of
                    // 65535 becomes -1, giving FF FF, so the 16 bits are kept.
                    bytes = bytes.Concat(BitConverter.GetBytes((Int16) b).Reverse()).ToArray();
                }

                return bytes;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// 功能码04
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="numberOfPoints"></param>
        /// <returns></returns>
        public byte[] ReadInputBuffer_04(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            CheckModbusConnected();
            try
            {
                modbusRtu.UnitIdentifier = slaveAddress;
                // Input registers use the same two-bytes-per-register conversion as
                // ReadRegisterBuffer_03_Byte; three registers yield six bytes.
                var buff = modbusRtu.ReadInputRegisters(startAddress, numberOfPoints);
                byte[] bytes = new byte[0];
                foreach (var b in buff)
                {
                    bytes = bytes.Concat(BitConverter.GetBytes((Int16) (b)).Reverse()).ToArray();
                }

                return bytes;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        //写
        /// <summary>
        /// 功能码05
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="Buffer"></param>
        public void WriteSingleCoil_05(byte slaveAddress, ushort startAddress, bool Buffer)
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;
                modbusRtu.UnitIdentifier = slaveAddress;
                modbusRtu.WriteSingleCoil(startAddress, Buffer);
                // Keeps the raw reply frame the client stored for this write, so callers can
                // inspect the echo.
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// 功能码06
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="Buffer"></param>
        public void WriteSingleRegister_06(byte slaveAddress, ushort startAddress, int Buffer)
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;
                modbusRtu.UnitIdentifier = slaveAddress;
                modbusRtu.WriteSingleRegister(startAddress, Buffer);
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// 功能码15
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="Buffer"></param>
        public void WriteMultipleCoils_15(byte slaveAddress, ushort startAddress, bool[] Buffer)
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;
                modbusRtu.UnitIdentifier = slaveAddress;
                modbusRtu.WriteMultipleCoils(startAddress, Buffer);
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// 功能码16 
        /// </summary>
        /// <param name="slaveAddress"></param>
        /// <param name="startAddress"></param>
        /// <param name="Buffers"></param>
        public void WriteMultipleRegisters_16(byte slaveAddress, ushort startAddress, int[] Buffers)
        {
            CheckModbusConnected();
            try
            {
                ReceiveAfterSend = null;
                modbusRtu.UnitIdentifier = slaveAddress;
                modbusRtu.WriteMultipleRegisters(startAddress, Buffers);
                ReceiveAfterSend = modbusRtu.receiveData;
            }
            catch (Exception e)
            {
                DLog.Log($"Modbus error:{_ip}{e.Message}{e.StackTrace}");
                Close();
                throw;
            }
        }

        /// <summary>
        /// Set only by the Start methods from modbusRtu.Connected; WriteCom and ReadCom return
        /// zero-filled buffers while it is false.
        /// </summary>
        public  bool isConnected = false;

        /// <summary>
        /// Returns a zero-filled array of revNub bytes in three cases: data is null or empty, the
        /// port is not connected and no reply is awaited, or no byte arrives within timeout; a
        /// reply still short of revNub bytes at the timeout is read as it is. It can
        /// also return null passed on from ReadCom. Errors are only toasted and never thrown.
        /// </summary>
        public virtual byte[] WriteCom(byte[] data = null, bool awaitData = false, int revNub = 0,
            Func<(byte data, int pos)>[] checkFunc = null, int timeout = 1000)
        {
            // Default result: a zero-filled array of revNub bytes, returned unchanged when nothing
            // is sent or nothing arrives.
            byte[] bytes = new byte[revNub];
            // With awaitData set, the write is attempted even when isConnected is false.
            if (!isConnected && !awaitData)
                return bytes;
            if (data != null && data.Length != 0)
            {
                try
                {
                    // Shows the outgoing frame as space-separated hex; bytes {0x01, 0x03} display
                    // as "01 03".
                    Hedingben.ToastText(
                        $"send com:{serialPort.PortName},data:{string.Join(" ", data.Select(d => $"{d:X2}"))}", serialPort.PortName??"");
                    serialPort.Write(data, 0, data.Length);
                    if (awaitData)
                    {
                        var t0 = DateTime.Now;
                        while (true)
                        {
                            // Polls every 10 ms. The elapsed time is measured from t0, taken after
                            // the write, so timeout counts from the end of sending.
                            Thread.Sleep(10);
                            try
                            {
                                // Math.Max makes revNub 0 wait for at least one byte instead of
                                // finishing at once.
                                if (serialPort.BytesToRead < Math.Max(revNub, 1))
                                {
                                    // On timeout, a partial reply is still handed to ReadCom, so
                                    // the result may be shorter than revNub or fail the checks.
                                    if ((DateTime.Now - t0).TotalMilliseconds > timeout)
                                    {
                                        if (serialPort.BytesToRead > 0)
                                        {
                                            bytes = ReadCom(revNub, checkFunc);
                                        }
                                        break;
                                    }

                                    // Inside this branch awaitData is true, so the loop keeps
                                    // polling until enough bytes arrive or the timeout passes.
                                    if (awaitData)
                                        continue;
                                    else
                                        break;
                                }

                                // Reached once BytesToRead is at least revNub. ReadCom then reads
                                // everything buffered, which may be more than revNub.
                                bytes = ReadCom(revNub, checkFunc);
                                break;
                            }
                            catch (Exception )
                            {
                                // ReadCom catches its own errors, so this mainly covers
                                // BytesToRead failing. The outer catch turns it into a toast.
                                throw new Exception("no data read,please check the device ");
                            }
                        }
                    }
                    else
                        serialPort.DiscardInBuffer();
                }
                catch (Exception e)
                {
                    // Every send or wait error ends here. It is only toasted, and the default zero
                    // buffer is returned.
                    Hedingben.ToastText("write to com:" + serialPort.PortName + " error" + e.Message, $"writeCom");
                }
            }

            return bytes;
        }

        /// <summary>
        /// Reads every buffered byte, discards the rest of the input, and returns the bytes only if
        /// every check function matches. Otherwise it returns zeros of length revNum, or null on
        /// any exception.
        /// </summary>
        public virtual byte[] ReadCom(int revNum, Func<(byte data, int pos)>[] checkFunc)
        {
            byte[] byData = new byte[revNum];
            if (!isConnected)
                return byData;
            try
            {
                // The buffer is sized from BytesToRead, not revNum, so an accepted reply keeps its
                // actual length.
                Int32 bytes = serialPort.BytesToRead;
                byte[] comData = new byte[bytes];
                serialPort.Read(comData, 0, bytes);
                serialPort.DiscardInBuffer();
                //check sum;
                int right = 0;

                // Each checkf is invoked twice, once for pos and once for data. The reply passes
                // check (0x01, 0) only when comData[0] is 0x01; a pos beyond the reply throws and
                // yields null.
                foreach (var checkf in checkFunc)
                    if (comData[checkf().pos] == checkf().data)
                        right++;
                // With an empty checkFunc array, right and Length are both 0, so any reply is
                // accepted.
                if (right == checkFunc.Length)
                    byData = comData;

                return byData;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Written only by StartTcp and used only to tag log messages.
        /// </summary>
        private string _ip;
    }
}
