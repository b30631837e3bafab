using System;
using System.Xml.Serialization;
using Evritra.Modern.Utilities.Services.Logging;
using System.Linq;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    /// <summary>
    /// Custom setting.
    /// </summary>
    [Serializable()]
    public sealed class CustomSetting
    {
        [XmlAttribute("name")]
        public string Name
        {
            get;
            set;
        }

        [XmlAttribute("enabled")]
        public bool Enabled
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

        [XmlAttribute("CXPsendFrequency")]
        public string CXPSendFrequency
        {
            get;
            set;
        }

        [XmlAttribute("CXPcollectFrequency")]
        public string CXPCollectFrequency
        {
            get;
            set;
        }

        [XmlArray("CustomItemList")]
        [XmlArrayItem("CustomItem", typeof(CustomItem))]
        public CustomItem[] CustomItemList
        {
            get;
            set;
        }

        [XmlArray("CustomParamList")]
        [XmlArrayItem("CustomParam", typeof(CustomParam))]
        public CustomParam[] CustomParamList
        {
            get;
            set;
        }

        /// <summary>
        /// ReportCount is read as a bool. bool.TryParse ignores case and surrounding spaces, so
        /// only "true" gives true. Values such as "Cumulative" or "Unique" do not parse and give
        /// false.
        /// </summary>
        public bool IsThisSettingAggregated
        {
            get
            {
                bool boolResult = false;
                bool.TryParse(ReportCount, out boolResult);
                return boolResult;
            }
        }

        /// <summary>
        /// Should we report this item.
        /// controlled by the config file
        /// <setting name="customAnalyticsConfig" enabled="true">
        ///	<customItemList>
        ///		<customItem name="isAC" value="true"/>
        ///  </customItemList/>
        ///   </ customSetting >
        /// this method will determine if we should report this item.
        /// itemName=isAC  then only report when ac is plugged
        /// </summary>
        /// <param name="itemName">The item name.</param>
        /// <returns></returns>
        public int ReportThisItem(string itemName)
        {
            string methodName = "DoWeReportThisItem";

            //0, report, 1, not default, 2 exception, 3 item not in list, 4 value error, 5 not report							
            int state = 1;

            try
            {
                // A null or empty name, or a missing item list, leaves state 1.
                if (!string.IsNullOrEmpty(itemName) && CustomItemList != null)
                {
                    //only support one item for now.
                    CustomItem matchingItem = CustomItemList.FirstOrDefault(s => s.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase));

                    if (matchingItem != null)
                    {
                        bool boolResult = false;
                        // Only a bool value counts: "yes" or "1" gives state 4, not 0 or 5.
                        if (bool.TryParse(matchingItem.Value, out boolResult))
                        {
                            if (boolResult)
                            {
                                state = 0;
                            }
                            else
                            {
                                state = 5;
                            }
                        }
                        else
                        {
                            state = 4;
                        }
                    }
                    else
                    {
                        state = 3;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
                state = 2;
            }

            Logger.Log(Logger.LogSeverity.Debug, "{0}: reported = {1}", itemName, state);
            return state;
        }

        /// <summary>
        /// Is report this item.
        /// </summary>
        /// <param name="itemName">Name of the item.</param>
        /// <returns>A bool.</returns>
        public bool IsReportThisItem(string itemName = null)
        {
            // False is the default for a missing list, an empty list, no match, a non-bool value,
            // or an exception.
            bool reportThisItem = false;

            try
            {
                if (CustomItemList != null && CustomItemList.Length > 0)
                {
                    //only support one item for now.
                    CustomItem matchingItem = CustomItemList.FirstOrDefault(s => string.IsNullOrEmpty(itemName) || s.Name.Equals(itemName, StringComparison.OrdinalIgnoreCase));
                    // When nothing matches, matchingItem is null; TryParse rejects null, so the
                    // result is false.
                    if (!bool.TryParse(matchingItem?.Value, out reportThisItem))
                    {
                        reportThisItem = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in IsReportThisItem, Error: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Debug, string.Format("{0}: reported = {1}", itemName, reportThisItem));
            return reportThisItem;
        }

        /// <summary>
        /// Get custom param value.
        /// </summary>
        /// <param name="parmName">Name of the parm.</param>
        /// <returns>A string.</returns>
        public string GetCustomParamValue(string parmName)
        {
            string methodName = "GetCustomParamValue";
            string paramValue = string.Empty;
            CustomParam matchingParam = null;

            try
            {
                // Returns string.Empty when the name is empty, the list is missing or nothing
                // matches. A matched param whose Value is null returns null.
                if (!string.IsNullOrEmpty(parmName) && CustomParamList != null)
                {
                    // Names are compared ignoring case, and the first match wins. A param with a
                    // null Name throws, and the method returns string.Empty.
                    matchingParam = CustomParamList.FirstOrDefault(s => s.Name.Equals(parmName, StringComparison.OrdinalIgnoreCase));
                    if (matchingParam != null)
                    {
                        paramValue = matchingParam.Value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }

            return paramValue;
        }

        /// <summary>
        /// Do we report this metric under Custom2.
        /// Contorlled by the config file like
        /// <setting name="customAnalyticsConfig" enabled="true">
        /// <customParamList>
        /// <customParam name="ReportEventCounts" value="true"/>
        /// </customParamList>
        /// </setting>
        /// if name=ReportEventCounts, and value=true, then this method will return true.
        /// </summary>
        /// <param name="name">Name of the parameter.</param>
        /// <returns>
        /// true or false,
        /// </returns>
        public bool DoWeReportThisMetric(string name)
        {
            string methodName = "DoWeReportThisMetric";
            bool reportThis = false;

            try
            {
                // A missing param, a non-bool value or an exception all give false. Only a value
                // that parses as true gives true.
                if (!string.IsNullOrEmpty(name) && CustomParamList != null)
                {
                    CustomParam matchingParam = CustomParamList.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

                    if (matchingParam != null && !bool.TryParse(matchingParam.Value, out reportThis))
                    {
                        reportThis = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception occurred in " + methodName + ", error: " + ex.Message);
            }

            return reportThis;
        }



    }// end of class

}//end of namespace
