/*
 * Writes wheel-speed closed-loop diagnostics to two CSV files: one line per CAN feedback frame,
 * and a throttled snapshot of cart control parameters and per-wheel speeds. Callers format each
 * line on their own thread and push it into a bounded concurrent queue. A single background thread
 * drains the queue, sends each record to the CAN or snapshot file according to its flag, and
 * flushes about every 500 ms while records keep arriving. Start must come before recording; calls
 * made while stopped are ignored. Stop signals the writer, waits up to three seconds, then flushes
 * and closes both files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using DaldaVel.Medulla.Chassis;

namespace MedullaAdapter;

/// <summary>
/// 轮速闭环诊断记录器。全部文件 I/O 都在后台线程完成，业务线程只做无锁入队。
/// </summary>
internal sealed class WheelSpeedDiagnosticLogger : IDisposable
{
    /// <summary>
    /// Cap on records waiting to be written; once it is reached, Enqueue discards new records and
    /// counts them as dropped.
    /// </summary>
    private const int MaximumQueuedRecords = 100000;
    /// <summary>
    /// Minimum gap between snapshot lines, which limits snapshots to about 50 per second.
    /// </summary>
    private const double SnapshotIntervalMilliseconds = 20.0;

    private readonly ConcurrentQueue<LogRecord> _records = new();
    /// <summary>
    /// Wakes the writer thread from its 100 ms idle wait when Enqueue adds a record or when Stop
    /// clears the running flag.
    /// </summary>
    private readonly AutoResetEvent _recordsAvailable = new(false);
    /// <summary>
    /// Serializes Start and both phases of Stop; the recording methods never take this lock.
    /// </summary>
    private readonly object _lifecycleLock = new();

    private Stopwatch? _stopwatch;
    private Thread? _writerThread;
    private StreamWriter? _canWriter;
    private StreamWriter? _snapshotWriter;
    /// <summary>
    /// Volatile so that recording threads and the writer loop see Stop's change without taking the
    /// lock.
    /// </summary>
    private volatile bool _isRunning;
    /// <summary>
    /// Incremented by Enqueue before it adds a record and decremented by the writer for each record
    /// it dequeues; this is the count compared against MaximumQueuedRecords.
    /// </summary>
    private int _queuedRecordCount;
    private long _receiveSequence;
    private long _droppedRecordCount;
    /// <summary>
    /// Negative infinity makes the first snapshot after Start always pass the interval check.
    /// </summary>
    private double _lastSnapshotMilliseconds = double.NegativeInfinity;
    public string CanLogPath { get; private set; } = "";
    public string SnapshotLogPath { get; private set; } = "";
    public bool IsRunning => _isRunning;

    /// <summary>
    /// Returns without doing anything if a session is already running. Otherwise it opens both
    /// files, writes their headers, resets all counters and starts the writer thread, in that
    /// order.
    /// </summary>
    public void Start(string directory, int carNumber)
    {
        lock (_lifecycleLock)
        {
            if (_isRunning)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("轮速诊断目录不能为空。", nameof(directory));
            }

            Directory.CreateDirectory(directory);
            // The file names use local time to the millisecond plus the car number, for example
            // stamp_Car3_can.csv. An existing file with the same name is overwritten.
            string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            CanLogPath = Path.Combine(directory, $"{stamp}_Car{carNumber}_can.csv");
            SnapshotLogPath = Path.Combine(directory, $"{stamp}_Car{carNumber}_snapshot.csv");
            _canWriter = CreateWriter(CanLogPath);
            _snapshotWriter = CreateWriter(SnapshotLogPath);

            _canWriter.WriteLine("ElapsedMs,ReceiveSequence,CanId,MotorName,RawRpm,SpeedMps");
            _snapshotWriter.WriteLine(
                "ElapsedMs,CarNum,ManualControlMode,ManualMode," +
                "SendThresSpeed,DiffSteerKp,DiffSteerKi,DiffSteerKd,DiffSteerMaxI,DiffSteerDeadZone,DiffSteerThresh,DiffSteerSpeedAcc," +
                "DiffSteerRateFeedforwardGain,DiffSteerWheelDistanceMillimeters,DiffSteerRateFeedforwardMaximumSpeed," +
                "PidOutLeftFront,PidOutLeftRear,PidOutRightFront,PidOutRightRear," +
                "RateFeedforwardLeftFront,RateFeedforwardLeftRear,RateFeedforwardRightFront,RateFeedforwardRightRear," +
                "TotalDiffLeftFront,TotalDiffLeftRear,TotalDiffRightFront,TotalDiffRightRear," +
                "CmdLFL,CmdLFR,CmdLRL,CmdLRR,CmdRFL,CmdRFR,CmdRRL,CmdRRR," +
                "PidLFL,PidLFR,PidLRL,PidLRR,PidRFL,PidRFR,PidRRL,PidRRR," +
                "ActualLFL,ActualLFR,ActualLRL,ActualLRR,ActualRFL,ActualRFR,ActualRRL,ActualRRR," +
                "ActualLeftFront,ActualLeftRear,ActualRightFront,ActualRightRear," +
                "TargetThLeftFront,TargetThLeftRear,TargetThRightFront,TargetThRightRear," +
                "ActualThLeftFront,ActualThLeftRear,ActualThRightFront,ActualThRightRear," +
                "ErrorThLeftFront,ErrorThLeftRear,ErrorThRightFront,ErrorThRightRear");

            // Discards any records still queued from an earlier session so they cannot end up in
            // the new files.
            while (_records.TryDequeue(out _))
            {
            }
            _queuedRecordCount = 0;
            _receiveSequence = 0L;
            _droppedRecordCount = 0L;
            _lastSnapshotMilliseconds = double.NegativeInfinity;
            _stopwatch = Stopwatch.StartNew();
            // Set only after the writers and the stopwatch exist, so a recording call that sees
            // true always finds a running stopwatch.
            _isRunning = true;
            // A background thread, so it does not keep the process alive on exit.
            _writerThread = new Thread(WriterLoop)
            {
                IsBackground = true,
                Name = "WheelSpeedDiagnosticWriter"
            };
            _writerThread.Start();
        }
    }

    public void Stop()
    {
        Thread? writerThread;
        lock (_lifecycleLock)
        {
            // A second Stop call, or a Stop before any Start, finds the flag false and no thread,
            // and returns.
            if (!_isRunning && _writerThread is null)
            {
                return;
            }

            _isRunning = false;
            writerThread = _writerThread;
            _recordsAvailable.Set();
        }

        // The join happens outside the lock and waits at most three seconds for the writer to
        // drain the queue.
        writerThread?.Join(TimeSpan.FromSeconds(3));

        // Closes both files and clears the thread reference, so a later Stop returns early and
        // Start can open new files.
        lock (_lifecycleLock)
        {
            _canWriter?.Flush();
            _snapshotWriter?.Flush();
            _canWriter?.Dispose();
            _snapshotWriter?.Dispose();
            _canWriter = null;
            _snapshotWriter = null;
            _writerThread = null;
            _stopwatch?.Stop();
        }
    }

    public void RecordCanFeedback(ushort canId, string motorName, float rawRpm, float speedMetersPerSecond)
    {
        if (!_isRunning || _stopwatch is null)
        {
            return;
        }

        double elapsedMs = _stopwatch.Elapsed.TotalMilliseconds;
        // Interlocked, so concurrent callers each get a unique, increasing number that starts at 1
        // after every Start.
        long sequence = Interlocked.Increment(ref _receiveSequence);
        // Column order matches the CAN header written in Start. The id is padded to three hex
        // digits, so 0x1A is written as 0x01A.
        string line = string.Join(',',
            Format(elapsedMs),
            sequence.ToString(CultureInfo.InvariantCulture),
            $"0x{canId:X3}",
            motorName,
            Format(rawRpm),
            Format(speedMetersPerSecond));
        Enqueue(new LogRecord(isCanEvent: true, line));
    }

    public void RecordSnapshot(DiverCartDefinition cart)
    {
        if (!_isRunning || _stopwatch is null || cart is null)
        {
            return;
        }

        double elapsedMs = _stopwatch.Elapsed.TotalMilliseconds;
        // Example: if the last snapshot was at 100.0 ms, a call at 115 ms is skipped, and a call
        // at 120.5 ms is written and becomes the new reference time.
        if (elapsedMs - _lastSnapshotMilliseconds < SnapshotIntervalMilliseconds)
        {
            return;
        }
        _lastSnapshotMilliseconds = elapsedMs;

        // Columns must stay in the same order as the snapshot header in Start. The last four are
        // target Th minus actual Th for each wheel, computed here.
        string line = string.Join(',',
            Format(elapsedMs),
            cart.CarNum.ToString(CultureInfo.InvariantCulture),
            Format((int)cart.TransmitterControlMode),
            Format(cart.ManualMode),
            Format(((BasicCartDefinition)cart).SendThresSpeed),
            Format(cart.DiffSteerKp),
            Format(cart.DiffSteerKi),
            Format(cart.DiffSteerKd),
            Format(cart.DiffSteerMaxI),
            Format(cart.DiffSteerDeadZone),
            Format(cart.DiffSteerThresh),
            Format(cart.DiffSteerSpeedAcc),
            Format(cart.DiffSteerRateFeedforwardGain),
            Format(cart.DiffSteerWheelDistanceMillimeters),
            Format(cart.DiffSteerRateFeedforwardMaximumSpeed),
            Format(cart.DiffSteerOutputLeftFront),
            Format(cart.DiffSteerOutputLeftRear),
            Format(cart.DiffSteerOutputRightFront),
            Format(cart.DiffSteerOutputRightRear),
            Format(cart.DiffSteerRateFeedforwardLeftFront),
            Format(cart.DiffSteerRateFeedforwardLeftRear),
            Format(cart.DiffSteerRateFeedforwardRightFront),
            Format(cart.DiffSteerRateFeedforwardRightRear),
            Format(cart.DiffSteerTotalOutputLeftFront),
            Format(cart.DiffSteerTotalOutputLeftRear),
            Format(cart.DiffSteerTotalOutputRightFront),
            Format(cart.DiffSteerTotalOutputRightRear),
            Format(cart.SpeedLeftFrontLeft), Format(cart.SpeedLeftFrontRight),
            Format(cart.SpeedLeftRearLeft), Format(cart.SpeedLeftRearRight),
            Format(cart.SpeedRightFrontLeft), Format(cart.SpeedRightFrontRight),
            Format(cart.SpeedRightRearLeft), Format(cart.SpeedRightRearRight),
            Format(cart.SpeedLFL), Format(cart.SpeedLFR),
            Format(cart.SpeedLRL), Format(cart.SpeedLRR),
            Format(cart.SpeedRFL), Format(cart.SpeedRFR),
            Format(cart.SpeedRRL), Format(cart.SpeedRRR),
            Format(cart.ActualSpeedLeftFrontLeft), Format(cart.ActualSpeedLeftFrontRight),
            Format(cart.ActualSpeedLeftRearLeft), Format(cart.ActualSpeedLeftRearRight),
            Format(cart.ActualSpeedRightFrontLeft), Format(cart.ActualSpeedRightFrontRight),
            Format(cart.ActualSpeedRightRearLeft), Format(cart.ActualSpeedRightRearRight),
            Format(cart.ActualSpeedLeftFront),
            Format(cart.ActualSpeedLeftRear),
            Format(cart.ActualSpeedRightFront),
            Format(cart.ActualSpeedRightRear),
            Format(cart.ThLeftFront),
            Format(cart.ThLeftRear),
            Format(cart.ThRightFront),
            Format(cart.ThRightRear),
            Format(cart.ActualThLeftFront),
            Format(cart.ActualThLeftRear),
            Format(cart.ActualThRightFront),
            Format(cart.ActualThRightRear),
            Format(cart.ThLeftFront - cart.ActualThLeftFront),
            Format(cart.ThLeftRear - cart.ActualThLeftRear),
            Format(cart.ThRightFront - cart.ActualThRightFront),
            Format(cart.ThRightRear - cart.ActualThRightRear));
        Enqueue(new LogRecord(isCanEvent: false, line));
    }

    /// <summary>
    /// UTF-8 with a byte-order mark and a 64 KiB buffer; append is false, so an existing file is
    /// overwritten.
    /// </summary>
    private static StreamWriter CreateWriter(string path) => new(
        path,
        append: false,
        encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: true),
        bufferSize: 65536);

    private void Enqueue(LogRecord record)
    {
        // Reserves a slot before enqueuing. With the count at 100000, the increment gives 100001,
        // so it is rolled back and the record is counted as dropped instead.
        if (Interlocked.Increment(ref _queuedRecordCount) > MaximumQueuedRecords)
        {
            Interlocked.Decrement(ref _queuedRecordCount);
            Interlocked.Increment(ref _droppedRecordCount);
            return;
        }

        _records.Enqueue(record);
        _recordsAvailable.Set();
    }

    /// <summary>
    /// Keeps looping while the logger is running or records remain, so records queued before Stop
    /// are still written. It sleeps up to 100 ms only after a pass that found nothing to write.
    /// </summary>
    private void WriterLoop()
    {
        DateTime lastFlushTime = DateTime.UtcNow;
        try
        {
            while (_isRunning || !_records.IsEmpty)
            {
                bool handledRecord = false;
                while (_records.TryDequeue(out LogRecord record))
                {
                    Interlocked.Decrement(ref _queuedRecordCount);
                    if (record.IsCanEvent)
                    {
                        _canWriter!.WriteLine(record.Line);
                    }
                    else
                    {
                        _snapshotWriter!.WriteLine(record.Line);
                    }
                    handledRecord = true;
                }

                // Flushes only after a pass that wrote records and only when at least 500 ms have
                // passed since the last flush.
                if (handledRecord && (DateTime.UtcNow - lastFlushTime).TotalMilliseconds >= 500)
                {
                    _canWriter!.Flush();
                    _snapshotWriter!.Flush();
                    lastFlushTime = DateTime.UtcNow;
                }

                if (!handledRecord)
                {
                    _recordsAvailable.WaitOne(100);
                }
            }

            // When any records were dropped, a trailing line starting with # records the total in
            // both files.
            long droppedRecordCount = Interlocked.Read(ref _droppedRecordCount);
            if (droppedRecordCount > 0)
            {
                _canWriter!.WriteLine($"# DroppedRecords={droppedRecordCount}");
                _snapshotWriter!.WriteLine($"# DroppedRecords={droppedRecordCount}");
            }
            _canWriter!.Flush();
            _snapshotWriter!.Flush();
        }
        catch (Exception ex)
        {
            // Any exception ends the loop, and records still in the queue are not written.
            Console.WriteLine("轮速诊断后台写入失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Uses the invariant culture with up to six decimals and no trailing zeros, so 1.5 becomes
    /// "1.5" and 0.1234567 becomes "0.123457". A float 0.1 widened to double also prints as "0.1".
    /// </summary>
    private static string Format(double value) =>
        value.ToString("0.######", CultureInfo.InvariantCulture);

    public void Dispose()
    {
        // Stop runs first, so the writer has finished waiting on the event before the event is
        // disposed.
        Stop();
        _recordsAvailable.Dispose();
    }

    /// <summary>
    /// The flag picks the target file: true for the CAN log, false for the snapshot log.
    /// </summary>
    private readonly struct LogRecord
    {
        public LogRecord(bool isCanEvent, string line)
        {
            IsCanEvent = isCanEvent;
            Line = line;
        }

        public bool IsCanEvent { get; }
        public string Line { get; }
    }
}
