/*
 * Immutable value that carries one parking control cycle's timing split and its state-timestamp
 * facts, together with that cycle's result. By the property descriptions, the four stage durations
 * are back-to-back intervals: cycle start to state read, then projection, then controller compute,
 * then command send. CycleIntervalMilliseconds instead measures the spacing between cycle
 * boundaries.
 */
namespace MultiWheelC.Control.Execution
{
    /// <summary>
    /// 停车控制环单控制周期的耗时诊断。
    ///
    /// 本结构只搬运已有的时间差和本周期状态快照，本身不参与计时、
    /// 不分配资源、不触发事件。
    /// </summary>
    public readonly struct ParkingControlCycleTiming
    {
        /// <summary>
        /// Stores every argument as given, with no range or consistency checks. NaN, negative
        /// durations, or a timestamp supplied while HasStateTimestamp is false all pass through
        /// unchanged. Readers should interpret StateTimestampSeconds and StateTimestampChanged
        /// together with HasStateTimestamp.
        /// </summary>
        public ParkingControlCycleTiming(
            long cycleIndex,
            double cycleIntervalMilliseconds,
            double stateReadMilliseconds,
            double projectionMilliseconds,
            double controllerComputeMilliseconds,
            double commandSendMilliseconds,
            double totalCycleMilliseconds,
            bool hasStateTimestamp,
            double stateTimestampSeconds,
            bool stateTimestampChanged,
            ParkingControlCycleResult result)
        {
            CycleIndex = cycleIndex;
            CycleIntervalMilliseconds = cycleIntervalMilliseconds;
            StateReadMilliseconds = stateReadMilliseconds;
            ProjectionMilliseconds = projectionMilliseconds;
            ControllerComputeMilliseconds = controllerComputeMilliseconds;
            CommandSendMilliseconds = commandSendMilliseconds;
            TotalCycleMilliseconds = totalCycleMilliseconds;
            HasStateTimestamp = hasStateTimestamp;
            StateTimestampSeconds = stateTimestampSeconds;
            StateTimestampChanged = stateTimestampChanged;
            // Result is held exactly as passed. For a value type that is a copy taken at
            // construction; otherwise it shares the caller's instance.
            Result = result;
        }

        /// <summary>
        /// 控制周期序号。
        /// </summary>
        public long CycleIndex { get; }

        /// <summary>
        /// 与上一控制周期边界的毫秒差。
        /// </summary>
        public double CycleIntervalMilliseconds { get; }

        /// <summary>
        /// 从控制周期开始到状态读取完成的时间。
        /// </summary>
        public double StateReadMilliseconds { get; }

        /// <summary>
        /// 状态读取完成到投影完成的时间。
        /// </summary>
        public double ProjectionMilliseconds { get; }

        /// <summary>
        /// 投影完成到控制器输出计算完成的时间。
        /// </summary>
        public double ControllerComputeMilliseconds { get; }

        /// <summary>
        /// 控制器输出计算完成到底盘命令发送完成的时间。
        /// </summary>
        public double CommandSendMilliseconds { get; }

        /// <summary>
        /// 本周期工作总耗时。
        /// </summary>
        public double TotalCycleMilliseconds { get; }

        /// <summary>
        /// 本周期读取到的状态是否携带有效时间戳。
        /// </summary>
        public bool HasStateTimestamp { get; }

        /// <summary>
        /// 本周期状态时间戳的秒数。
        /// </summary>
        public double StateTimestampSeconds { get; }

        /// <summary>
        /// 状态时间戳是否与上一有效周期不同。
        /// </summary>
        public bool StateTimestampChanged { get; }

        /// <summary>
        /// 本周期控制诊断结果的快照。
        /// </summary>
        public ParkingControlCycleResult Result { get; }
    }
}
