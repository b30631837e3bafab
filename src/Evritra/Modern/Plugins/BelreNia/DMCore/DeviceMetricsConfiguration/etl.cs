/*
 * Defines how XmlSerializer maps the entries of the device-metrics configuration file: key/value
 * settings, per-ETL event and parameter switches, and custom parameters. EtlSetting is the only
 * class here with lookup logic. It answers whether an event ID or a metric name is enabled by
 * finding the first matching EtlItem or EtlParam, ignoring case, and parsing its text as a
 * boolean. EtlParam and CustomParam map their occurrence attribute to OccurrenceE through a string
 * property, and they read the unique attribute as a case-insensitive "true" flag.
 */
using System;
using System.Xml.Serialization;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    [Serializable]
    public sealed class Setting
    {
        [XmlAttribute("Key")]
        public string Key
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
    public sealed class EtlItem
    {
        [XmlAttribute("etlId")]
        public string EtlId
        {
            get;
            set;
        }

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
    public sealed class EtlParam
    {
        [XmlAttribute("unique")]
        public string Unique
        {
            get;
            set;
        }

        /// <summary>
        /// Not serialized directly; OccuranceAsString carries the value to and from the occurrence
        /// attribute.
        /// </summary>
        [XmlIgnore]
        public OccurrenceE Occurrence
        {
            get;
            set;
        }

        /// <summary>
        /// Writing uses the enum member name. Reading maps an empty attribute value to
        /// OccurrenceE.first and otherwise calls Enum.Parse, which is case-sensitive and throws for
        /// an unknown name; that exception makes deserializing the whole file fail.
        /// </summary>
        [XmlAttribute("occurrence")]
        public string OccuranceAsString
        {
            get { return Occurrence.ToString(); }
            set
            {
                if (string.IsNullOrEmpty(value))
                    Occurrence = OccurrenceE.first;
                else
                    Occurrence = (OccurrenceE)System.Enum.Parse(typeof(OccurrenceE), value);
            }
        }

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

        /// <summary>
        /// Only the text "true", in any letter case, counts; a missing or empty value, "1" or "yes"
        /// gives false.
        /// </summary>
        public bool IsUnique()
        {
            bool retVal = false;
            if (!string.IsNullOrEmpty(Unique) && Unique.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                retVal = true;
            return retVal;
        }
    }

    [Serializable]
    public sealed class EtlSetting
    {
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute("reportCount")]
        public string ReportCount
        {
            get;
            set;
        }

        [XmlAttribute("sendFrequency")]
        public string SendFrequency
        {
            get;
            set;
        }

        [XmlAttribute("etlPath")]
        public string EtlPath
        {
            get;
            set;
        }

        /// <summary>
        /// A null list means the lookups below treat nothing as enabled.
        /// </summary>
        [XmlArray("EtlItemList")]
        [XmlArrayItem("EtlItem", typeof(EtlItem))]
        public EtlItem[] EtlItemList
        {
            get;
            set;
        }

        [XmlArray("EtlParamList")]
        [XmlArrayItem("EtlParam", typeof(EtlParam))]
        public EtlParam[] EtlParamList
        {
            get;
            set;
        }

        /// <summary>
        /// True only when reportCount is "true" in any letter case; any other text, including a
        /// number, gives false.
        /// </summary>
        public bool DoWeAggregateThis
        {
            get
            {
                bool retVal = false;
                if (!string.IsNullOrEmpty(ReportCount))
                {
                    retVal = ReportCount.Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                return retVal;
            }
        }

        /// <summary>
        /// Returns true only when the first EtlItem whose etlId equals eventID, ignoring case, has
        /// text that Boolean.TryParse reads as true ("True" or "true", with surrounding spaces
        /// allowed). Later duplicates are never checked. A null entry in the array throws inside
        /// the lambda; the exception is logged and the result is false.
        /// </summary>
        public bool DoWeReportThisEvent(string eventID)
        {
            string methodName = "DoWeReportThisEvent";
            bool retVal = false;
            try
            {
                if (!string.IsNullOrEmpty(eventID) && EtlItemList != null)
                {
                    var etlItem = System.Linq.Enumerable.FirstOrDefault(EtlItemList, s => string.Equals(s.EtlId, eventID, StringComparison.OrdinalIgnoreCase));
                    if (etlItem != null)
                    {
                        if (!Boolean.TryParse(etlItem.Value, out retVal))
                            retVal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }
            return retVal;

        }
        /// <summary>
        /// Same rule as DoWeReportThisEvent, but matched against the name attribute of the
        /// EtlParamList entries.
        /// </summary>
        public bool DoWeReportThisMetric(string name)
        {
            string methodName = "DoWeReportThisMetric";
            bool retVal = false;
            try
            {
                if (!string.IsNullOrEmpty(name) && EtlParamList != null)
                {
                    var etlParam = System.Linq.Enumerable.FirstOrDefault(EtlParamList, s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
                    if (etlParam != null)
                    {
                        if (!Boolean.TryParse(etlParam.Value, out retVal))
                            retVal = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }
            return retVal;
        }
    }

    [Serializable]
    public sealed class CustomItem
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
    /// <summary>
    /// Mirrors EtlParam: same attributes, same occurrence parsing and same IsUnique rule.
    /// </summary>
    [Serializable]
    public sealed class CustomParam
    {
        [XmlAttribute("unique")]
        public string Unique
        {
            get;
            set;
        }

        [XmlIgnore]
        public OccurrenceE Occurrence
        {
            get;
            set;
        }

        [XmlAttribute("occurrence")]
        public string OccuranceAsString
        {
            get { return Occurrence.ToString(); }
            set
            {
                if (string.IsNullOrEmpty(value))
                    Occurrence = OccurrenceE.first;
                else
                    Occurrence = (OccurrenceE)System.Enum.Parse(typeof(OccurrenceE), value);
            }
        }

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

        public bool IsUnique()
        {
            bool retVal = false;
            if (!string.IsNullOrEmpty(Unique) && Unique.Equals("true", System.StringComparison.OrdinalIgnoreCase))
                retVal = true;
            return retVal;
        }
    }
}
