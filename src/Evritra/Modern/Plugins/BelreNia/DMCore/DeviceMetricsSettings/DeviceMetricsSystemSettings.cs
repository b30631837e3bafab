/*
 * Describes the layout of the settings file as XmlSerializer classes: a DeviceMetricsSettings root
 * with battery, config-file and general sections, plus a list of named custom values. Each
 * section's constructor fills in defaults, and the root constructor creates all three sections.
 * XmlSerializer runs the parameterless constructor before applying what the file contains, so a
 * new object, and a file missing an element, starts from these defaults. Dates are kept as
 * yyyy-MM-dd strings that DeviceMetricsSettingsAgent parses.
 */
using System;
using System.Xml.Serialization;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsSettings
{
    [Serializable]
    public sealed class CustomMetricSettings
    {
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [XmlText]
        public string Value
        {
            get;
            set;
        }
    }

    [Serializable]
    public sealed class ConfigFileSettings
    {
        /// <summary>
        /// The element name is part of the stored file and is spelled exactly like the property;
        /// renaming it would stop existing files from loading this value.
        /// </summary>
        [XmlElement("ConfigFileLastModifieddDate")]
        public string ConfigFileLastModifieddDate
        {
            get;
            set;
        }

        [XmlElement("ConfigFileLastDownloadAttemptDate")]
        public string ConfigFileLastDownloadAttemptDate
        {
            get;
            set;
        }

        [XmlElement("ConfigFileUpdateFrequency")]
        public int ConfigFileUpdateFrequency
        {
            get;
            set;
        }

        [XmlElement("DeviceMetricsLastRunDate")]
        public string DeviceMetricsLastRunDate
        {
            get;
            set;
        }

        public ConfigFileSettings()
        {
            // DateTime.MinValue formats as "0001-01-01", which the agent's getters parse back to
            // DateTime.MinValue.
            ConfigFileLastModifieddDate = DateTime.MinValue.ToString("yyyy-MM-dd");
            ConfigFileLastDownloadAttemptDate = DateTime.MinValue.ToString("yyyy-MM-dd");
            DeviceMetricsLastRunDate = DateTime.MinValue.ToString("yyyy-MM-dd");
            // Default of 7; nothing in this file states its unit.
            ConfigFileUpdateFrequency = 7;
        }
    }
    [Serializable]
    public sealed class BatteryModuleSettings
    {
        [XmlElement("BatteryLogFileParsedDate")]
        public string BatteryLogFileParsedDate
        {
            get;
            set;
        }

        public BatteryModuleSettings()
        {
            BatteryLogFileParsedDate = DateTime.MinValue.ToString("yyyy-MM-dd");
        }
    }
    [Serializable]
    public sealed class GeneralSettings
    {
        [XmlElement("OptInStateSent")]
        public string OptInStateSent
        {
            get;
            set;
        }

        [XmlElement("RemainingModuleCount")]
        public string RemainingModuleCount
        {
            get;
            set;
        }

        public GeneralSettings()
        {
            // Stored as text and parsed by the agent: "False" reads as false and "0" reads as
            // zero.
            OptInStateSent = "False";
            RemainingModuleCount = "0";
        }
    }
    [Serializable]
    [XmlRoot("DeviceMetricsSettings")]
    public sealed class DeviceMetricsSystemSettings
    {
        [XmlElement("BatterySettings")]
        public BatteryModuleSettings BatterySettings
        {
            get;
            set;
        }

        [XmlElement("ConfigSettings")]
        public ConfigFileSettings ConfigSettings
        {
            get;
            set;
        }

        [XmlElement("GeneralSettings")]
        public GeneralSettings GeneralSettings
        {
            get;
            set;
        }

        /// <summary>
        /// Left null by the constructor; SetCustomSetting in the agent builds the array when it
        /// stores the first custom setting.
        /// </summary>
        [XmlArray("CustomSettingList")]
        [XmlArrayItem("CustomSetting", typeof(CustomMetricSettings))]
        public CustomMetricSettings[] CustomSettingList
        {
            get;
            set;
        }

        public DeviceMetricsSystemSettings()
        {
            BatterySettings = new BatteryModuleSettings();
            ConfigSettings = new ConfigFileSettings();
            GeneralSettings = new GeneralSettings();
        }
    }
}
