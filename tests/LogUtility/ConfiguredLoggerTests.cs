/*
 * Checks that a logger built from XML appender and logger definitions sends each entry to its
 * appenders, and that each appender filters by its own level. It also checks that names which
 * resolve to nothing fall back to a default logger and a default appender. Each body runs through
 * Isolated.Run. It first sets the global level and the definitions with Isolated.UseLoggerConfig,
 * then redirects the console and opens the log file, and only then writes and asserts.
 */
using System;
using System.IO;
using Pritatro.Common.LogUtility;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class ConfiguredLoggerTests
    {
        [Fact]
        public void LoggerFromXmlWritesToItsAppendersFilteredByLevel() => Isolated.Run(LoggerFromXmlBody);

        private static void LoggerFromXmlBody()
        {
            // The global level is Debug, but the file appender's own Level param is warn, so
            // app.log should get only the Warn entry; the console appender has no Level param and
            // receives the Debug entry too.
            Isolated.UseLoggerConfig("Debug",
                "<appender name='file' type='Pritatro.Common.LogUtility.FileAppender'>" +
                "<param name='FileName' value='app.log'/><param name='MaxSize' value='1'/><param name='MaxBackup' value='3'/><param name='Level' value='warn'/></appender>" +
                "<appender name='console' type='Pritatro.Common.LogUtility.ConsoleAppender'/>" +
                "<logger name='App'><appender-ref ref='console'/><appender-ref ref='file'/></logger>");
            var console = new StringWriter();
            // The console is redirected before any entry is written so the console text can be
            // asserted afterwards.
            Console.SetOut(console);

            ILog log = LogManager.GetLogger("App");
            Isolated.OpenLogFile(log);
            log.Debug("debug caption", "debug body");
            log.Warn("warn caption", "warn body");

            // Asking again for the same name must return the same instance, not a new logger.
            Assert.Same(log, LogManager.GetLogger("App"));
            Assert.Equal(LoggingLevel.Debug, ((LogImpl)log).Level);
            Assert.Contains("[Debug] [App]", console.ToString());
            Assert.Contains("debug caption" + Environment.NewLine + "debug body", console.ToString());
            string file = Isolated.ReadDated("app.log");
            Assert.Contains("[Warn] [App]", file);
            Assert.Contains("warn caption" + Environment.NewLine + "warn body", file);
            // The Debug entry went to the console but was dropped by the file appender's warn
            // level.
            Assert.DoesNotContain("debug caption", file);
            Assert.Contains("MachineName: [" + Environment.MachineName + "]", Isolated.ReadDated("env.log"));
            // a test domain has no entry assembly: the version is left empty, not thrown on
            Assert.Contains("AssemblyVersion: []", Isolated.ReadDated("env.log"));
        }

        [Fact]
        public void NamesThatResolveToNothingFallBackToDefaults() => Isolated.Run(FallbackBody);

        private static void FallbackBody()
        {
            // The definitions hold an unloadable type, an appender-ref to a name that is never
            // defined, and a console appender loaded by an explicit assembly file name.
            Isolated.UseLoggerConfig("Verbose",
                "<appender name='broken' type='No.Such.Appender'/>" +
                "<appender name='loaded' type='Pritatro.Common.LogUtility.ConsoleAppender' assembly='Pritatro.Common.LogUtility.dll'/>" +
                "<logger name='App'><appender-ref ref='broken'/><appender-ref ref='missing'/><appender-ref ref='loaded'/></logger>");
            var console = new StringWriter();
            Console.SetOut(console);

            // "Nobody" has no logger element, so the returned logger is the default one, named by
            // LogManager.DefaultLoggerName.
            ILog unknown = LogManager.GetLogger("Nobody");
            ILog app = LogManager.GetLogger("App");
            Isolated.OpenLogFile(unknown);
            unknown.Warn("unknown warn");
            unknown.Error("unknown error");
            app.Error("app error");

            Assert.Equal(LogManager.DefaultLoggerName, ((LogImpl)unknown).Name);
            // The default logger runs at Error, so the Warn entry below is dropped and only the
            // Error entry reaches default.log.
            Assert.Equal(LoggingLevel.Error, ((LogImpl)unknown).Level);
            // an invalid global level gives Error
            Assert.Equal(LoggingLevel.Error, ((LogImpl)app).Level);
            // The appender loaded through its assembly attribute still resolves and writes to the
            // console.
            Assert.Contains("app error", console.ToString());
            string defaultLog = Isolated.ReadDated("default.log");
            Assert.Contains("[Error] [Default Logger]" + Environment.NewLine + "unknown error", defaultLog);
            Assert.DoesNotContain("unknown warn", defaultLog);
            // the broken and the missing reference both resolve to the one default appender
            Assert.Equal(2, defaultLog.Split(new[] { "[Error] [App]" + Environment.NewLine + "app error" }, StringSplitOptions.None).Length - 1);
        }
    }
}
