// Stands in for RJCP.SerialPortStream (not served): the members the code calls, handed on to
// System.IO.Ports.SerialPort. The enums carry System.IO.Ports' values.
using System;
using System.IO.Ports;

namespace RJCP.IO.Ports
{
    public enum Parity
    {
        None = 0
    }

    public enum StopBits
    {
        One = 1
    }

    public enum Handshake
    {
        None = 0
    }

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPortStream
    {
        private readonly SerialPort _port = new();

        public event EventHandler<SerialDataReceivedEventArgs> DataReceived;

        public SerialPortStream()
        {
            _port.DataReceived += (_, _) => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
        }

        public SerialPortStream(string portName) : this()
        {
            _port.PortName = portName;
        }

        public string PortName { get => _port.PortName; set => _port.PortName = value; }
        public int BaudRate { get => _port.BaudRate; set => _port.BaudRate = value; }
        public int DataBits { get => _port.DataBits; set => _port.DataBits = value; }
        public StopBits StopBits { get => (StopBits)_port.StopBits; set => _port.StopBits = (System.IO.Ports.StopBits)value; }
        public Parity Parity { get => (Parity)_port.Parity; set => _port.Parity = (System.IO.Ports.Parity)value; }
        public Handshake Handshake { get => (Handshake)_port.Handshake; set => _port.Handshake = (System.IO.Ports.Handshake)value; }
        public int ReadTimeout { get => _port.ReadTimeout; set => _port.ReadTimeout = value; }
        public int WriteTimeout { get => _port.WriteTimeout; set => _port.WriteTimeout = value; }
        public bool IsOpen => _port.IsOpen;
        public int BytesToRead => _port.BytesToRead;

        public void Open() => _port.Open();
        public void Close() => _port.Close();
        public void Write(byte[] buffer, int offset, int count) => _port.Write(buffer, offset, count);
        public int Read(byte[] buffer, int offset, int count) => _port.Read(buffer, offset, count);
        public int ReadByte() => _port.ReadByte();
        public void DiscardInBuffer() => _port.DiscardInBuffer();
    }
}
