using System;

namespace Pritatro.Common.LogUtility
{
    /// <summary>
    /// LogManager class
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// Default logger
        /// </summary>
        static LogImpl DefaultLogger = null;

        /// <summary>
        /// Default Logger Name
        /// </summary>
        private const string defaultLoggerName = "Default Logger";

        /// <summary>
        /// Object for thread-safe
        /// </summary>
        private static readonly object padLock = new object();


        /// <summary>
        /// Get a logger by its name If it could not find given logger, return a default one
        /// </summary>
        /// <param name="loggerName">Name of the logger.</param>
        /// <returns>The logger.</returns>
        public static ILog GetLogger(string loggerName)
        {
            // An unknown name falls back to the shared default logger and never returns null.
            ILog log = Configurator.GetLogger(loggerName);

            if (log == null)
            {
                log = GetDefaultLogger();
            }

            return log;
        }

        /// <summary>
        /// Gets default logger's name
        /// </summary>
        public static string DefaultLoggerName
        {
            get { return defaultLoggerName; }
        }



        /// <summary>
        /// Gets or sets the log directory.
        /// </summary>
        /// <value>The log directory.</value>
        public static string LogDirectory
        {
            get
            {
                return Configurator.GetLogDirectory();
            }
            set
            {
                Configurator.SetLogDirectory(value);
            }
        }

        /// <summary>
        /// Updates log Directory in memory, doesn't need restart
        /// </summary>
        /// <param name="path">The log directory.</param>
        public static void UpdateLogDirectoryInMemory(string path)
        {
            Configurator.UpdateLogDirectoryInMemory(path);
        }

        /// <summary>
        /// Gets the logger launch time log directory.
        /// </summary>
        /// <value>The log directory.</value>
        public static DateTime LoggerLaunchTime
        {
            get
            {
                return loggerLaunchTime;
            }
        }

        /// <summary>
        /// Gets or sets the full path of config file.
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                return Configurator.ConfigFilePath;
            }
            set
            {
                Configurator.ConfigFilePath = value;
            }
        }


        /// <summary>
        /// Gets the default logger.
        /// </summary>
        /// <returns>ILog.</returns>
        private static ILog GetDefaultLogger()
        {
            // The lock makes sure only one default logger and one default appender are ever
            // created, even when threads race here.
            lock (padLock)
            {
                if (DefaultLogger != null)
                {
                    return DefaultLogger;
                }

                DefaultLogger = new LogImpl
                {
                    Name = DefaultLoggerName,
                    Level = LoggingLevel.Error
                };
                DefaultLogger.AddAppender(Configurator.GetDefaultAppender());

                return DefaultLogger;
            }
        }

        /// <summary>
        /// This is set when the class is first used, not when the process starts.
        /// </summary>
        private static readonly DateTime loggerLaunchTime = DateTime.Now;
    }
}
