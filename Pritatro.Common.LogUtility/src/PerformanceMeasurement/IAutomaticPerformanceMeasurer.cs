using System;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// A measurer that stops when it is disposed, for use in a using block.
    /// </summary>
    public interface IAutomaticPerformanceMeasurer : IPerformanceMeasurer, IDisposable
    {
    }
}
