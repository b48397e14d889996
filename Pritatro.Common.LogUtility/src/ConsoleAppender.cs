namespace Pritatro.Common.LogUtility
{
    using System;

    /// <summary>
    /// Console appender
    /// </summary>
    public class ConsoleAppender : IAppender
    {
        /// <summary>
        /// This is null until Configurator assigns the name attribute from the XML.
        /// </summary>
        private string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="ConsoleAppender"/> class.
        /// </summary>
        public ConsoleAppender()
        {
            // Subscribing in the constructor makes DoAppend write for every event, with no
            // filtering by Level in this class.
            this.LoggingEvent += this.ConsoleAppender_LoggingEvent;
        }

        /// <summary>
        /// Consoles the appender_ logging event.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LoggingEventArgs"/> instance containing the event data.</param>
        private void ConsoleAppender_LoggingEvent(object sender, LoggingEventArgs e)
        {          
            // sender must be a LogImpl, or the cast throws InvalidCastException. Any other sender
            // fails before anything is printed.
            Console.WriteLine(LoggerUtil.LogTitle(((LogImpl)sender).Name, e));
            Console.WriteLine(LoggerUtil.LogBody(e, false));
            // This separator closes each entry. The three writes sit inside DoAppend's lock so
            // that entries from different threads do not interleave.
            Console.WriteLine("----------------------------------------");
        }

        #region IAppender Members

        /// <summary>
        /// Closes this instance.
        /// </summary>
        public void Close()
        {
            // do nothing here!
            // Appender will be closed when AppDomain is about to end.
        }

        /// <summary>
        /// Occurs when [logging event].
        /// </summary>
        public event EventHandler<LoggingEventArgs> LoggingEvent;

        /// <summary>
        /// Thread locker
        /// </summary>
        private object locker = new object();

        /// <summary>
        /// Appends the specified sender.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LoggingEventArgs"/> instance containing the event data.</param>
        public void DoAppend(object sender, LoggingEventArgs e)
        {
            // The lock belongs to this instance only. Other ConsoleAppender instances, or other
            // console writers, can still interleave with this output.
            if (this.LoggingEvent != null)
            {
                // Because console write is unqueued, we need to lock here
                // to prevent messy output.
                lock (this.locker)
                {
                    // An exception from the handler leaves the lock and travels up to the logging
                    // caller.
                    this.LoggingEvent(sender, e);
                }
            }
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }

        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>The level.</value>
        public LoggingLevel Level { get; set; }

        /// <summary>
        /// Needed since there are one more appender derived from IAppnder called AppenderSkeleton which
        /// defines abstract properties IsEnabled, which need to be implemented in other derived class.
        /// This make things a little confusing that we do have to implement another property within 
        /// IAppender interface which is totally useless here.
        /// Gets a value indicating whether this instance is enabled.
        /// </summary>
        /// <value><c>true</c> if this instance is enabled; otherwise, <c>false</c>.</value>
        public bool IsEnabled => true;

        #endregion
    }
}
