using Autofac;
using Pritatro.Common.LogUtility.PerformanceMeasurement;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// Holds the one Autofac container for measurers, built once from LogUtilityModule.
    /// </summary>
    internal static class LogUtilityContainer
    {
        private static readonly IContainer Container;

        static LogUtilityContainer()
        {
            var builder = new ContainerBuilder();
            builder.RegisterModule<LogUtilityModule>();
            Container = builder.Build();
        }

        /// <summary>
        /// Allow externally managed, must dispose by owner
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <param name="operationInfo">The operation info.</param>
        /// <param name="parent">The parent measurer.</param>
        /// <returns>The performance measurer.</returns>
        public static IPerformanceMeasurer ResolvePerformanceMeasurer(string loggerName, OperationInfo operationInfo, IPerformanceMeasurer parent = null)
        {
            // The parameter names must match the constructor parameter names, or Autofac cannot
            // fill them in; the other constructor parameters are resolved from the container.
            return Container.Resolve<IPerformanceMeasurer>(
                new NamedParameter("loggerName", loggerName),
                new NamedParameter("operationInfo", operationInfo),
                new NamedParameter("parent", parent));
        }


        /// <summary>
        /// Auto dispose, don't control
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <param name="operationInfo">The operation info.</param>
        /// <param name="parent">The parent measurer.</param>
        /// <returns>The automatic performance measurer.</returns>
        internal static IAutomaticPerformanceMeasurer ResolveAutomaticPerformanceMeasurer(string loggerName, OperationInfo operationInfo, IPerformanceMeasurer parent)
        {
            // The measurer is not tracked by the container; it stops when the caller disposes it.
            return Container.Resolve<IAutomaticPerformanceMeasurer>(
                new NamedParameter("loggerName", loggerName),
                new NamedParameter("operationInfo", operationInfo),
                new NamedParameter("parent", parent));
        }

        public static IPerformanceMeasurerManager ResolvePerformanceMeasurerManager()
        {
            return Container.Resolve<IPerformanceMeasurerManager>();
        }
    }
}
