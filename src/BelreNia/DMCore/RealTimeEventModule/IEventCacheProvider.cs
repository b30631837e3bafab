using System.Collections.Generic;

namespace BelreNia.DMCore.RealTimeEventModule
{
    /// <summary>
    /// Offline store of events that could not be sent.
    /// </summary>
    internal interface IEventCacheProvider
    {
        bool CacheHasData { get; }
        bool AddEventToCache(string eventData);
        bool AddEventsToCache(List<string> eventList);
        List<string> ReadEventsFromCache();
        void UpdateIndexFile(int index);
        void ClearCache();
    }
}
