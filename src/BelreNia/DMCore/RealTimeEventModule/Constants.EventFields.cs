namespace BelreNia.DMCore.RealTimeEventModule
{
    /// <summary>
    /// Application constants.
    /// </summary>
    public static partial class Constants
    {
        /// <summary>
        /// Folder name for Real Time Stats data
        /// </summary>
        public const string RealTimeStatsDataFolder = "RealTimeStatsData";

        /// <summary>
        /// event name
        /// </summary>
        public const string EventName = "e_name";

        /// <summary>
        /// event category name
        /// </summary>
        public const string EventCategory = "e_cat";

        /// <summary>
        /// event subcategory name
        /// </summary>
        public const string EventSubCategory = "e_subcat";

        /// <summary>
        /// event count
        /// </summary>
        public const string EventCount = "e_cnt";

        /// <summary>
        /// event time
        /// </summary>
        public const string EventTime = "e_time";

        /// <summary>
        /// event end time
        /// </summary>
        public const string EventEndTime = "e_endtime";
    }
}
