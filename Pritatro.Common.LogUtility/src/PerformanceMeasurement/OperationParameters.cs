using System.Collections.Generic;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    /// <summary>
    /// Holds operation parameters keyed by category in upper case with no case sensitivity; a
    /// repeated category replaces the old value.
    /// </summary>
    internal class OperationParameters
    {
        internal Dictionary<string, string> ParaList = new Dictionary<string, string>();

        /// <summary>
        /// Gets the <see cref="System.String"/> with the specified category.
        /// </summary>
        /// <value>The <see cref="System.String"/>.</value>
        public string this[string category]
        {
            get
            {
                // The key is trimmed and upper-cased as AddOrUpdateParameter stores it.
                category = category.Trim().ToUpperInvariant();
                if (!ParaList.TryGetValue(category, out string value))
                {
                    return string.Empty;
                }

                return value;
            }
        }

        /// <summary>
        /// Adds the or update parameter.
        /// </summary>
        /// <param name="category">The category.</param>
        /// <param name="value">The value.</param>
        /// <returns>OperationParameters.</returns>
        public OperationParameters AddOrUpdateParameter(string category, string value)
        {
            category = category.Trim().ToUpperInvariant();

            ParaList[category] = value;

            return this;
        }
    }
}
