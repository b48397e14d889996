/*
 * Collects performance figures as display-keyed strings in the dictionary itself. Each setter adds
 * one entry whose key is the property name passed through LogFormat.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// Performance details logged as serialized json.
    ///
    /// Example:
    ///"Duration": "00:00:10.0735780",
    ///"CycleTime": 10073.578,
    ///"CpuTotalUsagePercentage": 11,
    ///"CpuKernelUsagePercentage": 10,
    ///"CpuUserUsagePercentage": 1,
    ///"MemoryDeltaMB": -53,
    /// </summary>
    internal class PerformanceDetails : Dictionary<string, string>
    {
        private TimeSpan _cycleTime;

        public TimeSpan CycleTime
        {
            get
            {
                return this._cycleTime;
            }

            set
            {
                this._cycleTime = value;
                // Dictionary.Add throws on a second assignment to the same key, so each of these
                // setters can be used only once per instance. The value is in milliseconds, for
                // example 10073.578 under the key "Cycle Time".
                this.Add(PerformanceExtensions.LogFormat(nameof(CycleTime)), value.TotalMilliseconds.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Only stored on the object; setting it adds no dictionary entry.
        /// </summary>
        public string Duration { get; set; }

        public byte CpuTotalUsagePercentage { set => this.Add(nameof(CpuTotalUsagePercentage).LogFormat(), value.ToString()); }

        public byte CpuKernelUsagePercentage { set => this.Add(nameof(CpuKernelUsagePercentage).LogFormat(), value.ToString()); }

        public byte CpuUserUsagePercentage { set => this.Add(nameof(CpuUserUsagePercentage).LogFormat(), value.ToString()); }

        /// <summary>
        /// en-US "N0" groups thousands, so -1234 is stored as "-1,234" under "Memory Delta MB".
        /// </summary>
        public short MemoryDeltaMB { set => this.Add(nameof(MemoryDeltaMB).LogFormat(), value.ToString("N0", PredefinedName.DefaultCulture)); }

        public ushort MemoryPeakMB { set => this.Add(nameof(MemoryPeakMB).LogFormat(), value.ToString("N0", PredefinedName.DefaultCulture)); }
    }
}
