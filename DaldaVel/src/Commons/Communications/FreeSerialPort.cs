/*
 * Sends and receives raw byte frames over one serial port through an RJCP SerialPortStream.
 * SerialPortInit must run first; it replaces the stream created by the constructor and opens the
 * port with the given settings. ReadAfterSend takes a lock, can drain leftover input, writes the
 * request through SPSend, and then collects the reply through SPReceived by polling BytesToRead.
 * ReadOnly reads byte by byte until it has a fixed-length frame that starts at a given byte. Send
 * writes without taking the lock and without reading.
 */
using System;
using System.Linq;
using RJCP.IO.Ports;
using System.IO;
using System.Threading;
using Foundation;

namespace DaldaVel.Commons.Communications
{
    /// <summary>
    /// 串口通讯控制 使用的串口类库- 自由通讯
    /// </summary>
    public class FreeSerialPort
    {
        /// <summary>
        /// The single stream that every read and write uses; SerialPortInit swaps it for a new
        /// instance.
        /// </summary>
        SerialPortStream SP_ReadData;
        /// <summary>
        /// Held by both ReadAfterSend overloads for the whole send-and-receive exchange, so one
        /// caller cannot pick up another caller's reply; Send and ReadOnly do not take it.
        /// </summary>
        SimpleHybirdLock hybirdLock;
        /// <summary>
        /// 是否需要在读操作之前清除串口通讯残留的数据
        /// </summary>
        bool isClearCacheBeforeRead;

        /// <summary>
        /// 接收超时时间(以 毫秒 为单位,默认3000)
        /// </summary>
        /// <remarks>
        /// 接收数据超时时间。接收超时时间(以 毫秒 为单位)。
        /// 大于0：在指定的毫秒数后如果还未接收到任何数据，则引发超时异常。
        /// -1：没有超时（将无限期地挂起）。
        /// 0：一旦发送请求，则立刻返回。
        /// </remarks>
        int receiveTimeout = 3000;

        /// <summary>
        /// 每次读取串口缓存区数据之前都要停一小会，防止还没有数据就去读、导致读数据操作发生异常
        /// </summary>
        int sleepTime = 10;
        /// <summary>
        /// 默认构造
        /// </summary>
        public FreeSerialPort()
        {
            //默认构造的时候就初始化串口
            SP_ReadData = new SerialPortStream();
            hybirdLock = new SimpleHybirdLock();

        }

        

        /// <summary>
        /// 初始化串口控制
        /// </summary>
        /// <param name="portName">串口名</param>
        /// <param name="baudRate">波特率</param>
        /// <param name="parity">奇偶校验位</param>
        /// <param name="stopBits">停止位</param>
        public void SerialPortInit(string portName, int baudRate, Parity parity, StopBits stopBits)
        {
            // Closes the previous stream before building a new one, so calling this again re-opens
            // the port with new settings.
            Close();
            SP_ReadData = new SerialPortStream();
            if (SP_ReadData.IsOpen == true) return;
            SP_ReadData.PortName = portName;//串口名称
            SP_ReadData.BaudRate = baudRate;//串口波特率
            // Data bits are fixed at 8; only the name, baud rate, parity and stop bits come from
            // the caller.
            SP_ReadData.DataBits = 8;//串口数据位
            SP_ReadData.StopBits = stopBits;//串口停止位
            SP_ReadData.Parity = parity;//串口奇偶校验位
            //串口超时属性设置
            SP_ReadData.ReadTimeout = 100;//超时
            // The 100 ms read timeout limits each ReadByte in ReadOnly; a gap longer than that
            // between bytes throws there, and ReadOnly returns null.
            SP_ReadData.WriteTimeout = 100;//写超时
            //串口未打开则打开串口
            if (SP_ReadData.IsOpen == false) SP_ReadData.Open();
        }

        /// <summary>
        /// 放弃串口接收缓冲区的数据
        /// </summary>
        private void DiscardInBuffer()
        {
            SP_ReadData.DiscardInBuffer();
        }      

     

