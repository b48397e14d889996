namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// The stack info for automatic file,method name.
    /// All appender should separately format exceptions which will otherwise have to
    /// be repeated during application logger level and each appender level
    /// </summary>
    public class StackInfo
    {
        /// <summary>
        /// Gets or sets the name of the file.
        /// </summary>
        /// <value>The name of the file.</value>
        public string FileName { get; set; }

        /// <summary>
        /// Gets or sets the name of the method.
        /// </summary>
        /// <value>The name of the method.</value>
        public string MethodName { get; set; }
    }
}
