/*
 * Holds the string constants used by the event service: the date and time patterns that
 * GetDateTimeNow joins, the registry key and value names read for the OS name and version, the
 * keys CreateEventInfo uses to lift standard fields out of an event's parameters, and the two keys
 * that label the device and event JSON handed to the tracking call.
 */
namespace BelreNia.DMCore.LUDP.LUDPEventService
{
    internal class Constants
    {
        internal static class Formatting
        {
            /// <summary>
            /// Date and time are formatted separately and joined with a "T" by GetDateTimeNow.
            /// </summary>
            internal const string Date = "yyyy-MM-dd";
            internal const string Time = "HH:mm:ss";
        }

        public static readonly string OtherString = "Other";

        // Registry
        public static readonly string HKeyLocalMachine = @"HKEY_LOCAL_MACHINE\";
        /// <summary>
        /// Relative path; it is prefixed with HKeyLocalMachine to form the full key name that
        /// Registry.GetValue expects.
        /// </summary>
        public static readonly string OSVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        public static readonly string CurrentVersion = "CurrentVersion";

        
        /// <summary>
        /// DWORD values that GetOSVersion reads first; when the major one is missing it falls back
        /// to CurrentVersion.
        /// </summary>
        public static readonly string CurrentMajorVersionNumber = "CurrentMajorVersionNumber";
        public static readonly string CurrentMinorVersionNumber = "CurrentMinorVersionNumber";
        public static readonly string CurrentBuildNumber = "CurrentBuildNumber";
        public static readonly string OSProductName = "ProductName";

        // Events
        public static readonly string events = "events";
        public static readonly string eVarBase = "eVar";
        /// <summary>
        /// Keys that CreateEventInfo moves into their own JSON fields; any other key stays in
        /// e_data.
        /// </summary>
        public static readonly string EventName = "EventName";
        public static readonly string EventCategory = "EventCategory";
        public static readonly string EventSubCategory = "EventSubCategory";
        public static readonly string EventPriority = "EventPriority";
        public static readonly string EventCount = "EventCount";
        public static readonly string EventTime = "EventTime";
        public static readonly string EventEndTime = "EventEndTime";

        /// <summary>
        /// Lower-case key checked apart from EventPriority; it is not removed, so it also ends up
        /// in e_data.
        /// </summary>
        public static readonly string priority = "priority";

        // Device Info
        public static readonly string DeviceInfo = "device_info";
    }
}
