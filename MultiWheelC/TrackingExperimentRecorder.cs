/*
 * Records one trajectory tracking trial to CSV files. Control code pushes its latest command,
 * processed state, control reference, velocity diagnostics and GCP angles through the update and
 * clear methods, each group behind a lock. A background thread started by Start calls
 * CaptureSample every interval to copy those groups, the cart pose and the wheel steering angles
 * into a TrackingSample, while control cycle timings are queued separately as they arrive.
 * StopAndSave ends sampling, takes one last sample and writes the samples file, then the timing
 * file, whose name and folder come from the samples file path. Each group's flag decides whether
 * its cells hold numbers or stay empty.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Threading;

namespace MultiWheelC {
    public sealed partial class TrackingExperimentRecorder {
        /// <summary>
        /// 请求角与下发角之差超过该容差时视为 GCP 限速生效，用于忽略浮点噪声。
        /// </summary>
        private const double GcpAngleComparisonToleranceRadians=1e-9;

        /// <summary>
        /// Written into every row of both files and, with invalid file name characters replaced,
        /// into the file names; the constructor rejects null, empty or whitespace-only values.
        /// </summary>
        private readonly string _controllerName;
        private readonly string _trajectoryName;
        private readonly int _trialNumber;
        /// <summary>
        /// The reference fields are fixed for the trial and only copied into each row; nothing here
        /// computes a path from them or checks the vehicle against them.
        /// </summary>
        private readonly Vector2 _referenceStart;
        private readonly Vector2 _referenceEnd;
        private readonly float _referenceSpeed;
        private readonly float _referenceAngularSpeed;
        /// <summary>
        /// Filled from desiredBodyAngleDegrees and written unchanged, so the
        /// ReferenceMotionFrameYawDegrees column stays in degrees while the reference angular speed
        /// column is in radians.
        /// </summary>
        private readonly float _referenceMotionFrameYawDegrees;
        private readonly float _referenceAccelerationMetersPerSecondSquared;
        private readonly float _referenceDecelerationMetersPerSecondSquared;
        /// <summary>
        /// Integer division of 1000 by the frequency, so 50 Hz gives 20 ms and 3 Hz gives 333 ms;
        /// any frequency above 1000 gives 0, and the loop then sleeps zero milliseconds between
        /// samples. It also sets how long StopAndSave waits for the worker.
        /// </summary>
        private readonly int _sampleIntervalMs;
        /// <summary>
        /// Optional; when it is null every sample leaves the steering columns empty and
        /// HasSteeringDiagnostics is written as 0.
        /// </summary>
        private readonly CommonUsage.Chassis.MultiWheelChassis _diagnosticChassis;
        /// <summary>
        /// Grows for the whole trial and is read only by SaveCsv, which copies it under
        /// _sampleSyncRoot.
        /// </summary>
        private readonly List<TrackingSample> _samples=new List<TrackingSample>();
        /// <summary>
        /// Filled only by RecordControlCycleTiming on the caller's thread, independently of the
        /// sampling thread, and written to its own file.
        /// </summary>
        private readonly List<ControlCycleTimingRecord> _controlCycleTimings=
            new List<ControlCycleTimingRecord>();
        /// <summary>
        /// Each lock guards one group: samples, timing records, the external command, and all
        /// processed state and diagnostics. The code here never holds two of them at once, so no
        /// lock order has to be kept.
        /// </summary>
        private readonly object _sampleSyncRoot=new object();
        private readonly object _controlCycleTimingSyncRoot=new object();
        private readonly object _commandSyncRoot=new object();
        private readonly object _stateSyncRoot=new object();
        /// <summary>
        /// Shared time base for sample rows and timing records. Before Start it is not running and
        /// reads zero, so timing records made then carry an elapsed time of 0; after StopAndSave it
        /// is stopped and its time no longer advances.
        /// </summary>
        private readonly Stopwatch _stopwatch=new Stopwatch();

        private Thread _worker;
        /// <summary>
        /// Volatile so the worker sees the stop written by StopAndSave without taking a lock.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Used as 0/1 flags through Interlocked and Volatile, which operate on int fields.
        /// </summary>
        private int _started;
        private int _saved;

        /// <summary>
        /// Set by both command update methods and never reset, so once any command has been given
        /// the chassis speed fallback is no longer used.
        /// </summary>
        private bool _hasExternalCommand;
        private float _externalCommandSpeed;
        private float _externalCommandVx;
        private float _externalCommandVy;
        private float _externalCommandAngularSpeed;

        /// <summary>
        /// Null until the first UpdateProcessedState call and never cleared afterwards; samples
        /// taken before that call have HasProcessedState 0 and empty state cells.
        /// </summary>
        private MultiWheelC.StateEstimation.VehicleState? _latestProcessedState;
        /// <summary>
        /// Written and read under _stateSyncRoot together with the diagnostic and GCP fields below,
        /// so one sample sees the values of a single update call for each group.
        /// </summary>
        private bool _hasControlReference;
        private double _controlReferenceArcLengthMeters;
        private double _controlReferenceSpeedMetersPerSecond;
        private double _controlLateralErrorMeters;
        private double _controlHeadingErrorRadians;
        private double _controlDistanceToTrajectoryMeters;
        private double _controlRemainingDistanceMeters;
        private double _curvaturePreviewDistanceMeters;
        private double _feedforwardCurvaturePerMeter;
        /// <summary>
        /// No method clears the velocity diagnostics, so once set, the last values keep being
        /// written until the end of the trial.
        /// </summary>
        private bool _hasVelocityDiagnostics;
        private double _detourEstimatedBodyVxMetersPerSecond;
        private bool _detourVelocityEstimateValid;
        private double _wheelFeedbackRawBodyVxMetersPerSecond;
        private double _wheelFeedbackFilteredBodyVxMetersPerSecond;
        private double _wheelFeedbackRawBodyVyMetersPerSecond;
        private double _wheelFeedbackFilteredBodyVyMetersPerSecond;
        private bool _wheelFeedbackVelocityEstimateValid;
        private bool _hasGcpCommand;
        private double _requestedFrontGcpAngleRadians;
        private double _requestedRearGcpAngleRadians;
        private double _sentFrontGcpAngleRadians;
        private double _sentRearGcpAngleRadians;
        private bool _frontGcpRateLimitActive;
        private bool _rearGcpRateLimitActive;
        /// <summary>
        /// These hold the same values as the sent angles; both pairs are written, under separate
        /// columns.
        /// </summary>
        private double _commandFrontGcpAngleRadians;
        private double _commandRearGcpAngleRadians;

        public TrackingExperimentRecorder(
            string controllerName,
            string trajectoryName,
            int trialNumber,
            Vector2 referenceStart,
            Vector2 referenceEnd,
            float referenceSpeed,
            float referenceAngularSpeed=0.0f,
            int frequency=50,
            float desiredBodyAngleDegrees=0.0f,
            float profileAccelerationMetersPerSecondSquared=0.0f,
            float profileDecelerationMetersPerSecondSquared=0.0f,
            CommonUsage.Chassis.MultiWheelChassis chassis=null)
        {
            // Validation runs before any field is set; the reference values, profile accelerations
            // and chassis are not checked and may be zero, negative or null.
            if(string.IsNullOrWhiteSpace(controllerName))
            {
                throw new System.ArgumentException("控制器名称不能为空。",
                    nameof(controllerName));
            }

            if(string.IsNullOrWhiteSpace(trajectoryName))
            {
                throw new System.ArgumentException("轨迹名称不能为空。",
                    nameof(trajectoryName));
            }

            if(frequency<=0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(frequency),
                    "采样频率必须大于零。");
            }

            _controllerName=controllerName;
            _trajectoryName=trajectoryName;
            _trialNumber=trialNumber;
            _referenceStart=referenceStart;
            _referenceEnd=referenceEnd;
            _referenceSpeed=referenceSpeed;
            _referenceAngularSpeed=referenceAngularSpeed;
            _referenceMotionFrameYawDegrees=desiredBodyAngleDegrees;
            _referenceAccelerationMetersPerSecondSquared=profileAccelerationMetersPerSecondSquared;
            _referenceDecelerationMetersPerSecondSquared=profileDecelerationMetersPerSecondSquared;
            _sampleIntervalMs=1000/frequency;
            _diagnosticChassis = chassis;
        }

        /// <summary>
        /// Null until SaveCsv runs; it is assigned before the file is opened.
        /// </summary>
        public string SavedFilePath{get;private set;}
        /// <summary>
        /// Stays null when no timing records were added.
        /// </summary>
        public string SavedTimingFilePath{get;private set;}

        public static string DefaultOutputDirectory
        {
            get
            {
                // Recomputed on every read from the application base directory, so all trials of
                // one process land in the same TrackingExperiments folder.
                return Path.Combine(System.AppContext.BaseDirectory,"TrackingExperiments");
            }
        }

        public void Start()
        {
            // Only the first call starts sampling; later calls return at once, and a stopped
            // recorder is never restarted.
            if(Interlocked.Exchange(ref _started,1)!=0)
            {
                return;
            }

            // Restart resets elapsed time to zero here, so ElapsedSeconds in both files counts
            // from Start.
            _stopwatch.Restart();
            // Set before the first capture and before the thread starts, so SamplingLoop sees true
            // on its first check.
            _running=true;

            // One sample is taken right away at elapsed time near zero, so the file starts with
            // the initial pose instead of one interval later.
            CaptureSample();

            // A background thread does not keep the process alive; if the process exits without
            // StopAndSave, sampling just ends and no file is written.
            _worker=new Thread(SamplingLoop)
            {
                IsBackground=true,
                Name="TrackingExperimentRecorder"
            };
            _worker.Start();
        }

        /// <summary>
        /// Treats the command as pure forward motion: Vx takes the speed and Vy is zeroed, so a
        /// negative speed gives a negative Vx and a negative CommandSpeed.
        /// </summary>
        public void UpdateCommand(float commandSpeed,float commandAngularSpeed)
        {
            lock(_commandSyncRoot)
            {
                _externalCommandSpeed=commandSpeed;
                _externalCommandVx=commandSpeed;
                _externalCommandVy=0.0f;
                _externalCommandAngularSpeed=commandAngularSpeed;
                _hasExternalCommand=true;
            }
        }

        public void UpdateBodyCommand(float commandVx,float commandVy,float commandAngularSpeed)
        {
            lock(_commandSyncRoot)
            {
                // Vx and Vy are kept as given in the body frame, so rows fed by this method show
                // both components, while rows fed by UpdateCommand show Vy as 0.
                _externalCommandVx=commandVx;
                _externalCommandVy=commandVy;
                // Speed is the magnitude of the body velocity and so never negative, e.g. Vx 0.3
                // and Vy 0.4 give 0.5.
                _externalCommandSpeed=(float)System.Math.Sqrt(
                    commandVx*commandVx+commandVy*commandVy);
                _externalCommandAngularSpeed=commandAngularSpeed;
                _hasExternalCommand=true;
            }
        }

        /// <summary>
        /// 单独记录控制周期耗时。
        /// </summary>
        public void RecordControlCycleTiming(
            MultiWheelC.Control.Execution.ParkingControlCycleTiming timing,
            int commandSequence=-1,
            MultiWheelC.Control.Allocation.GcpMotionCommand? requestedCommand=null,
            MultiWheelC.Control.Allocation.GcpMotionCommand? sentCommand=null)
        {
            // The elapsed time is read when the record is made, so it marks when the caller
            // reported the cycle. commandSequence is stored as the motion segment index, and the
            // default -1 is written as -1 in that column.
            var record=new ControlCycleTimingRecord(
                _stopwatch.Elapsed.TotalSeconds,
                commandSequence,
                timing,
                requestedCommand,
                sentCommand);
            // Records are accepted before Start and after StopAndSave too; those added after the
            // timing file is written stay in memory but are never saved.
            lock(_controlCycleTimingSyncRoot)
            {
                _controlCycleTimings.Add(record);
            }
        }

        public void UpdateProcessedState(MultiWheelC.StateEstimation.VehicleState state)
        {
            // Only the newest state is kept; states reported between two samples are overwritten
            // and never reach the file.
            lock(_stateSyncRoot)
            {
                _latestProcessedState=state;
            }
        }

        public void UpdateVelocityDiagnostics(
            double detourEstimatedBodyVxMetersPerSecond,
            bool detourVelocityEstimateValid,
            double wheelFeedbackRawBodyVxMetersPerSecond,
            double wheelFeedbackFilteredBodyVxMetersPerSecond,
            double wheelFeedbackRawBodyVyMetersPerSecond,
            double wheelFeedbackFilteredBodyVyMetersPerSecond,
            bool wheelFeedbackVelocityEstimateValid)
        {
            // All seven values are replaced together under one lock, so a sample never mixes raw
            // and filtered values from different calls.
            lock(_stateSyncRoot)
            {
                _detourEstimatedBodyVxMetersPerSecond=
                    detourEstimatedBodyVxMetersPerSecond;
                _detourVelocityEstimateValid=detourVelocityEstimateValid;
                _wheelFeedbackRawBodyVxMetersPerSecond=
                    wheelFeedbackRawBodyVxMetersPerSecond;
                _wheelFeedbackFilteredBodyVxMetersPerSecond=
                    wheelFeedbackFilteredBodyVxMetersPerSecond;
                _wheelFeedbackRawBodyVyMetersPerSecond=
                    wheelFeedbackRawBodyVyMetersPerSecond;
                _wheelFeedbackFilteredBodyVyMetersPerSecond=
                    wheelFeedbackFilteredBodyVyMetersPerSecond;
                _wheelFeedbackVelocityEstimateValid=
                    wheelFeedbackVelocityEstimateValid;
                _hasVelocityDiagnostics=true;
            }
        }

        /// <summary>
        /// Rate limiting is inferred from the requested and sent angles differing, not reported by
        /// the sender. The sent angles are also stored as the command angles.
        /// </summary>
        public void UpdateGcpCommand(
            double requestedFrontGcpAngleRadians,
            double requestedRearGcpAngleRadians,
            double sentFrontGcpAngleRadians,
            double sentRearGcpAngleRadians)
        {
            lock(_stateSyncRoot)
            {
                _requestedFrontGcpAngleRadians=requestedFrontGcpAngleRadians;
                _requestedRearGcpAngleRadians=requestedRearGcpAngleRadians;
                _sentFrontGcpAngleRadians=sentFrontGcpAngleRadians;
                _sentRearGcpAngleRadians=sentRearGcpAngleRadians;
                // For example, requested 0.10 rad and sent 0.08 rad differ by 0.02, so the front
                // flag is true; equal angles give false.
                _frontGcpRateLimitActive=IsGcpRateLimitActive(
                    requestedFrontGcpAngleRadians,
                    sentFrontGcpAngleRadians);
                _rearGcpRateLimitActive=IsGcpRateLimitActive(
                    requestedRearGcpAngleRadians,
                    sentRearGcpAngleRadians);
                _commandFrontGcpAngleRadians=sentFrontGcpAngleRadians;
                _commandRearGcpAngleRadians=sentRearGcpAngleRadians;
                _hasGcpCommand=true;
            }
        }

        /// <summary>
        /// Only the flag is cleared; old angle values stay but are written as empty cells while the
        /// flag is false.
        /// </summary>
        public void ClearGcpCommand()
        {
            lock(_stateSyncRoot)
            {
                _hasGcpCommand=false;
            }
        }

        public void UpdateControlReference(
            double arcLengthMeters,
            double referenceSpeedMetersPerSecond,
            double lateralErrorMeters,
            double headingErrorRadians,
            double distanceToTrajectoryMeters,
            double remainingDistanceMeters,
            double curvaturePreviewDistanceMeters,
            double feedforwardCurvaturePerMeter)
        {
            // Values are stored as given, with no unit conversion or range check.
            lock(_stateSyncRoot)
            {
                _controlReferenceArcLengthMeters=arcLengthMeters;
                _controlReferenceSpeedMetersPerSecond=referenceSpeedMetersPerSecond;
                _controlLateralErrorMeters=lateralErrorMeters;
                _controlHeadingErrorRadians=headingErrorRadians;
                _controlDistanceToTrajectoryMeters=distanceToTrajectoryMeters;
                _controlRemainingDistanceMeters=remainingDistanceMeters;
                _curvaturePreviewDistanceMeters=curvaturePreviewDistanceMeters;
                _feedforwardCurvaturePerMeter=feedforwardCurvaturePerMeter;
                _hasControlReference=true;
            }
        }

        /// <summary>
        /// Only the flag is cleared, so the stale reference values are written as empty cells, not
        /// zeros.
        /// </summary>
        public void ClearControlReference()
        {
            lock(_stateSyncRoot)
            {
                _hasControlReference=false;
            }
        }

        public void StopAndSave()
        {
            // Stopping a recorder that was never started writes nothing and leaves SavedFilePath
            // null.
            if(Volatile.Read(ref _started)==0)
            {
                return;
            }

            // Only one caller gets past this exchange, so concurrent or repeated calls write the
            // files once.
            if(Interlocked.Exchange(ref _saved,1)!=0)
            {
                return;
            }

            try
            {
                // Cleared first so the worker's loop condition fails as soon as its current sleep
                // ends.
                _running=false;

                // Skipping the join when called from the worker thread itself avoids a thread
                // waiting on its own exit, which would block until the timeout.
                if(_worker!=null && !ReferenceEquals(_worker,Thread.CurrentThread))
                {
                    // The join waits at least one second, or four sample intervals when that is
                    // longer (e.g. 500 ms interval gives 2000 ms), so a loop sleeping a full
                    // interval can notice _running is false. If it times out, saving still goes
                    // ahead while the worker may add one more sample.
                    _worker.Join(System.Math.Max(1000,_sampleIntervalMs*4));
                }

                // The final sample is taken before the stopwatch stops, so its elapsed time is the
                // real end of the trial.
                CaptureSample();
                _stopwatch.Stop();

                // If either write throws, the catch lets a later call retry. A retry runs this
                // whole block again: it takes another final sample and, because the name is built
                // from the current time, writes a new samples file rather than replacing the
                // earlier one.
                SaveCsv();
                SaveControlCycleTimingCsv();

                // Printed only after both writes succeed, so a failed save leaves no success
                // message.
                System.Console.WriteLine("轨迹实验数据已保存："+SavedFilePath);
                if(!string.IsNullOrWhiteSpace(SavedTimingFilePath))
                {
                    System.Console.WriteLine("控制周期计时数据已保存："+SavedTimingFilePath);
                }
            }
            catch
            {
                // A failed save resets the flag so a later StopAndSave call can retry; the
                // exception is rethrown after that.
                Interlocked.Exchange(ref _saved,0);
                throw;
            }
        }

        private void SamplingLoop()
        {
            // Each pass sleeps a full interval and then spends the capture time, so the real
            // spacing is a little longer than the interval. Rows carry the measured
            // ElapsedSeconds, not the nominal time.
            while(_running)
            {
                // Sleeping first means the loop's first sample comes one interval after the sample
                // Start takes itself.
                Thread.Sleep(_sampleIntervalMs);

                // Checked again after the sleep so a stop during the sleep adds no extra sample;
                // StopAndSave takes the final sample itself.
                if(!_running)
                {
                    break;
                }

                CaptureSample();
            }
        }

        /// <summary>
        /// Runs on both the worker thread and the calling thread. Each group of inputs is copied
        /// under its own lock so a sample sees one consistent set per group, though the groups may
        /// come from different control cycles. Any exception is logged and the sample dropped, so
        /// one failed read never ends the loop.
        /// </summary>
        private void CaptureSample()
        {
            try
            {
                // The pose is read before any lock is taken, so this outside call never holds up
                // the update methods. Its moment may differ slightly from the ElapsedSeconds read
                // later.
                var detourPose=ClumsyCore.Interfaces.DetourInterface.getCartLocation();

                float commandSpeed;
                float commandVx;
                float commandVy;
                float commandAngularSpeed;

                lock(_commandSyncRoot)
                {
                    // Once any external command has been given, the chassis speed is no longer
                    // read, even if the controller stops updating.
                    if(_hasExternalCommand)
                    {
                        // All four values come from a single update call, because both update
                        // methods set them under this same lock.
                        commandSpeed=_externalCommandSpeed;
                        commandVx=_externalCommandVx;
                        commandVy=_externalCommandVy;
                        commandAngularSpeed=_externalCommandAngularSpeed;
                    }
                    else
                    {
                        // Called only while no command has been pushed; its Vx and Vy go straight
                        // into the command columns.
                        var carSpeed=DaldaVel.Clumsy.Pilot.BasicPilotBase.Chassis.GetCarSpeed(false);
                        commandVx=carSpeed.Vx;
                        commandVy=carSpeed.Vy;
                        // Chassis angular speed arrives in degrees and is converted so
                        // CommandAngularSpeed is always in radians, matching the external command
                        // path.
                        commandAngularSpeed=(float)GallaZa.Shared.AngleMath.DegreesToRadians(carSpeed.Vw);
                        // On this path the speed is also a magnitude, so it is never negative,
                        // unlike speeds recorded through UpdateCommand.
                        commandSpeed=(float)System.Math.Sqrt(commandVx*commandVx+
                            commandVy*commandVy);
                    }
                }

                MultiWheelC.StateEstimation.VehicleState? processedState;
                bool hasControlReference;
                double controlReferenceArcLengthMeters;
                double controlReferenceSpeedMetersPerSecond;
                double controlLateralErrorMeters;
                double controlHeadingErrorRadians;
                double controlDistanceToTrajectoryMeters;
                double controlRemainingDistanceMeters;
                double curvaturePreviewDistanceMeters;
                double feedforwardCurvaturePerMeter;
                bool hasVelocityDiagnostics;
                double detourEstimatedBodyVxMetersPerSecond;
                bool detourVelocityEstimateValid;
                double wheelFeedbackRawBodyVxMetersPerSecond;
                double wheelFeedbackFilteredBodyVxMetersPerSecond;
                double wheelFeedbackRawBodyVyMetersPerSecond;
                double wheelFeedbackFilteredBodyVyMetersPerSecond;
                bool wheelFeedbackVelocityEstimateValid;
                bool hasGcpCommand;
                double requestedFrontGcpAngleRadians;
                double requestedRearGcpAngleRadians;
                double sentFrontGcpAngleRadians;
                double sentRearGcpAngleRadians;
                bool frontGcpRateLimitActive;
                bool rearGcpRateLimitActive;
                double commandFrontGcpAngleRadians;
                double commandRearGcpAngleRadians;
                // Every diagnostic group is copied in one critical section so each group's flag
                // matches its values; the update methods wait until the copy is done.
                lock(_stateSyncRoot)
                {
                    processedState=_latestProcessedState;
                    hasControlReference=_hasControlReference;
                    controlReferenceArcLengthMeters=_controlReferenceArcLengthMeters;
                    controlReferenceSpeedMetersPerSecond=
                        _controlReferenceSpeedMetersPerSecond;
                    controlLateralErrorMeters=_controlLateralErrorMeters;
                    controlHeadingErrorRadians=_controlHeadingErrorRadians;
                    controlDistanceToTrajectoryMeters=_controlDistanceToTrajectoryMeters;
                    controlRemainingDistanceMeters=_controlRemainingDistanceMeters;
                    curvaturePreviewDistanceMeters=_curvaturePreviewDistanceMeters;
                    feedforwardCurvaturePerMeter=_feedforwardCurvaturePerMeter;
                    hasVelocityDiagnostics=_hasVelocityDiagnostics;
                    detourEstimatedBodyVxMetersPerSecond=
                        _detourEstimatedBodyVxMetersPerSecond;
                    detourVelocityEstimateValid=_detourVelocityEstimateValid;
                    wheelFeedbackRawBodyVxMetersPerSecond=
                        _wheelFeedbackRawBodyVxMetersPerSecond;
                    wheelFeedbackFilteredBodyVxMetersPerSecond=
                        _wheelFeedbackFilteredBodyVxMetersPerSecond;
                    wheelFeedbackRawBodyVyMetersPerSecond=
                        _wheelFeedbackRawBodyVyMetersPerSecond;
                    wheelFeedbackFilteredBodyVyMetersPerSecond=
                        _wheelFeedbackFilteredBodyVyMetersPerSecond;
                    wheelFeedbackVelocityEstimateValid=
                        _wheelFeedbackVelocityEstimateValid;
                    hasGcpCommand=_hasGcpCommand;
                    requestedFrontGcpAngleRadians=_requestedFrontGcpAngleRadians;
                    requestedRearGcpAngleRadians=_requestedRearGcpAngleRadians;
                    sentFrontGcpAngleRadians=_sentFrontGcpAngleRadians;
                    sentRearGcpAngleRadians=_sentRearGcpAngleRadians;
                    frontGcpRateLimitActive=_frontGcpRateLimitActive;
                    rearGcpRateLimitActive=_rearGcpRateLimitActive;
                    commandFrontGcpAngleRadians=_commandFrontGcpAngleRadians;
                    commandRearGcpAngleRadians=_commandRearGcpAngleRadians;
                }

                // ElapsedSeconds is read after the pose and both locks, so it stamps the row
                // slightly after the reads it holds.
                var sample=new TrackingSample
                {
                    ElapsedSeconds=_stopwatch.Elapsed.TotalSeconds,
                    DetourX=detourPose.x,
                    DetourY=detourPose.y,
                    DetourTheta=detourPose.th,
                    CommandSpeed=commandSpeed,
                    CommandVx=commandVx,
                    CommandVy=commandVy,
                    CommandAngularSpeed=commandAngularSpeed,
                    HasProcessedState=processedState.HasValue,
                    HasControlReference=hasControlReference,
                    ControlReferenceArcLengthMeters=controlReferenceArcLengthMeters,
                    ControlReferenceSpeedMetersPerSecond=controlReferenceSpeedMetersPerSecond,
                    ControlLateralErrorMeters=controlLateralErrorMeters,
                    ControlHeadingErrorRadians=controlHeadingErrorRadians,
                    ControlDistanceToTrajectoryMeters=controlDistanceToTrajectoryMeters,
                    ControlRemainingDistanceMeters=controlRemainingDistanceMeters,
                    CurvaturePreviewDistanceMeters=curvaturePreviewDistanceMeters,
                    FeedforwardCurvaturePerMeter=feedforwardCurvaturePerMeter,
                    HasVelocityDiagnostics=hasVelocityDiagnostics,
                    DetourEstimatedBodyVxMetersPerSecond=
                        detourEstimatedBodyVxMetersPerSecond,
                    DetourVelocityEstimateValid=detourVelocityEstimateValid,
                    WheelFeedbackRawBodyVxMetersPerSecond=
                        wheelFeedbackRawBodyVxMetersPerSecond,
                    WheelFeedbackFilteredBodyVxMetersPerSecond=
                        wheelFeedbackFilteredBodyVxMetersPerSecond,
                    WheelFeedbackRawBodyVyMetersPerSecond=
                        wheelFeedbackRawBodyVyMetersPerSecond,
                    WheelFeedbackFilteredBodyVyMetersPerSecond=
                        wheelFeedbackFilteredBodyVyMetersPerSecond,
                    WheelFeedbackVelocityEstimateValid=
                        wheelFeedbackVelocityEstimateValid,
                    HasGcpCommand=hasGcpCommand,
                    RequestedFrontGcpAngleRadians=requestedFrontGcpAngleRadians,
                    RequestedRearGcpAngleRadians=requestedRearGcpAngleRadians,
                    SentFrontGcpAngleRadians=sentFrontGcpAngleRadians,
                    SentRearGcpAngleRadians=sentRearGcpAngleRadians,
                    FrontGcpRateLimitActive=frontGcpRateLimitActive,
                    RearGcpRateLimitActive=rearGcpRateLimitActive,
                    CommandFrontGcpAngleRadians=commandFrontGcpAngleRadians,
                    CommandRearGcpAngleRadians=commandRearGcpAngleRadians
                };

                // Runs before the state fields are filled and holds no lock while it queries the
                // wheels.
                CaptureSteeringDiagnostics(sample);

                // Without a state, the state fields keep their default values, but they are
                // written as empty cells because HasProcessedState is false.
                if(processedState.HasValue)
                {
                    var state=processedState.Value;
                    sample.StateTimestampSeconds=state.SampleTimestampSeconds;
                    sample.StateXmeters=state.PoseInWorld.XMeters;
                    sample.StateYMeters=state.PoseInWorld.YMeters;
                    sample.StateYawRadians=state.PoseInWorld.YawRadians;
                    sample.StateWorldVxMetersPerSecond=state.TwistInWorld.VxMetersPerSecond;
                    sample.StateWorldVyMetersPerSecond=state.TwistInWorld.VyMetersPerSecond;
                    sample.StateBodyVxMetersPerSecond=state.TwistInBody.VxMetersPerSecond;
                    sample.StateBodyVyMetersPerSecond=state.TwistInBody.VyMetersPerSecond;
                    sample.StateAngularSpeedRadiansPerSecond=state.TwistInBody.OmegaRadiansPerSecond;
                    sample.StateVelocityEstimateValid=state.HasValidVelocityEstimate;
                }

                // Both the worker and StopAndSave add samples, so the list is touched only under
                // this lock.
                lock(_sampleSyncRoot)
                {
                    _samples.Add(sample);
                }
            }
            catch(System.Exception ex)
            {
                // Only the message is printed and the sample is lost. A failure in the sample
                // Start takes still lets Start go on to launch the worker.
                System.Console.WriteLine("轨迹实验采样失败："+ex.Message);
            }
        }

        /// <summary>
        /// Steering columns are filled only when all four corner wheels are found; with any one
        /// missing the whole group stays empty.
        /// </summary>
        private void CaptureSteeringDiagnostics(TrackingSample sample)
        {
            if (_diagnosticChassis == null)
                return;

            // The wheel list is fetched anew for every sample.
            List<CommonUsage.Chassis.SteerWheel> steerWheels =
                _diagnosticChassis.GetSteerWheels();

            CommonUsage.Chassis.SteerWheel leftFront=FindWheel(steerWheels,
                true,true);
            CommonUsage.Chassis.SteerWheel leftRear=FindWheel(steerWheels,
                false,true);
            CommonUsage.Chassis.SteerWheel rightFront=FindWheel(steerWheels,
                true,false);
            CommonUsage.Chassis.SteerWheel rightRear=FindWheel(steerWheels,
                false,false);

            if(leftFront==null || leftRear==null || rightFront==null ||
                rightRear==null)
            {
                return;
            }

            // Target angles come from the sent command and actual angles from wheel feedback, both
            // in degrees.
            sample.HasSteeringDiagnostics=true;
            sample.TargetSteerLeftFrontDegrees=leftFront.GetSendAngle();
            sample.TargetSteerLeftRearDegrees=leftRear.GetSendAngle();
            sample.TargetSteerRightFrontDegrees=rightFront.GetSendAngle();
            sample.TargetSteerRightRearDegrees=rightRear.GetSendAngle();

            sample.ActualSteerLeftFrontDegrees=leftFront.ReadAngle();
            sample.ActualSteerLeftRearDegrees=leftRear.ReadAngle();
            sample.ActualSteerRightFrontDegrees=rightFront.ReadAngle();
            sample.ActualSteerRightRearDegrees=rightRear.ReadAngle();
        }

        /// <summary>
        /// The wheel mounted at that corner: front means ahead of the origin, left means on its
        /// left; null when no wheel sits there.
        /// </summary>
        private static CommonUsage.Chassis.SteerWheel FindWheel(
            List<CommonUsage.Chassis.SteerWheel> wheels,bool front,bool left)
        {
            // A wheel with X or Y exactly zero counts as rear or right, because only strictly
            // positive values match front or left. With several wheels in one quadrant, List.Find
            // returns the first. For example, X 0.5 and Y -0.4 is the front right wheel.
            return wheels.Find(w=>(w.PhysicalPosition.X>0)==front &&
                (w.PhysicalPosition.Y>0)==left);
        }

        /// <summary>
        /// File names begin with the local time to the millisecond, so trials with the same
        /// controller, trajectory and number do not overwrite each other. Reference parameters are
        /// repeated on every row so each row stands alone.
        /// </summary>
        private void SaveCsv()
        {
            List<TrackingSample> snapshot;

            lock(_sampleSyncRoot)
            {
                // Copied under the lock so the file is written without blocking CaptureSample.
                snapshot=new List<TrackingSample>(_samples);
            }

            string outputDir=DefaultOutputDirectory;
            // Does nothing when the folder already exists.
            System.IO.Directory.CreateDirectory(outputDir);

            // Local year, month, day, hour, minute, second and millisecond, followed by an
            // underscore.
            string timestamp=string.Format("{0:yyyyMMdd_HHmmss_fff}_",System.DateTime.Now);

            // For example, controller "A/B", trajectory "Line" and trial 3 give
            // "<timestamp>A_B_Line_Trial3.csv", since '/' is not allowed in file names.
            string fileName=timestamp+
                SanitizeFileName(_controllerName)+
                "_"+
                SanitizeFileName(_trajectoryName)+
                "_"+
                string.Format("Trial{0}.csv",_trialNumber);

            SavedFilePath=System.IO.Path.Combine(outputDir,fileName);

            // Passing false overwrites any existing file of the same name; UTF8Encoding(true)
            // writes a byte order mark first.
            using(var stream=new System.IO.StreamWriter(
                SavedFilePath,false,new System.Text.UTF8Encoding(true)))
            {
                // CommandAngularSpeed is written in degrees per second, converted from the radians
                // held in the sample, and the next column gives the same value in radians. For
                // example, 0.5 rad/s appears as 28.64789 and 0.5.
                // ReferenceAngularSpeedRadPerSecond is written as passed in, with no conversion.
                stream.WriteLine(
                    "ElapsedSeconds,"+
                    "ControllerName,"+
                    "TrajectoryName,"+
                    "TrialNumber,"+
                    "DetourX,"+
                    "DetourY,"+
                    "DetourTheta,"+
                    "CommandSpeed,"+
                    "CommandAngularSpeed,"+
                    "CommandAngularSpeedRadPerSecond,"+
                    "CommandVx,"+
                    "CommandVy,"+
                    "ReferenceStartX,"+
                    "ReferenceStartY,"+
                    "ReferenceEndX,"+
                    "ReferenceEndY,"+
                    "ReferenceSpeed,"+
                    "ReferenceAngularSpeedRadPerSecond,"+
                    "ReferenceMotionFrameYawDegrees,"+
                    "ReferenceAccelerationMetersPerSecondSquared,"+
                    "ReferenceDecelerationMetersPerSecondSquared,"+
                    "HasProcessedState,"+
                    "StateTimestampSeconds,"+
                    "StateXMeters,"+
                    "StateYMeters,"+
                    "StateYawRadians,"+
                    "StateWorldVxMetersPerSecond,"+
                    "StateWorldVyMetersPerSecond,"+
                    "StateBodyVxMetersPerSecond,"+
                    "StateBodyVyMetersPerSecond,"+
                    "StateAngularSpeedRadiansPerSecond,"+
                    "StateVelocityEstimateValid,"+
                    "HasControlReference,"+
                    "ControlReferenceArcLengthMeters,"+
                    "ControlReferenceSpeedMetersPerSecond,"+
                    "ControlLateralErrorMeters,"+
                    "ControlHeadingErrorRadians,"+
                    "ControlDistanceToTrajectoryMeters,"+
                    "ControlRemainingDistanceMeters,"+
                    "CurvaturePreviewDistanceMeters,"+
                    "FeedforwardCurvaturePerMeter,"+
                    "HasVelocityDiagnostics,"+
                    "DetourEstimatedBodyVxMetersPerSecond,"+
                    "DetourVelocityEstimateValid,"+
                    "WheelFeedbackRawBodyVxMetersPerSecond,"+
                    "WheelFeedbackFilteredBodyVxMetersPerSecond,"+
                    "WheelFeedbackRawBodyVyMetersPerSecond,"+
                    "WheelFeedbackFilteredBodyVyMetersPerSecond,"+
                    "WheelFeedbackVelocityEstimateValid,"+
                    "HasSteeringDiagnostics,"+
                    "TargetSteerLeftFrontDegrees,"+
                    "TargetSteerLeftRearDegrees,"+
                    "TargetSteerRightFrontDegrees,"+
                    "TargetSteerRightRearDegrees,"+
                    "ActualSteerLeftFrontDegrees,"+
                    "ActualSteerLeftRearDegrees,"+
                    "ActualSteerRightFrontDegrees,"+
                    "ActualSteerRightRearDegrees,"+
                    "HasGcpCommand,"+
                    "CommandFrontGcpAngleRadians,"+
                    "CommandRearGcpAngleRadians,"+
                    "RequestedFrontGcpAngleRadians,"+
                    "RequestedRearGcpAngleRadians,"+
                    "SentFrontGcpAngleRadians,"+
                    "SentRearGcpAngleRadians,"+
                    "FrontGcpRateLimitActive,"+
                    "RearGcpRateLimitActive"
                );

                foreach(var row in snapshot)
                {
                    // Values must stay in the same order as the header columns above; adding a
                    // column means editing both places.
                    stream.WriteLine(string.Join(",",new[]
                    {
                        Format(row.ElapsedSeconds),
                        EscapeCsv(_controllerName),
                        EscapeCsv(_trajectoryName),
                        _trialNumber.ToString(CultureInfo.InvariantCulture),
                        Format(row.DetourX),
                        Format(row.DetourY),
                        Format(row.DetourTheta),
                        Format(row.CommandSpeed),
                        Format(GallaZa.Shared.AngleMath.
                            RadiansToDegrees(row.CommandAngularSpeed)),
                        Format(row.CommandAngularSpeed),
                        Format(row.CommandVx),
                        Format(row.CommandVy),

                        Format(_referenceStart.X),
                        Format(_referenceStart.Y),
                        Format(_referenceEnd.X),
                        Format(_referenceEnd.Y),
                        Format(_referenceSpeed),
                        Format(_referenceAngularSpeed),
                        Format(_referenceMotionFrameYawDegrees),
                        Format(_referenceAccelerationMetersPerSecondSquared),
                        Format(_referenceDecelerationMetersPerSecondSquared),

                        row.HasProcessedState ? "1" : "0",
                        FormatOptional(row.HasProcessedState,row.StateTimestampSeconds),
                        FormatOptional(row.HasProcessedState,row.StateXmeters),
                        FormatOptional(row.HasProcessedState,row.StateYMeters),
                        FormatOptional(row.HasProcessedState,row.StateYawRadians),
                        FormatOptional(row.HasProcessedState,row.StateWorldVxMetersPerSecond),
                        FormatOptional(row.HasProcessedState,row.StateWorldVyMetersPerSecond),
                        FormatOptional(row.HasProcessedState,row.StateBodyVxMetersPerSecond),
                        FormatOptional(row.HasProcessedState,row.StateBodyVyMetersPerSecond),
                        FormatOptional(row.HasProcessedState,row.StateAngularSpeedRadiansPerSecond),
                        row.HasProcessedState
                            ? (row.StateVelocityEstimateValid ? "1" : "0")
                            : string.Empty,
                        row.HasControlReference ? "1" : "0",
                        FormatOptional(row.HasControlReference,row.ControlReferenceArcLengthMeters),
                        FormatOptional(row.HasControlReference,row.ControlReferenceSpeedMetersPerSecond),
                        FormatOptional(row.HasControlReference,row.ControlLateralErrorMeters),
                        FormatOptional(row.HasControlReference,row.ControlHeadingErrorRadians),
                        FormatOptional(row.HasControlReference,row.ControlDistanceToTrajectoryMeters),
                        FormatOptional(row.HasControlReference,row.ControlRemainingDistanceMeters),
                        FormatOptional(row.HasControlReference,row.CurvaturePreviewDistanceMeters),
                        FormatOptional(row.HasControlReference,row.FeedforwardCurvaturePerMeter),
                        row.HasVelocityDiagnostics ? "1" : "0",
                        FormatOptional(row.HasVelocityDiagnostics,
                            row.DetourEstimatedBodyVxMetersPerSecond),
                        row.HasVelocityDiagnostics
                            ? (row.DetourVelocityEstimateValid ? "1" : "0")
                            : string.Empty,
                        FormatOptional(row.HasVelocityDiagnostics,
                            row.WheelFeedbackRawBodyVxMetersPerSecond),
                        FormatOptional(row.HasVelocityDiagnostics,
                            row.WheelFeedbackFilteredBodyVxMetersPerSecond),
                        FormatOptional(row.HasVelocityDiagnostics,
                            row.WheelFeedbackRawBodyVyMetersPerSecond),
                        FormatOptional(row.HasVelocityDiagnostics,
                            row.WheelFeedbackFilteredBodyVyMetersPerSecond),
                        row.HasVelocityDiagnostics
                            ? (row.WheelFeedbackVelocityEstimateValid ? "1" : "0")
                            : string.Empty,
                        row.HasSteeringDiagnostics?"1":"0",
                        FormatOptional(row.HasSteeringDiagnostics,
                            row.TargetSteerLeftFrontDegrees),
                        FormatOptional(row.HasSteeringDiagnostics,
                            row.TargetSteerLeftRearDegrees),
                        FormatOptional(row.HasSteeringDiagnostics,
                            row.TargetSteerRightFrontDegrees),
                        FormatOptional(row.HasSteeringDiagnostics,
                            row.TargetSteerRightRearDegrees),
                        
                        FormatOptional(row.HasSteeringDiagnostics,row.ActualSteerLeftFrontDegrees),
                        FormatOptional(row.HasSteeringDiagnostics,row.ActualSteerLeftRearDegrees),
                        FormatOptional(row.HasSteeringDiagnostics,row.ActualSteerRightFrontDegrees),
                        FormatOptional(row.HasSteeringDiagnostics,row.ActualSteerRightRearDegrees),
                        row.HasGcpCommand ? "1" : "0",
                        FormatOptional(
                            row.HasGcpCommand,
                            row.CommandFrontGcpAngleRadians),
                        FormatOptional(
                            row.HasGcpCommand,
                            row.CommandRearGcpAngleRadians),
                        FormatOptional(
                            row.HasGcpCommand,
                            row.RequestedFrontGcpAngleRadians),
                        FormatOptional(
                            row.HasGcpCommand,
                            row.RequestedRearGcpAngleRadians),
                        FormatOptional(
                            row.HasGcpCommand,
                            row.SentFrontGcpAngleRadians),
                        FormatOptional(
                            row.HasGcpCommand,
                            row.SentRearGcpAngleRadians),
                        FormatOptionalBoolean(
                            row.HasGcpCommand,
                            row.FrontGcpRateLimitActive),
                        FormatOptionalBoolean(
                            row.HasGcpCommand,
                            row.RearGcpRateLimitActive)
                    }));
                }
            }
        }

         /// <summary>
         /// Immutable copy of one control cycle, stamped with recorder time when recorded, not when
         /// the cycle began.
         /// </summary>
         private readonly struct ControlCycleTimingRecord
        {
            /// <summary>
            /// The caller's commandSequence arrives here as motionSegmentIndex and is written under
            /// the MotionSegmentIndex column.
            /// </summary>
            public ControlCycleTimingRecord(
                double recorderElapsedSeconds,
                int motionSegmentIndex,
                MultiWheelC.Control.Execution.ParkingControlCycleTiming timing,
                MultiWheelC.Control.Allocation.GcpMotionCommand? requestedCommand,
                MultiWheelC.Control.Allocation.GcpMotionCommand? sentCommand)
            {
                RecorderElapsedSeconds=recorderElapsedSeconds;
                MotionSegmentIndex=motionSegmentIndex;
                Timing=timing;
                RequestedCommand=requestedCommand;
                SentCommand=sentCommand;
            }

            public double RecorderElapsedSeconds{get;}
            public int MotionSegmentIndex{get;}
            public MultiWheelC.Control.Execution.ParkingControlCycleTiming Timing{get;}
            public MultiWheelC.Control.Allocation.GcpMotionCommand? RequestedCommand{get;}
            public MultiWheelC.Control.Allocation.GcpMotionCommand? SentCommand{get;}
        }

        /// <summary>
        /// Must run after SaveCsv, because the timing file name and folder come from SavedFilePath.
        /// With no timing records no file is written and the path is null.
        /// </summary>
        private void SaveControlCycleTimingCsv()
		{
			List<ControlCycleTimingRecord> snapshot;
            lock (_controlCycleTimingSyncRoot)
            {
				// Copied under the lock so RecordControlCycleTiming is not blocked while the file
				// is written.
				snapshot=new List<ControlCycleTimingRecord>(_controlCycleTimings);
            }

			if(snapshot.Count==0)
			{
				SavedTimingFilePath=null;
				return;
			}

            // For example, a samples file named X_Trial1.csv gives X_Trial1_timing.csv in the same
            // folder.
            string timingFileBaseName=Path.GetFileNameWithoutExtension(SavedFilePath);
			// GetDirectoryName returns null for a root path; the default folder is used in that
			// case.
			string outputDirectory=Path.GetDirectoryName(SavedFilePath)??DefaultOutputDirectory;
			SavedTimingFilePath=Path.Combine(outputDirectory,timingFileBaseName+"_timing.csv");

			using (var stream = new StreamWriter(SavedTimingFilePath, false, new UTF8Encoding(true)))
			{
				stream.WriteLine (
					"ControlCycleEndElapsedSeconds,"+
					"ControllerName,"+
					"TrajectoryName,"+
					"TrialNumber,"+
					"MotionSegmentIndex,"+
					"ControlCycleIndex,"+
					"ControlCycleIntervalMs,"+
					"StateReadMs,"+
					"ProjectionMs,"+
					"ControllerComputeMs,"+
					"CommandSendMs,"+
					"OtherMs,"+
					"TotalCycleMs,"+
					"HasStateTimestamp,"+
					"StateTimestampSeconds,"+
					"StateTimestampChanged,"+
					"CycleResult,"+
					"HasGcpCommand,"+
					"RequestedFrontGcpAngleRadians,"+
					"RequestedRearGcpAngleRadians,"+
					"SentFrontGcpAngleRadians,"+
					"SentRearGcpAngleRadians,"+
					"FrontGcpRateLimitActive,"+
					"RearGcpRateLimitActive");

				foreach(ControlCycleTimingRecord record in snapshot)
				{
					var timing=record.Timing;
					// For example, phases of 1.0, 0.5, 2.0 and 1.0 ms sum to 4.5 ms, so a 6.0 ms
					// total leaves 1.5 ms of other time, while a 4.0 ms total gives 0.
					double accountedMilliseconds=timing.StateReadMilliseconds+
						timing.ProjectionMilliseconds+
						timing.ControllerComputeMilliseconds+
						timing.CommandSendMilliseconds;
					// Time not covered by the four measured phases; clamped at zero so rounding or
					// overlap cannot show a negative cost.
					double otherMilliseconds=System.Math.Max(
						0.0,
						timing.TotalCycleMilliseconds-accountedMilliseconds);
					// The GCP columns are filled only when both requested and sent commands exist;
					// otherwise the default values read below are never written.
					bool hasGcpCommand=record.RequestedCommand.HasValue&&
						record.SentCommand.HasValue;
					var requestedCommand=record.RequestedCommand.GetValueOrDefault();
					var sentCommand=record.SentCommand.GetValueOrDefault();
							// Uses the same tolerance test as UpdateGcpCommand, but on this
							// record's own commands, so the timing file does not depend on what
							// UpdateGcpCommand last stored.
							bool frontRateLimitActive=hasGcpCommand&&
						IsGcpRateLimitActive(
							requestedCommand.FrontAngleRadians,
							sentCommand.FrontAngleRadians);
					bool rearRateLimitActive=hasGcpCommand&&
						IsGcpRateLimitActive(
							requestedCommand.RearAngleRadians,
							sentCommand.RearAngleRadians);

					// Values must follow the header order above; adding a column means editing
					// both places.
					stream.WriteLine(string.Join(",",new[]
					{
						Format(record.RecorderElapsedSeconds),
						EscapeCsv(_controllerName),
						EscapeCsv(_trajectoryName),
						_trialNumber.ToString(CultureInfo.InvariantCulture),
						record.MotionSegmentIndex.ToString(CultureInfo.InvariantCulture),
						timing.CycleIndex.ToString(CultureInfo.InvariantCulture),
						Format(timing.CycleIntervalMilliseconds),
						Format(timing.StateReadMilliseconds),
						Format(timing.ProjectionMilliseconds),
						Format(timing.ControllerComputeMilliseconds),
						Format(timing.CommandSendMilliseconds),
						Format(otherMilliseconds),
						Format(timing.TotalCycleMilliseconds),
						timing.HasStateTimestamp?"1":"0",
						FormatOptional(timing.HasStateTimestamp,timing.StateTimestampSeconds),
						timing.HasStateTimestamp
							? (timing.StateTimestampChanged?"1":"0")
							:string.Empty,
						EscapeCsv(timing.Result.ToString()),
						hasGcpCommand?"1":"0",
						FormatOptional(hasGcpCommand,requestedCommand.FrontAngleRadians),
						FormatOptional(hasGcpCommand,requestedCommand.RearAngleRadians),
						FormatOptional(hasGcpCommand,sentCommand.FrontAngleRadians),
						FormatOptional(hasGcpCommand,sentCommand.RearAngleRadians),
						FormatOptionalBoolean(
							hasGcpCommand,
							frontRateLimitActive),
						FormatOptionalBoolean(
							hasGcpCommand,
							rearRateLimitActive)
					}));
				}
			}
		}

        /// <summary>
        /// Replaces each character the platform forbids in file names with an underscore. An empty
        /// name stays empty.
        /// </summary>
        private static string SanitizeFileName(string value)
        {
            string result=value;

            // The set of invalid characters depends on the platform, so the same name can be
            // sanitized differently on Windows and Linux.
            foreach(char c in Path.GetInvalidFileNameChars())
            {
                result=result.Replace(c,'_');
            }

            return result;
        }

        /// <summary>
        /// Invariant culture keeps a dot as decimal separator so commas only separate cells. The
        /// value is rounded to six decimals with trailing zeros dropped, e.g. 1.50000049 gives 1.5.
        /// </summary>
        private static string Format(double value)
        {
            // Float arguments are widened to double first, e.g. 0.1f becomes 0.100000001490116...
            // and still prints as 0.1.
            return value.ToString("0.######",CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An empty cell marks no data, unlike a written 0.
        /// </summary>
        private static string FormatOptional(bool hasValue,double value)
        {
            return hasValue ? Format(value) : string.Empty;
        }

        /// <summary>
        /// Gives a three-way cell: "1", "0", or empty when there is no value.
        /// </summary>
        private static string FormatOptionalBoolean(bool hasValue,bool value)
        {
            return hasValue ? (value ? "1" : "0") : string.Empty;
        }

        /// <summary>
        /// True when the angles differ by more than 1e-9 rad, so float noise does not count as
        /// limiting.
        /// </summary>
        private static bool IsGcpRateLimitActive(
            double requestedAngleRadians,
            double sentAngleRadians)
        {
            // For example, 0.1 against 0.1000000005 differs by 5e-10, which is below the
            // tolerance, so it does not count as limiting.
            return System.Math.Abs(
                requestedAngleRadians-sentAngleRadians)
                >GcpAngleComparisonToleranceRadians;
        }

        private static string EscapeCsv(string value)
        {
            // A null value gives an empty cell instead of throwing.
            if(value==null)
            {
                return string.Empty;
            }

            // Values are left unquoted unless they hold a comma, quote or line break; quoted
            // values double inner quotes, e.g. a"b becomes "a""b".
            if(!value.Contains(",") &&
               !value.Contains("\"") &&
               !value.Contains("\r") &&
               !value.Contains("\n"))
            {
                return value;
            }

            return "\""+value.Replace("\"","\"\"")+"\"";
        }
    }
}
