/*
 * Keeps the plugin's persistent device-metrics settings in an XML file under the user's local
 * application data folder and holds them in memory as a DeviceMetricsSystemSettings object. The
 * constructor deletes the older versioned file and loads the current one, falling back to
 * defaults. After that, each property setter and SetCustomSetting change the in-memory object and
 * rewrite the whole file through SaveSystemSettings. Typed properties parse stored strings and
 * return a fixed fallback when parsing fails. Named custom values live in a name/value list,
 * matched ignoring case, which also holds per-setting transmit and collect dates.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsSettings
{
    public sealed class DeviceMetricsSettingsAgent
    {
        /// <summary>
        /// Suffixes added to a caller's setting name to build custom-setting keys, e.g. "Battery"
        /// becomes "Battery.LastTransmitDate".
        /// </summary>
        private static readonly string LastTransmitDate = ".LastTransmitDate";

        private static readonly string LastCollectDate = ".LastCollectDate";

        private DeviceMetricsSystemSettings _systemSettings;

        /// <summary>
        /// Current file name; its version keeps this layout apart from the -2.0 file that the
        /// constructor deletes.
        /// </summary>
        private readonly string _systemConfigFileName = "DeviceMetricsSystemSettings-2.5.xml";

        private readonly string _oldSystemConfigFileName = "DeviceMetricsSystemSettings-2.0.xml";

        private readonly string _systemSettingsFolder;

        private readonly string _systemSettingsFile;

        private readonly string _oldSystemSettingsFile;

        /// <summary>
        /// Static, so every instance in the process shares it. It guards file reads, file writes
        /// and the reset in ReLoadSystemSettingsFile, but not the property getters, which read the
        /// in-memory object without locking.
        /// </summary>
        private static readonly object systemSettingsFileLock = new object();

        private readonly ErrorReportingAgent _errorReportingAgent;

        /// <summary>
        /// bDebug only lifts the null check on errorReportingAgent; LoadSystemSettingsFile reports
        /// through null-conditional calls.
        /// </summary>
        public DeviceMetricsSettingsAgent(ErrorReportingAgent errorReportingAgent, bool bDebug = false)
        {
            if (!bDebug && errorReportingAgent == null)
            {
                throw new ArgumentNullException("errorReportingAgent");
            }
            _errorReportingAgent = errorReportingAgent;
            // The folder sits under the current user's LocalApplicationData, so each user account
            // has its own settings file.
            _systemSettingsFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evritra\\ImController\\PluginData\\BelreNia");
            _systemSettingsFile = System.IO.Path.Combine(_systemSettingsFolder, _systemConfigFileName);
            _oldSystemSettingsFile = System.IO.Path.Combine(_systemSettingsFolder, _oldSystemConfigFileName);
            // The old 2.0 file is deleted on every construction; any failure to delete it is
            // ignored and loading continues.
            try
            {
                if (File.Exists(_oldSystemSettingsFile))
                {
                    File.Delete(_oldSystemSettingsFile);
                }
            }
            catch
            {
            }
            // Runs last so the paths above are already set; a missing or unreadable file leaves
            // the default settings in memory.
            LoadSystemSettingsFile();
        }

        /// <summary>
        /// Works on a copy of the array, then writes the resulting array back and saves it. Names
        /// match ignoring case, so setting "a.x" after "A.X" updates the existing entry and keeps
        /// its original name. The entries themselves are not copied, so an update changes the
        /// in-memory value even if the save then fails. Any exception is logged and reported as
        /// error 35.
        /// </summary>
        public void SetCustomSetting(string customSettingName, string data)
        {
            string methodName = "SetCustomSetting";
            try
            {
                List<CustomMetricSettings> customSettingList;
                if (_systemSettings.CustomSettingList != null)
                {
                    customSettingList = new List<CustomMetricSettings>(_systemSettings.CustomSettingList);
                }
                else
                {
                    customSettingList = new List<CustomMetricSettings>();
                }
                CustomMetricSettings customMetricSettings = (from s in customSettingList
                    where s.Name.Equals(customSettingName, StringComparison.OrdinalIgnoreCase)
                    select s).FirstOrDefault();
                if (customMetricSettings == null)
                {
                    customMetricSettings = new CustomMetricSettings();
                    customMetricSettings.Name = customSettingName;
                    customMetricSettings.Value = data;
                    customSettingList.Add(customMetricSettings);
                }
                else
                {
                    customMetricSettings.Value = data;
                }
                _systemSettings.CustomSettingList = customSettingList.ToArray();
                SaveSystemSettings();
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                _errorReportingAgent.LogError(35);
            }
        }

        /// <summary>
        /// Reads the raw string and converts it with the TypeDescriptor converter for T. An empty
        /// name, a missing or empty value, or a conversion that throws gives default(T):
        /// DateTime.MinValue for DateTime, 0 for int, false for bool. Example: a stored "12" read
        /// as int gives 12, while a stored "abc" gives 0 with nothing logged.
        /// </summary>
        public T GetCustomSetting<T>(string settingName)
        {
            T result = default(T);
            if (!string.IsNullOrEmpty(settingName))
            {
                string customSetting = GetCustomSetting(settingName);
                if (!string.IsNullOrEmpty(customSetting))
                {
                    try
                    {
                        TypeConverter converter = TypeDescriptor.GetConverter(typeof(T));
                        if (converter != null)
                        {
                            result = (T)converter.ConvertFromString(customSetting);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Stores the date only (yyyy-MM-dd), while the CXP variants store date and time under the
        /// same suffix, so whichever ran last decides what GetLastTransmitDate reads back.
        /// </summary>
        public void SetLastTransmitDate(string settingName)
        {
            SetCustomSetting(settingName + LastTransmitDate, DateTime.Now.ToString("yyyy-MM-dd"));
        }

        public void SetCXPLastTransmitDate(string settingName)
        {
            SetCustomSetting(settingName + LastTransmitDate, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        }

        public void SetCXPLastCollectDate(string settingName)
        {
            SetCustomSetting(settingName + LastCollectDate, DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"));
        }

        /// <summary>
        /// Returns DateTime.MinValue when the key was never set or its text does not convert; a
        /// value written by SetLastTransmitDate comes back at midnight.
        /// </summary>
        public DateTime GetLastTransmitDate(string settingName)
        {
            return GetCustomSetting<DateTime>(settingName + LastTransmitDate);
        }

        public DateTime GetLastCollectDate(string settingName)
        {
            return GetCustomSetting<DateTime>(settingName + LastCollectDate);
        }

        /// <summary>
        /// Stored as text in GeneralSettings; text that is not a number reads as 0. Each set
        /// rewrites the file.
        /// </summary>
        public int RemainingModulesCount
        {
            get
            {
                int returnVal;
                if (Int32.TryParse(_systemSettings.GeneralSettings.RemainingModuleCount, out returnVal))
                    return returnVal;
                return 0;
            }
            set
            {
                _systemSettings.GeneralSettings.RemainingModuleCount = value.ToString();
                SaveSystemSettings();
            }
        }

        /// <summary>
        /// Stored as "True" or "False" through bool.ToString. Text that cannot be parsed reads as
        /// true, while the default "False" from GeneralSettings reads as false.
        /// </summary>
        public bool UserOptOutMetricSent
        {
            get
            {
                bool returnVal;
                if (Boolean.TryParse(_systemSettings.GeneralSettings.OptInStateSent, out returnVal))
                    return returnVal;
                return true;
            }
            set
            {
                _systemSettings.GeneralSettings.OptInStateSent = value.ToString();
                SaveSystemSettings();
            }
        }

        /// <summary>
        /// Only the date is kept (yyyy-MM-dd), so a value set at 14:30 reads back as the same day
        /// at 00:00. Text that cannot be parsed gives DateTime.MinValue. The two date properties
        /// below follow the same round trip.
        /// </summary>
        public DateTime ConfigFileLastModifiedDate
        {
            get
            {
                DateTime returnVal = DateTime.MinValue;
                if (DateTime.TryParse(_systemSettings.ConfigSettings.ConfigFileLastModifieddDate, out returnVal))
                    return returnVal;
                return DateTime.MinValue;
            }
            set
            {
                _systemSettings.ConfigSettings.ConfigFileLastModifieddDate = value.ToString("yyyy-MM-dd");
                SaveSystemSettings();
            }
        }

        public DateTime DeviceMetricsLastRunDate
        {
            get
            {
                DateTime returnVal = DateTime.MinValue;
                if (DateTime.TryParse(_systemSettings.ConfigSettings.DeviceMetricsLastRunDate, out returnVal))
                    return returnVal;
                return DateTime.MinValue;
            }
            set
            {
                _systemSettings.ConfigSettings.DeviceMetricsLastRunDate = value.ToString("yyyy-MM-dd");
                SaveSystemSettings();
            }
        }

        public DateTime ConfigFileLastAttemptedDownloadDate
        {
            get
            {
                DateTime returnVal = DateTime.MinValue;
                if (DateTime.TryParse(_systemSettings.ConfigSettings.ConfigFileLastDownloadAttemptDate, out returnVal))
                    return returnVal;
                return DateTime.MinValue;
            }
            set
            {
                _systemSettings.ConfigSettings.ConfigFileLastDownloadAttemptDate = value.ToString("yyyy-MM-dd");
                SaveSystemSettings();
            }
        }

        /// <summary>
        /// A plain int with no parsing; its default of 7 comes from ConfigFileSettings, and no unit
        /// is defined here.
        /// </summary>
        public int ConfigFileUpdateFrequency
        {
            get
            {
                return _systemSettings.ConfigSettings.ConfigFileUpdateFrequency;
            }
            set
            {
                _systemSettings.ConfigSettings.ConfigFileUpdateFrequency = value;
                SaveSystemSettings();
            }
        }

        /// <summary>
        /// Same date-only storage as the other date properties, kept in the BatterySettings
        /// section.
        /// </summary>
        public DateTime BatteryFileParsedDate
        {
            get
            {
                DateTime returnVal = DateTime.MinValue;
                if (DateTime.TryParse(_systemSettings.BatterySettings.BatteryLogFileParsedDate, out returnVal))
                    return returnVal;
                return DateTime.MinValue;
            }
            set
            {
                _systemSettings.BatterySettings.BatteryLogFileParsedDate = value.ToString("yyyy-MM-dd");
                SaveSystemSettings();
            }
        }

        /// <summary>
        /// Returns the value of the first entry whose name matches ignoring case, or an empty
        /// string when the settings, the list or the entry is missing. An exception, such as an
        /// entry with a null name, is logged as error 27 and also gives an empty string.
        /// </summary>
        private string GetCustomSetting(string customSettingName)
        {
            String retVal = "";
            string methodName = "GetCustomSetting";
            try
            {
                if (_systemSettings?.CustomSettingList != null)
                {
                    var customSetting = (from s in _systemSettings.CustomSettingList
                        where s.Name.Equals(customSettingName, StringComparison.OrdinalIgnoreCase)
                        select s).FirstOrDefault();
                    if (customSetting != null)
                    {
                        retVal = customSetting.Value;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + e.Message);
                _errorReportingAgent.LogError(27);
            }
            return retVal;
        }

        /// <summary>
        /// Replaces the in-memory settings with defaults only when the settings file is missing; if
        /// the file exists, nothing is read and the current values stay. The defaults are not
        /// saved, so the file stays absent until the next setter runs.
        /// </summary>
        public void ReLoadSystemSettingsFile()
        {
            try
            {
                lock (systemSettingsFileLock)
                {
                    if (!File.Exists(_systemSettingsFile))
                    {
                        _systemSettings = new DeviceMetricsSystemSettings();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured while reloading settings file: " + "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Defaults are assigned before the file is read, so a failed deserialize still leaves a
        /// usable object; the deserialized object replaces them only on success.
        /// </summary>
        private void LoadSystemSettingsFile()
        {
            StreamReader streamReader = null;
            try
            {
                lock (systemSettingsFileLock)
                {
                    _systemSettings = new DeviceMetricsSystemSettings();
                    if (File.Exists(_systemSettingsFile))
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(DeviceMetricsSystemSettings));
                        // The reader stays open until the finally block, which runs after the lock
                        // has been released.
                        streamReader = new StreamReader(_systemSettingsFile);
                        _systemSettings = (DeviceMetricsSystemSettings)xmlSerializer.Deserialize(streamReader);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured while deserializing settings file: " + _systemSettingsFile + ", Error: " + e.Message);
                _errorReportingAgent?.LogError(34);
                // A file that fails to deserialize is closed and deleted, so the next save writes a
                // fresh one from the defaults.
                try
                {
                    // The reader has to be closed before the delete, because File.Delete fails on
                    // Windows while the file is still open for reading.
                    streamReader?.Close();
                    if (File.Exists(_systemSettingsFile))
                    {
                        File.Delete(_systemSettingsFile);
                    }
                }
                catch (Exception ex2)
                {
                    Logger.Log(Logger.LogSeverity.Error, "Exception occured while resetting settings file: " + _systemSettingsFile + ", Error: " + ex2.Message);
                    _errorReportingAgent?.LogError(34);
                }
            }
            finally
            {
                // Closing a reader that the catch already closed does no harm; this call is also
                // the one that closes it on the success path.
                streamReader?.Close();
            }
        }

        /// <summary>
        /// Serializes the whole object and overwrites the file, creating the folder on the first
        /// save. Failures are logged and reported as error 33, and the in-memory values keep the
        /// change.
        /// </summary>
        private void SaveSystemSettings()
        {
            try
            {
                lock (systemSettingsFileLock)
                {
                    if (_systemSettings != null)
                    {
                        XmlSerializer xmlSerializer = new XmlSerializer(typeof(DeviceMetricsSystemSettings));
                        if (!Directory.Exists(_systemSettingsFolder))
                        {
                            Directory.CreateDirectory(_systemSettingsFolder);
                        }
                        using (TextWriter textWriter = new StreamWriter(_systemSettingsFile))
                        {
                            xmlSerializer.Serialize(textWriter, _systemSettings);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured while serializing settings file: " + _systemSettingsFile + ", Error: " + e.Message);
                _errorReportingAgent.LogError(33);
            }
        }
    }
}
