// Stands in for the MCU serial bridge library (MCUSerialBridgeCLR.MCUSerialBridge), whose wire
// format is not in the code: an in-memory MCU. A port named "standin:<name>" opens one; any other
// name fails as an absent port. The MCU keeps the port table, the outputs written and the CAN and
// serial frames sent, and gives back the inputs, serial bytes and CAN frames a caller injected;
// injected frames reach the registered callbacks on the MCU's own thread. Compiled into
// MedullaAdapter beside the project's Models.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace MCUSerialBridgeCLR
{
    public enum MCUSerialBridgeError : uint
    {
        Ok = 0,
        OK = Ok,
        NoData = 1,
        NotOpen = 2,
        PortNotFound = 3
    }

    public static class MCUSerialBridgeErrorText
    {
        public static string ToDescription(this MCUSerialBridgeError error) => error switch
        {
            MCUSerialBridgeError.Ok => "ok",
            MCUSerialBridgeError.NoData => "no data received",
            MCUSerialBridgeError.NotOpen => "bridge not open",
            MCUSerialBridgeError.PortNotFound => "serial port not found",
            _ => "error 0x" + ((uint)error).ToString("X8")
        };
    }

    /// <summary>The in-memory MCU behind a "standin:" port.</summary>
    public class InMemoryMcu
    {
        public byte[] Inputs = new byte[4];
        public byte[] Outputs = new byte[4];
        public List<PortConfig> Ports = new();
        public int Resets;
        public VersionInfo Version = new() { ProductionName = "MCU stand-in", GitTag = "", GitCommit = "", BuildTime = "" };
        public MCUState State = new() { Mode = 0x80 };
        public readonly ConcurrentQueue<CANMessage> SentCan = new();
        public readonly ConcurrentQueue<(byte port, byte[] data)> SentSerial = new();
        internal readonly ConcurrentDictionary<byte, Action<CANMessage>> CanCallbacks = new();
        internal readonly ConcurrentDictionary<byte, Action<byte[]>> SerialCallbacks = new();
        internal readonly ConcurrentDictionary<byte, ConcurrentQueue<byte[]>> SerialReceived = new();
        private readonly BlockingCollection<Action> _deliveries = new();

        public InMemoryMcu()
        {
            new Thread(() =>
            {
                foreach (var deliver in _deliveries.GetConsumingEnumerable()) deliver();
            }) { IsBackground = true, Name = "MCU stand-in" }.Start();
        }

        public void InjectCan(byte port, CANMessage message) =>
            _deliveries.Add(() => { if (CanCallbacks.TryGetValue(port, out var callback)) callback(message); });

        /// <summary>Bytes arriving on a serial port: to its callback, or kept for ReadSerial.</summary>
        public void InjectSerial(byte port, byte[] data) => _deliveries.Add(() =>
        {
            if (SerialCallbacks.TryGetValue(port, out var callback)) callback(data);
            else SerialReceived.GetOrAdd(port, _ => new ConcurrentQueue<byte[]>()).Enqueue(data);
        });
    }

    public class MCUSerialBridge
    {
        public static readonly ConcurrentDictionary<string, InMemoryMcu> Mcus = new();
        private InMemoryMcu _mcu;

        public MCUSerialBridgeError Open(string port, uint baud)
        {
            if (!port.StartsWith("standin:")) return MCUSerialBridgeError.PortNotFound;
            _mcu = Mcus.GetOrAdd(port, _ => new InMemoryMcu());
            return MCUSerialBridgeError.Ok;
        }

        private MCUSerialBridgeError Use(Action<InMemoryMcu> action)
        {
            if (_mcu == null) return MCUSerialBridgeError.NotOpen;
            action(_mcu);
            return MCUSerialBridgeError.Ok;
        }

        public MCUSerialBridgeError Reset() => Use(m => m.Resets++);

        public MCUSerialBridgeError GetVersion(out VersionInfo version)
        {
            version = _mcu?.Version ?? default;
            return Use(_ => { });
        }

        public MCUSerialBridgeError GetState(out MCUState state)
        {
            state = _mcu?.State ?? default;
            return Use(_ => { });
        }

        public MCUSerialBridgeError Configure(IEnumerable<PortConfig> ports) => Use(m => m.Ports = new List<PortConfig>(ports));

        public MCUSerialBridgeError ReadInput(out byte[] inputs, uint timeout)
        {
            inputs = (byte[])_mcu?.Inputs.Clone();
            return Use(_ => { });
        }

        public MCUSerialBridgeError WriteOutput(byte[] outputs, uint timeout) => Use(m => m.Outputs = (byte[])outputs.Clone());

        public MCUSerialBridgeError RegisterCANPortCallback(byte port, Action<CANMessage> callback) => Use(m => m.CanCallbacks[port] = callback);

        public MCUSerialBridgeError RegisterSerialPortCallback(byte port, Action<byte[]> callback) => Use(m => m.SerialCallbacks[port] = callback);

        public MCUSerialBridgeError WriteSerial(byte port, byte[] data, uint timeout) => Use(m => m.SentSerial.Enqueue((port, data)));

        public MCUSerialBridgeError ReadSerial(byte port, out byte[] data, uint timeout)
        {
            data = null;
            if (_mcu == null) return MCUSerialBridgeError.NotOpen;
            return _mcu.SerialReceived.TryGetValue(port, out var queue) && queue.TryDequeue(out data)
                ? MCUSerialBridgeError.Ok : MCUSerialBridgeError.NoData;
        }

        public MCUSerialBridgeError WriteCAN(byte port, CANMessage message, uint timeout) => Use(m => m.SentCan.Enqueue(message));
    }
}