        /// <summary>
        /// 串口是否已经运行
        /// </summary>
        /// <returns>返回串口SP_ReadData是否已开启</returns>
        private bool IsOpen()
        {
            return SP_ReadData.IsOpen;
        }

        /// <summary>
        /// 关闭
        /// </summary>
        private void Close()
        {
            if (SP_ReadData.IsOpen) SP_ReadData.Close();
        }

        /// <summary>  
        /// 读状态，只读状态 单字节接收
        /// </summary>  
        /// <param name="revNum">接收数组大小</param>        
        /// <param name="checkByte">验证位</param>  
        /// <returns>返回读取的byte数组</returns>  
        public byte[] ReadOnly(int revNum, byte checkByte)
        {
            // A revNum of 0 skips the loop, discards the input buffer and returns an empty array.
            byte[] bytesRead = new byte[revNum];
            try
            {
                //始终读取
                int i = 0;
                int inc = 0;
                while (i < revNum)
                {
                    byte recTMP = (byte)(SP_ReadData.ReadByte());
                    // Bytes before the first checkByte are dropped. After that every byte is kept,
                    // including later copies of checkByte. Example: checkByte 0xAA, revNum 3,
                    // incoming 11 AA 22 AA 33 gives AA 22 AA.
                    if (recTMP == checkByte)
                    {
                        bytesRead[0] = recTMP;
                        inc = 1;
                    }
                    if (inc == 1)
                    {
                        bytesRead[i] = recTMP;
                        i++;
                    }
                    if (i == revNum)
                    {
                        return bytesRead;
                    }
                }
                // Only reached when revNum is 0, because a full frame returns inside the loop.
                SP_ReadData.DiscardInBuffer();//清空SerialPort控件的Buffer  
                return bytesRead;
            }
            catch
            {
                // A timeout or port error loses any partly collected frame.
                return null;
            }

        }

        /// <summary> 
        /// 添加事件读状态
        /// </summary>  
        /// <param name="send">发送的指令</param>  
        public byte[] ReadAfterSend(byte[] send)
        {
            hybirdLock.Enter();
            // When set, pending bytes are read and thrown away, so an earlier late reply is not
            // taken for this one.
            if (IsClearCacheBeforeRead)
            {
                ClearSerialCache();
            }
            // A null or empty request, or a failed write, returns an empty array without waiting
            // for a reply.
            if (!SPSend(SP_ReadData, send))
            {
                hybirdLock.Leave();
                return new byte[0];
            }
            // With awaitData false, SPReceived waits only one SleepTime (10 ms by default), so a
            // slower device's reply stays in the buffer for a later call.
            byte[] recvTMP = SPReceived(SP_ReadData, false);
            hybirdLock.Leave();
            return recvTMP;
        }
        /// <summary> 
        /// 添加事件读状态
        /// </summary>  
        /// <param name="send">发送的指令</param>  
        public byte[] ReadAfterSend(byte[] send,bool isreceive)
        {
            hybirdLock.Enter();
            if (IsClearCacheBeforeRead)
            {
                ClearSerialCache();
            }
            if (!SPSend(SP_ReadData, send))
            {
                hybirdLock.Leave();
                return new byte[0];
            }
            // isreceive true makes SPReceived keep polling until bytes arrive or ReceiveTimeout
            // passes.
            byte[] recvTMP = SPReceived(SP_ReadData, isreceive);
            hybirdLock.Leave();
            return recvTMP;
        }

        public void Send(byte[] send)
        {
            SPSend(SP_ReadData, send);
            // The log line is written whether or not SPSend succeeded.
            Chronicle.Toast("send data: " + string.Join(" ", send.Select(d => $"{d:X2}")), null);
        }

