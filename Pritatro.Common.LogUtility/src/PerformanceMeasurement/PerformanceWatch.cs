/*
 * Measures one measurer's run time and resource use across pauses and resumes. Init stores a
 * baseline snapshot and starts the watch. Each Start and Stop appends a snapshot to the history
 * when the monitor yields one. A Stop that leaves an even history turns the last pair into a step
 * and folds it into the baseline, which serves as a running total. It also rebuilds SystemState
 * and OverallState. NullWatch stands in when performance logging is off and records nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal class PerformanceWatch : IPerformanceWatch
    {
        #region NullWatch implementation

        /// <summary>
        /// Keeps only a running flag, which starts false, so the first Stop returns true. Init does
        /// nothing, and the reported values are empty or null.
        /// </summary>
        private class NullWatchImpl : IPerformanceWatch
        {
            public string Duration => string.Empty;

            public PerformanceDetails OverallState { get; } = new PerformanceDetails();

            // Performance detail of every steps
            public List<PerformanceDetails> Steps { get; } = new List<PerformanceDetails>();

            // System state initial value
            public SystemState SystemState { get; } = null;

            public PerformanceSnapshot Snapshot { get; } = null;

            private bool _stopped;

            public void Init()
            {
            }

            public void Start()
            {
                if (!_stopped)
                {
                    return;
                }

                _stopped = false;
            }

            public bool Stop()
            {
                if (_stopped)
                {
                    return false;
                }

                _stopped = true;
                return true;
            }
        }

        #endregion


        /// <summary>
        /// Each access creates a new instance, so measurers never share its flag.
        /// </summary>
        public static IPerformanceWatch NullWatch => new NullWatchImpl();

        private readonly IPerformanceMonitor _performanceMonitor;

        // Watch service
        private Stopwatch Timer { get; set; }

        // Performance detail of all from Init(start) to stop
        public PerformanceDetails OverallState { get; private set; }

        // Performance detail of every steps
        public List<PerformanceDetails> Steps { get; } = new List<PerformanceDetails>();

        // System state initial value
        public SystemState SystemState { get; } = new SystemState { { "OS", "Unsupported"} };

        /// <summary>
        /// The baseline from Init. UpdateInfo overwrites its fields with running totals, so after
        /// the first step it no longer holds a raw sample.
        /// </summary>
        private PerformanceSnapshot Snapshot { get; set; }

        /// <summary>
        /// Gives the first and last recorded times as "first ~ last". With one entry the end is
        /// blank; with none, both sides are blank.
        /// </summary>
        public string Duration => $"{FirstSnapshot?.TimeStamp.ToString("G", PredefinedName.DefaultCulture)} ~ {LastSnapshot?.TimeStamp.ToString("G", PredefinedName.DefaultCulture)}";

        private PerformanceSnapshot FirstSnapshot => _history?.FirstOrDefault();

        private PerformanceSnapshot LastSnapshot
        {
            get
            {
                // A single entry means only a start was recorded, so there is no end yet.
                if (_history == null || _history.Count <= 1)
                {
                    return null;
                }

                return _history[_history.Count - 1];
            }
        }

        private readonly List<PerformanceSnapshot> _history = new List<PerformanceSnapshot>();
        /// <summary>
        /// Starts as true so that the first Start, called from Init, runs.
        /// </summary>
        private bool _stopped = true;

        public PerformanceWatch(IPerformanceMonitor performanceMonitor)
        {
            _performanceMonitor = performanceMonitor;
        }

        public void Init()
        {
            Snapshot = _performanceMonitor.GetSnapshot(false);
            Start();
        }

        public void Start()
        {
            if (!_stopped)
            {
                return;
            }

            if (Timer == null)
            {
                // The stopwatch is created on the first Start and continued on later ones, so
                // Elapsed counts only running time and leaves out paused time.
                Timer = Stopwatch.StartNew();
            }
            else
            {
                Timer.Start();
            }

            var snapshot = _performanceMonitor.GetSnapshot(true);
            // A null snapshot, returned when counters are unavailable, is skipped, so the history
            // can hold fewer entries than there were Start and Stop calls.
            if (snapshot != null)
            {
                _history.Add(snapshot);
            }

            _stopped = false;
        }

        /// <summary>
        /// Returns false and does nothing when already stopped; otherwise it halts the stopwatch,
        /// records a closing snapshot and updates the totals.
        /// </summary>
        public bool Stop()
        {
            if (_stopped)
            {
                return false;
            }

            Timer.Stop();
            var snapshot = _performanceMonitor.GetSnapshot(true);
            if (snapshot != null)
            {
                _history.Add(snapshot);
            }

            UpdateInfo();
            _stopped = true;
            return true;
        }

        private void UpdateInfo()
        {
            // Without a baseline nothing is computed: OverallState stays null and SystemState
            // keeps its "Unsupported" entry.
            if (Snapshot == null)
            {
                return;
            }

            // Calculate step performance
            var count = _history.Count;
            // Entries pair up as start and stop. After a start and a stop there are 2 entries, and
            // [0] and [1] form a step; after a resume and a pause there are 4, and [2] and [3]
            // form one. An odd count means a snapshot was missing, and no step is recorded.
            if (count <= 1 || (count & 1) != 0)
            {
                return;
            }

            var prevSnapshot = _history[count - 2];
            var lastSnapshot = _history[count - 1];

            var details = GenerateDetail(prevSnapshot, lastSnapshot);
            Steps.Add(details);

            // Calculate overall performance
            var validSnapshots = new List<PerformanceSnapshot> {Snapshot, prevSnapshot, lastSnapshot};
            // Keeps the lowest free CPU among the baseline and this pair, ignoring missing values;
            // if none has a value, the result is null.
            Snapshot.SystemCpuAvailablePercentage = validSnapshots
                .Where(s => s.SystemCpuAvailablePercentage.HasValue)
                .OrderBy(s => s.SystemCpuAvailablePercentage)
                .FirstOrDefault()?.SystemCpuAvailablePercentage;

            Snapshot.SystemMemoryAvailableMb = Math.Min(Snapshot.SystemMemoryAvailableMb,
                Math.Min(lastSnapshot.SystemMemoryAvailableMb, prevSnapshot.SystemMemoryAvailableMb));

            // Each interval's CPU time is added onto the baseline's zeros: 1000 to 1300 ms and
            // then 2000 to 2100 ms give a total of 400 ms.
            Snapshot.CpuTimeMs += lastSnapshot.CpuTimeMs - prevSnapshot.CpuTimeMs;
            Snapshot.KernelCpuTimeMs += lastSnapshot.KernelCpuTimeMs - prevSnapshot.KernelCpuTimeMs;
            Snapshot.UserCpuTimeMs += lastSnapshot.UserCpuTimeMs - prevSnapshot.UserCpuTimeMs;
            // Both fields hold the largest working set seen in any step.
            Snapshot.MemoryMb = Snapshot.MemoryPeakMb =
                Math.Max(Snapshot.MemoryPeakMb, Math.Max(lastSnapshot.MemoryMb, prevSnapshot.MemoryMb));

            UpdateSystemDetails();
            UpdateOverallDetails();
        }

        private void UpdateSystemDetails()
        {
            // Clearing first is required because the SystemState setters call Add, which throws on
            // a key already present. It also removes the initial "OS" entry.
            SystemState.Clear();

            SystemState.CpuAvailablePercentage = Snapshot.SystemCpuAvailablePercentage;
            SystemState.MemoryAvailableMB = Snapshot.SystemMemoryAvailableMb;
        }

        private static PerformanceDetails GenerateDetail(PerformanceSnapshot snapshot1, PerformanceSnapshot snapshot2)
        {
            if (snapshot1 == null || snapshot2 == null)
            {
                return new PerformanceDetails();
            }

            // A negative interval, caused by the wall clock moving backward, or a zero one, where
            // start and stop fall in one clock tick, gives empty details.
            var elapsedTime = (long)Math.Round((snapshot2.TimeStamp - snapshot1.TimeStamp).TotalMilliseconds); // in millisecond
            if (elapsedTime <= 0)
            {
                return new PerformanceDetails();
            }

            // MemoryDeltaMB is signed, so a shrinking working set gives a negative delta.
            var details = new PerformanceDetails
            {
                CycleTime = snapshot2.TimeStamp - snapshot1.TimeStamp,
                Duration = snapshot1.TimeStamp.ToString("G", PredefinedName.DefaultCulture) + " ~ " +
                           snapshot2.TimeStamp.ToString("G", PredefinedName.DefaultCulture),
                CpuTotalUsagePercentage = GetCpuUsedPercentage(snapshot1.CpuTimeMs, snapshot2.CpuTimeMs, elapsedTime),
                CpuKernelUsagePercentage =
                    GetCpuUsedPercentage(snapshot1.KernelCpuTimeMs, snapshot2.KernelCpuTimeMs, elapsedTime),
                CpuUserUsagePercentage =
                    GetCpuUsedPercentage(snapshot1.UserCpuTimeMs, snapshot2.UserCpuTimeMs, elapsedTime),
                MemoryDeltaMB = (short)(snapshot2.MemoryMb - snapshot1.MemoryMb),
                MemoryPeakMB = Math.Max(snapshot2.MemoryMb, snapshot1.MemoryMb)
            };
            return details;
        }

        private void UpdateOverallDetails()
        {
            var firstSnapshot = FirstSnapshot;
            var curSnapshot = Snapshot;
            // The overall figures divide the summed CPU time by the stopwatch's running time. The
            // memory delta runs from the first recorded start to the largest working set seen.
            var elapsedTime = Timer.ElapsedMilliseconds;

            if (firstSnapshot != null && curSnapshot != null && elapsedTime > 0)
            {
                OverallState = new PerformanceDetails
                {
                    CycleTime = Timer.Elapsed,
                    CpuTotalUsagePercentage =
                        GetCpuUsedPercentage(0, curSnapshot.CpuTimeMs, elapsedTime),
                    CpuKernelUsagePercentage = GetCpuUsedPercentage(0, curSnapshot.KernelCpuTimeMs,
                        elapsedTime),
                    CpuUserUsagePercentage =
                        GetCpuUsedPercentage(0, curSnapshot.UserCpuTimeMs, elapsedTime),
                    MemoryDeltaMB = (short)(curSnapshot.MemoryMb - firstSnapshot.MemoryMb),
                    MemoryPeakMB = curSnapshot.MemoryMb
                };
            }
            else
            {
                OverallState = new PerformanceDetails();
            }
        }

        private static byte GetCpuUsedPercentage(uint cpuTime1, uint cpuTime2, long elapsedTime)
        {
            // Divides by the processor count so that 100 means every processor was busy the whole
            // time: 300 ms of CPU over 600 ms on 4 processors is 12.5, rounded up to 13.
            return (byte)Math.Ceiling(
                100.0 * Math.Abs(cpuTime2 - cpuTime1) / Environment.ProcessorCount / elapsedTime);
        }
    }
}
