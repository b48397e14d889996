/*
 * Checks that when the NLog setting is on, the file appender sends entries to the configured NLog
 * targets instead of writing local log files. It also checks that after a configuration reload,
 * rules that write to target types switched off by the settings are disabled again. Isolated.Run
 * takes appSettings pairs as key=value strings. Isolated.UseNLogConfig supplies the targets and
 * rules, and Isolated.Memory reads what a Memory target collected.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Pritatro.Common.LogUtility;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class NLogRoutingTests
    {
        /// <summary>
        /// Shared setup: one file appender named app.log, bound to logger "App" at global level
        /// Debug.
        /// </summary>
        private static ILog UseFileAppenderLogger()
        {
            Isolated.UseLoggerConfig("Debug",
                "<appender name='file' type='Pritatro.Common.LogUtility.FileAppender'><param name='FileName' value='app.log'/><param name='MaxSize' value='1'/></appender>" +
                "<logger name='App'><appender-ref ref='file'/></logger>");
            return LogManager.GetLogger("App");
        }

        [Fact]
        public void FileAppenderWritesThroughNLogWhenItIsOn()
        {
            // The body runs once with each ElasticSearchLogging value, because that value changes
            // the shape of the message.
            Isolated.Run(NLogBody, "NLog=true", "LocalLogging=true", "CloudLogging=true", "ElasticSearchLogging=false");
            Isolated.Run(NLogBody, "NLog=true", "LocalLogging=true", "CloudLogging=true", "ElasticSearchLogging=true");
        }

        private static void NLogBody()
        {
            bool elastic = bool.Parse(ConfigurationManager.AppSettings["ElasticSearchLogging"]);
            // The layout joins level, logger, message, exception and the Device and Application
            // event properties with pipes, so every field can be asserted by position.
            Isolated.UseNLogConfig(
                "<targets><target xsi:type='Memory' name='mem' layout='${level}|${logger}|${message}|${exception}|${event-properties:item=Device}|${event-properties:item=Application}'/></targets>" +
                "<rules><logger name='*' minlevel='Debug' writeTo='mem'/></rules>");
            ILog log = UseFileAppenderLogger();

            log.Warn("caption", "plain body");
            log.Error(new InvalidOperationException("broken"), "failed");
            log.Debug("record", "{\"Device\":\"R1\"}");

            string memory = Isolated.Memory("mem");
            // Caption and body are joined by a newline, and the message ends in two spaces; the
            // exception and property fields stay empty.
            Assert.Contains("Warn|App|caption" + Environment.NewLine + "plain body  ||", memory);
            Assert.Contains("Error|App|failed", memory);
            // The exception's message fills the exception field.
            Assert.Contains("|broken|", memory);
            // With ElasticSearchLogging on, the JSON body alone is the message, Device is taken
            // from it as R1 and Application reads App. With it off, caption and body form the
            // message and both properties stay empty.
            Assert.Contains(elastic ? "Debug|App|{\"Device\":\"R1\"}  |" + "|R1|App" : "Debug|App|record" + Environment.NewLine + "{\"Device\":\"R1\"}  |||", memory);
            // No local dated log folder exists, so nothing was written to local files.
            Assert.False(Directory.Exists(LoggerUtil.GetCurrentLogFolderPath(Isolated.Folder)));
        }

        [Fact]
        public void RulesOfSwitchedOffTargetTypesAreDisabledAgainAfterAConfigChange() =>
            Isolated.Run(RefreshBody, "NLog=true", "LocalLogging=false", "CloudLogging=true", "ElasticSearchLogging=false");

        private static void RefreshBody()
        {
            // {0} is the File target's path and {1} names the plain Memory target. The
            // BufferingWrapper around a second Memory target adds a third kind of rule.
            const string Targets = "<targets><target xsi:type='File' name='file' fileName='{0}'/>" +
                "<target xsi:type='BufferingWrapper' name='buffer' bufferSize='1'><target xsi:type='Memory' name='buffered'/></target>" +
                "<target xsi:type='Memory' name='{1}'/></targets>" +
                "<rules><logger name='*' writeTo='file'/><logger name='*' writeTo='buffer'/><logger name='*' writeTo='{1}'/></rules>";
            string nlogFile = Path.Combine(Isolated.Folder, "nlog-file.log");
            Isolated.UseNLogConfig(string.Format(Targets, nlogFile, "before"));
            ILog log = UseFileAppenderLogger();
            // With LocalLogging false, the entry should reach only the plain Memory target; the
            // File rule and the buffered rule receive nothing.
            log.Error("first entry");

            Assert.Contains("first entry", Isolated.Memory("before"));
            Assert.Empty(Isolated.Memory("buffered"));
            Assert.False(File.Exists(nlogFile));

            // a changed *.exe.config beside the domain's config file (not in the working
            // directory) makes AppConfigurator refresh, which reloads nlog.config and switches
            // the same target types off again
            Assert.NotEqual(Isolated.Folder, Environment.CurrentDirectory);
            // The Memory target is renamed to 'after' so that a completed reload can be detected.
            File.WriteAllText(Path.Combine(Isolated.Folder, "nlog.config"),
                File.ReadAllText(Path.Combine(Isolated.Folder, "nlog.config")).Replace("'before'", "'after'"));
            File.WriteAllText(Path.Combine(Isolated.Folder, "app.exe.config"), "<configuration/>");
            // The loop polls every 50 ms for up to ten seconds until the reloaded configuration
            // contains the 'after' target; if time runs out, the assertion below fails.
            var watch = Stopwatch.StartNew();
            while (global::NLog.LogManager.Configuration.FindTargetByName("after") == null && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(50);
            }

            // After the reload, the File and buffered rules must again stay switched off while the
            // renamed Memory target receives the entry.
            log.Error("second entry");
            Assert.Contains("second entry", Isolated.Memory("after"));
            Assert.Empty(Isolated.Memory("buffered"));
            Assert.False(File.Exists(nlogFile));
        }
    }
}
