using System;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// Output target fed by ILog. Level and IsEnabled have no setter here, so code holding only
    /// this interface can read the filter settings but cannot change them.
    /// </summary>
    public interface IAppender
    {
        /// <summary>
        /// stop the appender, and free all resources
        /// </summary>
        void Close();

        /// <summary>
        /// write to the output, this is the mainly used for user who want to customize its own appenders
        /// </summary>
        /// <param name="sender">the log util object that take care of</param>
        /// <param name="e">the log content need to be logged</param>
        void DoAppend(object sender, LoggingEventArgs e);

        /// <summary>
        /// name of each appender, now only an accidental value
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// indicate what kind of log should be write to appender. log with level smaller than this can not be written
        /// no matter which function you uses
        /// </summary>
        LoggingLevel Level { get; }

        /// <summary>
        /// indicate whether this appender is enabled, it must between Start() And Stop()
        /// log can not be written to this appender if false.
        /// </summary>
        bool IsEnabled { get; }

    }

    /// <summary>
    /// Logging front end. Debug, Warn and Error each have a text form with a required caption and
    /// an Exception form where the caption is optional.
    /// </summary>
    public interface ILog
    {
        #region operation log

        /// <summary>
        /// write log info with LoggingLevel.Debug level
        /// </summary>
        /// <param name="caption">short text message describing this log, cannot be null</param>
        /// <param name="message">detail message with more complete information for debug, can be null</param>
        void Debug(string caption, string message = null);

        /// <summary>
        /// write exception with LoggingLevel.Debug level
        /// </summary>
        /// <param name="exception">exception to be written, cannot be null</param>
        /// <param name="caption">short text message describing this exception, if null, use the caption of inner most exception is used</param>
        /// <param name="message">detail message with more complete information for debug, can be null</param>
        void Debug(Exception exception, string caption = null, string message = null);

        /// <summary>
        /// write log info with LoggingLevel.Warn level
        /// </summary>
        /// <param name="caption">short text message describing this log, cannot be null</param>
        /// <param name="message">detail message with more complete information for debug, can be null</param>
        void Warn(string caption, string message = null);

        /// <summary>
        /// write exception with LoggingLevel.Warn level
        /// </summary>
        /// <param name="exception">exception to be written, cannot be null</param>
        /// <param name="caption">short text message describing this exception, if null, use the caption of inner most exception is used</param>
        /// <param name="message">detail message with more complete information for debug, can be null</param>
        void Warn(Exception exception, string caption = null, string message = null);

        /// <summary>
        /// write log info with level Error level
        /// </summary>
        /// <param name="caption">short text message describing this log, cannot be null</param>
        /// <param name="message">detail message with more complete information for debug, can be null</param>
        void Error(string caption, string message = null);

        /// <summary>
        /// write exception with LoggingLevel.Error level
        /// </summary>
        /// <param name="exception">exception to be written, cannot be null</param>
        /// <param name="caption">short text message describing this exception, if null, use the caption of inner most exception is used</param>
        /// <param name="message">detail message with more complete information for debug, can be null</param>
        void Error(Exception exception, string caption = null, string message = null);

        /// <summary>
        /// Unlike the other Error overloads, the suffix comes first and caption has no default. A
        /// call with a string first and an Exception second binds here, not to Error(string,
        /// string).
        /// </summary>
        void Error(string logFileSuffix, Exception exception, string caption, string message = null);
        #endregion

        #region user-log

        /// <summary>
        /// create an user log entry. The log entry will be written with LoggingLevel.UserOperation.
        /// </summary>
        /// <param name="message">detail message with more complete information, normally containing details
        /// of user operation, such as which device, template or which field is changed by user</param>
        void UserOperation(string message);

        /// <summary>
        /// See UserOperation
        /// </summary>
        void UserOperation(string format, params object[] message);

        /// <summary>
        /// See UserOperation
        /// </summary>
        void UserOperationEx(string logFileSuffix, string format, params object[] message);

        #endregion

        #region performance log

        /// <summary>
        /// set a label of current system time.
        /// A performance log entry using this label will write the time duration from label to
        /// "now".
        /// The label can overwritten, only the latest content is used by performance log entry
        /// </summary>
        /// <param name="labelName">name of this label. Only label with this name can utilize the
        /// the time stored in it</param>
        void SetTimeStampLabel(string labelName);

        /// <summary>
        /// test if console appender can accept performance log entry.
        /// If so, caller will build log content and call Performance()
        /// </summary>
        /// <returns></returns>
        bool CanLogPerformance();

        /// <summary>
        /// write performance log entry. The log entry will be written to file appenders with
        /// LoggingLevel.Performance.
        /// </summary>
        /// <param name="stampName"></param>
        /// <param name="message"></param>
        void Performance(string stampName, string message);

        /// <summary>
        /// See Performance
        /// </summary>
        void Performance(string stampName, string format, params object[] message);

        /// <summary>
        /// See Performance
        /// </summary>
        void PerformanceEx(string logFileSuffix, string stampName, string format, params object[] message);

        #endregion

        #region event log

        /// <summary>
        /// write log info with event info level
        /// </summary>
        /// <param name="message">detail message with more complete information for debug, cannot be null</param>
        void EventInfo(string message);

        /// <summary>
        /// write log info with event Warning level
        /// </summary>
        /// <param name="message">detail message with more complete information for debug, cannot be null</param>
        void EventWarning(string message);

        /// <summary>
        /// write log info with event Error level
        /// </summary>
        /// <param name="message">detail message with more complete information for debug, cannot be null</param>
        void EventError(string message);

        /// <summary>
        /// Both overloads default to EventInfo but accept any LoggingLevel, so a non-event level
        /// such as Debug can also be passed through this path.
        /// </summary>
        void WriteEventEntry(string content, LoggingLevel level = LoggingLevel.EventInfo);
        /// <summary>
        /// Exception form of the entry above, with the same EventInfo default.
        /// </summary>
        void WriteEventEntry(Exception e, LoggingLevel level = LoggingLevel.EventInfo);

        #endregion

        /// <summary>
        /// Add a new appender.
        /// All appenders should be start before start logging. This method will auto start the appender 
        /// </summary>
        /// <param name="appender"></param>
        void AddAppender(IAppender appender);
    }

    /// <summary>
    /// Members are numbered from 0 in declaration order, and the rule on IAppender.Level compares
    /// these numbers. For example, Debug is 7 and Warn is 9, so an appender at Warn rejects Debug
    /// entries. UserOperation (1) and Performance (2) sort below Debug, so by that rule an appender
    /// at Debug or above rejects them. Inserting or moving a member changes which entries pass
    /// every such filter.
    /// </summary>
    public enum LoggingLevel
    {
        /// <summary>
        /// Unknown is 0, so it is the value of any LoggingLevel field that has not been assigned.
        /// </summary>
        Unknown,

        /// <summary>
        /// User operation log, used to log critical operations of user, such as
        /// Open or Read configurations
        /// </summary>
        UserOperation, 

        /// <summary>
        /// Performance log. used to log performance related information
        /// </summary>
        Performance, 

        /// <summary>
        /// For development debug use, according to the category rule of Windows operation system.
        /// </summary>
        EventDetail,

        /// <summary>
        /// For development debug use, according to the category rule of Windows operation system.
        /// </summary>
        EventInfo,

        /// <summary>
        /// For development debug use, according to the category rule of Windows operation system.
        /// </summary>
        EventWarning,

        /// <summary>
        /// For development debug use, according to the category rule of Windows operation system.
        /// </summary>
        EventError,

        /// <summary>
        /// Debug log, used to log debug information
        /// </summary>
        Debug,

        /// <summary>
        /// Standard application log information. 
        /// This log entries (not Performance) with log level less than or equal to this should always be
        /// written.
        /// </summary>
        Info, 

        /// <summary>
        /// Warning information, shows that some errors may happen.
        /// This log entries (not Performance) with log level less than or equal to this should always be
        /// written.
        /// </summary>
        Warn, 

        /// <summary>
        /// Error information.
        /// This log entries (not Performance) with log level less than or equal to this should always be
        /// written.
        /// </summary>
        Error,

        /// <summary>
        /// No log bellow this entries can be shelled.
        /// </summary>
        Off
    }
}
