using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.QualityStats;
using BelreNia.DMCore.LUDP.ChinaSDK;
using BelreNia.DMCore.LUDP.LUDPEventService;

namespace BelreNia.DMCore.LUDP
{
    /// <summary>
    /// QualityStatsAgent to report quality stats
    /// (Make Singleton !!)
    /// </summary>
    public sealed class LUDPEventAgent
    {
        /// <summary>
        /// Lazily created shared instance. The constructor is also public, so callers should use
        /// GetInstance to share one agent.
        /// </summary>
        private static LUDPEventAgent mInstance = null;
        private static readonly object mLock = new object();

        public static LUDPEventAgent GetInstance()
        {
            // Double-checked locking. The outer check skips the lock once the agent exists. The
            // inner check stops two threads that both passed the outer check from each creating an
            // agent.
            if (null == mInstance)
            {
                lock (mLock)
                {
                    if (null == mInstance) mInstance = new LUDPEventAgent();
                }
            }
            return mInstance;
        }

        /// <summary>
        /// Evritra QualityStats object
        /// </summary>
        private EvritraQualityStats evritraQualityStats = null;

        /// <summary>
        /// key of production
        /// </summary>
        private readonly string AppQSReleaseKey = "<QS_RELEASE_KEY>";

        /// <summary>
        /// key of qa
        /// </summary>
        private readonly string AppQSQAKey = "<QS_QA_KEY>";

        /// <summary>
        /// app name
        /// </summary>
        private readonly string AppName = "BelreNia";

        /// <summary>
        /// cache folder name
        /// </summary>
        private readonly string Preload = "Preload";

        // Add China service code beign

        // China variables
        private  readonly string AppChinaReleaseKey = "<LUDP_RELEASE_APP_TOKEN>";
        private  readonly string AppChinaQAKey = "<LUDP_QA_APP_TOKEN>";
        private readonly string ChinaCacheFolder = "ChinaCacheData";

        /// <summary>
        /// Set once in Initialize. When false, ludpDataService stays null, and the only native SDK
        /// call left is Finish in the finalizer.
        /// </summary>
        private bool bIsReportChina;
        private LUDPDataService ludpDataService;

        // Add China service code end

        /// <summary>
        /// Constructor
        /// </summary>
        public LUDPEventAgent()
        {
            Initialize();
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~LUDPEventAgent()
        {
            // Qos needn't to finish

            // Add China service code beign
            LudpInterface.Finish();
            // Add China service code end
        }

        /// <summary>
        /// get app store folder(auto create when not exists)
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        private string GetAppStoreFullPath(string folderName)
        {
            // The folder is created if missing, so both caches can be written to it. An empty
            // folderName gives the BelreNia plug-in data folder itself.
            var result = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Evritra\ImController\PluginData\BelreNia",
                folderName);
            if (!Directory.Exists(result))
            {
                Directory.CreateDirectory(result);
            }
            return result;
        }

        /// <summary>
        /// Initialize quality stats object.
        /// </summary>
        public void Initialize()
        {
            Logger.Log(Logger.LogSeverity.INFO, "Enter LUDPEventAgent:Initialize");

            // Both the region check and the configuration flag must hold. If either is false,
            // regional reporting stays off for this agent's lifetime.
            bIsReportChina = isChinaArea() && Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration.DeviceMetricsSystemConfigAgent.Instance.GetReportDataToChinaEnabled();

            // The registry debug flag selects the QA keys and SDK log level 2 in place of the
            // release keys and level 0.
            var regDebug = BelreNia.DMCore.Utilities.RegistryRead.GetRegisterDebug();

            // get the version of exe
            Assembly asm = Assembly.GetExecutingAssembly();
            string productVersion = string.Empty;
            if (null != asm)
            {
                productVersion = asm.GetName().Version.ToString();
            }

            // store in ImcContoller plugin folder
            string cacheFolder = GetAppStoreFullPath(@"");

            // Quality stats is created outside the try block below, so a failure in the regional
            // setup does not leave it unset.
            evritraQualityStats = new EvritraQualityStats(AppName, productVersion,  cacheFolder, regDebug ? AppQSQAKey : AppQSReleaseKey, Preload, regDebug);

            try
            {
                if (true == bIsReportChina)
                {
                    // only doing for Pure China version
                    string chinaCacheFolder = GetAppStoreFullPath(this.ChinaCacheFolder);
                    string strAppToken =  regDebug ? AppChinaQAKey : AppChinaReleaseKey;

                    // Call LUDP initialization interface
                    var luConfig = new LUDP_CONFIG()
                    {
                        AppToken = strAppToken,
                        AppVersionName = productVersion,
                        AppVersionCode = 100,

                        // Initial the ChinaCacheData folder for ludp.db localtion
                        CacheDir = chinaCacheFolder,
                        CustomProxy = false,
                        LogLevel = regDebug ? 2 : 0,
                        CacheMaxSize = 0,
                    };

                    // A non-zero status is only logged. ludpDataService is still created, so later
                    // events are still sent through the SDK.
                    int result = LudpInterface.Initialize2(IntPtr.Zero, luConfig);
                    if (result != 0)
                    {
                        Logger.Log(Logger.LogSeverity.INFO, "Initialize ChinaSDK is " + result.ToString());
                    }

                    ludpDataService = new LUDPEventService.LUDPDataService();
                }
            }
            catch (Exception e)
            {
                // Regional setup errors are logged and swallowed. If one is thrown before
                // ludpDataService is assigned, bIsReportChina stays true and later sends fail
                // inside LogEventWaited's own catch.
                Logger.Log(Logger.LogSeverity.ERROR, "Initialize throws an exception : " + e.Message);
            }

            Logger.Log(Logger.LogSeverity.INFO, "Exist LUDPEventAgent:Initialize");
        }

