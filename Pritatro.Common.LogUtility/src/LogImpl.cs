using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// LogImpl
    /// </summary>
    public class LogImpl : ILog
    {
        /// <summary>
        /// Debug log
        /// </summary>
        /// <param name="message">message text</param>
        public void Debug(string caption, string message = null)
        {
            // The first string is the caption; a message passed alone goes in the caption slot.
            Execute(LoggingLevel.Debug, null, caption, message);
        }

        /// <summary>
        /// Debug log
        /// </summary>
        /// <param name="exception">exception instance</param>
        public void Debug(Exception exception, string caption = null, string message = null)
        {
            Execute(LoggingLevel.Debug, exception, caption, message);
        }


        /// <summary>
        /// Warn log
        /// </summary>
        /// <param name="message">message text</param>
        public void Warn(string caption, string message = null)
        {
            Execute(LoggingLevel.Warn, null, caption, message);
        }

        /// <summary>
        /// Warn log
        /// </summary>
        /// <param name="exception">exception instance</param>
        public void Warn(Exception exception, string caption = null, string message = null)
        {
            Execute(LoggingLevel.Warn, exception, caption, message);
        }


        /// <summary>
        /// Error log
        /// </summary>
        /// <param name="message">message text</param>
        public void Error(string caption, string message = null)
        {
            Execute(LoggingLevel.Error, null, caption, message);
        }


        /// <summary>
        /// Error Log
        /// </summary>
        /// <param name="exception">exception instance</param>
        /// <param name="caption">title of this log</param>
        /// <param name="message">message text</param>
        public void Error(Exception exception, string caption = null, string message = null)
        {
            Execute(LoggingLevel.Error, exception, caption, message);
        }

        /// <summary>
        /// Error Log
        /// </summary>
        /// <param name="logFileSuffix">log file suffix name</param>
        /// <param name="exception">exception instance</param>
        /// <param name="caption">title of this log</param>
        /// <param name="message">message text</param>
        public void Error(string logFileSuffix, Exception exception, string caption, string message = null)
        {
            // The suffix is carried to appenders in FileNameSuffix.
            Execute(LoggingLevel.Error, LoggingLevel.Error, exception, logFileSuffix, caption, message);
        }

        /// <summary>
        /// User Operation log
        /// </summary>
        /// <param name="message">message text</param>
        public void UserOperation(string message)
        {
            UserOperationEx(string.Empty, message);
        }

        /// <summary>
        /// User Operation log
        /// </summary>
        /// <param name="format">composite format string </param>
        /// <param name="message">message text</param>
        public void UserOperation(string format, params object[] message)
        {
            UserOperationEx(string.Empty, format, message);
        }

        /// <summary>
        /// User Operation log
        /// </summary>
        /// <param name="logFileSuffix">log file suffix name</param>
        /// <param name="format">composite format string </param>
        /// <param name="message">message text</param>
        public void UserOperationEx(string logFileSuffix, string format, params object[] message)
        {
            // User operations are filtered as Debug, but the entry carries the UserOperation
            // level, so appenders that allow Debug output also receive them.
            Execute(LoggingLevel.Debug, LoggingLevel.UserOperation, null, logFileSuffix, string.Empty, format, message);
        }


        /// <summary>
        /// Executes the specified log level, and output exception messages to all appenders
        /// Always use this method to call appenders, to make sure logger behave correctly!
        /// </summary>
        /// <param name="logLevel">The log level.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="message">The message.</param>
        private void Execute(LoggingLevel logLevel, Exception exception, string caption, string message)
        {
            // The filter level and the entry level are the same here, and no file suffix is set.
            Execute(logLevel, logLevel, exception, string.Empty, caption, message);
        }


        /// <summary>
        /// Executes the specified log level, ande exception to all appenders
        /// Always use this method to call appenders, to make sure logger behave correctly!
        /// </summary>
        /// <param name="minLogLevel">minLogLevel</param>
        /// <param name="logLevel">logLevel</param>
        /// <param name="exception">exception</param>
        /// <param name="logFileSuffix">log file suffix name</param>
        /// <param name="caption">message's caption</param>
        /// <param name="messageFormat">composite format string</param>
        /// <param name="messageParams">composite format parameters</param>
        private void Execute(LoggingLevel minLogLevel, LoggingLevel logLevel, Exception exception, string logFileSuffix, string caption, string messageFormat, params object[] messageParams)
        {
            try
            {
                // A null format becomes an empty message.
                string msg = string.IsNullOrEmpty(messageFormat) ? string.Empty : messageFormat;
                // Without arguments the text is used as written, so braces in a plain message are
                // never parsed as placeholders.
                if (!string.IsNullOrEmpty(messageFormat) && messageParams != null && messageParams.Length > 0)
                {
                    try
                    {
                        msg = string.Format(CultureInfo.InvariantCulture, messageFormat, messageParams);
                    }
                    catch
                    {
                        msg = messageFormat;
                    }
                }

                LoggingEventArgs e = new LoggingEventArgs(logLevel, DateTime.Now, caption, msg, exception)
                {
                    FileNameSuffix = logFileSuffix
                };

                CallAppenders(minLogLevel, e);
            }
            catch (Exception ie)
            {
                // Failures inside logging go to the temp fallback file so they never reach the
                // caller.
                LoggerUtil.LogInnerException(ie);
            }
        }


        /// <summary>
        /// Sets the time stamp.
        /// </summary>
        /// <param name="labelName">Name of the label.</param>
        public void SetTimeStampLabel(string labelName)
        {
            LoggerUtil.SetTimeStampLabel(labelName);
        }


        /// <summary>
        /// Determines whether this instance [can log performance].
        /// </summary>
        /// <returns><c>true</c> if this instance [can log performance]; otherwise, <c>false</c>.</returns>
        public bool CanLogPerformance()
        {
            return AppConfigurator.Instance.PerformanceMeasurerEnabled;
        }


        /// <summary>
        /// Performances the specified stamp name.
        /// </summary>
        /// <param name="stampName">Name of the stamp.</param>
        /// <param name="message">The message.</param>
        public void Performance(string stampName, string message)
        {
            PerformanceEx(string.Empty, stampName, message);
        }


        /// <summary>
        /// Performances the specified stamp name.
        /// </summary>
        /// <param name="stampName">Name of the stamp.</param>
        /// <param name="format">composite format string </param>
        /// <param name="message">The message.</param>
        [Obsolete("Please use PerformanceMeasure.StartNew()")]
        public void Performance(string stampName, string format, params object[] message)
        {
            PerformanceEx(string.Empty, stampName, format, message);
        }

        /// <summary>
        /// Performance log
        /// </summary>
        /// <param name="logFileSuffix">log file suffix name</param>
        /// <param name="stampName">stamp name</param>
        /// <param name="format">composite format string</param>
        /// <param name="message">message text</param>
        public void PerformanceEx(string logFileSuffix, string stampName, string format, params object[] message)
        {
            try
            {
                if (!CanLogPerformance())
                {
                    return;
                }

                string msg = format;
                // Unlike Execute, a format failure here is not caught locally; it drops the whole
                // entry to the fallback file.
                if ((message != null) && (message.Length > 0))
                {
                    msg = string.Format(CultureInfo.InvariantCulture, format, message);
                }

                // Frame 1 is the caller of PerformanceEx; calls made through Performance record
                // Performance itself as the method.
                LoggingEventArgs e = new LoggingEventArgs(LoggingLevel.Performance, DateTime.Now, string.Empty, msg, new StackFrame(1, true), stampName)
                {
                    FileNameSuffix = logFileSuffix
                };
                CallAppenders(e.Level, e);
            }
            catch (Exception e)
            {
                LoggerUtil.LogInnerException(e);
            }
        }

        /// <summary>
        /// Writes an event log entry.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="level">Event log level, must in EvenErro, EventInfo and EventWarning</param>
        /// <param name="excpetion">The exception.</param>
        private void EventLog(string message, LoggingLevel level, Exception excpetion = null)
        {
            try
            {

                LoggingEventArgs e = new LoggingEventArgs(level, DateTime.Now, string.Empty, message, excpetion);
                CallAppenders(e.Level, e);
            }
            catch (Exception e)
            {
                LoggerUtil.LogInnerException(e);
            }
        }


        /// <summary>
        /// Event info log
        /// </summary>
        /// <param name="message">message text</param>
        public void EventInfo(string message)
        {
            EventLog(message, LoggingLevel.EventInfo);
        }


        /// <summary>
        /// Event warning log
        /// </summary>
        /// <param name="message">message text</param>
        public void EventWarning(string message)
        {
            EventLog(message, LoggingLevel.EventWarning);
        }


        /// <summary>
        /// Event error log
        /// </summary>
        /// <param name="message">message text</param>
        public void EventError(string message)
        {
            EventLog(message, LoggingLevel.EventError);
        }


        /// <summary>
        /// Writes the event entry.
        /// </summary>
        /// <param name="content">The content.</param>
        /// <param name="level">The level.</param>
        public void WriteEventEntry(string content, LoggingLevel level = LoggingLevel.EventInfo)
        {
            WriteEventEntryEx(null, content, level);
        }


        /// <summary>
        /// Writes the event entry.
        /// </summary>
        /// <param name="excpetion">The expcetion.</param>
        /// <param name="level">The level.</param>
        public void WriteEventEntry(Exception excpetion, LoggingLevel level = LoggingLevel.EventInfo)
        {
            WriteEventEntryEx(excpetion, string.Empty, level);
        }

        private void WriteEventEntryEx(Exception excpetion, string content, LoggingLevel level = LoggingLevel.EventInfo)
        {
            // This check relies on the event levels sitting next to each other in the enum, from
            // EventInfo to EventError; any other level is logged as EventInfo.
            if (level > LoggingLevel.EventError || level < LoggingLevel.EventInfo)
            {
                level = LoggingLevel.EventInfo;
            }

            // The level name goes in front of the content, for example "<EventWarning> text".
            string message = string.Format(CultureInfo.InvariantCulture, "<{0}> {1}", level, content);
            EventLog(message, level, excpetion);
        }

        /// <summary>
        /// Name of current logger.
        /// </summary>
        private string name;


        /// <summary>
        /// Gets or sets Name of this logger
        /// </summary>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        /// <summary>
        /// Gets or sets log leve.
        /// </summary>
        public LoggingLevel Level { get; set; }


        /// <summary>
        /// Adds the appender.
        /// </summary>
        /// <param name="appender">The appender.</param>
        public void AddAppender(IAppender appender)
        {
            // Appenders are called in the order they were added. The list has no lock, so adding
            // while another thread is logging is not safe.
            appenders.Add(appender);
        }


        /// <summary>
        /// Calls the appenders.
        /// </summary>
        private void CallAppenders(LoggingLevel minLogLevel, LoggingEventArgs e)
        {
            foreach (IAppender nextAppender in appenders)
            {
                // Each appender decides alone; one appender turning an entry down does not stop
                // the rest.
                if (CanLog(nextAppender, minLogLevel))
                {
                    nextAppender.DoAppend(this, e);
                }
            }
        }


        /// <summary>
        /// True: Can log
        /// </summary>
        /// <param name="nextAppender">The appender to check.</param>
        /// <param name="minLogLevel">The level of the entry.</param>
        /// <returns>True if the appender accepts the entry.</returns>
        private bool CanLog(IAppender nextAppender, LoggingLevel minLogLevel)
        {
            // An appender with Unknown level uses the logger's own level instead.
            if (nextAppender.Level == LoggingLevel.Unknown)
            {
                // Lower enum values are more detailed: an entry passes when its level is at or
                // above the threshold.
                return this.Level <= minLogLevel;
            }

            return nextAppender.Level <= minLogLevel;
        }

        /// <summary>
        /// Gets appenders that holded by this logger.
        /// </summary>
        private readonly List<IAppender> appenders = new List<IAppender>();
    }
}
