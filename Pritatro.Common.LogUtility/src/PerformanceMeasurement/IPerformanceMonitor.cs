namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// Retrieves overall and by step performance snapshots
    /// Manages state for overall and individual steps
    /// Allows for each step as well as overall to run any number of times
    /// </summary>
    internal interface IPerformanceMonitor
    {
        /// <summary>
        /// Each call yields one PerformanceSnapshot. setCurrProcess has no default, so every caller
        /// must choose it.
        /// </summary>
        PerformanceSnapshot GetSnapshot(bool setCurrProcess);
    }
}
