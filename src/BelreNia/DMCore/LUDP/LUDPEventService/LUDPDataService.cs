/*
 * Builds the two key and JSON pairs that LUDPEventAgent passes to the tracking call, one
 * describing the machine and one describing a single event. CreateDeviceInfo fills a
 * JsonDeviceInfo from SystemInfo and registry reads, with the serial number hashed.
 * CreateEventInfo merges the standard event fields with the caller's parameters, moves known keys
 * into JsonEventData fields and leaves the rest in e_data. Both stamp times through GetDateTimeNow
 * and serialize with JsonSerializer. The class keeps no state, so each call reads the registry and
 * the clock again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore.RealTimeEventModule;
using Evritra.QualityStats;
using Microsoft.Win32;
using Evritra.Modern.Plugins.BelreNia.DMCore.Serializers;


namespace BelreNia.DMCore.LUDP.LUDPEventService
{
    public class LUDPDataService
    {
        /// <summary>
        /// This local enum is distinct from Evritra.QualityStats.EventPriority, which
        /// CreateEventInfo takes as its parameter.
        /// </summary>
        public enum EventPriority { Normal, Realtime, AlwaysCache };

        public Tuple<string, string> CreateDeviceInfo() 
        {
            // SystemInfo supplies locale, country, brand, family and model; the OS name and
            // version come from the registry instead.
            var deviceInfo = new SystemInfo(true);
            var jsonDeviceInfo = new JsonDeviceInfo();
            jsonDeviceInfo.d_os = GetOSName();
            jsonDeviceInfo.d_osver = GetOSVersion();
            jsonDeviceInfo.d_lang = deviceInfo.locale;
            jsonDeviceInfo.d_geo = deviceInfo.country;
            jsonDeviceInfo.d_brand = deviceInfo.brand;
            jsonDeviceInfo.d_subbrand = deviceInfo.subbrand;
            jsonDeviceInfo.d_fam = deviceInfo.family;
            jsonDeviceInfo.d_mtm = deviceInfo.modelNumber;
            // The serial number is sent only as its hash.
            jsonDeviceInfo.d_id = RealTimeEventEngine.HashData(deviceInfo.serialNumber); 
            jsonDeviceInfo.d_time = GetDateTimeNow();

            // The pair's key is "device_info"; Serialize returns null only for a null object,
            // which cannot occur here.
            return new Tuple<string, String>(Constants.DeviceInfo, JsonSerializer.Serialize(jsonDeviceInfo));
        }
        
        public Tuple<string, string> CreateEventInfo(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, Evritra.QualityStats.EventPriority eventPriority =  Evritra.QualityStats.EventPriority.NORMAL)
        {
            // Standard fields go in first, so a caller key with the same name, such as EventName,
            // overwrites them in the merge below.
            Dictionary<string, string> eventAllParameters = new Dictionary<string, string>();
            eventAllParameters[Constants.EventName] = eventName;
            eventAllParameters[Constants.EventCategory] = eventCategory;
            eventAllParameters[Constants.EventSubCategory] = eventSubCategory;

            // Stored as the enum's name, such as NORMAL, which becomes e_prty unless the caller
            // supplies its own EventPriority key.
            eventAllParameters[Constants.EventPriority] = eventPriority.ToString();

            if (eventParms != null)
            {
                foreach (var parm in eventParms)
                {
                    eventAllParameters[parm.Key] = parm.Value;
                }
            }

            if (eventAllParameters.ContainsKey(Constants.priority))
            {
               this.ParsePriority(eventAllParameters[Constants.priority]);
            }

            var jsonEvent = new JsonEventData();

            var localEventParms = new Dictionary<string, string>();
            if (eventAllParameters != null)
            {
                // Works on a copy so that keys can be removed once mapped, leaving whatever is
                // left over for e_data.
                var originalProperties = new Dictionary<string, string>(eventAllParameters);
                // EventName was always set above, so this lookup cannot throw; a null name becomes
                // an empty string.
                jsonEvent.e_name = originalProperties[Constants.EventName] ?? string.Empty;
                originalProperties.Remove(Constants.EventName);

                if (originalProperties.ContainsKey(Constants.EventCategory))
                {
                    // A null category becomes an empty string rather than a JSON null.
                    jsonEvent.e_cat = originalProperties[Constants.EventCategory] ?? string.Empty;
                    originalProperties.Remove(Constants.EventCategory);
                }
                else
                {
                    jsonEvent.e_cat = string.Empty;
                }

                if (originalProperties.ContainsKey(Constants.EventSubCategory))
                {
                    jsonEvent.e_subcat = originalProperties[Constants.EventSubCategory] ?? string.Empty;
                    originalProperties.Remove(Constants.EventSubCategory);
                }
                else
                {
                    jsonEvent.e_subcat = string.Empty;
                }

                if (originalProperties.ContainsKey(Constants.EventCount))
                {
                    jsonEvent.e_cnt = originalProperties[Constants.EventCount] ?? string.Empty;
                    originalProperties.Remove(Constants.EventCount);
                }
                else
                {
                    // Without an EventCount key the event is counted as one occurrence.
                    jsonEvent.e_cnt = "1";
                }

                if (originalProperties.ContainsKey(Constants.EventPriority))
                {
                    jsonEvent.e_prty = originalProperties[Constants.EventPriority] ?? string.Empty;
                    originalProperties.Remove(Constants.EventPriority);
                }
                else
                {
                    jsonEvent.e_prty = string.Empty;
                }

                if (originalProperties.ContainsKey(Constants.EventTime))
                {
                    // A caller's EventTime is kept as given; otherwise the current local time with
                    // offset is used.
                    jsonEvent.e_time = originalProperties[Constants.EventTime] ?? string.Empty;
                    originalProperties.Remove(Constants.EventTime);
                }
                else
                {
                    jsonEvent.e_time = this.GetDateTimeNow();
                }

                if (originalProperties.ContainsKey(Constants.EventEndTime))
                {
                    jsonEvent.e_endtime = originalProperties[Constants.EventEndTime] ?? string.Empty;
                    originalProperties.Remove(Constants.EventEndTime);
                }
                else
                {
                    jsonEvent.e_endtime = string.Empty;
                }

                // Remaining keys go to e_data; for example a parameter "priority" = "Realtime"
                // stays here, while EventTime does not.
                foreach (var originalProp in originalProperties)
                {
                    localEventParms[originalProp.Key] = originalProp.Value;
                }
                jsonEvent.e_data = localEventParms;
            }

            // The pair's key is "events", and its value is the JSON for this one event.
            return new Tuple<string, String>(Constants.events, JsonSerializer.Serialize(jsonEvent));
        }

        /// <summary>
        /// Only "Realtime", in any letter case, maps to Realtime; any other text, including
        /// "AlwaysCache", yields Normal.
        /// </summary>
        private EventPriority ParsePriority(string priorityStr)
        {
            EventPriority result = EventPriority.Normal;
            try
            {
                if (!string.IsNullOrEmpty(priorityStr))
                {
                    if (priorityStr.Equals("Realtime", StringComparison.OrdinalIgnoreCase))
                    {
                        result = EventPriority.Realtime;
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.INFO, "priorityStr is null of empty");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.INFO, "Exception occurred in Parse Priority: {0}", ex.Message);
            }
            return result;
        }

        private string GetDateTimeNow()
        {
            // Date and time come from one reading of the clock, so the two parts agree.
            var dateTime = DateTime.Now;
            var offset = GetCurrentTimeZoneOffset();
            // The offset is appended as TimeSpan.ToString gives it, so +8 hours adds 08:00:00 and
            // -5 hours adds -05:00:00, with no sign for positive offsets.
            return dateTime.ToString(Constants.Formatting.Date) + "T" + dateTime.ToString(Constants.Formatting.Time) + offset;
        }

        private string GetCurrentTimeZoneOffset()
        {
            // GetUtcOffset takes the current instant, so daylight saving in effect now is
            // included.
            return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();
        }
        private string GetOSName()
        {
            string osProductName = Constants.OtherString;
            // Registry.GetValue gives the "Other" default when the value is missing and null when
            // the key is missing; "as string" also gives null for a non-string value, and the
            // check below keeps "Other" in both cases.
            string value = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.OSProductName, Constants.OtherString) as string;
            if (value != null)
            {
                osProductName = value;
            }

            return osProductName;
        }

        private string GetOSVersion()
        {
            try
            {
                // Get Version from CurrentMajorVersionNumber and CurrentMinorVersionNumber
                string osMajorVersion = "10";
                // Defaults used for any part that the registry lacks, giving 10.0.0 when nothing
                // is found.
                string osMinorVersion = "0";

                string osBuildVersion = "0";

                // Read as objects because these are DWORD values; ToString gives their decimal
                // text.
                object majorVersion = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentMajorVersionNumber, null);
                object minorVersion = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentMinorVersionNumber, null);

                // A missing or non-string build value leaves the build at "0".
                string buildNumber = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentBuildNumber, string.Empty) as string;

                if (majorVersion != null)
                {
                    osMajorVersion = majorVersion.ToString();
                }

                if (minorVersion != null)
                {
                    osMinorVersion = minorVersion.ToString();
                }

                if (!string.IsNullOrEmpty(buildNumber))
                {
                    osBuildVersion = buildNumber;
                }

                // For Win7 / Win8.0 / Win8.1, CurrentMajorVersionNumber is null
                if (majorVersion == null)
                {
                    // Reached only when no major version DWORD exists; CurrentVersion then decides
                    // major and minor, and any text other than 6.1, 6.2 or 6.3 keeps 10.0.
                    string currentVersion = Registry.GetValue(Constants.HKeyLocalMachine + Constants.OSVersionKey, Constants.CurrentVersion, string.Empty) as string;

                    if (!string.IsNullOrEmpty(currentVersion))
                    {
                        if (currentVersion.Equals("6.1"))
                        {
                            osMajorVersion = "7";
                            osMinorVersion = "0";
                        }
                        else if (currentVersion.Equals("6.2"))
                        {
                            osMajorVersion = "8";
                            osMinorVersion = "0";
                        }
                        else if (currentVersion.Equals("6.3"))
                        {
                            // Get 8.1 or win10 by build number (win10 build number >= 10000)
                            int build = 0;
                            // A non-numeric build leaves build at 0, which maps to 8.1; for
                            // example 6.3 with build 9600 gives 8.1.9600, and with 10240 gives
                            // 10.0.10240.
                            int.TryParse(osBuildVersion, out build);

                            if (build < 10000)
                            {
                                osMajorVersion = "8";
                                osMinorVersion = "1";
                            }
                            else
                            {
                                osMajorVersion = "10";
                                osMinorVersion = "0";
                            }
                        }
                    }
                }

                // Example: major 10, minor 0 and build 19045 give "10.0.19045".
                return osMajorVersion + "." + osMinorVersion + "." + osBuildVersion;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.ERROR, "Exception in GetOSVersion, error is " + ex.Message);
            }

            // Reached only after an exception; the fixed text replaces any parts already read.
            return "10.0.0000";
        }
    }
}
