/*
 * Lets a PerformanceMeasurer be ended by disposal. Autofac supplies the watch and the manager, and
 * callers pass the logger name, operation info and parent.
 */
namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// Automatic dispose.
    /// </summary>
    internal sealed class AutomaticPerformanceMeasurer : PerformanceMeasurer, IAutomaticPerformanceMeasurer
    {
        public AutomaticPerformanceMeasurer(string loggerName, OperationInfo operationInfo, IPerformanceWatch watch, IPerformanceMeasurerManager performanceMeasurerManager, IPerformanceMeasurer parent = null)
            : base(loggerName, operationInfo, watch, performanceMeasurerManager, parent)
        {
        }

        public void Dispose()
        {
            // Ending a using block stops the measurement.
            this.Stop();
        }
    }
}
