/*
 * Dictionary of system-state values whose write-only properties add entries under keys built by
 * PerformanceExtensions.LogFormat.
 */
using System.Collections.Generic;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal class SystemState : Dictionary<string, string>
    {
        public byte? CpuAvailablePercentage
        {
            // The setter uses Add, so setting a property twice without a Clear in between throws;
            // a null value is stored as "NaN".
            set => this.Add(PerformanceExtensions.LogFormat("CpuAvailablePercentage"), value?.ToString() ?? "NaN" );
        }

        public uint MemoryAvailableMB
        {
            set => this.Add(PerformanceExtensions.LogFormat("MemoryAvailableMB"), value.ToString());
        }
    }
}
