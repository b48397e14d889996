/*
 * An internal store of measurers keyed by OperationInfo, supporting lookup, add, remove and clear.
 */
namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal interface IPerformanceMeasurerManager
    {
        int Count { get; }

        IPerformanceMeasurer Get(OperationInfo operationInfo);
        void Add(OperationInfo operationInfo, IPerformanceMeasurer measurer);
        void Remove(OperationInfo operationInfo);
        void Clear();        
    }
}
