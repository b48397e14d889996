/*
 * Checks PerformanceMeasure's registry of running measurers and what the measurers log, using NLog
 * memory targets. Entries from loggers ending in .Performance go to results and stop there; all
 * other entries go to steps. Each body runs in a fresh domain with CloudLogging on and
 * PerformanceMeasurer on or off. Measurers are found by an operation equal in type and command and
 * are removed when stopped. They write their step entries whether or not measuring is on, while
 * the result JSON appears only when it is on.
 */
using System;
using System.Configuration;
using System.Threading;
using Pritatro.Common.Communication.CommonUtil;
using Pritatro.Common.LogUtility.PerformanceMeasurement;
using Xunit;

namespace Pritatro.Common.Tests.LogUtility
{
    public class PerformanceMeasureTests
    {
        private const string Settings = "PerformanceMeasurer=true";

        private const string CloudLogging = "CloudLogging=true";

        private static void UseMemoryTargets()
        {
            // final='true' keeps result entries out of steps, so the text of each target can be
            // checked on its own.
            Isolated.UseNLogConfig(
                "<targets><target xsi:type='Memory' name='results' layout='${logger}|${message}'/><target xsi:type='Memory' name='steps' layout='${logger}|${message}'/></targets>" +
                "<rules><logger name='*.Performance' writeTo='results' final='true'/><logger name='*' writeTo='steps'/></rules>");
        }

        [Fact]
        public void RootMeasurerLogsItsResultWithSubMeasurersAndParameters()
        {
            Isolated.Run(MeasureBody, Settings, CloudLogging);
            // The same body with measuring off: the steps are still logged, but the duration stays
            // zero and no result is written.
            Isolated.Run(MeasureBody, "PerformanceMeasurer=false", CloudLogging);
        }

        private static void MeasureBody()
        {
            bool measuring = bool.Parse(ConfigurationManager.AppSettings["PerformanceMeasurer"]);
            UseMemoryTargets();
            var operation = new OperationInfo(OperationType.Read, "ReadCodeplug")
                .AddDeviceInfoToParameters(new DeviceInfo { SerialNumber = "SN1", ModelNumber = "M1", TanapaNumber = "T1", CodeplugVersion = "R2" })
                .Success("read", "done")
                .Fail(new InvalidOperationException("lost"));

            IPerformanceMeasurer measurer = PerformanceMeasure.StartNew(operation);
            measurer.StartSubMeasurer("Decode");
            Thread.Sleep(60);

            // A new OperationInfo with the same type and command finds the running measurer, so
            // the lookup compares values, not references.
            Assert.True(PerformanceMeasure.TryGet(new OperationInfo(OperationType.Read, "ReadCodeplug"), out var found));
            Assert.Same(measurer, found);
            measurer.Stop();

            Assert.False(PerformanceMeasure.TryGet(operation, out _));
            // Stopping the root also stops its sub-measurer. Neither is registered afterwards, and
            // no new sub-measurer can be started.
            Assert.False(PerformanceMeasure.TryGet(new OperationInfo("Decode"), out _));
            Assert.Null(measurer.StartSubMeasurer("late"));
            Assert.Contains("Tests|ReadCodeplug Starts", Isolated.Memory("steps"));
            Assert.Contains("Tests|Decode Stops", Isolated.Memory("steps"));
            string result = Isolated.Memory("results");
            if (!measuring)
            {
                Assert.Equal(TimeSpan.Zero, measurer.OperationDuration);
                Assert.Empty(result);
                return;
            }

            // The sleep was 60 ms; checking for 50 leaves room for timer resolution.
            Assert.True(measurer.OperationDuration >= TimeSpan.FromMilliseconds(50));
            Assert.StartsWith("Tests.Performance|{\"Operation\":{\"OperationType\":\"Read\",\"Command\":\"ReadCodeplug\"", result);
            // Device info is flattened into parameters, and the model and Tanapa numbers are
            // joined as M1_T1. Because Fail came after Success, IS SUCCESSFUL is False and the
            // exception's message is kept.
            Assert.Contains("\"SERIAL NUMBER\":\"SN1\",\"MODEL NUMBER\":\"M1_T1\",\"CODEPLUG VERSION\":\"R2\",\"IS SUCCESSFUL\":\"False\"", result);
            Assert.Contains("\"ERROR MESSAGE\":\"lost\"", result);
            Assert.Contains("\"Workflow\":[{\"Operation\":{\"OperationType\":\"Decode\",\"Command\":\"Decode\"", result);
        }

        [Fact]
        public void PausedMeasurerStopsLikeAnyOther() => Isolated.Run(PausedBody, Settings, CloudLogging);

        private static void PausedBody()
        {
            UseMemoryTargets();
            var operation = new OperationInfo(OperationType.Write);
            IPerformanceMeasurer measurer = PerformanceMeasure.StartNew(operation);
            measurer.StartSubMeasurer("Flash");
            measurer.Pause();
            measurer.Resume();
            // Stop is called while the measurer is paused, and the result is still written, as it
            // is for a running measurer.
            measurer.Pause();

            measurer.Stop();

            Assert.False(PerformanceMeasure.TryGet(operation, out _));
            Assert.NotNull(measurer.OperationDuration);
            Assert.Contains("Tests|Write Pauses", Isolated.Memory("steps"));
            Assert.Contains("Tests|Flash Resumes", Isolated.Memory("steps"));
            Assert.Contains("Tests|Flash Stops", Isolated.Memory("steps"));
            Assert.Contains("Tests|Write Stops", Isolated.Memory("steps"));
            Assert.Contains("\"Command\":\"Write\"", Isolated.Memory("results"));
        }

        [Fact]
        public void AutomaticMeasurerStopsOnDisposeAndANewOneStopsTheRunningOne() => Isolated.Run(AutomaticBody, Settings, CloudLogging);

        private static void AutomaticBody()
        {
            UseMemoryTargets();
            var operation = new OperationInfo(OperationType.Report, "Print");
            IAutomaticPerformanceMeasurer measurer;
            using (measurer = PerformanceMeasure.StartNewAutomatic(operation))
            {
                Assert.True(PerformanceMeasure.TryGet(operation, out _));
            }

            Assert.False(PerformanceMeasure.TryGet(operation, out _));
            Assert.NotNull(measurer.OperationDuration);

            IPerformanceMeasurer first = PerformanceMeasure.StartNew(operation);
            // Starting a second measurer for an equal operation stops the first one, which then
            // has a duration, and registers the second in its place.
            IPerformanceMeasurer second = PerformanceMeasure.StartNew(operation);
            Assert.NotNull(first.OperationDuration);
            Assert.Null(second.OperationDuration);
            Assert.True(PerformanceMeasure.TryGet(operation, out var running));
            Assert.Same(second, running);
        }
    }
}
