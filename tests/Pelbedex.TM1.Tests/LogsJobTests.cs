using System;
using System.Collections.Generic;
using System.Linq;
using Addin;
using Newtonsoft.Json.Linq;
using NLog;
using NLog.Config;
using Pelbedex.TM1.Pulse.Shipping;
using Xunit;

namespace Pelbedex.TM1.Tests
{
    /// <summary>Pulse logging: what the forwarder ships to the Arc stand-in, and the rules it rests on.</summary>
    [Collection("Arc server")]
    public class LogsJobTests
    {
        private readonly ArcServerFixture arc;

        public LogsJobTests(ArcServerFixture arc)
        {
            this.arc = arc;
        }

        private LogSession Session(string path, bool on = true) =>
            new LogSession { IsEnabled = on, SourceName = arc.Url + path, Client = new SliceLogClient { SliceVersion = "1.0", SessionId = "session-1", ArcUrl = arc.Url } };

        /// <summary>The events the stand-in received in any batch whose text holds the mark.</summary>
        private List<JObject> Received(string mark) =>
            arc.Records("pulse").Select(JObject.Parse).SelectMany(b => b["Events"].Cast<JObject>()).Where(e => e.ToString().Contains(mark)).ToList();

        [Fact]
        public void LogLinesReachTheArcStandInAsGzipBatchesInTheActiveWorkbookContext()
        {
            string mark = Guid.NewGuid().ToString();
            LogForwarder.Configure(Session("pulse/logs"));
            LogForwarder.ReportActiveWorkbook("Book1.xlsx", "/data/Book1.xlsx", "Sheet1");
            LogForwarder.Add("Info", "Tests", "first " + mark, null);
            LogForwarder.Add("Warn", "Tests", mark + new string('x', 10000), "boom");
            LogForwarder.SendPending();

            JObject batch = arc.Records("pulse").Select(JObject.Parse).First(b => b.ToString().Contains("first " + mark));
            Assert.Equal(SliceLogBatch.CurrentSchemaVersion, (int)batch["SchemaVersion"]);
            Assert.Equal("session-1", (string)batch["Client"]["SessionId"]);
            List<JObject> events = Received(mark);
            Assert.Equal(2, events.Count);
            Assert.All(events, e => Assert.Equal("Book1.xlsx", (string)e["Workbook"]));
            Assert.All(events, e => Assert.Equal("Sheet1", (string)e["Sheet"]));
            Assert.Equal(FieldTruncator.MessageMaxLength, ((string)events[1]["Message"]).Length);
            Assert.Equal("boom", (string)events[1]["Exception"]);
        }

        [Fact]
        public void ABatchTheServerDoesNotTakeIsKeptAndSentWithTheNext()
        {
            string mark = Guid.NewGuid().ToString();
            LogForwarder.Configure(Session("pulse/nowhere"));
            LogForwarder.Add("Info", "Tests", "kept " + mark, null);
            LogForwarder.SendPending();
            Assert.Empty(Received(mark));
            LogForwarder.Configure(Session("pulse/logs"));
            LogForwarder.SendPending();
            Assert.Single(Received(mark));
        }

        [Fact]
        public void WhileForwardingIsOffNothingIsKept()
        {
            string mark = Guid.NewGuid().ToString();
            LogForwarder.Configure(Session("pulse/logs", false));
            LogForwarder.Add("Info", "Tests", "off " + mark, null);
            LogForwarder.Configure(Session("pulse/logs"));
            LogForwarder.SendPending();
            Assert.Empty(Received(mark));
        }

