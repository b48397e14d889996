/*
 * Static entry point that starts root measurers. Each start stops any live measurer registered for
 * the same OperationInfo. It then builds a logger name from the entry assembly, the calling
 * assembly and the caller name, and creates the new measurer through the container. TryGet finds
 * measurers that have started and not yet stopped.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    public static class PerformanceMeasure
    {
        private static readonly object Locker = new object();

        private static IPerformanceMeasurerManager PerformanceMeasurerManager
            => LogUtilityContainer.ResolvePerformanceMeasurerManager();

        public static IPerformanceMeasurer StartNew(OperationInfo operationInfo = null, string callerName = null)
        {
            // The calling assembly is read here, in the public method, so that it names the caller
            // of StartNew rather than this class.
            return StartNewMeasurer<IPerformanceMeasurer>(operationInfo, callerName, Assembly.GetCallingAssembly(),
                LogUtilityContainer.ResolvePerformanceMeasurer);
        }

        public static IAutomaticPerformanceMeasurer StartNewAutomatic(OperationInfo operationInfo = null,
            string callerName = null)
        {
            return StartNewMeasurer<IAutomaticPerformanceMeasurer>(operationInfo, callerName, Assembly.GetCallingAssembly(),
                LogUtilityContainer.ResolveAutomaticPerformanceMeasurer);
        }

        private static T StartNewMeasurer<T>(OperationInfo operation, string callerName, Assembly callingAssembly,
            Func<string, OperationInfo, T, T> creator)
            where T : class, IPerformanceMeasurer
        {
            // Without an OperationInfo, the measurement is filed as uncategorized under the
            // caller's name.
            if (operation == null)
            {
                operation = new OperationInfo(OperationType.UncategorizedOperation, callerName);
            }

            string loggerName;
            T measurer;
            // The old measurer is stopped and the new one created under one lock, so two starts
            // for the same operation cannot interleave. The old measurer's Stop removes its
            // registry entry before the new one registers.
            lock (Locker)
            {
                var current = PerformanceMeasurerManager.Get(operation);
                current?.Stop();

                // Takes the last dot-separated segment of each assembly name and skips empty
                // parts. Entry "X.App", calling assembly "X.Core" and callerName "Load" give
                // "App.Core.Load"; with no entry assembly the name is "Core.Load".
                loggerName = string.Join(".",
                    new[] { Assembly.GetEntryAssembly()?.GetName().Name.Split('.').Last(), callingAssembly.GetName().Name.Split('.').Last(), callerName }
                        .Where(s => !string.IsNullOrEmpty(s)));

                // The null third argument is the parent slot, which stays empty for a root
                // measurer; StartSubMeasurer fills the same slot with the parent.
                measurer = creator(loggerName, operation, null);
            }

            return measurer;
        }

        public static bool TryGet(OperationInfo operation, out IPerformanceMeasurer measurer)
        {
            // A measurer is found only while registered: it registers itself when constructed and
            // is removed when stopped.
            measurer = PerformanceMeasurerManager.Get(operation);
            return measurer != null;
        }
    }
}
