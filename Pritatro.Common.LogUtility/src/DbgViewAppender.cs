namespace Pritatro.Common.LogUtility
{
    using System;

    /// <summary>
    /// Debugg View IAppender dummy
    /// </summary>
    public class DbgViewAppender : IAppender
    {
        /// <summary>
        /// This is null until Configurator assigns the name attribute from the XML.
        /// </summary>
        private string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="DbgViewAppender"/> class.
        /// </summary>
        public DbgViewAppender()
        {
            // The handler does nothing, so each DoAppend takes the lock and returns with no
            // output.
            this.LoggingEvent += this.DbgViewAppender_LoggingEvent;
        }

        /// <summary>
        /// Handles the LoggingEvent event of the DbgViewAppender control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="LoggingEventArgs"/> instance containing the event data.</param>
        private void DbgViewAppender_LoggingEvent(object sender, LoggingEventArgs e)
        {
            // no action currently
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
        /// Does the append.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="LoggingEventArgs"/> instance containing the event data.</param>
        public void DoAppend(object sender, LoggingEventArgs e)
        {
            // The subscriber from the constructor is always present, so this check passes unless
            // someone detaches it.
            if (this.LoggingEvent != null)
            {
                // Each instance has its own lock, which serializes only calls on that same
                // appender.
                lock (this.locker)
                {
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
            // This returns whatever was last assigned, or null.
            get
            {
                return this.name;
            }

            // No validation is done, and null is accepted.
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
