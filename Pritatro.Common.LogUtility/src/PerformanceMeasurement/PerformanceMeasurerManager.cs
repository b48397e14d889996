/*
 * Thread-safe registry of live measurers, keyed by OperationInfo equality and backed by a
 * ConcurrentDictionary. Get returns null for an unknown key. Add keeps the first measurer stored
 * under a key and ignores later ones. Remove and Clear ignore missing entries.
 */
using System.Collections.Concurrent;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal class PerformanceMeasurerManager : IPerformanceMeasurerManager
    {
        private readonly ConcurrentDictionary<OperationInfo, IPerformanceMeasurer> _measurers = new ConcurrentDictionary<OperationInfo, IPerformanceMeasurer>();

        public int Count => _measurers.Count;

        public IPerformanceMeasurer Get(OperationInfo operationInfo)
        {
            _measurers.TryGetValue(operationInfo, out var measurer);
            return measurer;
        }

        public void Add(OperationInfo operationInfo, IPerformanceMeasurer measurer)
        {
            _measurers.TryAdd(operationInfo, measurer);
        }

        public void Remove(OperationInfo operationInfo)
        {
            _measurers.TryRemove(operationInfo, out _);
        }

        public void Clear()
        {
            _measurers.Clear();
        }
    }
}
