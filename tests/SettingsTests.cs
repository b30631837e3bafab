/*
 * Checks that settings written by one DeviceMetricsSettingsAgent are read by a new one, and that
 * constructing an agent deletes an older settings file. It also checks that an unreadable settings
 * file is deleted and replaced by defaults.
 */
using System;
using System.IO;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsSettings;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class SettingsTests
    {
        private static readonly string SettingsFile = Path.Combine(TestEnvironment.PluginData, "DeviceMetricsSystemSettings-2.5.xml");
        private static readonly string OldSettingsFile = Path.Combine(TestEnvironment.PluginData, "DeviceMetricsSystemSettings-2.0.xml");

        [Fact]
        public void SettingsLastAcrossAgentsAndABrokenFileFallsBackToDefaults()
        {
            var errors = new ErrorReportingAgent("SettingsTests");
            // The older settings file is removed as soon as an agent is constructed.
            File.WriteAllText(OldSettingsFile, "old");
            var first = new DeviceMetricsSettingsAgent(errors);
            Assert.False(File.Exists(OldSettingsFile));
            first.SetCustomSetting("Colour", "blue");
            first.SetCXPLastTransmitDate("Module");
            first.SetCXPLastCollectDate("Module");

            var second = new DeviceMetricsSettingsAgent(errors);
            // Custom setting names match regardless of case: "Colour" is found as "colour".
            Assert.Equal("blue", second.GetCustomSetting<string>("colour"));
            Assert.InRange(second.GetLastTransmitDate("Module"), DateTime.Now.AddMinutes(-1), DateTime.Now);
            Assert.InRange(second.GetLastCollectDate("Module"), DateTime.Now.AddMinutes(-1), DateTime.Now);
            // A module that never transmitted reads as DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, second.GetLastTransmitDate("Other"));

            File.WriteAllText(SettingsFile, "<DeviceMetricsSettings><broken");
            // Malformed XML is deleted on load, and this agent starts from defaults: no custom
            // settings, an update frequency of 7 and no config date.
            var third = new DeviceMetricsSettingsAgent(errors);
            Assert.False(File.Exists(SettingsFile));
            Assert.Null(third.GetCustomSetting<string>("Colour"));
            Assert.Equal(7, third.ConfigFileUpdateFrequency);
            Assert.Equal(DateTime.MinValue, third.ConfigFileLastModifiedDate);
        }
    }
}
