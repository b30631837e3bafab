/*
 * Builds XML WMI repositories from compact instance strings and points WMI_REPOSITORY at them.
 * Against these it checks device info read from a raw SMBIOS table, the CIMV2 and storage query
 * agents, and disk data joined from drives, partitions, logical disks and physical disks. Dispose
 * clears the variable and the SmartMessaging registry key after each test, so no test sees
 * another's repository or registry tags. The disk test also checks the tags the disk code writes
 * and the error event it logs when no repository is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Xml.Linq;
using BelreNia.DMCore;
using BelreNia.DMCore.LUDP.LUDPEventService;
using BelreNia.DMCore.RealTimeEventModule;
using BelreNia.DMCore.SystemInformation;
using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.WMI;
using Evritra.QualityStats;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class WmiTests : IDisposable
    {
        private const string Cimv2 = @"root\CIMV2";
        private const string Storage = @"root\Microsoft\Windows\Storage";
        private const string SmartMessagingKey = @"SOFTWARE\Evritra\BelreNia\SmartMessaging";
        private static readonly string RepositoryFile = Path.Combine(TestEnvironment.Root, "wmi.xml");

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            RegistryEx.HKLM.X64.DeleteSubKeyTree(@"SOFTWARE\Evritra\BelreNia", "SmartMessaging");
        }

        /// <summary>
        /// Writes a WMI repository of the given instances, each "namespace|class|name=value|...",
        /// and points the WMI stand-in at it.
        /// </summary>
        private static void UseRepository(params string[] instances)
        {
            // Each string splits on '|' into namespace, class and properties. A property splits
            // only at its first '=', so a value may contain '='. SmbiosData is written with a
            // Bytes type holding its base64 text.
            new XElement("Wmi", instances.Select(i => i.Split('|')).Select(i => new XElement("Instance",
                new XAttribute("Namespace", i[0]), new XAttribute("Class", i[1]),
                i.Skip(2).Select(p => p.Split(new[] { '=' }, 2)).Select(p => p[0] == "SMBiosData"
                    ? new XElement("Property", new XAttribute("Name", p[0]), new XAttribute("Type", "Bytes"), p[1])
                    : new XElement("Property", new XAttribute("Name", p[0]), p[1]))))).Save(RepositoryFile);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", RepositoryFile);
        }

        /// <summary>
        /// Builds one SMBIOS structure: a formatted area of the given length with type at byte 0,
        /// length at byte 1 and chosen bytes at given offsets. Its string set follows.
        /// </summary>
        private static byte[] Structure(byte type, byte length, Dictionary<int, byte> fields, params string[] strings)
        {
            var formatted = new byte[length];
            formatted[0] = type;
            formatted[1] = length;
            foreach (var field in fields)
            {
                formatted[field.Key] = field.Value;
            }
            // Each string ends in a null and the set ends in one more, so "Maker", "BOARDSERIAL"
            // gives "Maker\0BOARDSERIAL\0\0"; with no strings the set is two nulls.
            var text = strings.Length == 0 ? new byte[] { 0, 0 } : System.Text.Encoding.ASCII.GetBytes(string.Concat(strings.Select(s => s + "\0")) + "\0");
            return formatted.Concat(text).ToArray();
        }

        [Fact]
        public void DeviceInfoComesFromTheSmbiosTable()
        {
            // The type 1 structure puts string indexes 1 to 4 at offsets 4 to 7 (SMBIOS
            // manufacturer, product, version, serial). The type 2 structure puts serial index 2 at
            // offset 7, and type 127 ends the table.
            byte[] table = Structure(0, 24, new Dictionary<int, byte> { { 16, 0x1A } })
                .Concat(Structure(1, 27, new Dictionary<int, byte> { { 4, 1 }, { 5, 2 }, { 6, 3 }, { 7, 4 } }, "Maker", "81XY", "IdeaPad Slim 5", "SYSTEMSERIAL"))
                .Concat(Structure(2, 15, new Dictionary<int, byte> { { 7, 2 } }, "Maker", "BOARDSERIAL"))
                .Concat(Structure(127, 4, new Dictionary<int, byte>())).ToArray();
            UseRepository(@"root\WMI|MSSMBios_RawSMBiosTables|SMBiosData=" + Convert.ToBase64String(table));

            Dictionary<string, string> device = TestEnvironment.ReadJson<Dictionary<string, string>>(new LUDPDataService().CreateDeviceInfo().Item2);

            // d_mtm is the product string and d_fam the version string; brand and sub-brand are
            // derived from the version string.
            Assert.Equal("81XY|IdeaPad Slim 5|Idea|IdeaPad", string.Join("|", device["d_mtm"], device["d_fam"], device["d_brand"], device["d_subbrand"]));
            // d_id hashes the baseboard serial, not the system serial, and is 64 characters long.
            Assert.Equal(RealTimeEventEngine.HashData("BOARDSERIAL"), device["d_id"]);
            Assert.Equal(64, device["d_id"].Length);
            // No Windows version in the registry: the defaults, build included.
            Assert.Equal("Other 10.0.0", device["d_os"] + " " + device["d_osver"]);
        }

        [Fact]
        public void QueryAgentsAnswerTheirClasses()
        {
            UseRepository(Cimv2 + "|Win32_Battery|Name=Main|Status=OK", Cimv2 + "|Win32_Battery|Name=Spare|Status=Degraded",
                Cimv2 + "|Win32_BIOS|Name=Firmware", Storage + "|MSFT_PhysicalDisk|DeviceID=0|MediaType=4");
            WMIRootCim2QueryAgent.ErrorCodes error;
            WMIRootMicrosftWindowsStorageQueryAgent.ErrorCodes storageError;

            using (var batteries = new WMIRootCim2QueryAgent(WMIRootCim2QueryAgent.ClassToQuery.Win32_Battery))
            {
                Assert.Equal(new[] { "Main", "Spare" }, batteries.GetManagementCollection(out error).Cast<ManagementObject>().Select(b => (string)b["Name"]));
                Assert.Equal(WMIRootCim2QueryAgent.ErrorCodes.None, error);
            }
            // 'degraded' matches "Degraded", so the WHERE comparison ignores case.
            using (var degraded = new WMIRootCim2QueryAgent(WMIRootCim2QueryAgent.ClassToQuery.Win32_Battery, " WHERE Status = 'degraded'"))
            {
                Assert.Equal(new[] { "Spare" }, degraded.GetManagementCollection(out error).Cast<ManagementObject>().Select(b => (string)b["Name"]));
            }
            using (var disks = new WMIRootMicrosftWindowsStorageQueryAgent(WMIRootMicrosftWindowsStorageQueryAgent.ClassToQuery.MSFT_PhysicalDisk))
            {
                // Values come back as the repository's strings, so MediaType is "4".
                Assert.Equal("4", disks.ManagementCollection(out storageError).Cast<ManagementObject>().Single()["MediaType"]);
            }

            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            using (var none = new WMIRootCim2QueryAgent(WMIRootCim2QueryAgent.ClassToQuery.Win32_BIOS))
            {
                // Without a repository the query returns null and reports ErrorCodes.Exception.
                Assert.Null(none.GetManagementCollection(out error));
                Assert.Equal(WMIRootCim2QueryAgent.ErrorCodes.Exception, error);
            }
        }

        /// <summary>
        /// Disk n, its partition and that partition's logical disk "/", with a size that leaves the
        /// given percentage of it free.
        /// </summary>
        private static string[] Disk(int n, long size, string mediaType)
        {
            // The association strings use the WMI object path form, linking drive to partition and
            // partition to logical disk "/".
            string drive = @"\\.\PHYSICALDRIVE" + n, partition = "Disk #" + n + ", Partition #0";
            return new[]
            {
                Cimv2 + "|Win32_DiskDrive|DeviceID=" + drive + "|Model=Disk " + n + "|Size=" + size,
                Cimv2 + @"|Win32_DiskDriveToDiskPartition|Antecedent=\\HOST\root\cimv2:Win32_DiskDrive.DeviceID=""" + drive + @"""|Dependent=\\HOST\root\cimv2:Win32_DiskPartition.DeviceID=""" + partition + @"""",
                Cimv2 + @"|Win32_LogicalDiskToPartition|Antecedent=\\HOST\root\cimv2:Win32_DiskPartition.DeviceID=""" + partition + @"""|Dependent=\\HOST\root\cimv2:Win32_LogicalDisk.DeviceID=""/""",
                Storage + "|MSFT_PhysicalDisk|DeviceID=" + n + "|MediaType=" + mediaType
            };
        }

        [Fact]
        public void DiskDataJoinsDrivesPartitionsAndFreeSpaceAndTagsALowDrive()
        {
            TestEnvironment.UseConfig("ErrorLoggingEnabled=true");
            TestEnvironment.TakeQualityStatsEvents();
            SystemInformationAgent agent = DMCoreProcessor.Instance.SystemInformationAgent;
            // Disk sizes are multiples of the real free space on "/": twice it leaves 50% free and
            // twenty times it leaves 5% free.
            long free = new DriveInfo("/").AvailableFreeSpace;

            UseRepository(Disk(0, free * 2, "4"));
            Assert.Equal("Disk 0", agent.GetDiskData().Single().Model);
            // At 50% free no LowDriveSpace tag is written, though StorageTagDate is still set to
            // today.
            Assert.Null(RegistryEx.HKLM.X64.GetStr(SmartMessagingKey, "LowDriveSpace"));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), RegistryEx.HKLM.X64.GetStr(SmartMessagingKey, "StorageTagDate"));

            UseRepository(Disk(0, free * 2, "4").Concat(Disk(1, free * 20, "3")).ToArray());
            List<DiskInfo> disks = agent.GetDiskData();
            // Device IDs drop the leading "\\.\" and pair with the MediaType of the physical disk
            // with the same number.
            Assert.Equal(new[] { "PHYSICALDRIVE0:4", "PHYSICALDRIVE1:3" }, disks.Select(d => d.DeviceID + ":" + d.DiskType));
            // Both disks map to "/", so each reports about the same free space, within 1% to allow
            // for changes between reads.
            Assert.All(disks, d => Assert.InRange(long.Parse(d.FreeSpace), free * 99 / 100, free * 101 / 100));
            // Disk 1 at 5% free sets LowDriveSpace to True.
            Assert.Equal("True", RegistryEx.HKLM.X64.GetStr(SmartMessagingKey, "LowDriveSpace"));
            Assert.DoesNotContain(TestEnvironment.TakeQualityStatsEvents(), e => e.Name == "Error");

            Environment.SetEnvironmentVariable("WMI_REPOSITORY", null);
            // With no repository, GetDiskData returns an empty list and logs an Error event whose
            // ErrorValue is 117.
            Assert.Empty(agent.GetDiskData());
            Assert.Contains(TestEnvironment.TakeQualityStatsEvents(), e => e.Name == "Error" && e.Data["ErrorValue"] == "117");
        }
    }
}
