namespace Pritatro.Common.LogUtility
{
    using System;

    /// <summary>
    /// ADO.NET Appender. Complete Dummy.
    /// </summary>
    public class ADONetAppender : IAppender
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ADONetAppender"/> class.
        /// </summary>
        public ADONetAppender()
        {
            // The handler is attached in the constructor, so DoAppend always finds a subscriber.
            // Every append on this type throws NotImplementedException to the caller of DoAppend.
            this.LoggingEvent += this.ADONetAppender_LoggingEvent;
        }

        /// <summary>
        /// Handles the LoggingEvent event of the ADONetAppender.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LoggingEventArgs"/> instance containing the event data.</param>
        /// <exception cref="System.NotImplementedException">The method or operation is not implemented.</exception>
        private void ADONetAppender_LoggingEvent(object sender, LoggingEventArgs e)
        {
            // This exception is raised inside DoAppend and reaches whoever logged through this
            // appender.
            throw new NotImplementedException("The method or operation is not implemented.");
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
        /// Does the append.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LoggingEventArgs"/> instance containing the event data.</param>
        public void DoAppend(object sender, LoggingEventArgs e)
        {
            // Not need to use lockers here because appender
            // accessing from ConfigFile() is always a unique instance every instance of logger is
            // configured
            if (this.LoggingEvent != null)
            {
                // A subscriber that throws here stops the remaining subscribers and passes the
                // exception to the caller. This type always has at least one such subscriber.
                this.LoggingEvent(sender, e);
            }
        }

        /// <summary>
        /// Gets the name. Always empty; setting it has no effect.
        /// </summary>
        /// <value>The name.</value>
        public string Name
        {
            // Name always reads as empty, even after Configurator assigns the name from the XML,
            // so this appender cannot be told apart by name.
            get
            {
                return string.Empty;
            }

            set
            {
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

        /// <summary>In order to write to a table, need to lock other threads </summary>
        private static object locker = new object();
    }
}
