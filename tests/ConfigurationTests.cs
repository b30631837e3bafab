/*
 * Checks that DeviceMetricsSystemConfigAgent answers the settings of a signed config file, and
 * that a file whose content was changed after signing still loads but answers only defaults.
 */
using System.Xml;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class ConfigurationTests
    {
        [Fact]
        public void SignedConfigAnswersItsSettingsAndATamperedOneLoadsEmpty()
        {
            var agent = DeviceMetricsSystemConfigAgent.Instance;
            // UseConfig takes Key=Value pairs; the two given here are the ones the first two
            // assertions read back.
            TestEnvironment.UseConfig("ReportUsageStatistics=true", "DebugLevel=2");

            Assert.True(agent.GetReportUsageStatistics());
            Assert.Equal(2, agent.GetDebugReportingLevel());
            Assert.Equal(7, agent.GetConfigFileUpdateFrequency());
            CustomSetting setting = agent.GetCustomSetting("samplemodule");
            Assert.Equal("1 day", agent.GetCXPSendFrequency(setting));
            Assert.True(setting.IsReportThisItem("SampleItem"));
            Assert.False(setting.IsReportThisItem("OffItem"));
            Assert.Equal(3, setting.ReportThisItem("Missing"));
            Assert.True(setting.DoWeReportThisMetric("ReportEventCounts"));

            XmlDocument tampered = TestEnvironment.Sign(TestEnvironment.ConfigXml("ReportUsageStatistics=true", "DebugLevel=2"));
            // DebugLevel is changed after Sign, so the saved file no longer matches what was
            // signed; LoadDeviceMetricsConfigFile is still expected to return true, yet every
            // setting then reads as unset: usage statistics false, debug level 0 and no custom
            // setting.
            tampered.SelectSingleNode("//Setting[@Key='DebugLevel']").InnerText = "1";
            tampered.Save(TestEnvironment.ConfigFile);
            Assert.True(agent.LoadDeviceMetricsConfigFile());
            Assert.False(agent.GetReportUsageStatistics());
            Assert.Equal(0, agent.GetDebugReportingLevel());
            Assert.Null(agent.GetCustomSetting("SampleModule"));
        }
    }
}
