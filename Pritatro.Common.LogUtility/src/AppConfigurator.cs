namespace Pritatro.Common.LogUtility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Permissions;
    using System.Threading.Tasks;
    using global::NLog;
    using global::NLog.Config;
    using global::NLog.Targets;

    /// <summary>
    /// Robust configurator for appSettings.
    /// </summary>
    internal sealed class AppConfigurator
    {
        /// <summary>
        /// The lazily created singleton instance.
        /// </summary>
        private static readonly Lazy<AppConfigurator> LazyInstance = new Lazy<AppConfigurator>(() => new AppConfigurator());

        /// <summary>
        /// Only files ending in .exe.config in the watched directory raise events, so edits to any
        /// other config file never trigger a refresh.
        /// </summary>
        private const string ConfigFileFilter = "*.exe.config";

        // Does not change on run-time.
        private const string KeyNLog = "NLog";

        private const string KeyCloudLogging = "CloudLogging";

        private const string KeyLocalLogging = "LocalLogging";

        private const string KeyElasticSearchLogging = "ElasticSearchLogging";

        private const string KeyPerformanceMeasurer = "PerformanceMeasurer";

        private FileSystemWatcher _watcher;

        // Target names in nlog.config file.
        private const string TargetTypeFile = "File";

        /// <summary>
        /// A target counts as cloud when its ToString() starts with this text; see
        /// GetDisableTargets, which matches on the text and not on the target's configured name.
        /// </summary>
        private const string TargetTypeCloud = "Gibraltar";

        /// <summary>
        /// Any target whose ToString() starts with this text is treated as the search-index target,
        /// so a buffering wrapper around some other target would be switched off as well.
        /// </summary>
        private const string TargetTypeElastic = "BufferingWrapper";

        /// <summary>
        /// Gets a value indicating whether [n log enabled].
        /// </summary>
        public bool NLogEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [cloud logging enabled].
        /// </summary>
        public bool CloudLoggingEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [elastic search logging enabled].
        /// </summary>
        /// <value>
        /// <c>true</c> if [elastic search logging enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool ElasticSearchLoggingEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [local logging enabled].
        /// </summary>
        public bool LocalLoggingEnabled { get; private set; }

        /// <summary>
        /// Gets a value indicating whether [performance measurer enabled].
        /// </summary>
        public bool PerformanceMeasurerEnabled { get; private set; }

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>
        /// The instance.
        /// </value>
        public static AppConfigurator Instance => LazyInstance.Value;

        /// <summary>
        /// Prevents a default instance of the <see cref="AppConfigurator"/> class from being
        /// created. This is private to ensure singleton pattern.
        /// </summary>
        private AppConfigurator()
        {
            // The settings are read once before the watcher exists, so the switches hold values
            // even if the file never changes. Passing null is allowed because the handler never
            // reads its arguments.
            this.LoadOrRefresh(null, null);
            WatchConfigFile();
        }

        /// <summary>
        /// The demand is checked when this method runs, so the constructor fails when the caller's
        /// permission set is not full trust.
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public void WatchConfigFile()
        {
            // Create a new FileSystemWatcher and set its properties.
            this._watcher = new FileSystemWatcher
            {
                // Get the config file directory.
                    Path = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile),

                // Need to use filter, otherwise, can't watch numerous XXX.dll.config files.
                // One dll is referenced by one app.exe.config file.
                Filter = ConfigFileFilter,

                /* Watch for changes in LastWrite times. */
                NotifyFilter = NotifyFilters.LastWrite,
                // Watch only current directory rather than the entire tree.
                IncludeSubdirectories = false,
            };

            // Add event handlers.
            this._watcher.Changed += this.LoadOrRefresh;

            // Created events are handled too, because a file replaced by delete and rename arrives
            // as a creation rather than a change.
            this._watcher.Created += this.LoadOrRefresh;

            // Begin watching.
            this._watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// The code in this function shall never throw any exception.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <param name="e">The <see cref="FileSystemEventArgs"/> instance containing the event data.</param>
        private void LoadOrRefresh(object source, FileSystemEventArgs e)
        {
            // This handler runs on a thread-pool thread from the watcher, and an exception that
            // escapes it would end the process, so every failure is absorbed here.
            try
            {
                this.LoadOrRefresh();
            }
            catch
            {
                //  The code below will never throw exception.
                // Sometimes file change will be notified by the system some
                // time before the whole file has been closed and flushed.
                // So we need to wait some milliseconds and retry. 
                // Note: Task.Delay is asynchronous method.
                Task.Delay(1000).Wait();

                try
                {
                    // This is the second and last attempt. A file still locked after one second
                    // leaves the switches as they were until the next change event.
                    this.LoadOrRefresh();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Does not load AppSettings on changes in file system, but configure logging parameters
        /// to run-time app configuration so that it can be effective in the next logging event.
        /// 
        /// Scenario: Begin -> A server not in troubleshooting mode -> Troubleshooting customer site ->
        /// Dev or PFE has access to the customer site -> Changes Detailed=false to true in Robust
        /// -> Where does the logging configuration change be effective? -> Now the config update is effective
        /// without a server restart -> This function does not load new AppSettings, but only updates
        /// logging configuration that are effective immediately. AppSettings will be loaded the next time.
        /// User File -> Change Code -> Code update is effective immediately.
        /// Update Port/Perfonmon/System -> Restart the appserver.
        /// Update nlog.config in undetectable ways -> Restart the appserver (if re-watching in each
        /// request is undesirable consdiering performance).
        /// </summary>
        public void LoadOrRefresh()
        {
            // AppSettings does not change on Reconfig plus restart is not disruptive,
            // so we can use System.Configuration.ConfigurationManager to manually
            // refresh AppSettings. Although not recommended by MS in general, this
            // is more performance-friendly to change logging parameters.
            // After refreshing, access by ConfigurationManager.AppSettings will not
            // load again.
            System.Configuration.ConfigurationManager.RefreshSection(
                                                "appSettings");

            // Get settings again during config file change, allowing control in live environment.
            // Provide settings for logging control.
            this.NLogEnabled = GetBooleanAppSetting(KeyNLog);

            // A key that is missing, empty or not a valid boolean yields false. Every switch is
            // therefore off unless the setting is given explicitly.
            this.CloudLoggingEnabled = GetBooleanAppSetting(KeyCloudLogging);

            this.ElasticSearchLoggingEnabled = GetBooleanAppSetting(KeyElasticSearchLogging);

            this.LocalLoggingEnabled = GetBooleanAppSetting(KeyLocalLogging);

            this.PerformanceMeasurerEnabled = GetBooleanAppSetting(KeyPerformanceMeasurer);

            // First of all, update nlog settings from changed app settings.
            // Then refresh NLog from file, so that we can take control of the settings.
            this.RefreshNLogConfiguration();
        }

        private static bool GetBooleanAppSetting(string keyName)
        {
            // This is the general way to get AppSettings.
            // To be thread-safe and efficient, ConfigurationManager.AppSettings is used,
            // owning to its doc.
            //Thread objects do not hold a copy of the configuration file.
            //The ConfigurationManager class uses the Singleton pattern during a process lifetime.
            //The configuration files are only loaded once into the AppSettings property
            //of the ConfigurationManager object.
            //Multi-threaded Access
            //Configuration settings that are loaded into this.AppSettings de-serialize the settings
            //into simple types, generating static objects that are thread-safe to read from.
            //In many scenarios, configuration settings are not updated while a .exe file is running, so
            //thread-safe access to configuration settings is rarely an issue.
            //If a configuration file is updated while a .exe file is running, the updated configuration
            //file that is on disk is not immediately reloaded.
            //However, the next time the .dll is started, the new configuration information is
            //loaded into the AppSettings property.

            bool enabled = false;

            // A null or empty key name is not looked up and reads as false.
            if (!string.IsNullOrEmpty(keyName))
            {
                string enabledString = System.Configuration.ConfigurationManager.AppSettings[keyName];
                if (!string.IsNullOrEmpty(enabledString))
                {
                    // TryParse accepts only "true" or "false" in any letter case. Values such as
                    // "1" or "yes" leave enabled at false.
                    bool.TryParse(enabledString, out enabled);
                }
            }

            return enabled;
        }

        /// <summary>
        /// Refreshes the n log configuration.
        /// </summary>
        public void RefreshNLogConfiguration()
        {
            // Web.config does not make NLog configuration effective
            // at runtime. But there must be some other mechanisms
            // to keep LogManager.Configuration updated on file changes.
            // We can change LogManager.Configuration in run-time, with
            // restricted control but parameterization. It can be refreshed
            // to nlog.config file.
            if (this.NLogEnabled == false)
            {
                // While NLogEnabled is false the NLog configuration is neither reloaded nor
                // filtered, so rules switched off earlier stay switched off until it is true
                // again.
                return;
            }

            // Instead of reloading the .config, LogManager.ReloadConfiguration()
            // only reload the custom LoggingConfiguration. so LogManager.Configuration
            // must be used in AppConfigurator.
            // Equivalent to LogManager.Configuration = new XmlLoggingConfiguration(
            // LogManager.Configuration.FilePath, false);
            // Refresh Cache Definition with nlog.config on file changes.
            global::NLog.LogManager.Configuration = global::NLog.LogManager.Configuration.Reload();

            // Refresh Cache Instance. This is necessary for dynamically changing nlog.config file.
            global::NLog.LogManager.ReconfigExistingLoggers();

            // This collects the names of every target switched off by the three flags below, so
            // each matching rule is visited once, after all flags have been checked.
            List<string> disabledTargetNames = new List<string>();
            bool anyTargetModified = false;

            // This can be tested in demo.
            //
            //   CloudLogging  LocalLogging   Output
            //
            //        false        false      no logging  
            //        false        true       local logging
            //        true         false      cloud logging
            //        true         true       cloud and local logging  
            if (!CloudLoggingEnabled)
            {
                // |= is used so that a later call returning false cannot clear a true result from
                // an earlier call.
                anyTargetModified |= GetDisableTargets(disabledTargetNames, TargetTypeCloud);
            }

            if (!LocalLoggingEnabled)
            {
                anyTargetModified |= GetDisableTargets(disabledTargetNames, TargetTypeFile);
            }

            if (!ElasticSearchLoggingEnabled)
            {
                anyTargetModified |= GetDisableTargets(disabledTargetNames, TargetTypeElastic);
            }

            if (!anyTargetModified)
            {
                // When all three flags are on, nothing is removed and the freshly reloaded
                // configuration applies unchanged.
                return;
            }

            // A rule is switched off as a whole when any one of its targets is in the list. Other
            // targets on the same rule are silenced too.
            IEnumerable<LoggingRule> toDisable =
                global::NLog.LogManager.Configuration.LoggingRules
                .Where(r => r.Targets.Any(t => disabledTargetNames.Contains(t.Name)));

            // Where() runs lazily here, and the loop changes only levels, not rules or targets, so
            // enumerating the query while the loop runs is allowed.
            foreach (LoggingRule rule in toDisable)
            {
                // Attempting to disable loggging for each of the defined logging levels.
                foreach (LogLevel logLevel in rule.Levels)
                {
                    // rule.Levels is enumerated while DisableLoggingForLevel is called on the same
                    // rule, so this loop depends on Levels returning a separate collection.
                    rule.DisableLoggingForLevel(logLevel);
                }
            }

            // Refresh Cache Instance, in case .EnableLoggingForLevel is called but not reconfigured.
            // LogManager.ReloadConfiguration() only reloads configuration file.
            // So LogManager.ReconfigExistingLoggers() is to be called manually.
            global::NLog.LogManager.ReconfigExistingLoggers();
        }

        /// <summary>
        /// This adds the name of every configured named target whose ToString() begins with
        /// targetTypeToDisable, and returns true when at least one was added.
        /// </summary>
        private static bool GetDisableTargets(List<string> targetNames, string targetTypeToDisable)
        {
            bool anyTargetModified = false;

            if (targetNames == null)
            {
                // The new list is local to this method, so a caller passing null never sees the
                // names that were collected.
                targetNames = new List<string>();
            }

            // With ordinal matching, "File" matches only text that starts with that exact casing,
            // so "file..." does not match.
            IEnumerable<Target> targetsToDisable = global::NLog.LogManager.Configuration
                                .ConfiguredNamedTargets
                                .Where(t => t.ToString().StartsWith(targetTypeToDisable, StringComparison.Ordinal));

            foreach (Target target in targetsToDisable)
            {
                targetNames.Add(target.Name);

                anyTargetModified = true;
            }

            return anyTargetModified;
        }
    }
}