        [Fact]
        public void AnOperationIsSentOnceWithItsDurationInItsOwnContextAndItsFirstError()
        {
            string mark = Guid.NewGuid().ToString();
            LogForwarder.Configure(Session("pulse/logs"));
            LogForwarder.ReportActiveWorkbook("Active.xlsx", null, "Sheet1");
            PulseReport report = LogForwarder.StartReport("refresh " + mark, new SliceLogEntry { WorkbookName = "Ops.xlsx", WorksheetName = "Data", CubeName = "Sales" }, true);
            Assert.True(LogForwarder.IsRunning("refresh " + mark));
            Assert.True(LogForwarder.ReportFailure(report, new InvalidOperationException("first"), null));
            LogForwarder.ReportFailure(report, new InvalidOperationException("second"), "second");
            LogForwarder.ReportMessage(report, 42, "done " + mark, false);
            LogForwarder.ReportMessage(report, 43, "again " + mark, false);
            Assert.False(LogForwarder.IsRunning("refresh " + mark));
            LogForwarder.Add("Info", "Tests", "after " + mark, null);
            LogForwarder.SendPending();

            JObject operation = Received(mark).Single(e => (string)e["Kind"] == SliceLogEvent.KindOperation);
            Assert.Equal(42, (long)operation["DurationMs"]);
            Assert.Equal("Ops.xlsx", (string)operation["Workbook"]);
            Assert.Equal("Sales", (string)operation["Cube"]);
            Assert.Equal("Error", (string)operation["Level"]);
            Assert.Contains("first", (string)operation["Exception"]);
            Assert.Equal("Active.xlsx", (string)Received("after " + mark).Single()["Workbook"]);
        }

        [Fact]
        public void TheLogTargetForwardsTheAddInsLinesUnderTheShortLoggerNameButNotTheRequestLines()
        {
            string mark = Guid.NewGuid().ToString();
            LogForwarder.Configure(Session("pulse/logs"));
            LoggingConfiguration saved = LogManager.Configuration;
            var config = new LoggingConfiguration();
            var target = new PulseLogTarget();
            config.AddTarget("pulse", target);
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
            Logger logger = LogManager.GetLogger("Pelbedex.Tests.Filter");
            logger.Info("request on GET /cubes " + mark);
            logger.Info("plain " + mark);
            LogManager.Configuration = saved;
            LogForwarder.SendPending();

            JObject line = Received(mark).Single();
            Assert.StartsWith("plain", (string)line["Message"]);
            Assert.Equal("Filter", (string)line["Logger"]);
        }
    }

    /// <summary>The buffer and the context chain the forwarder rests on.</summary>
    public class PulseRulesTests
    {
        private static SliceLogEvent Event(string message) => new SliceLogEvent { Message = message };

        [Fact]
        public void AFullQueueDropsTheOldestAndCountsIt()
        {
            var queue = new SliceLogQueue(3);
            foreach (string m in new[] { "a", "b", "c", "d" }) queue.Enqueue(Event(m));
            Assert.Equal(new[] { "b", "c", "d" }, queue.DequeueBatch(10).Select(e => e.Message));
            Assert.Equal(1, queue.TakeDroppedCount());
            Assert.Equal(0, queue.GetDroppedCount());
        }

        [Fact]
        public void ABatchPutBackGoesAheadInItsOrderAndWhatDoesNotFitIsCounted()
        {
            var queue = new SliceLogQueue(3);
            queue.Enqueue(Event("a"));
            queue.Enqueue(Event("b"));
            List<SliceLogEvent> batch = queue.DequeueBatch(2);
            queue.Enqueue(Event("c"));
            queue.Requeue(batch);
            Assert.Equal(new[] { "a", "b", "c" }, queue.DequeueBatch(10).Select(e => e.Message));

            queue.Enqueue(Event("x"));
            queue.Enqueue(Event("y"));
            queue.Requeue(new List<SliceLogEvent> { Event("p"), Event("q"), Event("r") });
            Assert.Equal(new[] { "r", "x", "y" }, queue.DequeueBatch(10).Select(e => e.Message));
            Assert.Equal(2, queue.GetDroppedCount());
        }

        [Fact]
        public void RetiringAnOlderContextKeepsTheNewerOneAndRetiredContextsAreSkipped()
        {
            var chain = new ConfigurationChain();
            chain.SetFallback("Fallback.xlsx", null, null);
            PulseContext first = chain.Push("First.xlsx", null, null, null);
            PulseContext second = chain.Push("Second.xlsx", null, null, null);
            chain.Retire(first);
            Assert.Same(second, chain.GetActive());
            chain.Retire(second);
            Assert.Equal("Fallback.xlsx", chain.GetActive().Workbook);
        }
    }
}