        /// <summary>
        /// log event to quality stats (wait until reported)
        /// </summary>
        /// <param name="eventName"></param>
        /// <param name="eventParms"></param>
        /// <param name="eventCategory"></param>
        /// <param name="eventSubCategory"></param>
        /// <param name="priority"></param>
        public LogEventStatus LogEventWaited(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null, EventPriority priority = EventPriority.NORMAL)
        {
            try
            {
                Logger.Log(Logger.LogSeverity.INFO, "Enter LogEventWaited.");
                // The regional send runs first and inside its own try, so its failure never stops
                // the quality-stats report below.
                if (true == bIsReportChina)
                {
                    List<Tuple<String, String>> sdkParams = new List<Tuple<string, string>>();
                    sdkParams.Add(this.ludpDataService.CreateDeviceInfo());
                    // The event JSON is built from the caller's category values before the
                    // defaults below apply, so it keeps a null or empty category as an empty
                    // string.
                    sdkParams.Add(ludpDataService.CreateEventInfo(eventName, eventParms, eventCategory, eventSubCategory, priority));

                    // These defaults overwrite the local variables, so when regional reporting is
                    // on, quality stats also receives "hardware" and "empty".
                    if (string.IsNullOrEmpty(eventCategory))
                    {
                        eventCategory = "hardware";
                    }
                    if (string.IsNullOrEmpty(eventSubCategory)) 
                    {
                        eventSubCategory = "empty";
                    }

                    Logger.Log(Logger.LogSeverity.INFO, "Start Sending data to LUDP.");
                    // iValue is always 0. The device JSON and the event JSON travel as the two
                    // parameter pairs. A null eventName throws in ToUnicode, and the catch below
                    // then skips the SDK send.
                    int result = LudpInterface.TrackEvent(ToUnicode(eventCategory), ToUnicode(eventSubCategory), ToUnicode(eventName), 0, sdkParams);
                    Logger.Log(Logger.LogSeverity.INFO, "End Sending data to LUDP.");
                    if (result != 0)
                    {
                        Logger.Log(Logger.LogSeverity.INFO, "LogEventWaited ChinaSDK is " + result.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.ERROR, "LogEventWaited throws an exception : " + e.Message);
            }

            if (null != evritraQualityStats)
            {
                Logger.Log(Logger.LogSeverity.INFO, "LogEventWaited QS library, Event Name is " + eventName);
                // report event
                evritraQualityStats.LogEventWaited(eventName, eventParms, eventCategory, eventSubCategory, priority);
            }

            Logger.Log(Logger.LogSeverity.INFO, "Exit LogEventWaited.");

            // OK is returned whatever the SDK status codes were. Exceptions from the quality-stats
            // call are not caught here.
            return LogEventStatus.OK;
        }

        /// <summary>
        /// Convert string to unicode
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        private string ToUnicode(string text)
        {
            // Throws ArgumentNullException for a null string; the only caller relies on
            // LogEventWaited's catch.
            byte[] bytes = new UnicodeEncoding().GetBytes(text);
            return BytesToString(bytes);
        }

        /// <summary>
        /// Convert byte to English string
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        private string BytesToString(byte[] bytes)
        {
            StreamReader reader = new StreamReader(new MemoryStream(bytes));
            string result = reader.ReadToEnd();
            reader.Close();
            return result;
        }

        /// <summary>
        /// 判断是否是中文区
        /// </summary>
        /// <returns>判断结果</returns>
        public bool isChinaArea()
        {
            // Uses the region setting, not the display language, so a Chinese display language
            // with another region returns false.
            return System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName == "CN";
        }

    }
}
