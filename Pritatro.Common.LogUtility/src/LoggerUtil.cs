/*
 * Formats log entries and measures elapsed time for the logging library. LogTitle and LogBody
 * build an entry's text from a LoggingEventArgs and rely on the date, exception and line-removal
 * helpers. LogInnerException uses the same helpers to append a given exception to a shared file in
 * the temp folder. Time stamps are kept in two static maps keyed by label and thread id:
 * SetTimeStampLabel records process CPU time and wall-clock time, and a performance title reads
 * them back on the same thread, consuming the CPU stamp. Every access to a map is done under a
 * lock on that map.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.LogUtility
{
    public static class LoggerUtil
    {
        /// <summary>
        /// Both maps use keys from GenLabelKeyId, so a stamp is visible only to the thread that set
        /// it.
        /// </summary>
        private static Dictionary<string, TimeSpan> _cpuStampMap = new Dictionary<string, TimeSpan>();
        private static Dictionary<string, DateTime> _sysStampMap = new Dictionary<string, DateTime>();

        /// <summary>
        /// default timestmap label.
        /// </summary>
        private const string _defaultStampLabel = "__DEFAULT_TIMESTAMP_LABEL_NAME__";

        /// <summary>
        /// Converts the logging level to N log level.
        /// </summary>
        /// <param name="loggingLevel">The logging level.</param>
        /// <returns>NLog.LogLevel.</returns>
        public static NLog.LogLevel ConvertLoggingLevelToNLogLevel(LoggingLevel loggingLevel)
        {
            // Info is also the result for any level value not listed below.
            NLog.LogLevel nLogLevel = NLog.LogLevel.Info;

            try
            {
                switch (loggingLevel)
                {
                    // Levels with no NLog counterpart of their own map to Info: Unknown,
                    // UserOperation, Performance and EventInfo.
                    case LoggingLevel.Unknown:
                    case LoggingLevel.UserOperation:
                    case LoggingLevel.Performance:
                    case LoggingLevel.EventInfo:
                        nLogLevel = NLog.LogLevel.Info;
                        break;

                    // Event levels map by severity onto the plain NLog levels, so EventError and
                    // Error both become Error.
                    case LoggingLevel.EventError:
                    case LoggingLevel.Error:
                        nLogLevel = NLog.LogLevel.Error;
                        break;

                    case LoggingLevel.Debug:
                        nLogLevel = NLog.LogLevel.Debug;
                        break;

                    case LoggingLevel.EventWarning:
                    case LoggingLevel.Warn:
                        nLogLevel = NLog.LogLevel.Warn;
                        break;
                }
            }
            catch
            { }

            return nLogLevel;
        }


        /// <summary>
        /// Exports the exception info.
        /// </summary>
        /// <param name="e">The exception.</param>
        /// <returns>System.String.</returns>
        public static string ExportExceptionInfo(Exception e)
        {
            // A null exception gives an empty string, which also ends the recursion over inner
            // exceptions.
            if (e == null)
            {
                return string.Empty;
            }

            try
            {
                StringBuilder builder = new StringBuilder();

                // Each field is written as a "<Name>: value" line ending in CRLF regardless of
                // platform.
                builder.AppendFormat(CultureInfo.InvariantCulture, "<Exception>: {0}\r\n", e.GetType());

                // Only CommonException carries an error id, so only it adds this line.
                if (e is CommonException commonException)
                {
                    builder.AppendFormat(CultureInfo.InvariantCulture, "<ErrorID>: {0}\r\n", commonException.ErrorId);
                }

                builder.AppendFormat(CultureInfo.InvariantCulture, "<Message>: {0}\r\n", e.Message);
                builder.AppendFormat(CultureInfo.InvariantCulture, "<Source>: {0}\r\n", e.Source);
                builder.AppendFormat(CultureInfo.InvariantCulture, "<StackTrace>: {0}\r\n", e.StackTrace);

                // Inner exceptions are appended recursively after a marker, so a chain of three
                // gives three blocks, outermost first.
                if (e.InnerException != null)
                {
                    builder.AppendLine("\r\n\r\n<<InnerException>>");
                    builder.Append(ExportExceptionInfo(e.InnerException));
                }

                return builder.ToString();
            }
            catch
            {
                // A failure at any point discards the whole text, including blocks already built.
                return string.Empty;
            }
        }


        /// <summary>
        /// Dates the string.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns>System.String.</returns>
        public static string DateString(DateTime dt)
        {
            // Date and time with a space before three-digit milliseconds: a time of 9:05:07.042
            // prints as "09:05:07 042" after the date.
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2} {6:D3}",
                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond);
        }


        /// <summary>
        /// Dates the string without millisecond.
        /// </summary>
        /// <param name="dt">The dt.</param>
        /// <returns>System.String.</returns>
        public static string DateStringWithoutMillisecond(DateTime dt)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}",
                dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }


        /// <summary>
        ///  Gets the title of the log.
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <param name="e">The e.</param>
        /// <returns>LogTitle.</returns>
        public static string LogTitle(string loggerName, LoggingEventArgs e)
        {
            // Performance titles add the caller and the timings. Reading the CPU span removes its
            // stamp, so a second title for the same stamp on the same thread shows zero CPU time,
            // while the wall-clock span keeps growing.
            if (e.Level == LoggingLevel.Performance)
            {
                // StackFrame is set only by the performance constructor of LoggingEventArgs.
                // PerformanceEx in LogImpl passes the frame of its own caller, so a call made
                // through LogImpl.Performance shows that method here.
                MethodBase mb = e.StackFrame.GetMethod();
                string callerMethodName = string.Empty;
                if (mb != null)
                {
                    // ReflectedType can be null for a method not declared in a type, which leaves
                    // just ".Name".
                    string className = mb.ReflectedType is null ? string.Empty : mb.ReflectedType.Name;
                    callerMethodName = string.Format(CultureInfo.InvariantCulture, "{0}.{1}", className, mb.Name);
                }

                // The thread id shown is that of the formatting thread, and the timings are looked
                // up with the same id, so they are non-zero only when the stamp was set on this
                // thread.
                return string.Format(CultureInfo.InvariantCulture, "[{0}] [{1}] [{2}] In Method[{3}] StampName[{4}] TimeSpan[{5}]/[{6}] [{7}]",
                    DateString(e.TimeStamp),
                    Thread.CurrentThread.ManagedThreadId,
                    e.Level,
                    callerMethodName,
                    e.StampName,
                    GetCpuTimeSpan(e.StampName).TotalMilliseconds,
                    GetSysTimeSpan(e.StampName).TotalMilliseconds,
                    loggerName);
            }
            else
            {
                return string.Format(CultureInfo.InvariantCulture, "[{0}] [{1}] [{2}] [{3}]",
                  DateString(e.TimeStamp),
                  Thread.CurrentThread.ManagedThreadId,
                  e.Level,
                  loggerName);
            }
        }


        /// <summary>
        /// Gets the body of the log.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <param name="singleLine">True: 一行输出</param>
        /// <returns>LogBody.</returns>
        public static string LogBody(LoggingEventArgs e, bool singleLine = false)
        {
            string resCaption = e.Caption;
            // GetLogMessage is called without singleLine; flattening is applied below to the
            // caption and the message separately.
            string resMessage = GetLogMessage(e);

            if (singleLine)
            {
                resCaption = RemoveLineSymbols(resCaption);
                resMessage = RemoveLineSymbols(resMessage);
            }

            // With singleLine, the caption and message are still joined by Environment.NewLine, so
            // the result keeps one line break.
            if (!string.IsNullOrEmpty(resCaption))
            {
                return FormattableString.Invariant($"{resCaption}{Environment.NewLine}{resMessage}");
            }

            // Without a caption, the result is the message with the trailing newline added by
            // GetLogMessage.
            return resMessage;
        }


        /// <summary>
        /// Gets the body of the log.
        /// </summary>
        /// <param name="e">The e.</param>
        /// <param name="singleLine">True: 一行输出</param>
        /// <returns>LogBody.</returns>
        public static string GetLogMessage(LoggingEventArgs e, bool singleLine = false)
        {
            try
            {
                StringBuilder builder = new StringBuilder();

                // AppendLine always ends the body with a newline, so an empty message still yields
                // one line break.
                builder.AppendLine(e.Message);

                if (e.Exception != null)
                {
                    builder.AppendLine();
                    builder.AppendLine(ExportExceptionInfo(e.Exception));
                }

                string body = builder.ToString();
                if (singleLine)
                {
                    body = RemoveLineSymbols(body);
                }

                return body;
            }
            catch
            {
                return string.Empty;
            }
        }



        /// <summary>
        /// Removes the carriage return line feed.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>System.String.</returns>
        public static string RemoveLineSymbols(this string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                // Environment.NewLine is replaced first, so on Windows "\r\n" becomes two spaces
                // rather than "\r" plus two spaces; a lone "\n" is replaced afterwards. Null or
                // empty text returns an empty string.
                return text.Replace(Environment.NewLine, "  ").Replace("\n", "  ");
            }

            return string.Empty;
        }


        /// <summary>
        /// Gets the current log folder path.
        /// </summary>
        /// <param name="rootLogFolder">The root log folder.</param>
        /// <returns>System.String.</returns>
        public static string GetCurrentLogFolderPath(string rootLogFolder)
        {
            // Uses local time, so the folder changes at local midnight.
            DateTime dt = DateTime.Now;
            // Month and day are zero-padded: month 3 and day 7 give "-03-07" after the year.
            string dateText = string.Format(CultureInfo.InvariantCulture, "{0:D2}-{1:D2}-{2:D2}", dt.Year, dt.Month, dt.Day);
            return Path.Combine(rootLogFolder, dateText);
        }


        /// <summary>
        /// Gets the current log folder path.
        /// </summary>
        /// <returns>System.String.</returns>
        /// <exception cref="ArgumentNullException">RootLogFolder is null</exception>
        public static string GetCurrentLogFolderPath()
        {
            // The root comes from Configurator; Path.Combine throws ArgumentNullException when it
            // is null.
            string rootLogFolder = Configurator.GetLogDirectory();
            return GetCurrentLogFolderPath(rootLogFolder);
        }


        /// <summary>
        /// Internal error
        /// </summary>
        /// <param name="e">The exception.</param>
        public static void LogInnerException(Exception e)
        {
            // Every failure here is swallowed, including one caused by a null argument, so nothing
            // propagates to the caller.
            try
            {
                // One fixed file in the temp folder receives the entries from all callers in every
                // process.
                string logFile = Path.Combine(Path.GetTempPath(), "cps_unknown_fatal_error.log");

                // The mutex is named from the file name only, so every process appending to this
                // file waits on the same lock before opening it.
                using (new FileLocker(Path.GetFileName(logFile)))
                {
                    using (StreamWriter writer = new StreamWriter(logFile, true))
                    {
                        // Level Error keeps LogTitle on its plain branch, so the stamp maps are
                        // not touched.
                        LoggingEventArgs arg = new LoggingEventArgs(LoggingLevel.Error, DateTime.Now, "Fatal inner error", e.Message, e);
                        string caption = LogTitle("Inner Error", arg);
                        writer.WriteLine(caption);

                        string content = LogBody(arg);
                        writer.WriteLine(content);

                        writer.WriteLine("----------------------------------------");
                    }
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Sets the time stamp label.
        /// </summary>
        public static void SetTimeStampLabel(string labelName)
        {
            // Null and empty labels share one default label; the getters fall back to the same
            // label.
            if (string.IsNullOrEmpty(labelName))
            {
                labelName = _defaultStampLabel;
            }

            lock (_cpuStampMap)
            {
                // TotalProcessorTime covers all threads of the process, not just the caller, so
                // the CPU span includes work done concurrently on other threads.
                _cpuStampMap[GenLabelKeyId(labelName)] = Process.GetCurrentProcess().TotalProcessorTime;
            }

            lock (_sysStampMap)
            {
                // Setting a label again overwrites both stamps, which restarts its measurement.
                _sysStampMap[GenLabelKeyId(labelName)] = DateTime.Now;
            }
        }


        /// <summary>
        /// Gets the CPU execution time span.
        /// </summary>
        /// <param name="labelName">Name of the label.</param>
        /// <returns>System.TimeSpan.</returns>
        private static TimeSpan GetCpuTimeSpan(string labelName)
        {
            if (string.IsNullOrEmpty(labelName))
            {
                labelName = _defaultStampLabel;
            }

            string stampKey = GenLabelKeyId(labelName);
            TimeSpan newCpuTime = TimeSpan.Zero;

            // ContainsKey is checked under the lock too, as another thread may be changing the map.
            lock (_cpuStampMap)
            {
                if (_cpuStampMap.ContainsKey(stampKey))
                {
                    // Example: a stamp of 1200 ms and a current 1450 ms of process CPU time give
                    // 250 ms.
                    newCpuTime = Process.GetCurrentProcess().TotalProcessorTime;
                    TimeSpan oldCpuTime = _cpuStampMap[stampKey];

                    // The stamp is removed, so each SetTimeStampLabel yields one CPU reading;
                    // later reads return zero until the label is set again.
                    _cpuStampMap.Remove(stampKey);

                    return newCpuTime - oldCpuTime;
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
        }


        /// <summary>
        /// Gets the sys time span.
        /// </summary>
        /// <param name="labelName">Name of the label.</param>
        /// <returns>SystemTimeSpan.</returns>
        private static TimeSpan GetSysTimeSpan(string labelName)
        {
            if (string.IsNullOrEmpty(labelName))
            {
                labelName = _defaultStampLabel;
            }

            string stampKey = GenLabelKeyId(labelName);

            lock (_sysStampMap)
            {
                if (_sysStampMap.ContainsKey(stampKey))
                {
                    // The wall-clock stamp is kept, so repeated reads measure from the same start.
                    return DateTime.Now - _sysStampMap[stampKey];
                }
                else
                {
                    return TimeSpan.Zero;
                }
            }
        }


        /// <summary>
        /// Gets the root log folder.
        /// </summary>
        /// <value>The root log folder.</value>
        public static string RootLogFolder
        {
            get
            {
                // Gives the same value as the LogManager.LogDirectory getter.
                return Configurator.GetLogDirectory();
            }
        }


        /// <summary>
        /// Gens the label key identifier.
        /// </summary>
        /// <param name="labelName">Name of the label.</param>
        /// <returns>System.String.</returns>
        private static string GenLabelKeyId(string labelName)
        {
            // Label "Load" on managed thread 7 gives the key "Load_7".
            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", labelName, Thread.CurrentThread.ManagedThreadId);
        }


        /// <summary>
        /// Gets the json elastic search data.
        /// </summary>
        /// <param name="logObject">The log object.</param>
        /// <param name="type">The type.</param>
        /// <returns>System.String.</returns>
        public static string GetJsonElasticSearchData(object logObject, Type type)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The returned text is the Newtonsoft.Json serialization of logObject.
                string res = Newtonsoft.Json.JsonConvert.SerializeObject(logObject);
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(type);
                serializer.WriteObject(ms, res);

                return res;
            }
        }
    }
}
