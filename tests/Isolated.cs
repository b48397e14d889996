using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NLog.Config;
using NLog.Targets;
using Pritatro.Common.LogUtility;
using Xunit.Sdk;

namespace Pritatro.Common.Tests
{
    /// <summary>
    /// Runs a test body in a new AppDomain with its own appSettings and its own folder under the
    /// temp directory, so the libraries' process-wide state (Configurator, LogManager,
    /// AppConfigurator, NLog) starts fresh. Bodies are static methods; they read Folder. Domains
    /// are not unloaded: Mono crashes when NLog loads in a new domain after a domain that held it
    /// was unloaded.
    /// </summary>
    internal static class Isolated
    {
        public static void Run(CrossAppDomainDelegate body, params string[] appSettings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "PritatroTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string configFile = Path.Combine(folder, "test.config");
            new XElement("configuration", new XElement("appSettings",
                appSettings.Select(s => s.Split('=')).Select(kv => new XElement("add", new XAttribute("key", kv[0]), new XAttribute("value", kv[1])))))
                .Save(configFile);

            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(folder), null, setup);
            domain.SetData("folder", folder);
            domain.SetData("body", body);
            domain.DoCallBack(RunBody);
            string failure = (string)domain.GetData("failure");
            try
            {
                Directory.Delete(folder, true);
            }
            catch (Exception)
            {
            }

            if (failure != null)
            {
                throw new XunitException(failure);
            }
        }

        /// <summary>
        /// Assertion exceptions do not cross domains, so the failure goes back as text.
        /// </summary>
        private static void RunBody()
        {
            try
            {
                ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("body"))();
            }
            catch (Exception e)
            {
                AppDomain.CurrentDomain.SetData("failure", e.ToString());
            }
        }

        public static string Folder => (string)AppDomain.CurrentDomain.GetData("folder");

        /// <summary>
        /// Writes LoggerConfig.xml into Folder, with Folder as the global directory, and points
        /// LogManager at it.
        /// </summary>
        public static void UseLoggerConfig(string level, string appendersAndLoggers)
        {
            string path = Path.Combine(Folder, "LoggerConfig.xml");
            File.WriteAllText(path, $"<configuration><global><directory>{Folder}</directory><level>{level}</level></global>{appendersAndLoggers}</configuration>");
            LogManager.ConfigFilePath = path;
        }

        /// <summary>
        /// Writes nlog.config into Folder and makes it NLog's configuration.
        /// </summary>
        public static void UseNLogConfig(string targetsAndRules)
        {
            string path = Path.Combine(Folder, "nlog.config");
            File.WriteAllText(path, "<nlog xmlns='http://www.nlog-project.org/schemas/NLog.xsd' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>" + targetsAndRules + "</nlog>");
            global::NLog.LogManager.Configuration = new XmlLoggingConfiguration(path);
        }

        /// <summary>
        /// What the memory target of that name holds, one entry a line.
        /// </summary>
        public static string Memory(string targetName)
        {
            return string.Join("\n", global::NLog.LogManager.Configuration.FindTargetByName<MemoryTarget>(targetName).Logs);
        }

        /// <summary>
        /// Under Mono the entry that creates a new log file is lost (Windows file ACL). One entry
        /// opens the file; what follows is written everywhere.
        /// </summary>
        public static void OpenLogFile(ILog log)
        {
            log.Error("open");
        }

        /// <summary>
        /// The text of a file in today's folder under Folder, or empty when it is missing.
        /// </summary>
        public static string ReadDated(string fileName)
        {
            string path = Path.Combine(LoggerUtil.GetCurrentLogFolderPath(Folder), fileName);
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }
}
