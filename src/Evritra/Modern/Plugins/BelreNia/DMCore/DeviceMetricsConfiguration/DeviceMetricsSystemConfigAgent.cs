/*
 * Holds the process-wide device metrics configuration, loaded from an XML file in the per-user
 * local application data folder. The file is accepted only if a validator reports it as Trusted.
 * The single instance is built during type initialization, and its constructor performs the first
 * load. The setting getters reload lazily when no configuration object exists, then look up a key
 * case-insensitively and parse it. Each falls back to a fixed default when the key is absent,
 * empty or unparsable. Errors inside the load and the getters are logged and turned into those
 * defaults rather than thrown.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Evritra.CertificateValidation;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Utilities.Services.Logging;
using System.Linq;
using System.Collections.Generic;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    /// <summary>
    /// Device Metrics system config agent.
    /// </summary>
    public sealed class DeviceMetricsSystemConfigAgent
    {
        /// <summary>
        /// Null only before the first load or after a first load that threw during deserialization.
        /// ConfigLoaded tests this, and GetSystemSetting and GetCustomSetting retry the load while
        /// it is null.
        /// </summary>
        private DeviceMetricsConfig _config = null;
        private readonly string _configFileCacheLocation;
        private readonly string _configFile;
        /// <summary>
        /// Filled only from a trusted file. A missing or untrusted file leaves it at its previous
        /// value, which is null unless an earlier load succeeded.
        /// </summary>
        private List<string> customSettingNameList;
        public List<string> CustomSettingNameList
        {
            get { return customSettingNameList; }
        }

        /// <summary>
        /// Static fields initialize in textual order, so this flag is read before the instance
        /// below is constructed.
        /// </summary>
        private static readonly bool _isDogFooding = RegistryRead.GetDogfooding();
        /// <summary>
        /// Created during type initialization, so the configuration file is loaded on first access
        /// to the type.
        /// </summary>
        private static readonly DeviceMetricsSystemConfigAgent _instance = new DeviceMetricsSystemConfigAgent();

        /// <summary>
        /// Private so that the static field holds the only instance.
        /// </summary>
        private DeviceMetricsSystemConfigAgent()
        {
            // The cache folder is under the per-user local application data folder, so each
            // Windows user has a separate file.
            string configFileCacheLocation = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Evritra\\ImController\\PluginData\\BelreNia"
                );

            if (string.IsNullOrEmpty(configFileCacheLocation))
            {
                throw new ArgumentNullException(configFileCacheLocation);
            }

            _configFileCacheLocation = configFileCacheLocation;
            // The file name comes from ConfigFileDownloader.XmlFileName, so both classes must
            // agree on the name.
            _configFile = Path.Combine(_configFileCacheLocation, ConfigFileDownloader.XmlFileName);

            LoadDeviceMetricsConfigFile();
        }

        /// <summary>
        /// Gets the agent instance
        /// </summary>
        /// <value>The instance.</value>
        public static DeviceMetricsSystemConfigAgent Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Ares the we dogfooding.
        /// </summary>
        /// <returns>A bool.</returns>
        public static bool AreWeDogfooding()
        {
            return _isDogFooding;
        }

        /// <summary>
        /// Load the Device Metrics Config File
        /// </summary>
        /// <returns></returns>
        public bool LoadDeviceMetricsConfigFile()
        {
            string methodName = "LoadDeviceMetricsConfigFile";
            Logger.Log(Logger.LogSeverity.Debug, "Entering " + methodName);

            bool isSuccessful = false;
            XmlReader reader = null;

            try
            {
                // A missing file is not an error: it yields an empty configuration, and the method
                // still reports success.
                if (File.Exists(_configFile))
                {
                    TrustStatus status;


                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    // A null resolver keeps the loader from fetching external DTDs or entities
                    // referenced by the file. Whitespace is preserved so the document is validated
                    // as stored.
                    doc.XmlResolver = null;

                    status = TrustStatus.Abort;
                    // Any exception from loading or validating is logged here. Status stays Abort
                    // and an empty config is used.
                    try
                    {
                        XMLFileValidator validator = new XMLFileValidator();

                        doc.Load(_configFile);

                        status = validator.GetTrustStatus(doc);
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(Logger.LogSeverity.Error, "Exception occured while loading config file: " + _configFile + ex.Message);
                    }

                    // Only Trusted lets the document be deserialized. Any other status, including
                    // the Abort left by a load exception, leads to the empty configuration.
                    if (status == TrustStatus.Trusted)
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(DeviceMetricsConfig));
                        reader = new XmlNodeReader(doc);
                        // Deserializing from the same XmlDocument the validator checked, rather
                        // than rereading the file, keeps the data and the checked content
                        // identical.
                        _config = (DeviceMetricsConfig)serializer.Deserialize(reader);
                        // Collects the Name of every custom setting in file order, or null when
                        // the file has no CustomSettingList.
                        customSettingNameList = _config?.CustomSettingList?.Select(s => s.Name).ToList();
                    }
                    else
                    {
                        // An untrusted file replaces any previously loaded configuration with an
                        // empty one, so every getter then returns its default.
                        _config = new DeviceMetricsConfig();
                    }
                }
                else
                {
                    _config = new DeviceMetricsConfig();
                }

                // True also for the missing and untrusted cases. It is false only when the outer
                // block threw, for example during deserialization, and then _config keeps its
                // earlier value.
                isSuccessful = true;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured while deserializing config file: " + _configFile + ex.Message);
            }
            finally
            {
                if (reader != null)
                {
                    // The node reader exists only on the trusted path, and it is closed even when
                    // deserialization throws.
                    reader.Close();
                }
            }

            Logger.Log(Logger.LogSeverity.Debug, "Exiting " + methodName);

            return isSuccessful;
        }

        /// <summary>
        /// Gets the report usage statistics.
        /// </summary>
        /// <returns>A bool.</returns>
        public bool GetReportUsageStatistics()
        {
            bool reportUsageStats = false;

            try
            {
                // bool.TryParse accepts true or false in any case, with surrounding whitespace.
                // Text such as 1 or yes leaves the result false.
                string setting = GetSystemSetting("ReportUsageStatistics");

                if (!string.IsNullOrEmpty(setting))
                {
                    if (!bool.TryParse(setting, out reportUsageStats))
                    {
                        reportUsageStats = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetReportUsageStatistics." + ex.Message);
            }

            return reportUsageStats;
        }

        /// <summary>
        /// Gets the Check in event enabled.
        /// </summary>
        /// <returns>A bool.</returns>
        public bool GetCheckInEventEnabled()
        {
            bool checkInEventEnabled = false;

            try
            {
                string setting = GetSystemSetting("CheckInEventEnabled");

                if (!string.IsNullOrEmpty(setting))
                {
                    // Parsed the same way as ReportUsageStatistics: only a true/false text enables
                    // it, and a missing key returns false.
                    if (!bool.TryParse(setting, out checkInEventEnabled))
                    {
                        checkInEventEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetReportUsageStatistics." + ex.Message);
            }

            return checkInEventEnabled;
        }

        /// <summary>
        /// Gets the ReportDataToChina.
        /// </summary>
        /// <returns>A bool.</returns>
        public bool GetReportDataToChinaEnabled()
        {
            bool reportDataToChina = false;

            try
            {
                string setting = GetSystemSetting("ReportDataToChina");

                if (!string.IsNullOrEmpty(setting))
                {
                    // Defaults to false when the key is absent, empty or not a boolean literal.
                    if (!bool.TryParse(setting, out reportDataToChina))
                    {
                        reportDataToChina = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetReportUsageStatistics." + ex.Message);
            }

            return reportDataToChina;
        }

        /// <summary>
        /// Gets the config file update frequency.
        /// </summary>
        /// <returns>An int.</returns>
        public int GetConfigFileUpdateFrequency()
        {
            int configFileUpdateFrequency = 7; // One week default

            try
            {
                string setting = GetSystemSetting("ConfigFileUpdateFrequency");

                if (!string.IsNullOrEmpty(setting))
                {
                    // int.TryParse sets the out value to 0 on failure, so the default must be
                    // restored. For example, "weekly" would otherwise become 0 instead of 7. Any
                    // integer text, including a negative one, is returned unchanged.
                    if (!int.TryParse(setting, out configFileUpdateFrequency))
                    {
                        configFileUpdateFrequency = 7;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetConfigFileUpdateFrequency." + ex.Message);
            }

            return configFileUpdateFrequency;
        }

        /// <summary>
        /// Gets the error logging enabled.
        /// </summary>
        /// <returns>A bool.</returns>
        public bool GetErrorLoggingEnabled()
        {
            bool errorLoggingEnabled = false;

            try
            {
                string setting = GetSystemSetting("ErrorLoggingEnabled");

                if (!string.IsNullOrEmpty(setting))
                {
                    if (!bool.TryParse(setting, out errorLoggingEnabled))
                    {
                        errorLoggingEnabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetErrorLoggingEnabled." + ex.Message);
            }

            return errorLoggingEnabled;
        }

        /// <summary>
        /// Gets the debug reporting level.
        /// </summary>
        /// <returns>An int.</returns>
        public int GetDebugReportingLevel()
        {
            int reportingLevel = 0;

            try
            {
                string setting = GetSystemSetting("DebugLevel");

                if (!string.IsNullOrEmpty(setting))
                {
                    // Here the failure value 0 is also the default, so an unparsable level turns
                    // debug logging off just as a missing one does.
                    if (!int.TryParse(setting, out reportingLevel))
                    {
                        reportingLevel = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetDebugReportingLevel." + ex.Message);
            }

            return reportingLevel;
        }

        /// <summary>
        /// Gets the minimum run days.
        /// </summary>
        /// <returns>An int.</returns>
        public int GetMinimumRunDays()
        {
            int minimumRunDays = 1; // One day default

            try
            {
                string setting = GetSystemSetting("MinimumRunDays");

                if (!string.IsNullOrEmpty(setting))
                {
                    // Reset to the one-day default because a failed parse leaves 0.
                    if (!int.TryParse(setting, out minimumRunDays))
                    {
                        minimumRunDays = 1;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetMinimumRunDays." + ex.Message);
            }

            return minimumRunDays;
        }

        /// <summary>
        /// Gets the custom setting.
        /// </summary>
        /// <param name="settingName">Name of the setting.</param>
        /// <returns>A CustomSetting.</returns>
        public CustomSetting GetCustomSetting(string settingName)
        {
            CustomSetting setting = null;

            try
            {
                if (!string.IsNullOrEmpty(settingName))
                {
                    // Retries the load when no configuration object exists yet, for example after
                    // a first load whose deserialization threw.
                    if (!ConfigLoaded)
                    {
                        LoadDeviceMetricsConfigFile();
                    }

                    if (_config != null && _config.CustomSettingList != null)
                    {
                        // Takes the first setting whose Name matches, ignoring case. Later
                        // duplicates are never seen, and no match returns null.
                        setting = _config.CustomSettingList.FirstOrDefault(s => s.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetCustomSetting." + ex.Message);
            }

            return setting;
        }

        /// <summary>
        /// Gets the send frequency.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <returns>An int.</returns>
        public int GetSendFrequency(CustomSetting setting)
        {
            int interval = 0;

            try
            {
                // A missing or non-numeric SendFrequency gives 0. A null setting throws inside the
                // try and also ends as 0 after logging.
                if (!int.TryParse(setting.SendFrequency, out interval))
                {
                    interval = 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetSendFrequency(Custom)." + ex.Message);
            }

            return interval;
        }

        /// <summary>
        /// Gets the CXP send frequency.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <returns>A string.</returns>
        public string GetCXPSendFrequency(CustomSetting setting)
        {
            string interval = "1 day";

            try
            {
                // Returns the attribute as stored, which is null when the XML omits it. The "1
                // day" default remains only when reading from the setting throws, such as for a
                // null setting.
                interval = setting.CXPSendFrequency;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetCXPSendFrequency(Custom)." + ex.Message);
            }

            return interval;
        }

        /// <summary>
        /// Gets the CXP collect frequency.
        /// </summary>
        /// <param name="setting">The setting.</param>
        /// <returns>A string.</returns>
        public string GetCXPCollectFrequency(CustomSetting setting)
        {
            string interval = "1 day";

            try
            {
                // Same rule as GetCXPSendFrequency: the attribute text is returned unchanged, or
                // null if it is absent.
                interval = setting.CXPCollectFrequency;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetCXPCollectFrequency(Custom)." + ex.Message);
            }

            return interval;
        }

        /// <summary>
        /// Gets the system setting.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>A string.</returns>
        private string GetSystemSetting(string key)
        {
            // An empty string is the not-found result, and each caller treats empty as "use my own
            // default".
            string returnValue = string.Empty;

            try
            {
                if (!ConfigLoaded)
                {
                    LoadDeviceMetricsConfigFile();
                }

                if (_config != null && _config.SettingList != null)
                {
                    // Key comparison ignores case and takes the first match, so duplicate keys
                    // after the first are ignored.
                    Setting configSetting = _config.SettingList.FirstOrDefault(s => s.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                    if (configSetting != null)
                    {
                        returnValue = configSetting.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occured in GetSystemSetting." + ex.Message);
            }

            return returnValue;
        }

        private bool ConfigLoaded
        {
            // True once any configuration object exists, including the empty one built for a
            // missing or untrusted file, so those cases do not trigger reloads.
            get { return (_config != null); }
        }
    }
}
