/*
 * Checks what the file appender writes and where it writes it. It covers exception formatting,
 * name suffixes that split entries into side files, relative and rooted file names, and roll-over
 * with pruning of old backups. The Appender helper builds the XML for one file appender, and each
 * body feeds that XML to Isolated.UseLoggerConfig before it logs.
 */
using System;
using System.IO;
using System.Linq;
using Pritatro.Common.CustomException;
using Pritatro.Common.LogUtility;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class FileOutputTests
    {
        /// <summary>
        /// Passing parameters replaces the whole default string, so a caller who changes one of
        /// MaxSize or MaxBackup must supply the other as well.
        /// </summary>
        private static string Appender(string name, string fileName, string parameters = "<param name='MaxSize' value='1'/><param name='MaxBackup' value='3'/>")
        {
            return $"<appender name='{name}' type='Pritatro.Common.LogUtility.FileAppender'><param name='FileName' value='{fileName}'/>{parameters}</appender>";
        }

        [Fact]
        public void ExceptionFormsCarryTheirDetails() => Isolated.Run(ExceptionFormsBody);

        private static void ExceptionFormsBody()
        {
            Isolated.UseLoggerConfig("Debug", Appender("file", "app.log") + "<logger name='App'><appender-ref ref='file'/></logger>");
            ILog log = LogManager.GetLogger("App");
            Isolated.OpenLogFile(log);

            // The inner exception must be written under an <<InnerException>> marker with its own
            // <Message> line.
            log.Debug(new InvalidOperationException("outer", new ArgumentException("inner")));
            log.Warn(new TimeoutException("slow"), "warn caption", "warn message");
            // The CommonException's error code is written as <ErrorID> using the enum member name.
            log.Error(new CommonException(CommonErrorCode.MessageQueueAccessExceptionErrorCode, "pipe down"), "error caption");

            string file = Isolated.ReadDated("app.log");
            Assert.Contains("<Exception>: System.InvalidOperationException", file);
            Assert.Contains("<<InnerException>>", file);
            Assert.Contains("<Message>: inner", file);
            Assert.Contains("[Warn] [App]" + Environment.NewLine + "warn caption" + Environment.NewLine + "warn message", file);
            Assert.Contains("<Message>: slow", file);
            Assert.Contains("error caption", file);
            Assert.Contains("<ErrorID>: MessageQueueAccessExceptionErrorCode", file);
        }

        [Fact]
        public void SuffixesAndFolderPartsPlaceTheFile() => Isolated.Run(FilePlacementBody);

        private static void FilePlacementBody()
        {
            // A rooted FileName is used as given, a relative path with folders lands under
            // Isolated.Folder, and a bare name goes to the dated folder read by ReadDated.
            string rooted = Path.Combine(Isolated.Folder, "rooted", "fixed.log");
            Isolated.UseLoggerConfig("Debug",
                Appender("dated", "app.log") + Appender("relative", Path.Combine("sub", "rel.log")) + Appender("rooted", rooted) +
                "<logger name='Dated'><appender-ref ref='dated'/></logger><logger name='Relative'><appender-ref ref='relative'/></logger>" +
                "<logger name='Rooted'><appender-ref ref='rooted'/></logger>");

            foreach (string name in new[] { "Dated", "Relative", "Rooted" })
            {
                // Each named logger's file is opened before its first write.
                Isolated.OpenLogFile(LogManager.GetLogger(name));
                LogManager.GetLogger(name).Warn("placed by " + name);
            }

            ILog log = LogManager.GetLogger("Dated");
            for (int i = 0; i < 2; i++)
            {
                // The first argument sets a file suffix: "err.x" with FileName app.log gives
                // app.errx.log, with the dot dropped and the suffix placed before the extension.
                log.Error("err.x", new InvalidOperationException("suffixed"), "suffix caption");
                // The "ops" suffix gives app.ops.log, and the message is formatted with its
                // arguments, so "user {0}" with "admin" becomes "user admin".
                log.UserOperationEx("ops", "user {0}", "admin");
            }

            Assert.Contains("placed by Dated", Isolated.ReadDated("app.log"));
            Assert.Contains("placed by Relative", File.ReadAllText(Path.Combine(Isolated.Folder, "sub", "rel.log")));
            Assert.Contains("placed by Rooted", File.ReadAllText(rooted));
            Assert.Contains("suffix caption", Isolated.ReadDated("app.errx.log"));
            Assert.Contains("user admin", Isolated.ReadDated("app.ops.log"));
            // Suffixed entries go only to their side file, never to the base file.
            Assert.DoesNotContain("suffix caption", Isolated.ReadDated("app.log"));
        }

        [Fact]
        public void FileRollsOverAtMaxSizeAndOldBackupsArePruned() => Isolated.Run(RollOverBody);

        private static void RollOverBody()
        {
            // MaxSize 0 rolls the file after every write; MaxBackup 2 keeps three files
            Isolated.UseLoggerConfig("Debug",
                Appender("file", "roll.log", "<param name='MaxSize' value='0'/><param name='MaxBackup' value='2'/>") +
                "<logger name='App'><appender-ref ref='file'/></logger>");
            ILog log = LogManager.GetLogger("App");

            // With MaxSize 0, every one of these ten writes is followed by a roll.
            for (int i = 1; i <= 10; i++)
            {
                log.Error("entry " + i);
            }

            string folder = LoggerUtil.GetCurrentLogFolderPath(Isolated.Folder);
            string[] files = Directory.GetFiles(folder, "roll.log*");
            Assert.Equal(3, files.Length);
            // The first backup has been pruned, and the int.Parse below needs every match to carry
            // a numeric extension, so no plain roll.log is left either.
            Assert.DoesNotContain(Path.Combine(folder, "roll.log.1"), files);
            // The files are sorted by their numeric extension rather than as text, so .10 comes
            // after .9 and the last one is the newest.
            string newest = files.OrderBy(f => int.Parse(Path.GetExtension(f).Substring(1))).Last();
            Assert.Contains("entry 10", File.ReadAllText(newest));
        }
    }
}
