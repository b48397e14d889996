using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// All predefined name used in logger or related configuration
    /// </summary>
    public class PredefinedName
    {
        /// <summary>
        /// Common Programming Data Folder
        /// </summary>
        public static readonly string CommonCpsProgrammingDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pritatro\CommonCPS");

        /// <summary>
        /// CPS2.0 Log file file: Be used to filter logger
        /// </summary>
        public static readonly string Cps20LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Pritatro\CommonCPS\CPS2.0\log.txt");

        /// <summary>
        /// CPS2.0 Log file regular expression: Be used to filter logger
        /// </summary>
        public static readonly Regex RegCps20Log = new Regex(@"(\b|[\W_]+)CPS2(\b|[\W_]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches logger names that contain these words, with any case and separated by word edges
        /// or non-word runs.
        /// </summary>
        public static readonly Regex RegPerformanceLogger = new Regex(@"(\b|[\W_]+)(Performance_Logger|Performance|Logger)(\b|[\W_]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);


        /// <summary>
        /// Performance log file extension.
        /// </summary>
        public const string PerformanceLogFileExtension = ".json";

        /// <summary>
        /// App settings section name.
        /// </summary>
        public const string AppSettings = "appSettings";


        /// <summary>
        /// The spelling is used as written; the value is what is compared.
        /// </summary>
        public const string UnkownLogger = "Unknown_Logger";
        public const string PerformanceLogName = "Performance";

        /// <summary>
        /// 兼容以前 **_Logger 的命名法, 只支持大写或者小写
        /// </summary>
        public const string LoggerInLogName = "_Logger";

        /// <summary>
        /// Default culture used for number formatting.
        /// </summary>
        public static readonly CultureInfo DefaultCulture = CultureInfo.CreateSpecificCulture("en-US");


    }
}
