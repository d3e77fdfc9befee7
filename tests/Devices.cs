using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Xunit;

// Tests share the working directory, the logs and the host stand-ins' static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A pseudo-terminal pair made by socat: the code under test opens Agv, the test plays the
    /// device on Device.
    /// </summary>
    sealed class PtyPair : IDisposable
    {
        readonly Process _socat;
        readonly string _dir = Directory.CreateTempSubdirectory("pty").FullName;
        public string Agv => Path.Combine(_dir, "agv");
        public readonly SerialPort Device;

        public PtyPair(int baud = 9600)
        {
            // socat ends with the test process, also when that is killed.
            _socat = Process.Start("bash", new[] { "-c",
                $"socat pty,raw,echo=0,link={Agv} pty,raw,echo=0,link={Path.Combine(_dir, "device")} & " +
                $"while kill -0 {Environment.ProcessId} 2>/dev/null; do sleep 1; done; kill $!" });
            for (int i = 0; i < 100 && !(File.Exists(Agv) && File.Exists(Path.Combine(_dir, "device"))); i++)
                Thread.Sleep(20);
            Device = new SerialPort(Path.Combine(_dir, "device"), baud) { ReadTimeout = 3000 };
            Device.Open();
        }

        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            for (int done = 0; done < count;) done += Device.Read(buffer, done, count - done);
            return buffer;
        }

        public void Dispose()
        {
            Device.Close();
            _socat.Kill(true);
        }

        /// <summary>For code whose threads never stop and do not survive a closed port: the pair lives as long as the test process.</summary>
        public PtyPair KeptUntilExit() => this;
    }

    static class Modbus
    {
        public static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int b = 0; b < 8; b++) crc = (crc & 1) != 0 ? (ushort)(crc >> 1 ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }

        public static byte[] WithCrc(params byte[] frame) => frame.Concat(BitConverter.GetBytes(Crc16(frame, frame.Length))).ToArray();

        /// <summary>A slave's answer to functions 3, 6 and 16 on its registers.</summary>
        public static byte[] Answer(byte[] pdu, ushort[] registers)
        {
            int address = pdu[1] << 8 | pdu[2], value = pdu[3] << 8 | pdu[4];
            switch (pdu[0])
            {
                case 3:
                    return new[] { (byte)3, (byte)(value * 2) }
                        .Concat(registers.Skip(address).Take(value).SelectMany(r => new[] { (byte)(r >> 8), (byte)r })).ToArray();
                case 6:
                    registers[address] = (ushort)value;
                    return pdu;
                case 16:
                    for (int i = 0; i < value; i++) registers[address + i] = (ushort)(pdu[6 + 2 * i] << 8 | pdu[7 + 2 * i]);
                    return pdu.Take(5).ToArray();
                default:
                    return new[] { (byte)(pdu[0] | 0x80), (byte)1 };
            }
        }
    }
}

namespace Tests
{
    /// <summary>The one port the host's HTTP server listens on for the whole test run.</summary>
    static class Pico
    {
        public static readonly int Port = FundamentalLib.PicoHttpServer.Port = VDA5050Tests.FreePort();
    }

    static class Wait
    {
        /// <summary>Polls until the condition holds, for up to five seconds.</summary>
        public static bool Until(Func<bool> condition)
        {
            for (var until = DateTime.Now.AddSeconds(5); DateTime.Now < until; Thread.Sleep(10))
                if (condition()) return true;
            return condition();
        }
    }

    static class Folder
    {
        /// <summary>Runs in a fresh folder, whose parent then holds the chassis file.</summary>
        public static T Fresh<T>(Func<T> run)
        {
            var home = Directory.GetCurrentDirectory();
            var dir = Directory.CreateTempSubdirectory("cart").FullName;
            Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(dir, "run")).FullName);
            try { return run(); }
            finally { Directory.SetCurrentDirectory(home); }
        }
    }
}

namespace Tests
{
    static class CanCards
    {
        /// <summary>One card for the run: each LAIKECAN starts a reader that drains the same channels.</summary>
        public static readonly DaldaVel.Commons.Communications.CAN.LAIKECAN Laike = new(500, 250);
    }
}

namespace Tests
{
    /// <summary>The start program run as the operator runs it, its output read line by line.</summary>
    public sealed class HostProcess : IDisposable
    {
        readonly System.Diagnostics.Process _host;
        readonly System.Collections.Concurrent.BlockingCollection<string> _lines = new();

        public HostProcess(string arguments = "")
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "AgvHost.dll") + " " + arguments)
            { RedirectStandardInput = true, RedirectStandardOutput = true };
            _host = System.Diagnostics.Process.Start(start);
            _host.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Add(e.Data); };
            _host.BeginOutputReadLine();
        }

        public void Send(string line) => _host.StandardInput.WriteLine(line);

        /// <summary>Sends the line, then reads output until a line fits the answer.</summary>
        public string Ask(string command, Func<string, bool> answer, int seconds = 10)
        {
            Send(command);
            while (_lines.TryTake(out var line, seconds * 1000))
                if (answer(line)) return line;
            throw new TimeoutException(command);
        }

        /// <summary>The answer to "pose": x y th.</summary>
        public static readonly System.Text.RegularExpressions.Regex PoseLine = new(@"^-?[0-9.]+ -?[0-9.]+ -?[0-9.]+$");

        /// <summary>x, y (mm) and heading (degrees) of the vehicle.</summary>
        public (float x, float y, float th) Pose()
        {
            var w = Ask("pose", PoseLine.IsMatch).Split(' ');
            return (float.Parse(w[0]), float.Parse(w[1]), float.Parse(w[2]));
        }

        public bool Quit()
        {
            Send("quit");
            return _host.WaitForExit(10000);
        }

        public void Dispose()
        {
            if (!_host.HasExited) _host.Kill();
            _host.Dispose();
        }
    }
}
