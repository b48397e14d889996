/*
 * Samples machine-wide available CPU and memory from Windows performance counters and, on request,
 * the current process's CPU times and working set, and returns them as a PerformanceSnapshot. The
 * counters are built on the first call. If either cannot be created, or any later read fails,
 * every call returns null from then on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal class PerformanceMonitor : IPerformanceMonitor
    {
        private const string ProcessorDetails = "ProcessorDetails";
        private const string MemoryDetails = "MemoryDetails";

        private readonly Lazy<IDictionary<string, PerformanceCounter>> _performanceCounters =
            new Lazy<IDictionary<string, PerformanceCounter>>(() =>
            {
                IDictionary<string, PerformanceCounter> dict = new Dictionary<string, PerformanceCounter>();
                try
                {
                    dict.Add(ProcessorDetails, new PerformanceCounter("Processor", "% Processor Time", "_Total"));
                    dict.Add(MemoryDetails, new PerformanceCounter("Memory", "Available MBytes"));
                    // Caution, the calls to PerformanceCounter.NextValue() take noticeable amounts of time (about 30 - 50 ms per call)
                    dict[ProcessorDetails].NextValue(); // discard the first call value, first call always return zero
                    dict[ProcessorDetails].NextValue(); // discard the second call value, second call always return zero
                }
                catch
                {
                    // ignored
                }

                return dict;
            });

        private readonly Lazy<Process> _lazyCurrentProcess = new Lazy<Process>(() => Process.GetCurrentProcess());

        private Process CurrentProcess => _lazyCurrentProcess.Value;
        /// <summary>
        /// Both counters must exist; each failure path leaves the dictionary with fewer than two.
        /// </summary>
        private bool OperationSystemCompatible => _performanceCounters.Value.Count > 1;

        public PerformanceSnapshot GetSnapshot(bool setCurrProcess)
        {
            // The Lazy instance also serves as the lock object, so counter reads from concurrent
            // watches happen one at a time.
            lock (_performanceCounters)
            {
                if (!OperationSystemCompatible)
                {
                    return null;
                }

                try
                {
                    var result = new PerformanceSnapshot
                    {
                        SystemMemoryAvailableMb =
                            (uint)_performanceCounters.Value[MemoryDetails].NextValue()
                    };

                    // Processor time is busy time, so its complement is the free share: 37.6% busy
                    // gives 62.4, which truncates to 62. A reading of exactly 0 or 100 leaves the
                    // value unset, and it shows as "NaN".
                    var sysCpuTime =
                        (byte)(100 - _performanceCounters.Value[ProcessorDetails].NextValue());
                    if (sysCpuTime > 0 && sysCpuTime < 100)
                    {
                        result.SystemCpuAvailablePercentage = sysCpuTime;
                    }

                    // A watch's baseline snapshot passes false here, so its process fields stay
                    // zero.
                    if (setCurrProcess && CurrentProcess != null && CurrentProcess.Responding)
                    {
                        // The process object caches what it read first; Refresh makes these reads current.
                        CurrentProcess.Refresh();
                        result.KernelCpuTimeMs = (uint)CurrentProcess.PrivilegedProcessorTime.TotalMilliseconds;
                        result.UserCpuTimeMs = (uint)CurrentProcess.UserProcessorTime.TotalMilliseconds;
                        result.CpuTimeMs = (uint)CurrentProcess.TotalProcessorTime.TotalMilliseconds;
                        // Shifting bytes right by 20 gives whole megabytes: 157286400 bytes is 150
                        // MB.
                        result.MemoryMb = (ushort)(CurrentProcess.WorkingSet64 >> 20);
                        result.MemoryPeakMb = (ushort)(CurrentProcess.PeakWorkingSet64 >> 20);
                    }

                    return result;
                }
                catch
                {
                    // Clearing the counters makes OperationSystemCompatible false, which turns
                    // monitoring off for the rest of this instance's life.
                    _performanceCounters.Value.Clear();
                    return null;
                }
            }
        }
    }
}
