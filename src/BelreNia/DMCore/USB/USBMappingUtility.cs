/*
 * Keeps a per-user CSV catalog of USB devices, one row per device under a key built from vendor
 * ID, product ID and device instance ID, and answers lookups from an in-memory copy of it. One
 * shared instance opens a named system mutex so that every process using that name takes turns
 * reading and rewriting the file. Saving reloads the file under the mutex, drops rows whose key
 * matches, rewrites the rest, appends the new row and then empties the cache, so the next lookup
 * reads the file again.
 */
using Evritra.Modern.Utilities.Services.Logging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace BelreNia.DMCore.USB
{
    public class USBMappingUtility
    {
        #region Private Variables
        private const string mappingDataFile = "USB_Mapping.csv";
        /// <summary>
        /// Name of the system-wide mutex; any process opening this name shares the same lock.
        /// </summary>
        private const string mappingFileLogGuid = @"4D6A5970-E33A-41AF-8748-485F78C72B27";
        private readonly string usbMappingFile;
        private static readonly object lockInstance = new object();  /// for singleton pattern implementation
        private static Mutex mappingFileLock;
        private static USBMappingUtility _instance = null;
        /// <summary>
        /// Parsed rows of the catalog, replaced wholesale by LoadUSBMappingFile and emptied after
        /// each save; volatile so a thread reading the reference sees the latest list.
        /// </summary>
        private volatile List<USBDeviceInfo> cacheUsbDeviceInfo = null;
        #endregion

        /// <summary>
        /// Lazily creates the single instance; the second null check inside the lock stops two
        /// threads that both saw null from constructing twice.
        /// </summary>
        public static USBMappingUtility Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (lockInstance)
                    {
                        if (_instance == null)
                        {
                            _instance = new USBMappingUtility();
                        }
                    }
                }
                return _instance;
            }
        }

        private USBMappingUtility()
        {
            // The catalog sits under the current user's local application data, so each user has a
            // separate file.
            string folderpath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Evritra\ImController\PluginData\BelreNia\AppUsageMonitor");
            usbMappingFile = Path.Combine(folderpath, mappingDataFile);
            bool createdNew;
            var mutexSecurity = new MutexSecurity();
            // Granting full control to the Everyone group lets processes under other accounts open
            // the existing mutex by name instead of being refused access.
            var rule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            mutexSecurity.AddAccessRule(rule);
            // initiallyOwned is false, so construction takes no lock; each method waits on the
            // mutex itself.
            mappingFileLock = new Mutex(false, mappingFileLogGuid, out createdNew, mutexSecurity);
        }


        /// <summary>
        /// Builds one CSV row: key, name, description, type, service, driver. Commas inside values
        /// become '-' and nulls become "unknown", so LoadUSBMappingFile splits the row into six
        /// fields. Example: Name "Mouse, Pro" with a null Driver gives "key,Mouse-
        /// Pro,...,unknown".
        /// </summary>
        private string GetWriteData(USBDeviceInfo device, string deviceId)
        {
           return deviceId + "," + (device.Name == null ? "unknown" : device.Name.Replace(',', '-')) + "," +
               (device.Description == null ? "unknown" : device.Description.Replace(',', '-')) + "," +
               (device.Type == null ? "unknown" : device.Type.Replace(',', '-')) + "," +
               (device.Service == null ? "unknown" : device.Service.Replace(',', '-')) + "," +
               (device.Driver == null ? "unknown" : device.Driver.Replace(',', '-'));
        }

        /// <summary>
        /// Opens the file for append, creating it if absent, and writes one row.
        /// </summary>
        private void AppendTextToMappingFile(USBDeviceInfo device, string deviceId)
        {
            using (StreamWriter sw = File.AppendText(usbMappingFile))
            {
                sw.WriteLine(GetWriteData(device, deviceId));
            }
        }

        /// <summary>
        /// Writes every cached row back under its stored key; used after the file is deleted, so
        /// the file then holds only the rows that survived removal.
        /// </summary>
        private void AppendAllTextToMappingFile()
        {
            if (cacheUsbDeviceInfo != null && cacheUsbDeviceInfo.Count > 0)
            {
                using (StreamWriter sw = File.AppendText(usbMappingFile))
                {
                    foreach (USBDeviceInfo usbDevice in cacheUsbDeviceInfo)
                    {
                        sw.WriteLine(GetWriteData(usbDevice, usbDevice.DeviceID));
                    }

                }
            }
        }

        #region Public Methods

        /// <summary>
        /// Removes any row with the same key and rewrites the file from the cache when one was
        /// removed. Then it appends the new row under the composite key.
        /// </summary>
        public void SaveUSBInformationInMappingFile(USBDeviceInfo device, int vid, int pid)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            LogMethodEntry(methodName);
            bool lockTaken = false;
            try
            {
                // Held across load, removal and append so no other holder sees the file between
                // delete and rewrite. LoadUSBMappingFile waits and releases once more; a thread
                // may re-acquire a mutex it owns, so this method still holds it afterwards.
                mappingFileLock.WaitOne();
                lockTaken = true;
                
                    string keyName = GetKeyName(vid, pid, device.DeviceID);
                    // The rows on file, with any other process's, are read before matching, so the
                    // rewrite below keeps them.
                    LoadUSBMappingFile();
                    if (cacheUsbDeviceInfo != null && cacheUsbDeviceInfo.Count > 0)
                    {
                        // Keys match exactly and case-sensitively; removing a match means the old
                        // row must also leave the file, hence the delete and full rewrite.
                        var removeCount = cacheUsbDeviceInfo.RemoveAll(s => s.DeviceID.Equals(keyName));
                        if (removeCount > 0 && File.Exists(usbMappingFile))
                        {
                            File.Delete(usbMappingFile);
                            AppendAllTextToMappingFile();
                        }
                    }
                    // The new row is appended on every path through this block, with or without a
                    // prior removal.
                    AppendTextToMappingFile(device, keyName);
              
                if (cacheUsbDeviceInfo != null)
                {
                    // Emptying the cache makes the next GetUSBDetailsFromMappingFile reload the
                    // file, picking up the row just written.
                    cacheUsbDeviceInfo.Clear();
                }
                mappingFileLock.ReleaseMutex();
                lockTaken = false;
            }
            catch (Exception ex)
            {
                // A wait that reports an abandoned mutex has still acquired it.
                lockTaken |= ex is AbandonedMutexException;
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }
            finally
            {
                if (lockTaken)
                    mappingFileLock.ReleaseMutex();
            }
            LogMethodExit(methodName);
        }

        /// <summary>
        /// Looks up a row by the full composite key from GetKeyName, loading the file only when the
        /// cache is null or empty; returns null when no row matches, the file is absent or reading
        /// fails.
        /// </summary>
        public USBDeviceInfo GetUSBDetailsFromMappingFile(string keyName)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            LogMethodEntry(methodName);

            try
            {
                if (cacheUsbDeviceInfo == null || cacheUsbDeviceInfo.Count == 0)
                {
                    LoadUSBMappingFile();
                }
                if (cacheUsbDeviceInfo != null && cacheUsbDeviceInfo.Count > 0)
                {
                    Logger.Log(Logger.LogSeverity.Information, methodName + " keyName: " + keyName + ". Exited");
                    return cacheUsbDeviceInfo.FirstOrDefault(s=>s.DeviceID.Equals(keyName));
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in " + methodName + ", error: " + ex.Message);
            }
            LogMethodExit(methodName);
            return null;
        }

        /// <summary>
        /// Replaces the cache with every non-blank row holding at least six comma-separated fields;
        /// fields past the sixth are ignored. When the file is absent, the current cache, possibly
        /// null, is returned unchanged.
        /// </summary>
        public List<USBDeviceInfo> LoadUSBMappingFile()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            LogMethodEntry(methodName);
            bool lockTaken = false;
            try
            {
                if (!File.Exists(usbMappingFile))
                {
                    Logger.Log(Logger.LogSeverity.Information, "MappingFile not exists.");
                    return cacheUsbDeviceInfo;
                }
               
                    mappingFileLock.WaitOne();
                    lockTaken = true;
                    // A new list is assigned rather than clearing the old one, so a caller still
                    // holding the previous list keeps its contents.
                    cacheUsbDeviceInfo = new List<USBDeviceInfo>();

                    string[] lines = File.ReadAllLines(usbMappingFile);

                    foreach (string line in lines)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            string[] fields = line.Split(',');

                            if (fields.Count() >= 6)
                            {
                                USBDeviceInfo device = new USBDeviceInfo();
                                device.DeviceID = fields[0];
                                device.Name = fields[1];
                                device.Description = fields[2];
                                device.Type = fields[3];
                                device.Service = fields[4];
                                device.Driver = fields[5];
                                cacheUsbDeviceInfo.Add(device);
                            }
                        }
                    }
                    mappingFileLock.ReleaseMutex();
                    lockTaken = false;
            }
            catch (Exception ex)
            {
                // A wait that reports an abandoned mutex has still acquired it.
                lockTaken |= ex is AbandonedMutexException;
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }
            finally
            {
                if (lockTaken)
                    mappingFileLock.ReleaseMutex();
            }

            LogMethodExit(methodName);
            return cacheUsbDeviceInfo;
        }

        /// <summary>
        /// X4 writes the IDs as uppercase hex padded to four digits: vid 4660, pid 43981 and device
        /// ID "5&amp;abc&amp;0&amp;1" give "VID_1234&amp;PID_ABCD&amp;5&amp;abc&amp;0&amp;1", the
        /// key stored in the first CSV column.
        /// </summary>
        public static string GetKeyName(int vid, int pid, string deviceId)
        {
            return "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4") + "&" + deviceId;
        }

        /// <summary>
        /// Same IDs as GetKeyName but with a backslash before the device ID, giving the subkey path
        /// that GetDeviceServiceField appends below Enum\USB, e.g.
        /// "VID_1234&amp;PID_ABCD\5&amp;abc&amp;0&amp;1".
        /// </summary>
        public static string GetKeyPath(int vid, int pid, string deviceId)
        {
            return "VID_" + vid.ToString("X4") + "&PID_" + pid.ToString("X4") + @"\" + deviceId;
        }

        /// <summary>
        /// Reads the Service value of the device's registry key; with a null default, a missing key
        /// and a missing value both yield null, so either case, like a read error, returns an empty
        /// string.
        /// </summary>
        public static string GetDeviceServiceField(string path)
        {
            string field = "Service";
            string registryPath = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\USB\";
            string serviceName;
            try
            {
                object value = Registry.GetValue(registryPath + path, field, null);

                if (value != null)
                {

                    serviceName = value.ToString();
                    return serviceName;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity.Error, "Exception Occurred in GetDeviceServiceField: " + ex.Message);
            }
            return string.Empty;
        }

        /// <summary>
        /// Logging failures are swallowed so entry and exit tracing never interrupts the caller.
        /// </summary>
        private void LogMethodEntry(String methodName)
        {
            try
            {
                string methodEntryStr = "Entered USBMappingUtility:" + methodName;
                Logger.Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity.Information, methodEntryStr);
            }
            catch { }

        }

        private void LogMethodExit(String methodName)
        {
            try
            {
                string methodEntryStr = "Exited USBMappingUtility:" + methodName;
                Logger.Log(Evritra.Modern.Utilities.Services.Logging.Logger.LogSeverity.Information, methodEntryStr);
            }
            catch { }
        }
        #endregion
    }
}
