/*
 * Checks the agents that read local machine state against files and registry values the tests
 * create. WithSharedFile puts an XML-serialized MachineInformation or AppAndTagCollection into the
 * shared CommonApplicationData folder for the length of one action, and the agents under test are
 * built inside that action. The app-usage log and USB mapping tests work in
 * TestEnvironment.PluginData under AppUsageMonitor, and the serial, USB service and policy checks
 * write registry values. One pair of debug and error agents, made once for the class, is handed to
 * the agents that take them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BelreNia.DMCore.SystemInformation;
using BelreNia.DMCore.USB;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.CoreTypes.Models.AppTagList;
using Evritra.Modern.Plugins.BelreNia.DMCore.ActiveDirectory;
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Microsoft.Win32;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class LocalInformationTests
    {
        private static readonly string SharedFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evritra", "ImController", "shared");
        /// <summary>
        /// Static, so every test of the class shares these two agents instead of building its own.
        /// </summary>
        private static readonly DebugLoggingAgent Debug = new DebugLoggingAgent("LocalInformationTests");
        private static readonly ErrorReportingAgent Errors = new ErrorReportingAgent("LocalInformationTests");

        /// <summary>
        /// Writes a file into CommonApplicationData's shared folder while the action runs.
        /// </summary>
        private static void WithSharedFile<T>(string name, T content, Action action)
        {
            string file = Path.Combine(SharedFolder, name);
            Directory.CreateDirectory(SharedFolder);
            // The writer is closed before the action runs, so the file is complete when an agent
            // reads it; the finally deletes it even when an assertion inside throws.
            using (var writer = new StreamWriter(file))
            {
                new XmlSerializer(typeof(T)).Serialize(writer, content);
            }
            try
            {
                action();
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void MachineInformationAnswersBrandBatteryAndSerial()
        {
            // No MachineInformation.xml exists here, so the test expects the fallbacks: a battery
            // is assumed and none of the brand checks is true.
            var missing = new SystemInformationAgent(Debug, Errors);
            Assert.True(missing.DoesThisMachineHaveABattery());
            Assert.False(missing.IsIdeaPad() || missing.IsThinkPad() || missing.IsConsumerDesktop());

            // A desktop of brand Evritra: no battery, a consumer desktop, not an IdeaPad, and the
            // serial taken from the file.
            WithSharedFile("MachineInformation.xml", new MachineInformation { Enclosure = EnclosureType.Desktop, Brand = BrandType.Evritra, SubBrand = "Evritra", SerialNumber = "FILESERIAL" }, () =>
            {
                var desktop = new SystemInformationAgent(Debug, Errors);
                Assert.False(desktop.DoesThisMachineHaveABattery());
                Assert.True(desktop.IsConsumerDesktop());
                Assert.False(desktop.IsIdeaPad());
                Assert.Equal("FILESERIAL", desktop.GetSerialNumber());
                // The same agent is expected to answer the registry serial once it is set, so the
                // serial is looked up at call time and the registry value wins over the file's.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\MachineInfo", "SerialNumber", "REGSERIAL");
                try
                {
                    Assert.Equal("REGSERIAL", desktop.GetSerialNumber());
                }
                finally
                {
                    Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\WOW6432Node");
                }
            });

            // Brand Ideapad with SubBrand ThinkPad: both IsIdeaPad and IsThinkPad are expected
            // true, and the laptop enclosure gives a battery.
            WithSharedFile("MachineInformation.xml", new MachineInformation { Enclosure = EnclosureType.Laptop, Brand = BrandType.Ideapad, SubBrand = "ThinkPad" }, () =>
            {
                var laptop = new SystemInformationAgent(Debug, Errors);
                Assert.True(laptop.DoesThisMachineHaveABattery());
                Assert.True(laptop.IsIdeaPad());
                Assert.True(laptop.IsThinkPad());
                Assert.False(laptop.IsConsumerDesktop());
            });
        }

        [Fact]
        public void InstalledAppsAreFoundByProcessOrDisplayName()
        {
            var catalog = new AppAndTagCollection
            {
                InstalledApps = new List<InstalledApp> { new InstalledApp { Key = "Editor.exe", DisplayName = "Text Editor" }, new InstalledApp { Key = "player.exe", DisplayName = "Player" } }
            };
            WithSharedFile("AppsAndTags.xml", catalog, () =>
            {
                var agent = new AppsAndTagsAgent(Debug, Errors);
                // Lookups ignore case, and a process name without .exe, as editor here, finds
                // Editor.exe; lookup by display name also ignores case, while unknown, blank or
                // empty input gives null.
                Assert.Equal("Text Editor", agent.GetInstalledAppInfo("editor").DisplayName);
                Assert.Equal("player.exe", agent.GetInstalledAppInfo("PLAYER.exe").Key);
                Assert.Equal("Editor.exe", agent.GetInstalledAppInfoByDisplayName("text editor").Key);
                Assert.Null(agent.GetInstalledAppInfo("other"));
                Assert.Null(agent.GetInstalledAppInfo(" "));
                Assert.Null(agent.GetInstalledAppInfoByDisplayName(""));
            });
        }

        [Fact]
        public void AppUsageLogIsTakenOverSortedAndRemoved()
        {
            // CreateTargetFolder makes the AppUsageMonitor folder under PluginData, where
            // processlog.csv is written for the load below.
            var agent = new AppUsageMonitorAgent(Errors);
            string folder = Path.Combine(TestEnvironment.PluginData, "AppUsageMonitor");
            agent.CreateTargetFolder();
            Assert.True(Directory.Exists(folder));
            // Each row is a quoted app name, an id, Start or Stop, a time and a mode. The row with
            // only three fields and the row with an unparsable time are expected to be dropped,
            // and the other two come back ordered by time, so early.exe, written last, comes
            // first.
            File.WriteAllLines(Path.Combine(folder, "processlog.csv"), new[]
            {
                "\"late.exe\",\"2\",\"Start\",2026-01-02 10:00:00,\"Laptop\"",
                "\"short.exe\",\"3\",\"Start\"",
                "\"bad.exe\",\"4\",\"Start\",not a date,\"Tent\"",
                "\"early.exe\",\"1\",\"Stop\",2026-01-01 09:30:00,\"Tablet\""
            });

            DataTable rows = agent.LoadIMCData();
            Assert.Equal(new[] { "early.exe|Tablet", "late.exe|Laptop" }, rows.Rows.Cast<DataRow>().Select(r => r["AppName"] + "|" + r["YogaMode"]));
            // Loading takes the log over: processlog.csv is expected to be gone afterwards.
            Assert.False(File.Exists(Path.Combine(folder, "processlog.csv")));

            // After RemoveTargetFile the folder holds no files and a new load gives an empty
            // table; RemoveTargetFolder then deletes the folder itself.
            agent.RemoveTargetFile();
            Assert.Empty(agent.LoadIMCData().Rows);
            Assert.Empty(Directory.GetFiles(folder));
            agent.RemoveTargetFolder();
            Assert.False(Directory.Exists(folder));
        }

        [Fact]
        public void UsbDevicesAreMappedByVendorProductAndInstance()
        {
            // The vendor and product ids are parsed as hex and the instance is the third
            // #-separated part; printing with X drops leading zeros, so PID_003C shows as 3C.
            var path = new USBDeviceInstancePathInfo(@"\\?\USB#VID_1A2B&PID_003C#INST01#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
            Assert.Equal("1A2B|3C|INST01", path.vid.ToString("X") + "|" + path.pid.ToString("X") + "|" + path.pnpDeviceID);
            // VID_XYZ is not hex and there is no PID part, so both ids are expected to be 0.
            var malformed = new USBDeviceInstancePathInfo("USB#VID_XYZ#INST02");
            Assert.Equal(0, malformed.vid + malformed.pid);

            // The mapping file lives in this folder, which the app-usage test deletes, so it is
            // created first.
            Directory.CreateDirectory(Path.Combine(TestEnvironment.PluginData, "AppUsageMonitor"));
            var mapping = USBMappingUtility.Instance;
            string key = USBMappingUtility.GetKeyName(path.vid, path.pid, path.pnpDeviceID);
            // The same device is saved twice and another device once, yet the file is expected to
            // hold two entries and a single line for the key, so a repeated save replaces the
            // entry. The comma in Reader, SD is stored as a dash, and the unset Type reads back as
            // unknown.
            mapping.SaveUSBInformationInMappingFile(new USBDeviceInfo { DeviceID = path.pnpDeviceID, Name = "Reader, SD", Service = "usbstor" }, path.vid, path.pid);
            mapping.SaveUSBInformationInMappingFile(new USBDeviceInfo { DeviceID = "OTHER", Name = "Mouse" }, 1, 2);
            mapping.SaveUSBInformationInMappingFile(new USBDeviceInfo { DeviceID = path.pnpDeviceID, Name = "Reader, SD", Service = "usbstor" }, path.vid, path.pid);

            USBDeviceInfo device = mapping.GetUSBDetailsFromMappingFile(key);
            Assert.Equal("Reader- SD|unknown|usbstor", device.Name + "|" + device.Type + "|" + device.Service);
            Assert.Equal(2, mapping.LoadUSBMappingFile().Count);
            string mappingFile = Path.Combine(TestEnvironment.PluginData, "AppUsageMonitor", "USB_Mapping.csv");
            Assert.Single(File.ReadAllLines(mappingFile), l => l.StartsWith(key));

            // A row another process wrote after this one loaded the file survives the next save.
            File.AppendAllText(mappingFile, "VID_0009&PID_0009&ELSE,Camera,unknown,unknown,unknown,unknown" + Environment.NewLine);
            // The appended line follows the file's layout of a key and five comma-separated
            // fields; after this save of Reader the Camera row is still expected to be there.
            mapping.SaveUSBInformationInMappingFile(new USBDeviceInfo { DeviceID = path.pnpDeviceID, Name = "Reader" }, path.vid, path.pid);
            Assert.Equal("Camera", mapping.GetUSBDetailsFromMappingFile("VID_0009&PID_0009&ELSE").Name);

            // A process that ended holding the file's mutex leaves it abandoned; the next wait takes it and lets it go.
            var crashed = new System.Threading.Thread(() => new System.Threading.Mutex(false, "4D6A5970-E33A-41AF-8748-485F78C72B27").WaitOne());
            crashed.Start();
            crashed.Join();
            mapping.LoadUSBMappingFile();
            System.Threading.Thread holder;
            Assert.True(TestEnvironment.Hold("4D6A5970-E33A-41AF-8748-485F78C72B27", 0, out holder));

            // GetKeyPath gives the vendor, product and instance path below Enum\USB, where the
            // Service value is written for GetDeviceServiceField to read; a path with no key is
            // expected to give an empty string, not null.
            string keyPath = USBMappingUtility.GetKeyPath(path.vid, path.pid, path.pnpDeviceID);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\" + keyPath, "Service", "USBSTOR");
            try
            {
                Assert.Equal("USBSTOR", USBMappingUtility.GetDeviceServiceField(keyPath));
                Assert.Equal(string.Empty, USBMappingUtility.GetDeviceServiceField(@"VID_0000&PID_0000\NONE"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree("SYSTEM");
            }
        }

        [Fact]
        public void PolicyTakesMachineOverUser()
        {
            const string policyKey = @"Software\Policies\Evritra\DeviceImprovementPlugin";
            // Before any policy key exists the setting is NotConfigured.
            Assert.Equal(ActiveDirectoryResults.SettingType.NotConfigured, ActiveDirectoryAgent.GetSettingValue("Collect").Type);
            try
            {
                // A user-only string value of false is expected to read as a Preference that is
                // Disabled.
                Registry.CurrentUser.CreateSubKey(policyKey).SetValue("Collect", "false");
                ActiveDirectoryResults user = ActiveDirectoryAgent.GetSettingValue("Collect");
                Assert.Equal("Preference/Disabled", user.Type + "/" + user.Value);

                // Once the machine key holds the DWORD 2, the machine value wins over the user's
                // false and is reported as a Policy that is Enabled.
                Registry.LocalMachine.CreateSubKey(policyKey).SetValue("Collect", 2);
                ActiveDirectoryResults machine = ActiveDirectoryAgent.GetSettingValue("Collect");
                Assert.Equal("Policy/Enabled", machine.Type + "/" + machine.Value);

                // With the machine value changed to 0 the result becomes Disabled, while the user
                // value is left as it was.
                Registry.LocalMachine.CreateSubKey(policyKey).SetValue("Collect", 0);
                Assert.Equal(ActiveDirectoryResults.SettingValue.Disabled, ActiveDirectoryAgent.GetSettingValue("Collect").Value);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Policies");
                Registry.LocalMachine.DeleteSubKeyTree(@"Software\Policies");
            }
        }
    }
}
