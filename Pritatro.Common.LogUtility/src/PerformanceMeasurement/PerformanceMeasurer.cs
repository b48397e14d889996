/*
 * Times an operation as a tree of measurers and logs the result when the root stops. Each measurer
 * wraps one watch and registers itself in the measurer manager under its OperationInfo when it is
 * built. It writes a line to Trace and NLog at each state change. Pause, Resume and Stop pass down
 * to every sub measurer created through StartSubMeasurer. Only a stopped root builds the nested
 * PerformanceResult and writes it to the ".Performance" logger and, when enabled, to the
 * ".ElasticSearch" logger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using NLog;

namespace Pritatro.Common.LogUtility.PerformanceMeasurement
{
    internal class PerformanceMeasurer : IPerformanceMeasurer
    {
        public OperationInfo OperationInfo { get; }
        /// <summary>
        /// Set only when a root logs its performance, from the overall cycle time; it stays null
        /// for sub measurers and before Stop.
        /// </summary>
        public TimeSpan? OperationDuration { get; private set; }

        public IPerformanceWatch Watch { get; }
        /// <summary>
        /// Both switches are read once from AppConfigurator at construction, so later configuration
        /// changes do not affect a running measurer.
        /// </summary>
        private bool CanLogPerformance { get; }
        private bool CanLogElasticSearch { get; }

        /// <summary>
        /// Children in creation order; PerformanceResult walks this list to build the nested
        /// Workflow.
        /// </summary>
        private readonly List<PerformanceMeasurer> _subMeasurers = new List<PerformanceMeasurer>();
        private readonly object _watchLocker = new object();
        // if it's a sub measurer
        private readonly bool _isSubMeasurer;
        
        /// <summary>
        /// Volatile because Pause, Resume and StartSubMeasurer read it outside the lock. It is set
        /// once in Stop and never cleared, so a stopped measurer stays inert.
        /// </summary>
        private volatile bool _stopped;

        private readonly string _loggerName;

        private readonly IPerformanceMeasurerManager _performanceMeasurerManager;

        /// <summary>
        /// The parent only marks this measurer as a sub measurer; it is not stored, and the parent
        /// tracks its children in its own list. The watch is initialized before the "Starts" line
        /// is logged and before registration, so timing begins at construction.
        /// </summary>
        public PerformanceMeasurer(string loggerName, OperationInfo operationInfo, IPerformanceWatch watch,
            IPerformanceMeasurerManager performanceMeasurerManager, IPerformanceMeasurer parent = null)
        {
            CanLogPerformance = AppConfigurator.Instance.PerformanceMeasurerEnabled;
            Watch = CanLogPerformance ? watch : PerformanceWatch.NullWatch; // do not init the watch when logging is off
            CanLogElasticSearch = AppConfigurator.Instance.ElasticSearchLoggingEnabled;
            Watch.Init();

            _loggerName = loggerName;
            OperationInfo = operationInfo;
            _isSubMeasurer = parent != null;
            _performanceMeasurerManager = performanceMeasurerManager;
            LogOperation("Starts");

            // With PerformanceMeasurerManager this is a TryAdd, so an entry already held for an
            // equal OperationInfo stays and this measurer is not registered.
            _performanceMeasurerManager.Add(OperationInfo, this);
        }

        /// <summary>
        /// Ignored once stopped. The watch restarts under the lock, then each child resumes. With
        /// PerformanceWatch, resuming a watch that is already running does nothing.
        /// </summary>
        public void Resume()
        {
            if (_stopped)
            {
                return;
            }

            lock (_watchLocker)
            {
                Watch.Start();
            }

            foreach (var subMeasurer in _subMeasurers)
            {
                subMeasurer.Resume();
            }

            LogOperation("Resumes");
        }

        /// <summary>
        /// Also ignored once stopped. With PerformanceWatch, pausing takes a closing snapshot that
        /// ends a step, and pausing an already paused watch returns false and changes nothing.
        /// Children are paused after the parent.
        /// </summary>
        public void Pause()
        {
            if (_stopped)
            {
                return;
            }

            lock (_watchLocker)
            {
                Watch.Stop();
            }

            foreach (var subMeasurer in _subMeasurers)
            {
                subMeasurer.Pause();
            }

            LogOperation("Pauses");
        }

        public void Stop()
        {
            // Checking and setting _stopped inside the lock lets only the first of several
            // concurrent Stop calls continue; later calls return at once.
            lock (_watchLocker)
            {
                if (_stopped)
                {
                    return;
                }

                // Watch.Stop returns false when the watch was already paused. A paused measurer
                // finishes all the same.
                Watch.Stop();
                _stopped = true;
            }

            // Children are stopped before this measurer logs or unregisters, so every step in the
            // tree is closed when the root reads it.
            foreach (var subMeasurer in _subMeasurers)
            {
                subMeasurer.Stop();
            }

            LogOperation("Stops");
            _performanceMeasurerManager.Remove(OperationInfo);

            // Sub measurers end here; their data reaches the log only as Workflow entries in the
            // root's result.
            if (_isSubMeasurer)
            {
                return;
            }

            // log performance data for root measurer
            LogPerformance();
        }

        private void LogOperation(string operationDetails)
        {
            // Stamp name "Load" with details "Starts" gives "Load Starts", written to Trace and at
            // Info level to the measurer's logger.
            var str = $"{OperationInfo.StampName} {operationDetails}";
            System.Diagnostics.Trace.WriteLine(str);
            var logger = NLog.LogManager.GetLogger(_loggerName);
            logger.Info(str);
        }

        public IPerformanceMeasurer StartSubMeasurer(OperationInfo operation)
        {
            return StartSubMeasurer<IPerformanceMeasurer>(operation, LogUtilityContainer.ResolvePerformanceMeasurer);
        }

        public IPerformanceMeasurer StartSubMeasurer(string operationName)
        {
            return StartSubMeasurer(new OperationInfo(operationName, null));
        }

        public IAutomaticPerformanceMeasurer StartAutomaticSubMeasurer(OperationInfo operation)
        {
            return StartSubMeasurer<IAutomaticPerformanceMeasurer>(operation, LogUtilityContainer.ResolveAutomaticPerformanceMeasurer);
        }

        public IAutomaticPerformanceMeasurer StartAutomaticSubMeasurer(string operationName)
        {
            return StartAutomaticSubMeasurer(new OperationInfo(operationName, null));
        }

        /// <summary>
        /// Returns null once this measurer is stopped. Otherwise the child gets the parent's logger
        /// name and this measurer as its parent, and joins the list that the cascading calls walk.
        /// </summary>
        private T StartSubMeasurer<T>(OperationInfo operation, Func<string, OperationInfo, IPerformanceMeasurer, T> resolver) where T : class
        {
            // no op when stopped
            if (_stopped)
            {
                return null;
            }

            // create sub measurer
            var subMeasurer = resolver(_loggerName, operation, this);
            _subMeasurers.Add(subMeasurer as PerformanceMeasurer);
            return subMeasurer;
        }

        private void LogPerformance()
        {
            try
            {
                // Building the result reads the whole tree, including the children's watches.
                var result = new PerformanceResult(this);
                OperationDuration = result.PerformanceState?.OverallState?.CycleTime; // set duration
                if (CanLogPerformance)
                {
                    var perfLogger = NLog.LogManager.GetLogger(_loggerName + ".Performance");
                    perfLogger.Info("{Performance Results}", result);
                }

                if (CanLogElasticSearch)
                {
                    // The serialized members are parsed back into a dictionary so that each
                    // top-level field becomes its own event property; the entries of the three
                    // dictionaries follow. Property names must not repeat, because Add throws on a
                    // key that is already present.
                    var logObj = new PerformanceLogElasticSearch(this);
                    var jsonString = LoggerUtil.GetJsonElasticSearchData(logObj, logObj.GetType());
                    var logMessage = new LogEventInfo(LogLevel.Info, _loggerName + ".ElasticSearch", jsonString);
                    foreach (var item in JObject.Parse(jsonString).ToObject<Dictionary<object, object>>())
                    {
                        logMessage.Properties.Add(item);
                    }

                    AddPropertiesToLog(logMessage, logObj.SystemStateDetails);
                    AddPropertiesToLog(logMessage, logObj.OverallPerformanceDetails);
                    // log parameters
                    AddPropertiesToLog(logMessage, logObj.Parameters);
                    var logger = NLog.LogManager.GetLogger(_loggerName + ".ElasticSearch");
                    logger.Log(logMessage);
                }
            }
            catch (Exception exp)
            {
                // Any exception while building or writing either log, including one from the WMI
                // query or a repeated property key, is logged as an error instead of being thrown
                // out of Stop.
                NLog.LogManager.GetLogger(_loggerName).Error(exp);
            }
        }

        private static void AddPropertiesToLog(LogEventInfo logmessage, IDictionary<string, string> properties)
        {
            // Copies each pair into the event's properties, with key and value boxed to object to
            // match the event's property dictionary.
            properties.ToDictionary(pair => (object)pair.Key, pair => (object)pair.Value)
                .ToList()
                .ForEach(logmessage.Properties.Add);
        }

        /// <summary>
        /// Serializable view of one measurer and, recursively, its children. Operation describes
        /// what ran, PerformanceState holds the watch data, and Workflow holds one nested result
        /// per sub measurer.
        /// </summary>
        [DataContract]
        public class PerformanceResult
        {
            [DataMember] public OperationResult Operation { get; set; }
            [DataMember] public PerformanceStateResult PerformanceState { get; set; }
            [DataMember] public List<PerformanceResult> Workflow { get; set; }

            public PerformanceResult(PerformanceMeasurer measurer)
            {
                Operation = new OperationResult(measurer.OperationInfo);
                PerformanceState = new PerformanceStateResult(measurer);

                // Workflow stays null, not an empty list, for a measurer with no children.
                if (measurer._subMeasurers.Any())
                {
                    Workflow = new List<PerformanceResult>();
                    measurer._subMeasurers.ForEach(m => { Workflow.Add(new PerformanceResult(m)); });
                }
            }

            /// <summary>
            /// Gives the JSON form only when cloud logging is enabled and an empty string
            /// otherwise.
            /// </summary>
            public override string ToString()
            {
                if (AppConfigurator.Instance.CloudLoggingEnabled)
                {
                    return JsonConvert.SerializeObject(this, new KeyValuePairConverter());
                }
                else
                {
                    return string.Empty;
                }
            }

            [DataContract]
            public class OperationResult
            {
                [DataMember] public string OperationType { get; set; }
                [DataMember] public string Command { get; set; }
                [DataMember] public Dictionary<string, string> Context { get; set; }

                public OperationResult(OperationInfo operation)
                {
                    OperationType = operation.OperationType;
                    Command = operation.StampName;
                    // Context is a new dictionary filled from the parameters, built only when
                    // there are any; an empty parameter set leaves it null.
                    if (operation.Parameters.ParaList.Any())
                    {
                        Context = new Dictionary<string, string>(operation.Parameters.ParaList);
                    }
                }
            }

            [DataContract]
            public class PerformanceStateResult
            {
                [DataMember] public string Duration { get; set; }
                [DataMember] public SystemState SystemState { get; set; }
                [DataMember] public PerformanceDetails OverallState { get; set; }

                [DataMember]
                public List<PerformanceDetails> Steps { get; set; } = new List<PerformanceDetails>();

                /// <summary>
                /// Reads the watch after it has stopped, so Steps holds one entry for each run
                /// interval whose start and stop snapshots were both taken.
                /// </summary>
                public PerformanceStateResult(PerformanceMeasurer measurer)
                {
                    Duration = measurer.Watch.Duration;
                    SystemState = measurer.Watch.SystemState;
                    OverallState = measurer.Watch.OverallState;
                    measurer.Watch.Steps.ForEach(s => { Steps.Add(s); });
                }
            }
        }
    }
}
