using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BelreNia.DMCore.LUDP;
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.QualityStats;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class EventReportingTests
    {
        [Fact]
        public void EventIsRecordedWithItsNameDataCategoryAndPriority()
        {
            // The returned events are dropped; this call only clears what earlier tests left, so
            // the later call returns just this event.
            TestEnvironment.TakeQualityStatsEvents();
            LUDPEventAgent.GetInstance().LogEventWaited("Battery", new Dictionary<string, string> { { "level", "80" } }, "Hardware", "Power", EventPriority.EventPriority_Critical);

            QualityStatsEvent recorded = TestEnvironment.TakeQualityStatsEvents().Single();
            Assert.Equal("Battery|Hardware|Power|EventPriority_Critical|80", string.Join("|", recorded.Name, recorded.Category, recorded.SubCategory, recorded.Priority, recorded.Data["level"]));
        }

        [Fact]
        public void DebugAndErrorEventsFollowTheConfig()
        {
            TestEnvironment.UseConfig("DebugLevel=1", "ErrorLoggingEnabled=true");
            TestEnvironment.TakeQualityStatsEvents();
            var debug = new DebugLoggingAgent("EventTests");
            // With DebugLevel=1 the Low call is expected to send an event and the High call none,
            // so together with the enabled error exactly two events arrive, the debug one first.
            debug.LogDebug(DebugLoggingAgent.Level.Low, 5);
            debug.LogDebug(DebugLoggingAgent.Level.High, "too detailed");
            new ErrorReportingAgent("EventTests").LogError(42);

            List<QualityStatsEvent> sent = TestEnvironment.TakeQualityStatsEvents();
            Assert.Equal(new[] { "Debug:EventTests:5", "Error:EventTests:42" },
                sent.Select(e => e.Name + ":" + (e.Data.ContainsKey("DebugModule") ? e.Data["DebugModule"] + ":" + e.Data["DebugValue"] : e.Data["ErrorModule"] + ":" + e.Data["ErrorValue"])));
            Assert.All(sent, e => Assert.Equal("Software/Status", e.Category + "/" + e.SubCategory));

            TestEnvironment.UseConfig("ErrorLoggingEnabled=false");
            // With error logging off this LogError sends nothing, and a module name of only
            // whitespace makes the constructor throw, so the take below must be empty.
            new ErrorReportingAgent("EventTests").LogError(42);
            Assert.Throws<ArgumentException>(() => new ErrorReportingAgent(" "));
            Assert.Empty(TestEnvironment.TakeQualityStatsEvents());
        }

        [Fact]
        public void RegionalReportingSendsDeviceAndEventJsonThroughTheSdk()
        {
            TestEnvironment.UseConfig("ReportDataToChina=true");
            // Mono reads the region once per domain, so the regional agent runs in its own domain.
            AppDomain domain = AppDomain.CreateDomain("CN", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(SendRegionalEvent);
                // SendRegionalEvent stores its captured log in the child domain's data slot, which
                // is read here before the domain is unloaded.
                string log = (string)domain.GetData("log");
                // device_info is matched lazily up to the first closing brace, which fits a flat
                // object of strings, while events is matched greedily to the last brace because
                // its e_data holds a nested object.
                Match call = Regex.Match(log, @"LUDP trackEvent2 category=Software action=Usage label=Tablet value=0 device_info=(\{.*?\}) events=(\{.*\})");
                Assert.True(call.Success, log);
                Assert.Equal("CN", TestEnvironment.ReadJson<Dictionary<string, string>>(call.Groups[1].Value)["d_geo"]);
                string events = call.Groups[2].Value;
                Assert.Contains("\"e_name\":\"Tablet\"", events);
                // The EventCount entry of the logged data is expected as e_cnt, while mode stays
                // inside e_data.
                Assert.Contains("\"e_cnt\":\"3\"", events);
                Assert.Contains("\"e_data\":{\"mode\":\"tent\"}", events);
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Runs inside the child domain, which is why DoCallBack is given a static method. It sets
        /// zh-CN for the current thread and as the default for new threads, captures Trace output
        /// in a StringWriter, logs one event and flushes the trace before storing the text as log.
        /// </summary>
        private static void SendRegionalEvent()
        {
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("zh-CN");
            Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            var log = new StringWriter();
            Trace.Listeners.Add(new TextWriterTraceListener(log));
            new LUDPEventAgent().LogEventWaited("Tablet", new Dictionary<string, string> { { "EventCount", "3" }, { "mode", "tent" } }, "Software", "Usage");
            Trace.Flush();
            AppDomain.CurrentDomain.SetData("log", log.ToString());
        }
    }
}
