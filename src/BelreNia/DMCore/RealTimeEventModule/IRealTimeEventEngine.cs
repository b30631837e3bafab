/*
 * Declares the event engine's contract: it reports an event with an optional category and
 * subcategory, either without a result or waiting for a ReportEventStatus, and it can check and
 * flush its cache.
 */
using System.Collections.Generic;

namespace BelreNia.DMCore.RealTimeEventModule
{
    /// <summary>
    /// The engine operations RealTimeEventEngineManager uses.
    /// </summary>
    public interface IRealTimeEventEngine
    {
        void ReportEvent(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null);
        ReportEventStatus ReportEventWaited(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null);
        bool DoesCacheContainData();
        bool FlushCache();
    }

    public enum ReportEventStatus
    {
        SuccessfullySent,
        Cached,
        NotSent
    }
}
