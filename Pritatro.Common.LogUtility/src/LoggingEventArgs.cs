using System;
using System.Diagnostics;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// LoggingEventArgs
    /// </summary>
    public class LoggingEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingEventArgs"/> class.
        /// </summary>
        public LoggingEventArgs()
        { }


        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingEventArgs"/> class.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="message">The message.</param>
        public LoggingEventArgs(LoggingLevel level, DateTime timeStamp,
            string caption, string message)
        {
            // This constructor leaves Exception, StackFrame and StampName null.
            Level = level;
            TimeStamp = timeStamp;
            Caption = caption;
            Message = message;
        }


        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingEventArgs"/> class.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="message">The message.</param>
        /// <param name="e">The exception.</param>
        public LoggingEventArgs(LoggingLevel level, DateTime timeStamp,
            string caption, string message, Exception e)
        {
            // Use this form for normal and error entries; StackFrame and StampName stay null, so
            // it must not be used for Performance entries.
            Level = level;
            TimeStamp = timeStamp;
            Caption = caption;
            Message = message;

            Exception = e;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggingEventArgs" /> class.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="timeStamp">The time stamp.</param>
        /// <param name="caption">The caption.</param>
        /// <param name="message">The message.</param>
        /// <param name="stackFrame">The stack frame.</param>
        /// <param name="stampName">Name of the stamp.</param>
        public LoggingEventArgs(LoggingLevel level, DateTime timeStamp,
            string caption, string message, StackFrame stackFrame, string stampName)
        {
            // Use this form for Performance entries: LogTitle reads StackFrame and StampName only
            // at that level.
            Level = level;
            TimeStamp = timeStamp;
            Caption = caption;
            Message = message;

            StackFrame = stackFrame;
            StampName = stampName;
        }

        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>The level.</value>
        public LoggingLevel Level { get; set; }

        /// <summary>
        /// Gets or sets the time stamp.
        /// </summary>
        /// <value>The time stamp.</value>
        public DateTime TimeStamp { get; set; }

        /// <summary>
        /// Gets or sets the caption.
        /// </summary>
        /// <value>The caption.</value>
        public string Caption { get; set; }

        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the exception.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets or sets the stack frame.
        /// </summary>
        /// <value>The stack frame.</value>
        public StackFrame StackFrame { get; set; }

        /// <summary>
        /// Gets or sets the name of the stamp.
        /// </summary>
        /// <value>The name of the stamp.</value>
        public string StampName { get; set; }

        /// <summary>
        /// Log appender name suffix
        /// </summary>
        public string FileNameSuffix { get; set; }
    }
}
