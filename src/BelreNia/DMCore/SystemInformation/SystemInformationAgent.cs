/*
 * Answers hardware questions about this machine and collects per-disk storage data. The brand,
 * sub-brand and enclosure checks read a MachineInformation object. That object is deserialized
 * from an XML file under the common application data folder the first time a check needs it, then
 * cached in _machineInfo. The serial number is looked up in the registry first. GetDiskData runs
 * three Win32 WMI queries and an MSFT_PhysicalDisk query and builds one DiskInfo per disk drive.
 * GetExtendedDiskInformation then follows each disk to a partition and a drive letter through
 * FindLogicalDiskFor and GetFreeSpaceForDrive. Failures are logged and sent to the error reporting
 * agent as numeric codes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Xml.Serialization;
using Evritra.Modern.CoreTypes.Contracts.SystemInformation;
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Modern.Plugins.BelreNia.DMCore.ExtensionMethods;
using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.WMI;
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;

namespace BelreNia.DMCore.SystemInformation
{
    public sealed class SystemInformationAgent
    {
        /// <summary>
        /// Relative path that the constructor joins under the common application data folder.
        /// </summary>
        private const string MachineInformationFilePath = @"Evritra\ImController\shared\MachineInformation.xml";

        /// <summary>
        /// Null until the first check that needs it. After loading it is not null, because
        /// LoadMachineInformationFile assigns a new object before it reads the file.
        /// </summary>
        private MachineInformation _machineInfo;
        private readonly string _machineInformationFile;
        private DebugLoggingAgent _debuggingAgent;
        private ErrorReportingAgent _errorReportingAgent;

        /// <summary>
        /// Each source id is shifted into the upper 16 bits of a reported code, with the WMI error
        /// value in the lower bits. For id 0x02 and an error value of 5, the code is (2 &lt;&lt;
        /// 16) | 5 = 0x20005 = 131077.
        /// </summary>
        public static readonly int Win32_DiskDriveQueryErrorOccurred = 0x01;
        public static readonly int Win32_DiskDriveToDiskPartitionQueryErrorOccurred = 0x02;
        public static readonly int Win32_LogicalDiskToPartitionQueryErrorOccurred = 0x03;
        public static readonly int MSFT_PhysicalDiskQueryErrorOccurred = 0x04;

        /// <summary>
        /// Both agents are required; if either is null the constructor throws before any field is
        /// set. The file path is fixed here, but the file is not read until a check needs it.
        /// </summary>
        public SystemInformationAgent(DebugLoggingAgent debuggingAgent, ErrorReportingAgent errorReportingAgent)
        {
            if (debuggingAgent != null && errorReportingAgent != null)
            {
                _machineInformationFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), MachineInformationFilePath);
                _debuggingAgent = debuggingAgent;
                _errorReportingAgent = errorReportingAgent;
            }
            else
            {
                throw new ArgumentNullException("One or more parameters null in SystemInformationAgent");
            }
        }

        /// <summary>
        /// Defaults to true. Only the four desktop and tower enclosure types return false, so
        /// laptops and any enclosure value not listed count as having a battery.
        /// </summary>
        public bool DoesThisMachineHaveABattery()
        {
            bool hasBattery = true;
            if (_machineInfo == null)
            {
                LoadMachineInformationFile();
            }

            switch (_machineInfo.Enclosure)
            {
                case EnclosureType.Desktop:
                case EnclosureType.MiniTower:
                case EnclosureType.Tower:
                case EnclosureType.SpaceSavingDesktop:
                    {
                        hasBattery = false;
                        break;
                    }

                default:
                    break;
            }

            return hasBattery;
        }

        public bool IsIdeaPad()
        {
            bool isIdeaPad = false;
            if (_machineInfo == null)
            {
                LoadMachineInformationFile();
            }

            // A null SubBrand returns false even for a laptop enclosure with a matching brand,
            // because the laptop branch sits inside this check.
            if (_machineInfo.SubBrand != null)
            {
                // True for the Ideapad brand with an "ideapad" sub-brand in any letter case, or
                // for any laptop enclosure branded Ideapad or Evritra.
                if (((_machineInfo.Brand == BrandType.Ideapad) && _machineInfo.SubBrand.ToLower().Equals("ideapad"))
                    || ((_machineInfo.Enclosure == EnclosureType.Laptop) && ((_machineInfo.Brand == BrandType.Ideapad) || (_machineInfo.Brand == BrandType.Evritra))))
                {
                    isIdeaPad = true;
                }
            }

            return isIdeaPad;
        }

        public bool IsThinkPad()
        {
            bool isThinkPad = false;
            if (_machineInfo == null)
            {
                LoadMachineInformationFile();
            }

            // The match ignores case but must be exact, so a sub-brand with any extra text does
            // not count. Brand and Enclosure are not consulted.
            if (_machineInfo.SubBrand != null && _machineInfo.SubBrand.ToLower().Equals("thinkpad"))
            {
                isThinkPad = true;
            }

            return isThinkPad;
        }

        // Returns true if enclosure type is Desktop && Brand is Ideapad or Evritra
        public bool IsConsumerDesktop()
        {
            // Unlike DoesThisMachineHaveABattery, only the Desktop enclosure qualifies here;
            // MiniTower, Tower and SpaceSavingDesktop machines return false.
            if (_machineInfo == null) LoadMachineInformationFile();
            return _machineInfo.Enclosure == EnclosureType.Desktop && (_machineInfo.Brand == BrandType.Ideapad || _machineInfo.Brand == BrandType.Evritra);
        }

        /// <summary>
        /// True when either brand check passes. Both checks may need the machine file, but only the
        /// first one loads it, because the second finds _machineInfo already set.
        /// </summary>
        public bool DoesThisMachineHaveSupportedBatteryPlugin()
        {
            return IsIdeaPad() || IsThinkPad();
        }

        // This method gets serial number from registry as QnA requires serial number in less time. 
        // if serial number is not able to read from registry then information in MachineInformation.xml file is returned.
        public string GetSerialNumber()
        {
            // The file data is loaded only when the registry gives null, empty or whitespace, so a
            // registry hit never touches the XML file.
            string sn = null;
            sn = GetSerialNumberFromRegistry();
            if (string.IsNullOrWhiteSpace(sn))
            {
                if (null == _machineInfo) LoadMachineInformationFile();
                sn = _machineInfo.SerialNumber;
            }
            return sn;
        }

        public string GetSerialNumberFromRegistry()
        {
            string serialNumber = null;
            try
            {
                // Reads the 32-bit registry view path directly by name. Registry.GetValue returns
                // null when the key is missing and the "" default when the value is missing. The
                // as cast gives null for a non-string value, and exceptions such as access errors
                // are logged and also leave null.
                serialNumber = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\MachineInfo", "SerialNumber", "") as string;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured while getting SN from registry, error is " + e.Message);
            }

            return serialNumber;
        }

        /// <summary>
        /// Replaces _machineInfo on every call. A new empty MachineInformation is assigned first,
        /// so a missing file or a failed deserialization leaves callers with that empty object
        /// instead of null. Callers load only while the field is null, so such an empty result
        /// stays cached and the file is not read again for the life of the instance.
        /// </summary>
        private void LoadMachineInformationFile()
        {
            StreamReader reader = null;
            _machineInfo = new MachineInformation();
            try
            {
                if (File.Exists(_machineInformationFile))
                {
                    XmlSerializer xmlDeserializer = new XmlSerializer(typeof(MachineInformation));
                    reader = new StreamReader(_machineInformationFile);
                    _machineInfo = (MachineInformation)xmlDeserializer.Deserialize(reader);
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured while deserializing settings file: " + _machineInformationFile + ", error is " + e.Message);
            }
            finally
            {
                // The reader is closed in finally so a deserialization exception does not leave
                // the file open.
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Returns one DiskInfo per non-null Win32_DiskDrive object. The list is empty when any
        /// query reports an error or the disk collection is null; if an exception occurs, it holds
        /// the disks gathered so far. Exceptions inside the try block are logged and reported
        /// instead of thrown, and the finally block disposes every query agent that was created.
        /// </summary>
        public List<DiskInfo> GetDiskData()
        {
            List<DiskInfo> diskInfo = new List<DiskInfo>();
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(_debuggingAgent, methodName);
            WMIRootCim2QueryAgent diskDriveQueryAgent = null;
            WMIRootCim2QueryAgent diskDriveToPartitionQueryAgent = null;
            WMIRootCim2QueryAgent logicalDiskToPartitionQueryAgent = null;
            WMIRootMicrosftWindowsStorageQueryAgent physicalDiskQueryAgent = null;
            try
            {
                diskDriveQueryAgent = new WMIRootCim2QueryAgent(WMIRootCim2QueryAgent.ClassToQuery.Win32_DiskDrive, null);
                diskDriveToPartitionQueryAgent = new WMIRootCim2QueryAgent(WMIRootCim2QueryAgent.ClassToQuery.Win32_DiskDriveToDiskPartition, null);
                logicalDiskToPartitionQueryAgent = new WMIRootCim2QueryAgent(WMIRootCim2QueryAgent.ClassToQuery.Win32_LogicalDiskToPartition, null);
                physicalDiskQueryAgent = new WMIRootMicrosftWindowsStorageQueryAgent(WMIRootMicrosftWindowsStorageQueryAgent.ClassToQuery.MSFT_PhysicalDisk);
                var diskDriveError = WMIRootCim2QueryAgent.ErrorCodes.None;
                var diskDriveToPartitionError = WMIRootCim2QueryAgent.ErrorCodes.None;
                var logicalDiskToPartitionError = WMIRootCim2QueryAgent.ErrorCodes.None;
                var physicalDiskError = WMIRootMicrosftWindowsStorageQueryAgent.ErrorCodes.None;
                ManagementObjectCollection diskDrives =
                    diskDriveQueryAgent.GetManagementCollection(out diskDriveError);
                ManagementObjectCollection diskDriveToPartition =
                    diskDriveToPartitionQueryAgent.GetManagementCollection(out diskDriveToPartitionError);
                ManagementObjectCollection logicalDiskToPartition =
                    logicalDiskToPartitionQueryAgent.GetManagementCollection(out logicalDiskToPartitionError);
                ManagementObjectCollection physicalDiskDrives =
                    physicalDiskQueryAgent.ManagementCollection(out physicalDiskError);

                // The drive list is read once and shared by every disk's free-space lookup.
                DriveInfo[] localDrives = DriveInfo.GetDrives();

                // OR-ing the four error values only tests whether any of them is non-zero; each
                // value is reported separately below.
                int error = (int)diskDriveError | (int)diskDriveToPartitionError | (int)logicalDiskToPartitionError | (int)physicalDiskError;
                if (error == 0 && diskDrives != null)
                {
                    // Once WriteLowDriveMessage returns true for one disk, later disks are no
                    // longer checked or tagged. WriteStorageTagDate runs after each check until
                    // then.
                    bool writeLowDiskMessage = false;
                    foreach (ManagementObject mo in diskDrives)
                    {
                        if (mo != null)
                        {
                            DiskInfo disk = new DiskInfo();

                            disk.FirmwareRevision = StringOf(mo[DiskDrive.FirmwareRevision], "");
                            disk.InterfaceType = StringOf(mo[DiskDrive.InterfaceType], "");
                            disk.MediaType = StringOf(mo[DiskDrive.MediaType], "");
                            disk.Model = StringOf(mo[DiskDrive.Model], "");
                            disk.Name = StringOf(mo[DiskDrive.Name], "");
                            disk.Partitions = StringOf(mo[DiskDrive.Partitions], "");
                            disk.PNPDeviceID = StringOf(mo[DiskDrive.PNPDeviceID], "");
                            disk.Size = StringOf(mo[DiskDrive.Size], "");
                            disk.Status = StringOf(mo[DiskDrive.Status], "");
                            disk.DeviceID = StringOf(mo[DiskDrive.DeviceID], "");

                            // Sets the normalized DeviceID, FreeSpace and DiskType on disk through
                            // the ref parameter before disk is added to the list.
                            GetExtendedDiskInformation(ref disk, diskDriveToPartition, logicalDiskToPartition, localDrives, physicalDiskDrives);
                            diskInfo.Add(disk);

                            //add a tag if the disk space is low: 10% or less
                            if (!writeLowDiskMessage)
                            {
                                writeLowDiskMessage = SmartMessagingAgent.WriteLowDriveMessage(disk.Size, disk.FreeSpace,
                                "10");

                                SmartMessagingAgent.WriteStorageTagDate();
                            }
                        }
                    }
                }
                else if (error != 0)
                {
                    // Something went wrong
                    int processErrorException = 0;
                    // Disk data is skipped when any single query failed, even if diskDrives itself
                    // came back. Each failing query is reported under its own source id.
                    if (diskDriveError != 0)
                    {
                        processErrorException = (Win32_DiskDriveQueryErrorOccurred << 16) | (int)diskDriveError;
                        _errorReportingAgent.LogError(processErrorException);
                        Logger.Log(Logger.LogSeverity.Error, "Error code from Win32_DiskDrive query was {0}", diskDriveError);
                    }
                    if (diskDriveToPartitionError != 0)
                    {
                        processErrorException = (Win32_DiskDriveToDiskPartitionQueryErrorOccurred << 16) | (int)diskDriveToPartitionError;
                        _errorReportingAgent.LogError(processErrorException);
                        Logger.Log(Logger.LogSeverity.Error, "Error code from Win32_DiskDriveToDiskPartition query was {0}", diskDriveToPartitionError);
                    }
                    if (logicalDiskToPartitionError != 0)
                    {
                        processErrorException = (Win32_LogicalDiskToPartitionQueryErrorOccurred << 16) | (int)logicalDiskToPartitionError;
                        _errorReportingAgent.LogError(processErrorException);
                        Logger.Log(Logger.LogSeverity.Error, "Error code from Win32_LogicalDiskToPartition query was {0}", logicalDiskToPartitionError);
                    }
                    if (physicalDiskError != 0)
                    {
                        processErrorException = (MSFT_PhysicalDiskQueryErrorOccurred << 16) | (int)physicalDiskError;
                        _errorReportingAgent.LogError(processErrorException);
                        Logger.Log(Logger.LogSeverity.Error, "Error code from MSFT_PhysicalDisk query was {0}", physicalDiskError);
                    }
                }

                // Checked separately from the error branch, so a null disk collection with no
                // error codes is still reported as 117, and a null one with errors is reported
                // under both.
                if (diskDrives == null)
                {
                    _errorReportingAgent.LogError(117);
                    Logger.Log(Logger.LogSeverity.Error, "Disk Info was null from WMI");
                }
            }
            catch (Exception e)
            {
                // Reported as code 116; diskInfo keeps any entries added before the exception.
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                _errorReportingAgent.LogError(116);
            }
            finally
            {
                if (diskDriveQueryAgent != null)
                {
                    diskDriveQueryAgent.Dispose();
                }
                if (diskDriveToPartitionQueryAgent != null)
                {
                    diskDriveToPartitionQueryAgent.Dispose();
                }
                if (logicalDiskToPartitionQueryAgent != null)
                {
                    logicalDiskToPartitionQueryAgent.Dispose();
                }
                if (physicalDiskQueryAgent != null)
                {
                    physicalDiskQueryAgent.Dispose();
                }
            }
            SystemUtilities.LogMethodExit(_debuggingAgent, methodName);
            return diskInfo;
        }

        /// <summary>
        /// Matches this disk's DeviceID against the link objects. DiskDriveToDiskPartition links
        /// give a partition, FindLogicalDiskFor maps it to a drive letter, and GetFreeSpaceForDrive
        /// reads that drive's available bytes. Only the first partition that maps to a letter
        /// counts, so despite the running total FreeSpace is that one drive's free space. If no
        /// partition maps, FreeSpace is "0"; if the drive is not ready or not found, it is "-1". If
        /// partitionCollection is null, neither FreeSpace nor DiskType is set.
        /// </summary>
        private void GetExtendedDiskInformation(ref DiskInfo diskInfo, ManagementObjectCollection partitionCollection, ManagementObjectCollection logicalDiskCollection, DriveInfo[] localDrives, ManagementObjectCollection physicalDiskCollection)
        {
            // This method will rollup Partition -> LogicalDisk, and then query the LogicalDisk to get the free space as seen by the OS
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(_debuggingAgent, methodName);
            try
            {
                // Drops the leading path, so a value such as \\.\PHYSICALDRIVE0 becomes
                // PHYSICALDRIVE0, the form that the suffix matches below compare against.
                diskInfo.DeviceID = Path.GetFileNameWithoutExtension(diskInfo.DeviceID);


                if (partitionCollection != null)
                {
                    long totalFreeSpaceForDisk = 0;
                    foreach (ManagementObject partitionLink in partitionCollection)
                    {
                        try
                        {
                            // Quotes are stripped so the EndsWith test compares against the bare
                            // DeviceID.
                            if (partitionLink != null && StringOf(partitionLink[DiskDrive.Antecedent], "").Replace("\"","").EndsWith(diskInfo.DeviceID))
                            {
                                //Parse the Dependent to find the Partition here
                                string partitionID = StringOf(partitionLink[DiskDrive.Dependent], "").AfterLast("=").Replace("\"", "");

                                //Now we need to find the logical disk (i.e. "C:" drive) which maps to the Partition found above
                                string logicalDisk = FindLogicalDiskFor(partitionID, logicalDiskCollection);
                                if (!string.IsNullOrWhiteSpace(logicalDisk))
                                {
                                    totalFreeSpaceForDisk += GetFreeSpaceForDrive(logicalDisk, localDrives);
                                    //We found the correct Partition so no need to continue, we can break here and use the value we have
                                    break;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An error on one link is reported as 118, and the loop moves on to
                            // the next link.
                            Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                            _errorReportingAgent.LogError(118);
                        }
                    }

                    // Runs only when partition links were present. Every physical disk whose
                    // DeviceID is a suffix of this disk's DeviceID sets DiskType, so with several
                    // matches the last one wins.
                    if (physicalDiskCollection != null)
                    {
                        foreach (ManagementObject physicalDisk in physicalDiskCollection)
                        {
                            try
                            {
                                if (physicalDisk != null)
                                {
                                    var deviceID = StringOf(physicalDisk[DiskDrive.DeviceID], "");
                                    if (diskInfo.DeviceID.EndsWith(deviceID))
                                    {
                                        diskInfo.DiskType = StringOf(physicalDisk[DiskDrive.MediaType], "");
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // An error on one physical disk is reported as 119, and the loop
                                // continues.
                                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                                _errorReportingAgent.LogError(119);
                            }
                        }
                    }

                    diskInfo.FreeSpace = totalFreeSpaceForDisk.ToString();
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                _errorReportingAgent.LogError(120);
            }
            SystemUtilities.LogMethodExit(_debuggingAgent, methodName);
        }

        /// <summary>
        /// Returns the available free bytes of the first ready drive whose name starts with
        /// driveLetter; for example "C:" matches "C:\". It returns -1 when nothing matches, an
        /// input is missing or an error occurs (code 121). Drives that are not ready are skipped
        /// because reading their free space would throw.
        /// </summary>
        private long GetFreeSpaceForDrive(string driveLetter, DriveInfo[] localDrives)
        {
            long driveFreeSpace = -1;

            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(_debuggingAgent, methodName);
            try
            {
                if (localDrives != null && !string.IsNullOrWhiteSpace(driveLetter))
                {
                    foreach (DriveInfo d in localDrives)
                    {
                        if (d.IsReady && d.Name.StartsWith(driveLetter))
                        {
                            driveFreeSpace = d.AvailableFreeSpace;
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                _errorReportingAgent.LogError(121);
            }
            SystemUtilities.LogMethodExit(_debuggingAgent, methodName);
            return driveFreeSpace;
        }

        /// <summary>
        /// Finds the first LogicalDiskToPartition link whose unquoted Antecedent ends with
        /// partitionID and returns its Dependent value with quotes removed. It returns null when
        /// nothing matches, an input is missing or an error occurs (code 122).
        /// </summary>
        private string FindLogicalDiskFor(string partitionID, ManagementObjectCollection logicalDiskCollection)
        {
            string driveLetter = null;
            string methodName = System.Reflection.MethodInfo.GetCurrentMethod().Name;
            SystemUtilities.LogMethodEntry(_debuggingAgent, methodName);
            try
            {
                if (logicalDiskCollection != null && !string.IsNullOrEmpty(partitionID))
                {
                    foreach (ManagementObject logicalDiskLink in logicalDiskCollection)
                    {
                        if (logicalDiskLink != null && StringOf(logicalDiskLink[DiskDrive.Antecedent], "").Replace("\"", "").EndsWith(partitionID))
                        {
                            // driveLetter should be something like "C:" so we know which drive letter to key from
                            driveLetter = StringOf(logicalDiskLink[DiskDrive.Dependent], "").AfterLast("=").Replace("\"", "");
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                _errorReportingAgent.LogError(122);
            }
            SystemUtilities.LogMethodExit(_debuggingAgent, methodName);
            return driveLetter;
        }

        /// <summary>
        /// Turns a WMI property value into text. Null values and values whose text is empty or
        /// whitespace both give defaultValue, so with a non-null default the caller never receives
        /// null.
        /// </summary>
        private string StringOf(object wmiObject, string defaultValue = "")
        {
            string temp = defaultValue; // default to "" no sense sending null back due to null object

            if (wmiObject != null)
            {
                temp = wmiObject.ToString();
                if (string.IsNullOrWhiteSpace(temp))
                {
                    temp = defaultValue;
                }
            }
            return temp;
        }
    }
}
