/*
 * Routes each log event raised through DoAppend either to NLog or to a plain text file, depending
 * on configuration. The constructor subscribes FileAppender_LoggingEvent to the appender's own
 * LoggingEvent, so DoAppend reaches that handler, which picks WriteNLog or WriteFileLog. On the
 * NLog path, events without an exception may first be sent as structured JSON properties, and fall
 * back to a plain message when that fails. On the file path, the record is appended under a
 * FileLocker, the file is renamed to a numbered backup once it reaches MaxSize megabytes, and the
 * oldest backup is deleted once more than MaxBackup remain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using NLog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pritatro.Common.LogUtility
{
	/// <summary>
	/// A file appender 
	/// </summary>
    public class FileAppender : IAppender, IDisposable
    {
        /// <summary>
        /// The event source.
        /// </summary>
        private string eventSource = null;

        /// <summary>
        /// Name of the event log
        /// </summary>
        private string eventLog = null;

        /// <summary>
        /// Property key set on every structured NLog event to the logger name, replacing any value
        /// of that key taken from the JSON message.
        /// </summary>
        private const string logproperty = "Application";

        /// <summary>
        /// Subscribing here is what makes DoAppend write anything; ClearSubscriber undoes it.
        /// </summary>
        public FileAppender()
        {
            LoggingEvent += FileAppender_LoggingEvent;
        }

        #region FileAppender_LoggingEvent
        /// <summary>
        /// Register FileAppender_LoggingEvent Msg to the Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FileAppender_LoggingEvent(object sender, LoggingEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            LogImpl logger = sender as LogImpl;
            // A sender that is not a LogImpl, including null, is logged under the fixed name
            // "Unknown_Logger".
            var loggerName = (logger != null && e != null) ? logger.Name : "Unknown_Logger";

            // For NLog
            if (AppConfigurator.Instance.NLogEnabled)
            {
                // When NLog is enabled the file path is skipped entirely, so MaxSize, MaxBackup
                // and the folder settings have no effect.
                WriteNLog(loggerName, e);
                return;
            }

            // For file appender
            WriteFileLog(loggerName, e);
        }
        #endregion

        #region WriteNLog
        protected void WriteNLog(string loggerName, LoggingEventArgs e)
        {
            if (e == null) { return; }
            // Any exception thrown while sending to NLog is swallowed, so a logging failure never
            // reaches the caller.
            try
            {
                NLog.LogLevel nLogLevel = LoggerUtil.ConvertLoggingLevelToNLogLevel(e.Level);
                string logContent = LoggerUtil.LogBody(e, true);
                if (e.Exception != null)
                {
                    WriteNLogForException(nLogLevel, loggerName, e, logContent);
                }
                else
                {
                    if (AppConfigurator.Instance.ElasticSearchLoggingEnabled)
                    {
                        string message = LoggerUtil.GetLogMessage(e, true);
                        // A false result means the message could not be parsed or logged as JSON,
                        // and the same event is then written once more as plain text.
                        bool status = WriteNLogForElasticSearch(nLogLevel, loggerName, message);
                        if (!status)
                        {
                            WriteNLogForNonException(nLogLevel, loggerName, logContent);
                        }

                    }
                    else
                    {
                        WriteNLogForNonException(nLogLevel, loggerName, logContent);
                    }
                    
                }                
            }
            catch
            {
                // Ignore the exception if there is exception on NLog
            }
        }

        private void WriteNLogForException(NLog.LogLevel nLogLevel, string loggerName, LoggingEventArgs e, string logContent)
        {
            var logger = NLog.LogManager.GetLogger(loggerName);
            logger.Log(nLogLevel, e.Exception, logContent);
        }
        private bool WriteNLogForElasticSearch(NLog.LogLevel nLogLevel, string loggerName, string message )
        {
            bool status = true;
            // The raw message is kept as the event text as well as being split into properties.
            LogEventInfo eventInfo = new LogEventInfo(nLogLevel, loggerName, message);
            try
            {
                // JObject.Parse throws unless the message is a JSON object, which makes this
                // method return false.
                JObject jsonObject = JObject.Parse(message);
                var dictionary = jsonObject.ToObject<Dictionary<object, object>>();
                foreach (var pair in dictionary)
                {
                    eventInfo.Properties.Add(pair);
                }
                // The indexer is used rather than Add so that a JSON key with this name is
                // replaced instead of raising a duplicate-key error.
                eventInfo.Properties[logproperty] = loggerName;
                var logger = NLog.LogManager.GetLogger(loggerName);
                logger.Log(eventInfo);
            }
            catch
            {
                status = false;
            }
            return status;

        }
        private void WriteNLogForNonException(NLog.LogLevel nLogLevel, string loggerName, string logContent)
        {
            var logger = NLog.LogManager.GetLogger(loggerName);
            logger.Log(nLogLevel, logContent);
        }
        #endregion

        #region WriteFileLog
        protected void WriteFileLog(string loggerName, LoggingEventArgs e)
        {
            if (e == null) { return; }

            // The path is rebuilt for each event because the event's FileNameSuffix can change the
            // file name.
            var logFilePath = ComposeLogFilePath(e);
            // The lock is held across writing, rotating and deleting, so a rename or delete cannot
            // overlap a write to the same path within the scope of FileLocker.
            using (new FileLocker(logFilePath))
            {
                // Check the folder is existed or not, then create a new one
                if (!Directory.Exists(Path.GetDirectoryName(logFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                    // env.log is written only when the log folder is created here, so an existing
                    // folder never gets a new one.
                    WriteEnvLogFile(Path.GetDirectoryName(logFilePath));
                }

                // This must be checked before the StreamWriter opens, because opening in append
                // mode creates the file.
                bool isNewFile = !File.Exists(logFilePath);
                using (StreamWriter sw = new StreamWriter(logFilePath, true))
                {
                    // The access rule is added once, when the file is first created; later appends
                    // leave it as it is.
                    if (isNewFile)
                    {
                        // Modify the access rule for the log file
                        var fi = new FileInfo(logFilePath);
                        // A new file grants Modify to the account that writes it, and not to every
                        // account, so other accounts cannot alter or delete its records.
                        var accessControl = fi.GetAccessControl();
                        var fileSecurityId = System.Security.Principal.WindowsIdentity.GetCurrent().User;
                        accessControl.AddAccessRule(
                            new System.Security.AccessControl.FileSystemAccessRule(fileSecurityId,
                            System.Security.AccessControl.FileSystemRights.Modify,
                            System.Security.AccessControl.AccessControlType.Allow));
                        fi.SetAccessControl(accessControl);
                    }

                    // write log title
                    sw.WriteLine(LoggerUtil.LogTitle(loggerName, e));

                    // write log body
                    sw.WriteLine(LoggerUtil.LogBody(e, false));

                    // write seperate line
                    sw.WriteLine("----------------------------------------");
                }

                // Rotation and cleanup run after each record, so a file can pass MaxSize by up to
                // one record before it is moved.
                SwitchFile(logFilePath);
                RemoveBackupFile(logFilePath);
            }
        }
        #endregion

        #region ClearSubscriber
        /// <summary>
        /// Clear the subscriber
        /// </summary>
        protected void ClearSubscriber()
        {
            // After this, DoAppend raises the event without this handler, so nothing is written.
            LoggingEvent -= FileAppender_LoggingEvent;
        }
        #endregion

        #region FileName
        /// <summary>
        /// Gets/sets the path and name of the file to which the logger will write its output.
        /// </summary>
        public string FileName { get; set; }

        /// <summary>
        /// Gets/sets the sub-folder name under the Log folder
        /// </summary>
        public string SubFolderName { get; set; }

        /// <summary>
        /// Gets/sets the size, in megabytes, at which the log file is moved to a backup file.
        /// </summary>
        public int MaxSize { private get; set; }

        /// <summary>
        /// The maximum amount of backup files
        /// </summary>
        public int MaxBackup { private get; set; }

        #region OnlyTouchByEventLogAppender
        /// <summary>
        /// (Only Touch by EventLogAppender)
        /// The event source.
        /// </summary>
        public string EventSource
        {
            get
            {
                return this.eventSource;
            }
            set
            {
                this.eventSource = value;
            }
        }

        /// <summary>
        /// (Only Touch by EventLogAppender)
        /// Name of the event log
        /// </summary>
        public string EventLogName
        {
            get
            {
                return this.eventLog;
            }
            set
            {
                this.eventLog = value;
            }
        }
        #endregion

        #region IAppender Members

        /// <summary>
        /// Some appenders require explicit termination.
        /// </summary>
        public void Close()
        {
        }

        /// <summary>
        /// Raised every time the logger library triggers a log event.
        /// </summary>
        public event EventHandler<LoggingEventArgs> LoggingEvent;

        /// <summary>
        /// Used by the Logger class to write the logging message with this logger.
        /// </summary>
        /// <param name="sender">Originator of the event.</param>
        /// <param name="e">Logging information.</param>
        public void DoAppend(object sender, LoggingEventArgs e)
        {
            // With no subscribers the event is dropped silently.
            if (LoggingEvent != null)
            {
                LoggingEvent(sender, e);
            }
        }
        #endregion

        /// <summary>
        /// The logging level.
        /// </summary>
        public LoggingLevel Level { get; set; }

        /// <summary>
        /// Gets whether the logger is activate
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                // Always true, and Level is not consulted in this class, so every event passed to
                // DoAppend is written.
                return true;
            }
        }

        /// <summary>
        /// The logger name
        /// </summary>
        public string Name { get; set; }
        #endregion

        #region RootLogFolderPath
        private string rootLogFolderPath = string.Empty;

        /// <summary>
        /// The setter stores the base folder only; the getter appends SubFolderName each time, e.g.
        /// "C:\Logs" with "Svc" gives "C:\Logs\Svc", so assigning the getter's result back would
        /// add the sub-folder twice.
        /// </summary>
        public string RootLogFolderPath
        {
            get
            {
                string ret = string.Empty;

                if (!string.IsNullOrEmpty(rootLogFolderPath))
                {
                    ret = rootLogFolderPath;
                }
                else
                {
                    // An empty or null stored value falls back to the configured log directory.
                    ret = Configurator.GetLogDirectory();
                }

                if (!string.IsNullOrEmpty(SubFolderName))
                {
                    ret = Path.Combine(ret, SubFolderName);
                }

                return ret;
            }

            set
            {
                rootLogFolderPath = value;
            }
        }
        #endregion

        #region SwitchFile
        private void SwitchFile(string currLogFilePath)
        {
            FileInfo fileInfo = new FileInfo(currLogFilePath);
            // Integer division gives the size in whole megabytes: with MaxSize 10, 10,485,759
            // bytes gives 9 and the file stays, while 10,485,760 bytes gives 10 and it is moved.
            if (((fileInfo.Length / 1024) / 1024) < MaxSize) { return; }

            string newName = GetBackupFileName(currLogFilePath);
            string folderPath = Path.GetDirectoryName(currLogFilePath);
            // After the move no live file exists until the next event creates a new one.
            File.Move(currLogFilePath, Path.Combine(folderPath, newName));
        }
        #endregion

        #region RemoveBackupFile
        private void RemoveBackupFile(string currLogFilePath)
        {
            string currFileName = Path.GetFileName(currLogFilePath);
            // The pattern matches the live file and every file whose name begins with its name,
            // such as numbered backups.
            string[] filePathLists = Directory.GetFiles(Path.GetDirectoryName(currLogFilePath), currFileName + "*");

            // Example with MaxBackup 2: app.log, app.log.1, app.log.2 and app.log.3 make 4 files,
            // more than 3, so one is deleted; only one file is removed per call.
            if (filePathLists.Length <= MaxBackup + 1) { return; }

            ArrayList fileSortTable = new ArrayList();
            foreach (string filePath in filePathLists)
            {
                fileSortTable.Add(filePath);
            }
            // The live file sorts last, so index 0 is the backup with the lowest number, which is
            // the oldest.
            fileSortTable.Sort(new CompareFileByIndex(currFileName));
            File.Delete(fileSortTable[0].ToString());
        }
        #endregion

        #region GetBackupFileNameByIndex
        private string GetBackupFileName(string currLogFilePath)
        {
            int indexValue = 0;
            var currFileName = Path.GetFileName(currLogFilePath);
            var fileLists = Directory.GetFiles(Path.GetDirectoryName(currLogFilePath), currFileName + "*");
            foreach (var filePath in fileLists)
            {
                // Takes the run of digits at the end of each name; names without trailing digits
                // are ignored.
                var objMatch = Regex.Match(filePath, ".(?<index>[\\d]+)$");
                if (objMatch.Success)
                {
                    indexValue = Math.Max(indexValue, Convert.ToInt32(objMatch.Groups["index"].Value, CultureInfo.InvariantCulture));
                }
            }
            // Example: app.log, app.log.1 and app.log.3 give a maximum of 3, so the new name is
            // app.log.4; gaps are not refilled, and with no backups the first name is app.log.1.
            indexValue += 1;
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", currFileName, indexValue);
        }
        #endregion

        #region GetOSInfo
        private string GetOsInfo()
        {
            string result;
            try
            {
                // Reads the first Win32_OperatingSystem instance through WMI.
                using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
                using (var collection = searcher.Get())
                {
                    var os = collection.Cast<ManagementObject>().FirstOrDefault();
                    result = string.Format("{0} {1} [{2}]", os.GetPropertyValue("Caption"), os.GetPropertyValue("Version"), os.GetPropertyValue("OSLanguage"));
                }
            }
            catch
            {
                // Any failure, including no instance being returned so that os is null, produces
                // the text "ERROR" rather than an exception.
                result = "ERROR";
            }
            return result;
        }
        #endregion

        #region WriteEnvLogFile
        private void WriteEnvLogFile(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath)) { return; }
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            // Opened with append false, so an existing env.log is overwritten.
            using (StreamWriter sw = new StreamWriter(Path.Combine(folderPath, "env.log"), false))
            {
                sw.WriteLine("MachineName: [{0}]", System.Environment.MachineName);
                sw.WriteLine("OSInfo: [{0}]", GetOsInfo());
                sw.WriteLine("UserName: [{0}]", System.Environment.UserName);
                sw.WriteLine("CLR Version: [{0}]", System.Environment.Version);
                sw.WriteLine("CurrentDirectory: [{0}]", System.Environment.CurrentDirectory);
                // When there is no entry assembly, the null-conditional leaves this field empty.
                sw.WriteLine("AssemblyVersion: [{0}]", Assembly.GetEntryAssembly()?.GetName().Version.ToString());
            }
        }
        #endregion

        #region ComposeLogFilePath
        private string ComposeLogFilePath(LoggingEventArgs e)
        {
            // Throws instead of returning null, unlike the other entry points, which return early
            // on a null event.
            if (e == null){throw new ArgumentNullException("e");}

            return ComposeLogFilePath(RootLogFolderPath, this.FileName, e.FileNameSuffix);
        }
        #endregion

        #region ComposeLogFilePath
        /// <summary>
        /// Resolves the final path in three cases: a rooted name is used as it is, a name with a
        /// directory part is placed under logRootFolder, and a bare name goes under the folder
        /// returned by LoggerUtil.GetCurrentLogFolderPath for that root.
        /// </summary>
        private string ComposeLogFilePath(string logRootFolder, string logFileName, string suffix)
        {
            string tmp = logFileName;
            if (!string.IsNullOrEmpty(suffix))
            {
                string dir = Path.GetDirectoryName(logFileName);
                string name = Path.GetFileNameWithoutExtension(logFileName);
                string extension = Path.GetExtension(logFileName);
                // The suffix goes between name and extension with its dots removed, e.g.
                // "logs\app.log" with suffix "a.b" becomes "logs\app.ab.log".
                tmp = string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", name, suffix.Replace(".", string.Empty), extension.Replace(".", string.Empty));
                tmp = Path.Combine(dir, tmp);
            }

            if (System.IO.Path.IsPathRooted(tmp)) { return tmp; }

            if (!string.IsNullOrEmpty(System.IO.Path.GetDirectoryName(tmp)))
            {
                // Example: root "C:\Logs" and "sub\app.log" give "C:\Logs\sub\app.log".
                return Path.GetFullPath(Path.Combine(logRootFolder, tmp));
            }

            return Path.GetFullPath(Path.Combine(LoggerUtil.GetCurrentLogFolderPath(logRootFolder), tmp));
        }
        #endregion

        #region IDisposable

        /// <summary>
        /// Performs application-defined tasks associated with freeing,
        /// releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Called when disposed
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the disposed flag is set; nothing else in the class reads it, and the event
            // subscription is left in place.
            if (disposed)
            {
                return;
            }

            disposed = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="FileAppender"/> class.
        /// </summary>
        ~FileAppender()
        {
            Dispose(false);
        }

        private bool disposed = false;
        #endregion

        #region CompareFileByIndex
        /// <summary>
        /// Orders rotated file paths by their numeric extension so that the oldest backup comes
        /// first.
        /// </summary>
        private class CompareFileByIndex : IComparer
        {
            #region Properties
            private string CurrFileName { get; set; }
            #endregion

            #region Construct
            public CompareFileByIndex(string currFileName)
            {
                CurrFileName = currFileName;
            }
            #endregion

            #region Interface Implementation - IComparer
            public int Compare(Object x, Object y)
            {
                int val_x = FileName2Index(x.ToString());
                int val_y = FileName2Index(y.ToString());
                // Subtraction does not overflow here as long as indexes are non-negative, since
                // the largest value is int.MaxValue minus 0.
                return val_x - val_y;
            }
            #endregion

            #region PrivateFunctions
            private int FileName2Index(string fileName)
            {
                int ret = 0;
                // The live file gets int.MaxValue so that it always sorts after every backup and
                // is never chosen for deletion.
                if (Path.GetFileName(fileName).Equals(CurrFileName))
                {
                    ret = int.MaxValue;
                }
                else
                {
                    // Drops the leading dot of the last extension and parses the rest; a matching
                    // file with a non-numeric extension makes int.Parse throw, and the exception
                    // leaves WriteFileLog.
                    ret = int.Parse(Path.GetExtension(fileName).Remove(0, 1), CultureInfo.InvariantCulture);
                }
                return ret;
            }
            #endregion
        }
        #endregion
    }
}
