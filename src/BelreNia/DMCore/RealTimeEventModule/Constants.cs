/*
 * Holds shared string constants: a data folder and error log name, session limits kept as minute
 * counts in string form, registry key and value names for reading the Windows version, key names
 * for event payload fields, transmitter names, and date and time format patterns. Every field is
 * static readonly except the two format patterns, which are const.
 */
using System;

namespace BelreNia.DMCore.RealTimeEventModule
{
    static partial class Constants
    {
        #region Constants
        public static readonly String EvritraDataFolder = "Evritra";
        public static readonly String ErrorLogFileName = "QualityStatsErrors";
        public static readonly String SessionDefaultMaxMinutesBetweenPosts = "30"; // this is 30 minutes by default
        public static readonly String SessionDefaultMaxMinutesForSession = "1440"; // this is 24 hours (timemeasures are in minutes)
        /// <summary>
        /// The trailing backslash lets this root name be joined directly in front of OSVersionKey
        /// to form a full registry path of the kind Registry.GetValue accepts.
        /// </summary>
        public static readonly String HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        public static readonly String OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        /// <summary>
        /// ProductName and the version entries after it are value names read under OSVersionKey,
        /// not key paths.
        /// </summary>
        public static readonly String OSProductName = "ProductName";
        public static readonly String CurrentMajorVersionNumber = "CurrentMajorVersionNumber";
        public static readonly String CurrentMinorVersionNumber = "CurrentMinorVersionNumber";
        public static readonly String CurrentBuildNumber = "CurrentBuildNumber";
        public static readonly String CurrentVersion = "CurrentVersion";
        public static readonly String UnknownString = "Unknown";
        public static readonly String OtherString = "Other";

        /// <summary>
        /// The members from here to EventPriority are key strings, and some differ from their
        /// member names in letter case (UserId holds "UserID"), so code should use the member
        /// rather than retype the text.
        /// </summary>
        public static readonly String events = "events";
        public static readonly String eVarBase = "eVar";
        public static readonly String eListBase = "list";
        public static readonly String eventBase = "event";
        public static readonly String visitorID = "visitorID";
        public static readonly String pageName = "pageName";
        public static readonly String timestamp = "timestamp";
        public static readonly String reportSuiteID = "reportSuiteID";
        public static readonly String serverUrl = "serverUrl";
        public static readonly String priority = "priority";
        public static readonly String UserId = "UserID";
        public static readonly String Debug = "Debug";
        public static readonly String AppName = "BelreNia";
        public static readonly String CollectedDate = "CollectedDate";
        public static readonly String AppVersion = "AppVersion";
        public static readonly String SdkVersion = "SdkVersion";
        public static readonly String Mtm = "Mtm";
        public static readonly String Brand = "Brand";
        public static readonly String SubBrand = "SubBrand";
        public static readonly String Family = "Family";
        public static readonly String OSVer = "OSVer";
        public static readonly String Country = "Country";
        public static readonly String Locale = "Locale";
        public static readonly String SessionID = "SessionID";
        public static readonly String EventPriority = "EventPriority";
        #endregion
        /// <summary>
        /// Holds only a registry value name; the key it is read under is not part of this class.
        /// </summary>
        internal static class ADConstants
        {
            //REG Values
            public static readonly String ReportUsageStatistics = "ReportUsageStatistics";
        }
        /// <summary>
        /// Each transmitter name is a distinct string, so LudpOld and Ludp never compare equal even
        /// though one contains the other.
        /// </summary>
        internal static class TransmitterNames
        {
            public static readonly String Adobe = "Adobe";
            //For migration
            public static readonly String LudpOld = "LudpOld";

            public static readonly String Ludp = "Ludp";

            public static readonly String Google = "Google";
        }
        #region Formatting Constants
        /// <summary>
        /// HH is the 24-hour hour, so 3:05:09 PM renders as 15:05:09; capital MM in Date is the
        /// month while lowercase mm in Time is minutes.
        /// </summary>
        internal static class Formatting
        {
            internal const string Date = "yyyy-MM-dd";
            internal const string Time = "HH:mm:ss";
        }
        #endregion
    }
}
