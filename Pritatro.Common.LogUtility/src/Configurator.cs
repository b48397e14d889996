namespace Pritatro.Common.LogUtility
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Xml;

    /// <summary>
    /// Configurator
    /// </summary>
    public static class Configurator
    {
        /// <summary>
        /// Parameter tag
        /// </summary>
        private const string PARAM_TAG = "param";

        /// <summary>
        /// Appender reference tag
        /// </summary>
        private const string APPENDER_REF_TAG = "appender-ref";

        /// <summary>
        /// Name attribute
        /// </summary>
        private const string NAME_ATTR = "name";

        /// <summary>
        /// Type attribute
        /// </summary>
        private const string TYPE_ATTR = "type";

        /// <summary>
        /// Value attribute
        /// </summary>
        private const string VALUE_ATTR = "value";

        /// <summary>
        /// Ref attribute
        /// </summary>
        private const string REF_ATTR = "ref";

        /// <summary>
        /// Assembly attribute
        /// </summary>
        private const string ASS_ATTR = "assembly";

        /// <summary>
        /// XPath_Appender constant
        /// </summary>
        private const string XPath_Appender = "//appender";

        /// <summary>
        /// XPath_Logger constant
        /// </summary>
        private const string XPath_Logger = "//logger";

        /// <summary>
        /// XPath_Log_Dir constant
        /// </summary>
        private const string XPath_Log_Dir = "//global/directory";

        /// <summary>
        /// XPath_Global_Level constant
        /// </summary>
        private const string XPath_Global_Level = "//global/level";
        #region Static Variables

        /// <summary>
        /// The store of all the appender instances
        /// </summary>
        private static readonly Dictionary<string, IAppender> s_appenderMap = new Dictionary<string, IAppender>();

        /// <summary>
        /// The store of all the logger instances
        /// </summary>
        private static readonly ConcurrentDictionary<string, ILog> s_loggerMap = new ConcurrentDictionary<string, ILog>();

        /// <summary>
        /// The default appender
        /// </summary>
        private static FileAppender DefaultAppender = null;

        /// <summary>
        /// The XML document
        /// </summary>
        private static XmlDocument Doc = null;

        /// <summary>
        /// shall avoid repeated data retrival from xml file throttle the file locking 
        /// between multiple threads.
        /// </summary>
        private static bool s_isLoaded = false;

        /// <summary>
        /// The directory for logging output
        /// </summary>
        private static string LogDir = BinDir;

        /// <summary>
        /// Whether the log directory was set at runtime rather than from the config file.
        /// </summary>
        private static bool DynamicLogDir = false;

        /// <summary>
        /// Locking object for critical sections
        /// </summary>
        private static readonly object s_padLock = new object();
        #endregion

        #region Public Functions

        /// <summary>
        /// Get the specific Logger
        /// This function can throw exception, but does not have to throw exception.
        /// </summary>
        /// <param name="loggerName">The logger name.</param>
        /// <returns>An instance of ILog</returns>
        public static ILog GetLogger(string loggerName)
        {
            // Logger Configurator and Logger Facade, 
            // load Configuration File only when calling methods of Logger or .config instance
            // rather than Logger instance. Thus logger is to configure logging control variables
            // in constructor, subscribing appenders as events.
            try
            {
                // load default settings on building logger map
                LoadConfig(ConfigFilePath);

                // null here means the configuration has not been loaded or has no logger with this
                // name.
                ILog logger;
                
                // A null loggerName makes ConcurrentDictionary throw ArgumentNullException. The
                // catch below logs it and null is returned.
                s_loggerMap.TryGetValue(loggerName, out logger);

                if (logger != null)
                {
                    // Loggers are built once per load and shared, so every caller asking for the
                    // same name gets the same instance until the configuration is reloaded.
                    return logger;
                }
            }
            catch (Exception e)
            {
                // A failure while loading or looking up is logged and turned into a null result
                // rather than thrown.
                LoggerUtil.LogInnerException(e);
            }

            // Do NOT return a default logger, leave the caller to decide and handle callbacks.
            return null;
        }

        /// <summary>
        /// Gets the default appender.
        /// </summary>
        /// <returns>A new appender</returns>
        public static IAppender GetDefaultAppender()
        {
            // This makes exception catching to rely on GetLogger.
            // This makes this implementaion much more effient that each of the other  loggers
            // who want to inherit their private members adds new default appenders
            // finally we have a huge list of appenders if we add addAppender here.

            lock (s_padLock)
            {
                // One shared FileAppender serves every logger whose appender-ref does not resolve,
                // so its settings apply to all of them.
                if (DefaultAppender != null)
                {
                    return DefaultAppender;
                }             

                // The instance is built under s_padLock, so two threads never create separate
                // default appenders.
                DefaultAppender = new FileAppender();
                DefaultAppender.Name = "Default Appender";
                DefaultAppender.FileName = "default.log";
                // Rollover happens at about 1 MB with 3 backups, so at most about 4 MB is kept:
                // default.log plus three old files.
                DefaultAppender.MaxSize = 1; // MB
                DefaultAppender.MaxBackup = 3;

                return DefaultAppender;
            }
        }

        /// <summary>
        /// Gets the log directory.
        /// </summary>
        /// <returns>The log directory</returns>
        public static string GetLogDirectory()
        {
            // cache the defaults once and never refresh in runtime thereafter
            // only logger
            lock (s_padLock)
            {
                // A directory set through UpdateLogDirectoryInMemory is kept as it is. Only when
                // none was set does the XML configuration get a chance to supply one.
                if (!DynamicLogDir) // if directory wasnt set in runtime rather from xml then do this
                {
                    try
                    {
                        // LoadConfig also takes s_padLock. The lock is re-entrant on the same
                        // thread, so this nested call does not deadlock.
                        LoadConfig(ConfigFilePath);
                    }
                    catch (Exception e)
                    {
                        LoggerUtil.LogInnerException(e);
                    }
                }

                try
                {
                    // create log dir
                    Directory.CreateDirectory(LogDir);
                }
                catch (Exception e)
                {
                    // A failure to create the directory sends LogDir back to the assembly folder
                    // for the rest of the process. Later calls do not try the configured path
                    // again.
                    LoggerUtil.LogInnerException(e);

                    // use bin dir if failed to create
                    LogDir = BinDir;
                }
                
                // The directory is created again on every call. Directory.CreateDirectory does
                // nothing when the directory already exists.
                return LogDir;
            }            
        }

        /// <summary>
        /// The path to the logger configuration file
        /// </summary>
        private static string _ConfigFilePath = String.Empty;

            /// <summary>
            /// Gets or sets the config file path.
            /// </summary>
            /// <value>
            /// The config file path.
            /// </value>
            public static string ConfigFilePath
        {
            get
            {
                if (String.IsNullOrEmpty(_ConfigFilePath))
                {
                    // When no path was set, LoggerConfig.xml next to this assembly is used. A
                    // forward slash is accepted as a separator on Windows.
                    _ConfigFilePath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "/LoggerConfig.xml";
                }
                return _ConfigFilePath;
            }
            set
            {
                _ConfigFilePath = value;
                // Changing the path forces the next LoadConfig to read the new file. Loggers and
                // appenders already in the maps stay there until they are overwritten by name.
                s_isLoaded = false;
            }
        }

        /// <summary>
        /// Updates only Reloadable Log in Memory - Config file log directory will be unaffected
        /// </summary>
        /// <param name="path">Physical file path</param>
        public static void UpdateLogDirectoryInMemory(string path)
        {
            // Under s_padLock, as LoadConfig and GetLogDirectory read and write LogDir there too.
            lock (s_padLock)
            {
                // flag the first time that this dir function was called
                // avoid accessesing file system in consequent changes.
                DynamicLogDir = true;

                // The flag is set before the existence check. Even when path does not exist, the XML
                // directory setting is ignored from then on.
                if (!Directory.Exists(path))
                {
                    return;
                }
                SetLogDir(path);
            }
        }

        /// <summary>
        /// Sets the log directory.
        /// </summary>
        /// <param name="path">The physical file path</param>
        public static void SetLogDirectory(string path)
        {
            // Logger Configurator and Logger Facade provide instance methods to change LogDirectory
            // value or to flush the logger and recreate log file.
            lock (s_padLock)
            {
                try
                {
                    // The file is loaded first so that Doc holds the current XML before it is
                    // edited and saved.
                    LoadConfig(ConfigFilePath);

                    // A directory that does not exist is rejected before the file on disk is
                    // touched.
                    if (!Directory.Exists(path))
                    {
                        return;
                    }

                    if (Doc == null)
                    {
                        return;
                    }
                    // This throws NullReferenceException when the XML has no global/directory
                    // element. The catch logs it and the file is left unsaved.
                    Doc.SelectSingleNode(XPath_Log_Dir).InnerText = path;
                    // This rewrites the configuration file itself, so the new directory survives
                    // restarts.
                    Doc.Save(ConfigFilePath);

                    // for reloading config file we semi reset s_isLoaded flag
                    // this is in order to trigger LoadConfig method
                    // for reconstructing all appender and loggers again            
                    s_isLoaded = false;

                    // The reload rebuilds every appender and logger. Existing names in the maps
                    // are replaced, and loggers already handed out keep their old appenders.
                    LoadConfig(ConfigFilePath);
                }
                catch (Exception e)
                {
                    LoggerUtil.LogInnerException(e);
                }
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Loads the configuration file.
        /// </summary>
        /// <param name="configFile">The configuration file</param>
        private static void LoadConfig(string configFile)
        {
            // This is a lock-free fast path. The check is repeated inside the lock so that two
            // threads cannot both build the maps.
            if (s_isLoaded)
            {
                return;
            }

            // The existence check uses ConfigFilePath, not configFile. When the file is missing,
            // nothing loads, s_isLoaded stays false, and every later call checks again.
            if (!File.Exists(ConfigFilePath))
            {
                return;
            }

            lock (s_padLock)
            {
                if (s_isLoaded)
                {
                    return;
                }

                Doc = new XmlDocument();
                // Doc.Load throws on malformed XML before s_isLoaded is set, so each later call
                // retries the load and the exception reaches the caller's catch.
                Doc.Load(configFile); // load xml doc

                // build appender map that are exposed as global
                BuildAppenderMap(Doc.SelectNodes(XPath_Appender));

                // build the logger map, where loggers have its master copy in this configurator
                BuildLoggerMap(Doc.SelectNodes(XPath_Logger));

                // setup the log directory if not done by programmer from code.
                XmlNode logdirNode = Doc.SelectSingleNode(XPath_Log_Dir);
                // Appenders are built before the directory is set, so any appender that reads
                // LogDir while its parameters are applied sees the earlier value.
                if (logdirNode != null && !DynamicLogDir)
                {
                    SetLogDir(logdirNode.InnerText);
                }

                // The flag is set last, so a failure anywhere above leaves the configuration
                // marked as unloaded.
                s_isLoaded = true;
            }
        }

        /// <summary>
        /// Sets the log directory.
        /// </summary>
        /// <param name="path">The-physical file path</param>
        private static void SetLogDir(string path)
        {
            // Environment variables are expanded first. For example, %TEMP%\logs becomes the full
            // temp path plus \logs.
            LogDir = Environment.ExpandEnvironmentVariables(path);
            if (!Path.IsPathRooted(LogDir))
            {
                // A relative path is resolved against the assembly folder, not the working
                // directory. For example, "logs" gives <bin>\logs.
                LogDir = Path.GetFullPath(Path.Combine(BinDir, LogDir));
            }
        }

        /// <summary>
        /// Builds the appender map based on the configuration file node.
        /// </summary>
        /// <param name="nodes">The nodes</param>
        private static void BuildAppenderMap(XmlNodeList nodes)
        {
            // we save all the appender in Map for future reference
            // easily accessible by a name - this can be referred later by loggers explicitly
            // if not the dummy empty loggers just add the default appender thats it!
            foreach (XmlNode appenderNode in nodes)
            {
                // An appender without a name cannot be referenced by a logger, so it is skipped.
                XmlAttribute nameAtt = appenderNode.Attributes[NAME_ATTR];
                if (nameAtt == null)
                {
                    continue; // if the name didnt exist no need to build the type
                }

                // build each interface object 
                XmlAttribute typeAtt = appenderNode.Attributes[TYPE_ATTR];
                if (typeAtt == null)
                {
                    continue; // if the type didnt exist no need to build the type
                }

                // we add additional attribute of assembly name attribute
                XmlAttribute assAtt = appenderNode.Attributes[ASS_ATTR];

                IAppender appender = null;

                try
                {
                    // The calling assembly is the one that contains this method's caller. Without
                    // an assembly attribute, the type must be found there.
                    Assembly assembly = Assembly.GetCallingAssembly();
                    // appender types attribute should be filly qualified name space (include assembly lcoation)
                    if (assAtt != null)
                    {

                        // The assembly attribute is a file name resolved in the folder of the
                        // calling assembly.
                        assembly = Assembly.LoadFile(Path.Combine(Path.GetDirectoryName(assembly.Location), assAtt.Value));
                    }

                    // A type that is not found, or that does not implement IAppender, leaves
                    // appender null. The next line then throws, and the catch skips this entry.
                    appender = assembly.CreateInstance(typeAtt.Value) as IAppender;



                    // A disabled appender is left out of the map, so loggers that refer to it fall
                    // back to the default appender.
                    if (appender.IsEnabled == false)
                    {
                        continue;
                    }
                }
                catch (Exception e)
                {
                    // Appender registered but not implemented correcty as of now.
                    LoggerUtil.LogInnerException(e);
                    continue;
                }

                // by now we actually have a new appender instance
                // Configure it from nodes attributes 
                // Note: Here all the shared Appender are concrete appender with
                // specific default settings. This appender will be used as master copy to
                // duplicate other appenders

                // Here add all the master copy in appender list
                // these appenders will be added to logger instances explicitly
                appender.Name = nameAtt.Value;

                // A param with a missing name or value, or a name that matches no property, is
                // ignored.
                foreach (XmlNode paramNode in appenderNode.SelectNodes("./param"))
                {
                    XmlAttribute paramNameAtt = paramNode.Attributes[NAME_ATTR];
                    if (paramNameAtt == null)
                    {
                        continue;
                    }

                    XmlAttribute paramValueAtt = paramNode.Attributes[VALUE_ATTR];
                    if (paramValueAtt == null)
                    {
                        continue;
                    }

                    // Get the member info for adding the values in concrete type
                    PropertyInfo pi = appender.GetType().GetProperty(paramNameAtt.Value);

                    if (pi == null) // if member not exists continue..
                        continue;

                    object paramValueObj = null;

                    // Enum properties report their underlying TypeCode, so an int-backed enum
                    // lands in the Int32 case.
                    switch (Type.GetTypeCode(pi.PropertyType))
                    {
                        case TypeCode.Boolean:
                            paramValueObj = Boolean.Parse(paramValueAtt.Value);
                            break;
                        case TypeCode.Byte:
                            paramValueObj = Byte.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.Char:
                            paramValueObj = Char.Parse(paramValueAtt.Value);
                            break;
                        case TypeCode.DateTime:
                            paramValueObj = DateTime.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.Decimal:
                            paramValueObj = Decimal.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.Double:
                            paramValueObj = Double.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.Int16:
                            paramValueObj = Int16.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.Int32:
                            try
                            {
                                // Numbers are parsed with the invariant culture, so a decimal
                                // point is always "." whatever the machine's locale.
                                paramValueObj = Int32.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            }
                            catch (Exception)
                            {
                                // When a value is not a number, it is parsed as a LoggingLevel
                                // name, ignoring case. This lets Level="Error" set an enum
                                // property through the Int32 case.
                                paramValueObj = Enum.Parse(typeof(LoggingLevel), paramValueAtt.Value, true);
                            }
                            break;
                        case TypeCode.Int64:
                            paramValueObj = Int64.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.SByte:
                            paramValueObj = SByte.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.Single:
                            paramValueObj = Single.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.String:
                            // Unsupported types leave paramValueObj null. SetValue then throws for
                            // value-type properties, and for reference types it assigns null.
                            paramValueObj = paramValueAtt.Value;
                            break;
                        case TypeCode.UInt16:
                            paramValueObj = UInt16.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.UInt32:
                            paramValueObj = UInt32.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            break;
                        case TypeCode.UInt64:
                            paramValueObj = UInt64.Parse(paramValueAtt.Value, CultureInfo.InvariantCulture);
                            // A parse failure in any case other than Int32 is not caught here. It
                            // escapes BuildAppenderMap and aborts the whole load.
                            break;
                        default:
                            break;
                    }

                    // set the actual member with generic paramValueObj subtitution.
                    pi.SetValue(appender, paramValueObj, null);
                }

                // by now the master copy appender is added in a Map
                s_appenderMap[nameAtt.Value] = appender;


            }
        }

        /// <summary>
        /// Builds the logger map based on the configuration file node.
        /// </summary>
        /// <param name="nodes">The nodes</param>
        private static void BuildLoggerMap(XmlNodeList nodes)
        {
            // Loggers are built after appenders, so every appender-ref can be resolved against the
            // finished map.
            foreach (XmlNode loggerNode in nodes)
            {
                XmlAttribute nameAtt = loggerNode.Attributes[NAME_ATTR];
                if (nameAtt == null)
                {
                    continue;
                }

                LogImpl logger = new LogImpl();
                // A repeated logger name replaces the earlier entry in the map.
                logger.Name = nameAtt.Value;

                // check if it has any log appenders 
                foreach (XmlNode refNode in loggerNode.SelectNodes("appender-ref/@ref"))
                {
                    IAppender appender;
                    // Unknown or skipped appender names fall through to the shared default file
                    // appender instead of being dropped.
                    s_appenderMap.TryGetValue(refNode.Value, out appender);

                    // check if we can share a singele del appender copy in all references
                    if (appender == null)
                    {
                        appender = GetDefaultAppender(); // we dont have access to "LogDir as of now"
                        // lazy initialization
                    }

                    // Each reference is added separately, so a name listed twice attaches the same
                    // appender twice.
                    logger.AddAppender(appender);
                }

                // at this point all the loggers settings have been updated in each loggers
                // Hence if you want you can send new log level to logger before returning those instances
                XmlNode globalLevel = Doc.SelectSingleNode(XPath_Global_Level);

                if (globalLevel != null)
                {
                    try
                    {
                        // One global level applies to every logger. Per-logger settings in the XML
                        // are not read.
                        logger.Level = (LoggingLevel)Enum.Parse(typeof(LoggingLevel), globalLevel.InnerText, true);
                    }
                    catch (Exception)
                    {
                        // An invalid level name falls back to Error rather than failing the whole
                        // load.
                        logger.Level = LoggingLevel.Error;
                    }
                }
                else
                {
                    // set default when global value absent or invalid
                    logger.Level = LoggingLevel.Error;
                }

                // The map of all active logger instancers.
                s_loggerMap[nameAtt.Value] = logger;
            }
        }

        /// <summary>
        /// Gets the bin directory (currently executing assembly)
        /// </summary>
        /// <value>The bin directory</value>
        private static string BinDir
        {
            get
            {
                //Get Assembly
                Assembly binDirAssembly = Assembly.GetExecutingAssembly();

                // GetExecutingAssembly never returns null in practice, so this always returns the
                // folder holding this assembly.
                if (binDirAssembly != null) // not the entry assembly, we need executing assembly
                {
                    return Path.GetDirectoryName(binDirAssembly.Location);
                }

                // StartInfo describes how the process was started, so for the current process this
                // value is usually empty.
                return Process.GetCurrentProcess().StartInfo.WorkingDirectory;
            }
        }
        #endregion
    }
}
