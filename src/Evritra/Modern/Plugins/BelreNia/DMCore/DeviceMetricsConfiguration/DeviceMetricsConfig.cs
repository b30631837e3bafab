using System;
using System.Xml.Serialization;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    /// <summary>
    /// DeviceMetricsConfig Class
    /// Sample Schema
    ///	<DeviceMetricsConfig>
    ///	<SettingList>
    ///		<Setting Key="ReportUsageStatistics" Value="True/False"/>
    ///		<Setting Key="RetryInterval" Value="No. of minutes"/>
    ///		<Setting Key="ConfigFileUpdateFrequency" Value="No. of days"/>
    ///		<Setting Key="ErrorLoggingEnabled" Value="True"/>
    ///		<Setting Key="DebugLevel" Value="0/1/2"/> -- Only if ErrorLoggingEnabled = True               
    ///	</SettingList>
    ///	<EtlSettingList>
    ///		<EtlSetting Name="WsExtendedEtlConfig" Enabled="True" ReportCount="Cumulative/Unique" SendFrequency="No. of Days"/>
    ///	</EtlSettingList>
    ///	<CustomSettingList>
    ///		<CustomSetting Name="customAnalyticsConfig" Enabled="true" ReportCount="Cumulative/Unique" SendFrequency="No. of Days">
    ///			<!--CustomItemList depends if this is a present/absent metric-->
    ///			<!--CustomParamList is optional and depend on the particular use case-->
    ///			<CustomItemList>
    ///				<CustomItem Name="SC1_RS_SC2_ARSO_IBC_T" Value="True"/>
    ///			</CustomItemList>
    ///			<CustomParamList>
    ///				<CustomParam Name="ReportEventCounts" Value="true"/>
    ///			</CustomParamList>
    ///		</CustomSetting>
    ///	</CustomSettingList>
    ///</DeviceMetricsConfig>
    /// </summary>
    [Serializable()]
    [XmlRoot(ElementName = "DeviceMetricsConfig", Namespace = null)]
    public sealed class DeviceMetricsConfig
    {
        /// <summary>
        /// Gets or sets the setting list.
        /// </summary>
        /// <value>The setting list.</value>
        [XmlArray("SettingList")]
        [XmlArrayItem("Setting", typeof(Setting))]
        public Setting[] SettingList
        {
            // XmlSerializer leaves this null when the SettingList element is absent, and an empty
            // config built with new has it null too. Readers must check for null before searching.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the etl setting list.
        /// </summary>
        /// <value>The etl setting list.</value>
        [XmlArray("EtlSettingList")]
        [XmlArrayItem("EtlSetting", typeof(EtlSetting))]
        public EtlSetting[] EtlSettingList
        {
            // Element names are matched case-sensitively, so an element spelled in a different
            // case is skipped and this stays null.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the custom setting list.
        /// </summary>
        /// <value>The custom setting list.</value>
        [XmlArray("CustomSettingList")]
        [XmlArrayItem("CustomSetting", typeof(CustomSetting))]
        public CustomSetting[] CustomSettingList
        {
            // GetCustomSetting finds entries here by Name, ignoring case. If two entries share a
            // name, the first one is used.
            get;
            set;
        }

    }// end of class

}//end of namespace
