using System;
using System.Collections.Generic;
using System.Reflection;

using Evritra.Modern.Utilities.Services.Logging;

namespace BelreNia.DMCore.RealTimeEventModule
{
    /// <summary>
    /// This class provides methods to report and send offline events to the Real-Time Event network.
    /// </summary>
    public sealed class RealTimeEventEngineManager
    {
        private static RealTimeEventEngineManager mInstance = null;

        private RealTimeEventEngine mEvritraCloudAPI;

        private static readonly object mLock = new object();

        /// <summary>
        /// Checked again inside the lock so threads racing past the first check create only one
        /// instance.
        /// </summary>
        public static RealTimeEventEngineManager GetInstance()
        {
            if (mInstance == null)
            {
                lock (mLock)
                {
                    if (mInstance == null)
                        mInstance = new RealTimeEventEngineManager();
                }
            }
            return mInstance;

        }

       private string mstrAppName = "RalnoRia";
       private string mstrAppID = "<APP_ID>";
        public RealTimeEventEngineManager(bool bDebug = false)
        {
           
            try
            {
                // If the engine fails to construct, mEvritraCloudAPI stays null and every method
                // below returns false.
                string appVersion = Assembly.GetExecutingAssembly()?.GetName().Version.ToString();

                mEvritraCloudAPI = new RealTimeEventEngine(mstrAppName, appVersion, mstrAppID);
            }
            catch(Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Critical, "the Mectrics failed initialize, exception=" + ex.Message.ToString());
            }
        }
        /// <summary>
        /// This method re-sends the cached events if the cache holds any.
        /// </summary>
        public bool ResetData()
        {
            // Returns true only when cached data existed and the flush succeeded. An empty cache
            // returns false.
            try
            {
                //Only need to call for first event report, aysncDataTransmitter can resent data
                if (mEvritraCloudAPI != null && mEvritraCloudAPI.DoesCacheContainData())
                {
                    if (mEvritraCloudAPI.FlushCache())
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Success to resent the metric event .");
                        return true;
                    }
                    Logger.Log(Logger.LogSeverity.Info, "Failed to re-sent the metric event .");
                }

            }
            catch (System.Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Critical, "ResetData(), exception=" + ex.Message.ToString());
            }
            return false;
        }
       
        /// <summary>
        /// This method sends event data to queue.
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventData"></param>
        public bool CallReportEvent(string eventName, Dictionary<string, string> eventData)
        {
            try
            {
                // True means the event was handed to the engine, not that it was delivered.
                if (mEvritraCloudAPI == null) return false;

                //async, don't need to check the return.
                mEvritraCloudAPI.ReportEvent(eventName, eventData, null, null);
                return true;
            }
            catch (System.Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "CallLogEventWaited(), exception=" + ex.Message.ToString());
            }
            return false;
        }
        /// <summary>
        /// This method sends event data to queue and send all data in queue.
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventData"></param>
        public bool CallReportEventWaited(string eventName, Dictionary<string, string> eventData)
        {
            try
            {
                if (mEvritraCloudAPI == null) return false;

                var status = mEvritraCloudAPI.ReportEventWaited(eventName, eventData, null, null);
                // Every status other than SuccessfullySent is reported as false.
                switch (status)
                {
                    case (ReportEventStatus.SuccessfullySent):
                        Logger.Log(Logger.LogSeverity.Info, "Success to report this metric event " + eventName);
                        return true;
                    default:
                        Logger.Log(Logger.LogSeverity.Info, "Failed to report metrics, status code " + status.ToString());
                        break;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "CallLogEventWaited(), exception=" + ex.Message.ToString());
            }
            return false;
        }
    }
}
