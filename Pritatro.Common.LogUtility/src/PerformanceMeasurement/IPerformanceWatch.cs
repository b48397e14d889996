using System.Collections.Generic;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// collect snapshots of overall and by step performance
    /// </summary>
    internal interface IPerformanceWatch
    {
        /// <summary>
        /// Exposed as a string rather than a TimeSpan, so callers get text, not a value they can
        /// compute with.
        /// </summary>
        string Duration { get; }
        PerformanceDetails OverallState { get; }
        SystemState SystemState { get; }
        /// <summary>
        /// A List, not a read-only view, so any holder can also add or remove entries.
        /// </summary>
        List<PerformanceDetails> Steps { get; }

        void Init();

        /// <summary>Start Performance Watch which
        /// 1) validates preceding watch was stopped, will not start if not
        /// 2) calls Init()
        /// 3) will cease operation if already running</summary>
        void Start();

        /// <summary>Stops Performance watch if not previously stopped and captures performance results.
        /// The current running step will stop but the step will not be entirely stopped until the higher step is stopped.
        /// Each step can have any number of start stop pairs and properly update the step state.
        /// </summary>
        bool Stop();
    }
}
