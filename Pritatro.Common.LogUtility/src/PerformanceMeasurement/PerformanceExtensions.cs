using System.Text.RegularExpressions;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// PerformanceExtensions class
    /// </summary>
    public static class PerformanceExtensions
    {
        /// <summary>
        /// Separates camel-case words with spaces and replaces "Percentage" with "%".
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>System.String.</returns>
        public static string LogFormat(this string text)
        {
            // This splits only lowercase-then-uppercase pairs, so "CPUTime" stays "CPUTime"; the
            // "%" swap happens after the split, so "UsagePercentage" becomes "Usage %".
            return Regex.Replace(Regex.Replace(text, "([a-z])([A-Z])", "$1 $2"), "Percentage", "%");
        }
    }
}
