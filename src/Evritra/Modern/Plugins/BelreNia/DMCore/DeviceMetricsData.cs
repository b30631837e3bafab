using System.Collections.Generic;

namespace Evritra.Modern.Plugins.BelreNia.DMCore
{
    /// <summary>
    /// Device metrics data
    /// </summary>
    public sealed class DeviceMetricsData
    {
        /// <summary>
        /// Return Code
        /// </summary>
        public int ReturnCode { get; set; }
        /// <summary>
        /// Events
        /// </summary>
        public List<DeviceMetricsEvent> Events { get; set; }

        /// <summary>
        /// A default-built instance starts with an empty event list, never null.
        /// </summary>
        public DeviceMetricsData()
        { 
            Events = new List<DeviceMetricsEvent>();
        }
    }
    /// <summary>
    /// Device metrics event
    /// </summary>
    [System.Serializable]
    public sealed class DeviceMetricsEvent
    {
        /// <summary>
        /// Category
        /// </summary>
        public string Category {  get; set; }
        /// <summary>
        /// Subcategory of the event
        /// </summary>
        public string SubCategory {  get; set; }        
        /// <summary>
        /// Name of the event
        /// </summary>
        public string EventName { get; set; }
        /// <summary>
        /// event data
        /// </summary>
        public Dictionary<string,string> EventData { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public DeviceMetricsEvent()
        {
            // The default constructor gives an empty dictionary.
            EventData = new Dictionary<string,string>();
        }


        /// <summary>
        /// Stores the given dictionary itself, so it may be null and is shared with the caller.
        /// </summary>
        public DeviceMetricsEvent(
            string category,
            string subCategory,
            string eventName,
            Dictionary<string,string> eventData)
        {
            Category = category;
            SubCategory = subCategory;
            EventName = eventName;
            EventData = eventData;
        }
    }
}
