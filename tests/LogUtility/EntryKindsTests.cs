/*
 * Checks how entry kinds reach a file appender. User operations are formatted and filtered at
 * Debug level. Event entries carry their own level, and any other level is turned into EventInfo.
 * Performance entries appear only when the PerformanceMeasurer app setting is true. Each body runs
 * in a fresh domain through Isolated.Run, writes a logger config with one file appender for the
 * App logger, and reads back today's app.log.
 */
using System;
using System.Configuration;
using Pritatro.Common.LogUtility;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class EntryKindsTests
    {
        /// <summary>
        /// Rewriting the config changes the level of the App logger. The first entry after that
        /// opens the file, so the entries that follow are kept.
        /// </summary>
        private static ILog UseLogger(string level)
        {
            Isolated.UseLoggerConfig(level,
                "<appender name='file' type='Pritatro.Common.LogUtility.FileAppender'><param name='FileName' value='app.log'/><param name='MaxSize' value='1'/></appender>" +
                "<logger name='App'><appender-ref ref='file'/></logger>");
            ILog log = LogManager.GetLogger("App");
            Isolated.OpenLogFile(log);
            return log;
        }

        [Fact]
        public void UserOperationsAreFormattedAndFilteredAsDebug() => Isolated.Run(UserOperationBody);

        private static void UserOperationBody()
        {
            ILog log = UseLogger("Debug");

            log.UserOperation("User {0} opened {1}", "admin", "settings");
            // With no arguments the text is written as it is, so braces are not read as format
            // placeholders.
            log.UserOperation("plain {text}");

            string file = Isolated.ReadDated("app.log");
            Assert.Contains("[UserOperation] [App]" + Environment.NewLine + "User admin opened settings", file);
            Assert.Contains("plain {text}", file);

            // Under a Warn level the user operation is filtered out, as a Debug-level entry would
            // be.
            ILog warnOnly = UseLogger("Warn");
            warnOnly.UserOperation("hidden operation");
            Assert.DoesNotContain("hidden operation", Isolated.ReadDated("app.log"));
        }

        [Fact]
        public void EventEntriesCarryTheirLevelAndNonEventLevelsBecomeEventInfo() => Isolated.Run(EventBody);

        private static void EventBody()
        {
            ILog log = UseLogger("EventInfo");

            log.EventInfo("info event");
            log.EventWarning("warning event");
            log.EventError("error event");
            // Debug is not an event level, so this entry is written as EventInfo with an
            // <EventInfo> prefix, as the assertion below expects.
            log.WriteEventEntry("written as debug", LoggingLevel.Debug);
            log.WriteEventEntry(new InvalidOperationException("event failure"), LoggingLevel.EventWarning);

            string file = Isolated.ReadDated("app.log");
            Assert.Contains("[EventInfo] [App]" + Environment.NewLine + "info event", file);
            Assert.Contains("[EventWarning] [App]" + Environment.NewLine + "warning event", file);
            Assert.Contains("[EventError] [App]" + Environment.NewLine + "error event", file);
            Assert.Contains("[EventInfo] [App]" + Environment.NewLine + "<EventInfo> written as debug", file);
            Assert.Contains("[EventWarning] [App]" + Environment.NewLine + "<EventWarning> ", file);
            Assert.Contains("<Message>: event failure", file);
        }

        [Fact]
        public void PerformanceEntriesAreWrittenOnlyWhileMeasuringIsOn()
        {
            Isolated.Run(PerformanceBody, "PerformanceMeasurer=true");
            // The same body runs once with measuring on and once with it off. Each assertion
            // compares against the setting, so the one body checks both cases.
            Isolated.Run(PerformanceBody, "PerformanceMeasurer=false");
        }

        private static void PerformanceBody()
        {
            bool measuring = bool.Parse(ConfigurationManager.AppSettings["PerformanceMeasurer"]);
            ILog log = UseLogger("Performance");

            log.SetTimeStampLabel("load");
            log.PerformanceEx(string.Empty, "load", "loaded {0} items", 3);
            log.Performance("load", "plain");

            string file = Isolated.ReadDated("app.log");
            Assert.Equal(measuring, log.CanLogPerformance());
            Assert.Equal(measuring, file.Contains("[Performance] In Method[EntryKindsTests.PerformanceBody] StampName[load] TimeSpan["));
            Assert.Equal(measuring, file.Contains("loaded 3 items"));
            Assert.Equal(measuring, file.Contains("In Method[LogImpl.Performance] StampName[load]"));
        }
    }
}
