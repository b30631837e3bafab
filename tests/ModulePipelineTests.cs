/*
 * Runs a sample metric module through its collect schedule and one processing pass. It then checks
 * the events that reach the quality-stats output file, the removal of the processing file and the
 * recorded transmit date. SampleModule turns each line of its processing file into one usage
 * event. A second pass on the same day must send nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Xunit;

namespace DMCore.Tests
{
    /// <summary>
    /// A metric module as the plug-in writes one: each record "k=v;k2=v2" becomes one event, and a
    /// record without a category ("-") becomes an event without one.
    /// </summary>
    public class SampleModule : ModuleBase
    {
        public SampleModule() : base("SampleModule")
        {
            // Both files sit in the base class's user settings folder. ReportActivityData reads
            // only the processing file, and it does so only after RenameIntermediateDataFile has
            // succeeded.
            intermediateDataFile = Path.Combine(userSetttingsFolder, "SampleModule.txt");
            processingDataFile = Path.Combine(userSetttingsFolder, "SampleModule.processing.txt");
        }

        public string ProcessingFile
        {
            get { return processingDataFile; }
        }

        protected override bool ReportActivityData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null)
        {
            // When the rename fails, no events are added and the pass reports failure.
            if (!RenameIntermediateDataFile())
            {
                return false;
            }
            foreach (string line in File.ReadAllLines(processingDataFile))
            {
                // Each ';'-separated part becomes one key and value, so "app=editor;minutes=5"
                // yields app=editor and minutes=5.
                var data = line.Split(';').Select(p => p.Split('=')).ToDictionary(p => p[0], p => p[1]);
                // A record with a "-" key, such as "-=none", gets a null category; the test
                // expects only editor and browser to arrive, so such events are not sent.
                string category = data.ContainsKey("-") ? null : "Software";
                metricsData.Events.Add(new DeviceMetricsEvent(category, "Usage", "SampleModule", data));
            }
            return true;
        }
    }

    [Collection("DMCore")]
    public class ModulePipelineTests
    {
        [Fact]
        public async System.Threading.Tasks.Task ModuleSendsItsRecordsOnceADayAndCollectsOnSchedule()
        {
            TestEnvironment.UseConfig("ReportUsageStatistics=true");
            TestEnvironment.TakeQualityStatsEvents();
            var module = new SampleModule();
            var settings = DMCoreProcessor.Instance.SettingsAgent;

            // A module that has never collected is due; after SetLastCollectDate it is not,
            // because the config gives a 12-hour collect frequency.
            Assert.True(module.IsItTimeToRunCollectModule());
            module.SetLastCollectDate();
            Assert.False(module.IsItTimeToRunCollectModule());

            module.WriteNewRecord("app=editor;minutes=5");
            module.WriteNewRecord("-=none");
            module.WriteNewRecord("app=browser;minutes=7");
            // This pass takes the three records into the processing file, turns them into events
            // and sends them.
            await module.ProcessModuleAsync();

            List<Evritra.QualityStats.QualityStatsEvent> sent = TestEnvironment.TakeQualityStatsEvents();
            Assert.Equal(new[] { "editor", "browser" }, sent.Select(e => e.Data["app"]));
            Assert.All(sent, e => Assert.Equal("SampleModule|Software|Usage|EventPriority_Critical", e.Name + "|" + e.Category + "|" + e.SubCategory + "|" + e.Priority));
            Assert.False(File.Exists(module.ProcessingFile));
            // Sending records the transmit date for this module, so it falls within the last
            // minute.
            Assert.InRange(settings.GetLastTransmitDate("SampleModule"), DateTime.Now.AddMinutes(-1), DateTime.Now);

            module.WriteNewRecord("app=player;minutes=1");
            await module.ProcessModuleAsync();
            // The config sends once a day, so a pass right after the first one sends nothing, even
            // with a new record waiting.
            Assert.Empty(TestEnvironment.TakeQualityStatsEvents());
        }
    }
}
