/*
 * Checks how LogManager.LogDirectory is resolved. Environment variables in the configured
 * directory are expanded and the folder is created. A relative path is taken from the library
 * assembly's folder. Setting the property writes the value into the XML file unless the target
 * folder is missing. A directory set in memory outlasts later XML files.
 */
using System;
using System.IO;
using Pritatro.Common.LogUtility;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class LogDirectoryTests
    {
        private static void UseDirectory(string directory)
        {
            string path = Path.Combine(Isolated.Folder, "LoggerConfig.xml");
            File.WriteAllText(path, $"<configuration><global><directory>{directory}</directory><level>Debug</level></global></configuration>");
            LogManager.ConfigFilePath = path;
        }

        [Fact]
        public void LogDirectoryIsReadFromXmlSetIntoItAndKeptInMemory() => Isolated.Run(LogDirectoryBody);

        private static void LogDirectoryBody()
        {
            string folder = Isolated.Folder;
            Environment.SetEnvironmentVariable("PRITATRO_TEST_LOGS", folder);
            UseDirectory(Path.Combine("%PRITATRO_TEST_LOGS%", "expanded"));
            // Example: with PRITATRO_TEST_LOGS set to the test folder,
            // %PRITATRO_TEST_LOGS%/expanded resolves to that folder joined with expanded.
            Assert.Equal(Path.Combine(folder, "expanded"), LogManager.LogDirectory);
            Assert.True(Directory.Exists(Path.Combine(folder, "expanded")));

            string relative = "PritatroTestLogs" + Guid.NewGuid().ToString("N");
            UseDirectory(relative);
            string binDir = Path.GetDirectoryName(typeof(LogManager).Assembly.Location);
            Assert.Equal(Path.Combine(binDir, relative), LogManager.LogDirectory);
            // The relative directory is created beside the library, outside the test folder, so it
            // is removed here.
            Directory.Delete(Path.Combine(binDir, relative));

            // set: written into the XML file and reloaded; a missing directory is ignored
            Directory.CreateDirectory(Path.Combine(folder, "set"));
            LogManager.LogDirectory = Path.Combine(folder, "set");
            // The missing folder is not created first, so this assignment leaves the value at set.
            LogManager.LogDirectory = Path.Combine(folder, "missing");
            Assert.Equal(Path.Combine(folder, "set"), LogManager.LogDirectory);
            Assert.Contains("<directory>" + Path.Combine(folder, "set") + "</directory>", File.ReadAllText(LogManager.ConfigFilePath));

            // in memory: the XML stays as it is and no longer decides
            Directory.CreateDirectory(Path.Combine(folder, "memory"));
            LogManager.UpdateLogDirectoryInMemory(Path.Combine(folder, "memory"));
            UseDirectory(Path.Combine(folder, "expanded"));
            Assert.Equal(Path.Combine(folder, "memory"), LogManager.LogDirectory);
        }
    }
}