        /// <summary>
        /// 添加事件读取串口缓存中的数据
        /// </summary>
        /// <returns>返回串口缓存中读取到的数据</returns>
        private byte[] ClearSerialCache()
        {
            // Reads whatever is pending after one SleepTime wait; bytes that arrive after that are
            // not cleared.
            return SPReceived(SP_ReadData, false);
        }

        /// <summary>
        /// 子类可以重写此方法，以用于检查对返回的字节数组的检查
        /// </summary>
        /// <param name="rBytes">要检查的字节数组</param>
        /// <returns>合法返回true，否则返回false</returns>
        protected virtual bool CheckReceiveBytes(byte[] rBytes)
        {
            // The base version accepts every array.
            return true;
        }

        /// <summary>
        /// 基础方法：向指定的串口发送数据(二进制byte数组形式)
        /// </summary>
        /// <param name="serialPort">待操作的串口实例</param>
        /// <param name="data">要发送的数据(二进制byte数组形式)</param>
        /// <returns>bool</returns>
        private bool SPSend(SerialPortStream serialPort, byte[] data)
        {
            // Null or empty data returns false without touching the port.
            if (data != null && data.Length > 0)
            {
                try
                {
                    //发送数据
                    Chronicle.Toast("send com:" + serialPort.PortName + " data: " + string.Join(" ", data.Select(d => $"{d:X2}")), serialPort.PortName ?? "");
                    // A write that fails or exceeds the 100 ms WriteTimeout throws, and is
                    // reported as false.
                    serialPort.Write(data, 0, data.Length);
                    return true;
                }
                catch (Exception ex)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Polls every SleepTime ms and stops after the first Read of up to 1024 bytes. Bytes that
        /// arrive later stay in the port buffer for the next call. Returns an empty array when
        /// nothing arrives or the port fails.
        /// </summary>
        protected virtual byte[] SPReceived(SerialPortStream serialPort, bool awaitData)
        {
            // At most 1024 bytes come back from one call; any extra stays in the port buffer.
            byte[] bytes = new byte[1024];//初始化字节数组高度为1024，相当于缓存，把数据先放到缓存数据里面
            byte[] tReadBytes = new byte[0];//开辟一个字节数组，用来存取串口接收到的数据

            MemoryStream ms = new MemoryStream();//实例化一个内存流对象 存储
            DateTime currTime = DateTime.Now;
            while (true)
            {
                // The sleep runs before every check, including the first, giving the device time
                // to start replying.
                Thread.Sleep(sleepTime);

                try
                {
                    if (serialPort.BytesToRead < 1)
                    {
                        // The timeout is checked only on empty polls. Example: awaitData true,
                        // SleepTime 10 and ReceiveTimeout 3000 give up after roughly 300 empty
                        // polls.
                        if ((DateTime.Now - currTime).TotalMilliseconds > ReceiveTimeout)
                        {
                            ms.Dispose();
                            break;
                        }
                        if (ms.Length > 0)
                        {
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
                        // Read returns how many bytes it copied, which can be fewer than are still
                        // arriving.
                        var length = serialPort.Read(bytes, 0, bytes.Length);
                        ms.Write(bytes, 0, length);
                        tReadBytes = ms.ToArray();
                        ms.Dispose();
                    }
                }
                catch(Exception ex)
                {
                    ms.Dispose();
                    break;
                }
                // Any poll that read data ends the loop here.
                break;//退出循环
            }
            return tReadBytes;

        }

        /// <summary>
        /// 接收超时时间(以 毫秒 为单位)
        /// </summary>
        int ReceiveTimeout { get => receiveTimeout; set => receiveTimeout = value; }
        /// <summary>
        /// 每次读取串口缓存区数据之前的等待时间(以 毫秒 为单位)
        /// </summary>
        int SleepTime { get => sleepTime; set { if (value > 0) sleepTime = value; } }
        /// <summary>
        /// 是否需要在读操作之前清除串口通讯残留的数据
        /// </summary>
        bool IsClearCacheBeforeRead { get => isClearCacheBeforeRead; set => isClearCacheBeforeRead = value; }
    }
}
