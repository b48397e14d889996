/*
 * Checks that when an appender fails inside logging, the failure is appended to
 * cps_unknown_fatal_error.log in the temp directory. The ADONetAppender configured here throws
 * NotImplementedException, as the assertion expects.
 */
using System.IO;
using Pritatro.Common.LogUtility;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class InnerFailureTests
    {
        [Fact]
        public void FailureInsideLoggingGoesToTheTempFallbackFile() => Isolated.Run(InnerFailureBody);

        private static void InnerFailureBody()
        {
            Isolated.UseLoggerConfig("Debug",
                "<appender name='db' type='Pritatro.Common.LogUtility.ADONetAppender'/><logger name='App'><appender-ref ref='db'/></logger>");
            string fallback = Path.Combine(Path.GetTempPath(), "cps_unknown_fatal_error.log");
            // The fallback file is shared and may already exist, so only the text written after
            // its current length is read.
            long before = File.Exists(fallback) ? new FileInfo(fallback).Length : 0;

            LogManager.GetLogger("App").Error("never written");

            using (var reader = new StreamReader(fallback))
            {
                reader.BaseStream.Seek(before, SeekOrigin.Begin);
                string added = reader.ReadToEnd();
                Assert.Contains("[Error] [Inner Error]", added);
                Assert.Contains("<Exception>: System.NotImplementedException", added);
            }
        }
    }
}
