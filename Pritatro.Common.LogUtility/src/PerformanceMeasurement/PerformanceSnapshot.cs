/*
 * Holds one sample taken by PerformanceMonitor: machine-wide free CPU and memory plus the current
 * process's cumulative CPU times and working set, stamped with the local time it was created.
 */
using System;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal class PerformanceSnapshot
    {
        /// <summary>
        /// Local wall-clock time, so the difference between two stamps can be negative if the clock
        /// moves back.
        /// </summary>
        public readonly DateTime TimeStamp = DateTime.Now;

        // System CPU Available Percentage
        public byte? SystemCpuAvailablePercentage { get; set; }

        public uint SystemMemoryAvailableMb { get; set; }

        // Return system information string
        public string SystemInfo
        {
            get
            {
                var cpuStr = "NaN";
                if (SystemCpuAvailablePercentage.HasValue)
                {
                    cpuStr = SystemCpuAvailablePercentage + "%";
                }

                // A missing CPU value prints "NaN". Memory is shown as a whole number with group
                // separators from PredefinedName.DefaultCulture.
                return $"CPU Available: {cpuStr}; Memory Available {SystemMemoryAvailableMb.ToString("N0", PredefinedName.DefaultCulture)} MB";
            }
        }

        // Windows' CPU Time ( Unit ms )
        public uint CpuTimeMs { get; set; }
        public uint KernelCpuTimeMs { get; set; }
        public uint UserCpuTimeMs { get; set; }

        public ushort MemoryMb { get; set; }
        public ushort MemoryPeakMb { get; set; }
    }
}
