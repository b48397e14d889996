/*
 * Runs the libraries end to end in one process. It logs four entries through the logger named
 * Application, times a simulated settings read with a measurer, then starts a pipe server and
 * sends it one serialized PipeMessage from a client. The server's handler decodes each payload it
 * receives and prints its file path. A CommonException from the pipe client is printed with its
 * error code and logged. The finally block disconnects the server whether or not the client got
 * through.
 */
using System;
using System.Threading;
using Pritatro.Common.CustomException;
using Pritatro.Common.LogUtility;
using Pritatro.Common.LogUtility.PerformanceMeasurement;
using Pritatro.Common.NamedPipes;

namespace Pritatro.Common.Example
{
    /// <summary>
    /// What a caller of both libraries writes: a logger from LoggerConfig.xml, one measured
    /// operation, and one PipeMessage from a client to a server.
    /// </summary>
    internal static class Program
    {
        private const string PipeName = "PritatroCommonExample";

        private static void Main()
        {
            ILog log = LogManager.GetLogger("Application");
            log.Debug("Example started", "Configuration: " + LogManager.ConfigFilePath);
            log.Warn("Disk space is low", "Free: 10%");
            log.UserOperation("User {0} opened {1}", "admin", "settings");
            Console.WriteLine("Log directory: " + LogManager.LogDirectory);

            IPerformanceMeasurer measurer = PerformanceMeasure.StartNew(new OperationInfo(OperationType.Read, "ReadSettings")
                .AddOrUpdateParameter(OperationInfo.CommonParameters.FilePath, "settings.xml"));
            Thread.Sleep(200);
            measurer.Stop();
            Console.WriteLine("ReadSettings took " + measurer.OperationDuration);

            var server = new NamedPipeServer(PipeName, "Pritatro Example");
            server.MessageReceived += (sender, e) =>
                Console.WriteLine("Server received: " + Serializers.DeserializeMessage(e.Message).FilePath);
            try
            {
                using (var client = new NamedPipeClient(PipeName))
                {
                    client.SendMessage(Serializers.SerializeMessage(new PipeMessage("tool.exe", "--run", "1234", "tool")));
                    // The sleep gives the server time to receive and print the message before the
                    // using block disposes the client.
                    Thread.Sleep(500);
                }
            }
            catch (CommonException ex)
            {
                Console.WriteLine("Pipe client: " + ex.ErrorId + ": " + ex.Message);
                log.Error(ex, "The pipe could not be reached");
            }
            finally
            {
                server.Disconnect();
            }
        }
    }
}
