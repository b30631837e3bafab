/*
 * Reports named events, each with an optional category, subcategory and extra fields, as JSON to a
 * remote endpoint. Payloads that fail to send are kept in a text-file cache under the local
 * application-data folder. ReportEvent runs the send on a BackgroundWorker tracked in _threadPool,
 * while ReportEventWaited runs it on the calling thread and returns a status. Both go through
 * DoLogEvent, which first tries to resend cached payloads in TransmitCache under a named mutex,
 * then builds the payload in CreateJsonData and sends it in LogJsonEvent. A stored "userId,apiKey"
 * credential is checked first; when it is missing or malformed, RegisterDeviceFromService makes a
 * new one by proof-of-work and posts the registration.
 */
using BelreNia.DMCore.RealTimeEventModule.Json;
using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Environment = System.Environment;

namespace BelreNia.DMCore.RealTimeEventModule
{
    public sealed class RealTimeEventEngine : IRealTimeEventEngine
    {
        /// <summary>
        /// Event processing thread pool
        /// </summary>
        private readonly List<BackgroundWorker> _threadPool = new List<BackgroundWorker>();
        /// <summary>
        /// Folder under LocalApplicationData, created by the constructor when absent and handed to
        /// the text-file cache as its storage location.
        /// </summary>
        private readonly string _qualityStatsUserDataFolder;
        /// <summary>
        /// Static, so when RegisterDeviceFromService finds a registry override it replaces this
        /// value for every instance in the process, and later registrations use the override.
        /// </summary>
        private static string RegisterDeviceUrl = @"https://api.metrics.example/upe/auth/registerDevice";
        /// <summary>
        /// File-name prefix passed to TextFileCache; the cache uses it together with the app name.
        /// </summary>
        private readonly string LudpTransmitterPrefix = "repo2_";
        private string AppName = string.Empty;
        private string AppVersion = string.Empty;
        private string AppID = string.Empty;

        /// <summary>
        /// Current SerialNumber
        /// </summary>
        private static string _serialNumber;

        /// <summary>
        /// UTC offset of the local zone at construction, as TimeSpan text such as "05:30:00" or
        /// "-08:00:00".
        /// </summary>
        private string _currentTimeZoneOffset = "00:00:00";
        /// <summary>
        /// Offline store for payloads that fail to send; DoLogEvent, LogJsonEvent, TransmitCache
        /// and FlushCache all share this one instance.
        /// </summary>
        private readonly IEventCacheProvider mCloudOfflineCacheManager;
        private RealTimeEventLogger mCloudTransmitter;
        /// <summary>
        /// Named mutex, so instances in other processes that use the same app name contend for the
        /// same cache flush.
        /// </summary>
        private readonly Mutex mTransmitCacheLock;
        /// <summary>
        /// Combined with "-" and the app name to form the mutex name.
        /// </summary>
        private const string TransmitCacheGuid = "8B5EE2B9-2F53-4D33-A963-3C79290B1E20";
        /// <summary>
        /// Report endpoint, replaced in the constructor when the registry supplies a test URL.
        /// </summary>
        private string DefaultCloudUrl = @"https://api.metrics.example/upe/data/producer/realtime/realtime/report";
        /// <summary>
        /// Auto-reset event: Cancel sets it and Pause waits on it. One Set wakes a single waiting
        /// Pause and then resets, and a Set with no waiter stays signalled until the next Pause.
        /// </summary>
        private AutoResetEvent threadKilledEvent = new AutoResetEvent(false);
        /// <summary>
        /// Parsed with new Guid for the ClientAgentId in registrations and the clientAgentId in
        /// each payload.
        /// </summary>
        private const string clientID = "00000000-0000-0000-0000-000000000000";
        private const string REQUEST_METHOD = "POST";
        private const string REQUEST_CONTENT_TYPE = "application/json";
        /// <summary>
        /// Milliseconds, so registration posts give up after 30 seconds.
        /// </summary>
        private const int REQUEST_TIMEOUT = 30000;
        /// <summary>
        /// UTC timestamp pattern: eight date digits, a literal T, six time digits and a literal Z,
        /// 16 characters in all.
        /// </summary>
        private const string DateTimeFormat = @"yyyyMMdd'T'HHmmss'Z'";
        /// <summary>
        /// Prefix of the string hashed by the proof-of-work in GenerateApiKey; it changes every
        /// resulting key.
        /// </summary>
        public const string Sha512_Salt = "SHA512_SALT_PLACEHOLDER";

        /// <summary>
        /// The order matters: the folder must exist before the cache is built over it, and the
        /// serial number and endpoint must be set before any event is reported.
        /// </summary>
        public RealTimeEventEngine(string appName, string appVersion, string appID)
        {
            AppID = appID;
            AppName = appName;
            AppVersion = appVersion;
            // Read once here and not refreshed, so a daylight-saving change after construction is
            // not reflected.
            _currentTimeZoneOffset = GetCurrentTimeZoneOffset();

            _qualityStatsUserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                                                                                @"Evritra\ImController\PluginData\BelreNia",
                                                                                                                Constants.RealTimeStatsDataFolder);

            if (!Directory.Exists(_qualityStatsUserDataFolder))
            {
                Directory.CreateDirectory(_qualityStatsUserDataFolder);
            }

            mCloudOfflineCacheManager = new TextFileCache(appName, _qualityStatsUserDataFolder, LudpTransmitterPrefix);
            // The serial number goes into a static field, so the most recently constructed engine
            // decides the device hash used by every instance and by the static registration
            // method.
            SystemInfo systemInfo = new SystemInfo(true); 
            _serialNumber = systemInfo.serialNumber; 
            // A non-empty registry value overrides the default report endpoint for this instance's
            // transmitter.
            var url = RegistryRead.GetTestUrl();
            if (!string.IsNullOrEmpty(url))
            {
                DefaultCloudUrl = url;
            }
            mCloudTransmitter = new RealTimeEventLogger(DefaultCloudUrl);
            bool createdNew = false;
            
            MutexSecurity sec = new MutexSecurity();
            
            // Created unowned (false), so the first WaitOne(0) in TransmitCache can acquire it.
            // The mutex stays open for the life of this object.
            mTransmitCacheLock = new Mutex(false, TransmitCacheGuid + "-" + appName, out createdNew, sec);
        }

        public void Cancel()
        {
            // Cancel does not wait for workers to stop. CancelAsync only sets CancellationPending,
            // which TransmitCache checks between cached records, so a worker already sending the
            // current event finishes that send.
            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}, {1} Threads need killing", new object[] { "Cancel", _threadPool.Count });
            // Locked because completion handlers remove workers from the same list on other
            // threads, and enumeration would fail if the list changed mid-loop.
            lock (_threadPool)
            {
                if (_threadPool.Any())
                {
                    foreach (var worker in _threadPool)
                    {
                        worker.CancelAsync();
                    }
                }
            }
            // Wakes a TransmitCache loop blocked in Pause so it writes unsent events back and
            // stops; with no pause waiting, the next Pause returns at once.
            threadKilledEvent?.Set();
        }

        /// <summary>
        /// Reporting Event without waiting
        /// </summary>
        /// <param name="eventName">name of the event</param>
        /// <param name="eventParms">additional event parameters to report</param>
        public void ReportEvent(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null)
        {
            // Returns as soon as the worker is started, so the caller never sees whether the event
            // was sent, cached or dropped.
            Logger.Log(Logger.LogSeverity.Debug, "Logging event{0}", new object[] { eventName });            
            try
            {
                if (!string.IsNullOrEmpty(eventName))
                {
                    // The reserved keys are written first and the caller's parameters after, so a
                    // parameter named e_name, e_cat or e_subcat overwrites the argument. For
                    // example, eventParms {"e_cat": "x"} gives category "x" whatever eventCategory
                    // was.
                    Dictionary<string, string> eventData = new Dictionary<string, string>();
                    eventData[Constants.EventName] = eventName;
                    eventData[Constants.EventCategory] = eventCategory;
                    eventData[Constants.EventSubCategory] = eventSubCategory;
                    if (eventParms != null)
                    {
                        foreach (KeyValuePair<string, string> parm in eventParms)
                        {
                            eventData[parm.Key] = parm.Value;
                        }
                    }

                    // Both flags are stored in BackgroundWorkerParameters; DoLogEvent reads only
                    // EventData from it.
                    ThreadedLogEvent(eventData, true, true);
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "eventName is not set in LogEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in {0}: {1}", new object[] { ex.Source, ex.Message });
            }
        }

        /// <summary>
        /// Reporting Event and waiting for the result
        /// </summary>
        /// <param name="eventName">name of the event</param>
        /// <param name="eventParms">additional event parameters to report</param>
        public ReportEventStatus ReportEventWaited(string eventName, Dictionary<string, string> eventParms, string eventCategory = null, string eventSubCategory = null)
        {
            // Stays Cached when the name is empty or an exception escapes below, even though
            // nothing was put in the cache in those cases.
            var ret = ReportEventStatus.Cached;
            Logger.Log(Logger.LogSeverity.Debug, "Logging event{0}", new object[] { eventName });            
            try
            {
                if (!string.IsNullOrEmpty(eventName))
                {
                    Dictionary<string, string> eventData = new Dictionary<string, string>();
                    eventData[Constants.EventName] = eventName;
                    eventData[Constants.EventCategory] = eventCategory;
                    eventData[Constants.EventSubCategory] = eventSubCategory;
                    if (eventParms != null)
                    {
                        foreach (KeyValuePair<string, string> parm in eventParms)
                        {
                            eventData[parm.Key] = parm.Value;
                        }
                    }

                    // Same key order as ReportEvent, so the two methods send identical payloads
                    // for identical input.
                    var parms = new BackgroundWorkerParameters(eventData, true, true);

                    // Runs on the caller's thread with no worker, so TransmitCache never sees a
                    // cancellation request. A registration proof-of-work and both HTTP calls all
                    // block the caller.
                    ret = DoLogEvent(null, parms);
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "eventName is not set in LogEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in {0}: {1}", new object[] { ex.Source, ex.Message });
            }

            return ret;
        }


        /// <summary>
        /// Make a call to send the values to the background thread
        /// </summary>
        /// <param name="eventData"></param>
        private void ThreadedLogEvent(Dictionary<string, string> eventData, bool formatData, bool useNewFormat)
        {
            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "ThreadedLogEvent" });
            try
            {
                // One worker per event. Many quick calls run concurrently, and their cache flushes
                // are serialized by the mutex, where a worker that cannot take the lock skips the
                // flush.
                BackgroundWorker backgroundWorker = new BackgroundWorker();
                BackgroundWorkerParameters param = new BackgroundWorkerParameters(eventData, formatData, useNewFormat);
                backgroundWorker.WorkerSupportsCancellation = true;
                backgroundWorker.DoWork += new DoWorkEventHandler(backgroundTransmitter_DoWork);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_RunWorkerCompleted);
                // The worker is added before RunWorkerAsync so the completion handler always finds
                // it. Added afterwards, a fast completion could run Remove first and leave a
                // finished worker in the list for Cancel.
                lock (_threadPool)
                {
                    _threadPool.Add(backgroundWorker);
                }
                backgroundWorker.RunWorkerAsync(param);
            }
            catch (Exception exx)
            {
                // Logs the throwing member from TargetSite rather than the message.
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in " + exx.Source, new object[] { exx.TargetSite.ToString() });
            }
        }

        /// <summary>
        /// Send the events to the server
        /// </summary>
        /// <param name="sender">the background worker</param>
        /// <param name="e">parameters</param>
        private void backgroundTransmitter_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a thread-pool thread started by RunWorkerAsync; e.Argument carries the
            // BackgroundWorkerParameters built by ThreadedLogEvent.
            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "backgroundTransmitter_DoWork" });

            try
            {
                if (e != null)
                {
                    // worker is null when sender is not a BackgroundWorker, and TransmitCache then
                    // skips its cancellation check.
                    BackgroundWorker worker = sender as BackgroundWorker;

                    //Set to low priority so other, more important things on the PC work
                    Thread.CurrentThread.Priority = ThreadPriority.Lowest;

                    // A null result from "as" means the argument was not
                    // BackgroundWorkerParameters, and the event is dropped after logging.
                    var parms = e.Argument as BackgroundWorkerParameters;
                    if (parms != null)
                    {
                        // The returned status is discarded because nothing waits on a background
                        // report.
                        DoLogEvent(worker, parms);
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Debug, "Parameters passed to worker thread were not created properly");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Debug, "No parameters passed to worker thread");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in {0}: {1}", new object[] { ex.Source, ex.Message });
            }
            finally
            {
                // The pool thread goes back to normal priority for the work that reuses it.
                Thread.CurrentThread.Priority = ThreadPriority.Normal;
            }
        }

        /// <summary>
        /// worker thread finished, remove it from the thread list
        /// </summary>
        /// <param name="sender">the thread calling this</param>
        /// <param name="e">the arguments</param>
        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Raised once for each worker when DoWork returns or throws. Removing it keeps
            // _threadPool limited to workers that are still running, which is what Cancel walks.
            try
            {
                if (sender != null)
                {
                    var worker = sender as BackgroundWorker;
                    if (worker != null)
                    {
                        lock (_threadPool)
                        {
                            _threadPool.Remove(worker);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in backgroundTransmitter_RunWorkerCompleted: {0}", new object[] { ex.Message });
            }
        }

        /// <summary>
        /// Do the actual logging
        /// </summary>
        /// <param name="sender">The Worker Thread</param>
        /// <param name="parms">The event parameters</param>
        private ReportEventStatus DoLogEvent(BackgroundWorker sender, BackgroundWorkerParameters parms)
        {
            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "DoLogEvent" });
            try
            {
                // Cached events are resent before the new one, and the new event is sent whatever
                // TransmitCache returns, including when another holder has the mutex.
                if (mCloudOfflineCacheManager.CacheHasData)
                {
                    //Transmit any pending cache events
                    TransmitCache(sender, mCloudOfflineCacheManager, mCloudTransmitter);
                }

                //Transmit this event
                if (LogEventToLudp(parms.EventData))
                {
                    // Returned when the transmitter accepted the event.
                    return ReportEventStatus.SuccessfullySent;
                }

                // Returned for every other outcome of LogEventToLudp, which includes an
                // Unauthorized registration where LogJsonEvent returns without caching.
                return ReportEventStatus.Cached;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in {0}: {1}", new object[] { ex.Source, ex.Message });
            }

            // Reached only when something in the try throws past the callees' own handlers, such
            // as CacheHasData.
            return ReportEventStatus.NotSent;
        }

        /// <summary>
        /// Lets callers check for a pending backlog without sending anything.
        /// </summary>
        public bool DoesCacheContainData()
        {
            return mCloudOfflineCacheManager.CacheHasData;
        }

        /// <summary>
        /// Flushes on the calling thread with no worker, so there is no cancellation check. It
        /// returns false when another holder has the mutex or any cached record failed.
        /// </summary>
        public bool FlushCache()
        {
            return TransmitCache(null, mCloudOfflineCacheManager, mCloudTransmitter);
        }
        /// <summary>
        /// Log the event to the cloud
        /// </summary>
        /// <param name="eventData"></param>
        /// <returns></returns>
        private bool LogEventToLudp(Dictionary<string, string> eventData)
        {
            // False unless LogJsonEvent reports that the transmitter accepted the event.
            bool returnValue = false;
            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "LogEventToLudp" });
            try
            {
                if (eventData != null)
                {
                    returnValue = LogJsonEvent(eventData, mCloudTransmitter, mCloudOfflineCacheManager);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in LogEventToGoogle, error is " + ex.Message);
            }

            return returnValue;
        }
        /// <summary>
        /// Log an event to the specified accounts
        /// </summary>
        /// <param name="eventData">the event data</param>
        /// <param name="transmitter">the transmitter for the account</param>
        /// <param name="cacheProvider">the cache provider for the account</param>
        private bool LogJsonEvent(Dictionary<string, string> eventData, RealTimeEventLogger transmitter,
                                                               IEventCacheProvider cacheProvider)
        {
            // status stays BadRequest unless registration is attempted, so a well-formed stored
            // credential always goes straight to sending.
            bool logResult = false;
            HttpStatusCode status = HttpStatusCode.BadRequest;

            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "LogJsonEvent" });
            try
            {
                if (eventData != null)
                {
                    var isErrorReading = false;
                    var result = string.Empty;
                    var credential = CredentialMethods.GetCredential();
                    // The credential must be "userId,apiKey": a 36-character GUID string and a
                    // 128-character key, which matches the hex length of the SHA-512 key made by
                    // GenerateApiKey.
                    if ((!string.IsNullOrEmpty(credential) && credential.Contains(",")))
                    {
                        var splitData = credential.Split(',');
                        isErrorReading = !(splitData.Length == 2 && splitData[0].Length == 36 && splitData[1].Length == 128);
                        if (isErrorReading)
                        {
                            status = RegisterDeviceFromService();
                        }
                    }
                    else
                    {
                        status = RegisterDeviceFromService();
                    }
                    // Only a 401 from registration stops the send, and that event is neither sent
                    // nor cached. Other registration failures fall through and the event is still
                    // sent.
                    if (status == HttpStatusCode.Unauthorized)
                    {
                        return logResult;
                    }

                    // CreateJsonData reads the credential again, so it picks up one just stored by
                    // RegisterDeviceFromService.
                    result =  CreateJsonData(eventData);
                    if (transmitter != null)
                    {
                        logResult = transmitter.LogEvent(result, false);
                    }

                    // Any failed send, including a null transmitter, puts the payload in the
                    // offline cache for a later TransmitCache pass.
                    if (!logResult)
                    {
                        //add the event to the offline cache
                        cacheProvider.AddEventToCache(result);
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Error, "eventData is null in LogJsonEvent");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in LogJsonEvent, error is " + ex.Message);
            }

            return logResult;
        }

        /// <summary>
        /// Builds identity and API key, stores the credential and then posts the registration.
        /// BadRequest is returned when anything throws, for example when the stored user id is not
        /// valid GUID text.
        /// </summary>
        public static HttpStatusCode RegisterDeviceFromService()
        {
            var status = HttpStatusCode.BadRequest;
            var device = new RegisterDevice();
            try
            {
                device.Identity = new UserIdentity();
                var credential = CredentialMethods.GetCredential();
                var userId = CredentialMethods.GetUserId();
                // new Guid throws FormatException on malformed text, which the catch turns into
                // BadRequest before any credential is written.
                device.Identity.AnonymousUserId = new Guid(userId);
                // The device id is the salted SHA-256 hex of the serial number, the same value
                // CreateJsonData puts in d_id.
                device.Identity.AnonymousDeviceId = HashData(_serialNumber);
                device.Identity.ClientAgentId = new Guid(clientID);
                // This proof-of-work can take a long time, since GenerateApiKey loops until the
                // hash has 18 leading zero bits.
                device.RegistrationDetails = GenerateApiKey(device.Identity);
                // The credential is stored before the post, so even if the post fails, later calls
                // find a well-formed credential and do not register again.
                CredentialMethods.PutCredential(device.Identity.AnonymousUserId + "," + device.RegistrationDetails.ApiKey);
                var result = Json.JsonSerializer.Serialize(device);
                // A non-empty registry value overrides the static registration URL for this and
                // every later call.
                var registrationUrl = RegistryRead.GetRegisterDeviceUrlTest();
                if (!string.IsNullOrEmpty(registrationUrl))
                {
                    RegisterDeviceUrl = registrationUrl;
                }
                status = SendRequestAsync(result, new Uri(RegisterDeviceUrl));
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, ex.Message);
            }

            return status;
        }

        /// <summary>
        /// Synchronous: it returns only after the response arrives or the 30-second timeout passes.
        /// It gives back the response status, Unauthorized when the error message mentions 401, and
        /// BadRequest on any other failure.
        /// </summary>
        public static HttpStatusCode SendRequestAsync(string payload, Uri url)
        {
            var status = HttpStatusCode.BadRequest;

            try
            {
                // These throws are caught by this method's own catch, so a null url or empty
                // payload gives BadRequest.
                if (null == url)
                    throw new ArgumentNullException("url");
                if (string.IsNullOrEmpty(payload))
                    throw new ArgumentNullException("payload", "Value cannot be null or an empty string");

                var bytes = Encoding.UTF8.GetBytes(payload);
                // Turns on TLS 1.2 and clears SSL3, TLS 1.0 and 1.1. ServicePointManager is
                // process-wide, so this affects every later request in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11);
                var request = (HttpWebRequest)WebRequest.Create(url);

                request.ContentLength = bytes.Length;
                request.Method = REQUEST_METHOD;
                request.ContentType = REQUEST_CONTENT_TYPE;
                request.Timeout = REQUEST_TIMEOUT;
                // Sends the body at once instead of waiting for a 100-Continue reply.
                request.ServicePoint.Expect100Continue = false;

                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }

                // GetResponse throws WebException for non-success statuses, so this block runs
                // mainly for 2xx responses.
                using (var webResponse = (HttpWebResponse)request.GetResponse())
                {
                    status = webResponse.StatusCode;
                    Logger.Log(Logger.LogSeverity.Debug, "Status from validate server webResponse: {0}", new object[] { status });

                    if (status == HttpStatusCode.OK)
                    {
                        Logger.Log(Logger.LogSeverity.Debug, "response status: " + status);
                    }
                }
            }
            catch (Exception ex)
            {
                // A 401 is detected from the exception text, and LogJsonEvent uses it to drop the
                // event.
                if (ex.Message.Contains("401"))
                {
                    status = HttpStatusCode.Unauthorized;
                }
                Logger.Log(Logger.LogSeverity.Debug, "Exception caught in PostRequest {0}", new object[] { ex.Message });
            }

            Logger.Log(Logger.LogSeverity.Debug, "Result from webResponse: {0}", new object[] { status });

            return status;
        }
        /// <summary>
        /// Builds a one-event payload. It returns an empty string when the credential has no comma
        /// or an exception occurs.
        /// </summary>
        private string CreateJsonData(Dictionary<string, string> eventData)
        {
            string jsonData = string.Empty;

            try
            {              
                if (eventData != null)
                {
                    // Works on a copy, so removing the reserved keys below leaves the caller's
                    // dictionary intact.
                    Dictionary<string, string> metricsData = new Dictionary<string, string>(eventData);
                    JsonData data = new JsonData();
                    var dateTimeNow = GetDateTimeNow();
                    data.d_id = HashData(_serialNumber);
                    data.identity = new JsonIdentity();
                    var credential = CredentialMethods.GetCredential();
                    // A credential with a comma but the wrong lengths still produces a payload,
                    // only without anonUserId and APIKey.
                    if (!string.IsNullOrEmpty(credential) && credential.Contains(","))
                    {
                        var splitData = credential.Split(',');

                        if (splitData.Length == 2 && splitData[0].Length == 36 && splitData[1].Length == 128)
                        {
                            data.identity.anonUserId = new Guid(splitData[0]);
                            data.identity.APIKey = splitData[1];
                        }
                    }
                    else
                    {
                        return string.Empty;
                    }
                    data.identity.anonDeviceId = data.d_id;
                    data.identity.clientAgentId = new Guid(clientID);
                    data.app_info = new JsonAppData();
                    data.app_info.a_key = AppID;
                    data.app_info.a_ver = AppVersion;

                    List<JsonEventData> events = new List<JsonEventData>();
                    JsonEventData evt = new JsonEventData();
                    evt.e_data = new Dictionary<string, string>();
                    // The indexer throws KeyNotFoundException without e_name; both report methods
                    // always set it, and ?? turns a null value into "".
                    evt.e_name = metricsData[Constants.EventName] ?? string.Empty;
                    metricsData.Remove(Constants.EventName);
                    if (metricsData.ContainsKey(Constants.EventCategory))
                    {
                        evt.e_cat = metricsData[Constants.EventCategory] ?? string.Empty;
                        metricsData.Remove(Constants.EventCategory);
                    }
                    else
                    {
                        evt.e_cat = string.Empty;
                    }

                    if (metricsData.ContainsKey(Constants.EventSubCategory))
                    {
                        evt.e_subcat = metricsData[Constants.EventSubCategory] ?? string.Empty;
                        metricsData.Remove(Constants.EventSubCategory);
                    }
                    else
                    {
                        evt.e_subcat = string.Empty;
                    }

                    // An absent count becomes "1". A present but null count becomes "", not "1".
                    if (metricsData.ContainsKey(Constants.EventCount))
                    {
                        evt.e_cnt = metricsData[Constants.EventCount] ?? string.Empty;
                        metricsData.Remove(Constants.EventCount);
                    }
                    else
                    {
                        evt.e_cnt = "1";
                    }

                    // An absent start time becomes the local time from GetDateTimeNow, with no
                    // offset.
                    if (metricsData.ContainsKey(Constants.EventTime))
                    {
                        evt.e_time = metricsData[Constants.EventTime] ?? string.Empty;
                        metricsData.Remove(Constants.EventTime);
                    }
                    else
                    {
                        evt.e_time = dateTimeNow;
                    }

                    if (metricsData.ContainsKey(Constants.EventEndTime))
                    {
                        evt.e_endtime = metricsData[Constants.EventEndTime] ?? string.Empty;
                        metricsData.Remove(Constants.EventEndTime);
                    }
                    else
                    {
                        evt.e_endtime = string.Empty;
                    }

                    // Every key left after the reserved ones are removed goes into e_data. For
                    // example, {e_name: "Start", e_cat: null, "mode": "x"} gives e_cat "",
                    // e_subcat "", e_cnt "1", e_time now and e_data {mode: x}.
                    foreach (var kvp in metricsData)
                    {
                        evt.e_data[kvp.Key] = kvp.Value;
                    }
                    
                    events.Add(evt);
                    data.events = events.ToArray();
                    jsonData = JsonSerializer.Serialize(data);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, "Exception in CreateJsonData, error is " + ex.Message);
            }

            return jsonData;
        }

        /// <summary>
        /// Local time with no offset, 19 characters in the form yyyy-MM-ddTHH:mm:ss, in the
        /// Gregorian calendar whatever the current culture.
        /// </summary>
        private string GetDateTimeNow()
        {
            // DateTime.Now is read once, so the date half and the time half come from the same
            // instant.
            DateTime dateTime = DateTime.Now;
            return dateTime.ToString(Constants.Formatting.Date, CultureInfo.InvariantCulture) + "T" + dateTime.ToString(Constants.Formatting.Time, CultureInfo.InvariantCulture);
        }

        private string GetCurrentTimeZoneOffset()
        {
            // Uses the local zone's offset at the current moment, so daylight saving time is
            // included when it is in effect.
            return TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now).ToString();
        }
        /// <summary>
        /// Transmit the cached events
        /// </summary>
        /// <param name="worker">The worker thread transmitting the cache</param>
        /// <param name="offlineCache">The offline cache</param>
        /// <param name="transmitterUsed">The transmitter</param>
        private bool TransmitCache(BackgroundWorker worker, IEventCacheProvider offlineCache, RealTimeEventLogger transmitterUsed)
        {
            // Sends cached events under the named mutex. WaitOne(0) does not wait, so when another
            // thread or process holds the lock, this returns false without sending. It also
            // returns false when a send fails, a record throws, or the worker is cancelled or
            // killed before every event was sent.
            bool returnValue = false;
            // Callers are DoLogEvent, with a worker or null, and FlushCache, with null.
            Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "TransmitCache" });

            // WaitOne(0) does not wait, and a successful WaitOne must be matched by the
            // ReleaseMutex in the finally block on the same thread.
            if (mTransmitCacheLock.WaitOne(0))
            {
                Logger.Log(Logger.LogSeverity.Debug, "Entering: {0}", new object[] { "TransmitCache Locked area" });
                try
                {
                    //Gets cached events
                    var cachedEvents = offlineCache.ReadEventsFromCache();
                    bool success = true;
                    // A null or empty read counts as success, so returnValue becomes true below
                    // without touching the cache file.
                    if (cachedEvents != null && cachedEvents.Any())
                    {
                        //Should only have a few events to go through, so this works now
                        for (int i = cachedEvents.Count - 1; i >= 0; i--)
                        {
                            try
                            {
                                if ((worker != null) && (worker.CancellationPending))
                                {
                                    // Taking too long, bailing out
                                    Logger.Log(Logger.LogSeverity.Debug, "Thread aborting");
                                    success = false;
                                    DumpEventsToCache(cachedEvents, offlineCache);
                                    break;
                                }
                                // Passes true as the second argument for cached payloads, where
                                // LogJsonEvent passes false for new ones.
                                if (transmitterUsed.LogEvent(cachedEvents[i], true))
                                {
                                    //event successfully sent - remove it
                                    cachedEvents.RemoveAt(i);
                                    // The index is updated after each removal so it matches the
                                    // number of events still cached.
                                    offlineCache.UpdateIndexFile(cachedEvents.Count);
                                }
                                else
                                {
                                    //Dump the events back in the cache
                                    DumpEventsToCache(cachedEvents, offlineCache);

                                    // can't talk to the server, stop this cycle;
                                    success = false;
                                    break;
                                }
                                //only pause on certain indexes
                                // Pauses 100 ms at every tenth index; with 25 cached events, that
                                // is at i = 20, 10 and 0. A kill event during the pause ends the
                                // loop, and the events not yet sent are written back.
                                if (i % 10 == 0)
                                {
                                    Logger.Log(Logger.LogSeverity.Debug, "Pausing");
                                    if (Pause(100))
                                    {
                                        Logger.Log(Logger.LogSeverity.Debug, "Exiting because got thread kill event");
                                        if (cachedEvents.Any())
                                        {
                                            success = false;
                                            DumpEventsToCache(cachedEvents, offlineCache);
                                        }
                                        break;
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                // A record that throws stays in the list. The loop goes on to the
                                // next index, and success becomes false, so the cache is not
                                // cleared at the end.
                                Logger.Log(Logger.LogSeverity.Debug, "Exception Occurred while transmitting cache record {0} {1}",
                                    new object[] { i, ex.Message });
                                success = false;
                            }
                        }
                        // The file is cleared only when no record failed and no stop was
                        // requested. Partial progress is kept through the index updates and
                        // rewrites above.
                        if (success)
                        {
                            Logger.Log(Logger.LogSeverity.Debug, "All cached events transmitted, clearing cache file");
                            offlineCache.ClearCache();
                            returnValue = true;
                        }
                    }
                    else
                    {
                        //nothing to transmit so send back true so the current event can be logged  
                        returnValue = true;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in {0}: {1}", new object[] { ex.Source, ex.Message });
                }
                finally
                {
                    // Released in finally so a throw inside the loop cannot leave the mutex held
                    // and block every later flush.
                    mTransmitCacheLock.ReleaseMutex();
                }
                Logger.Log(Logger.LogSeverity.Debug, "Exiting: {0}", new object[] { "TransmitCache Locked Area" });
            }

            Logger.Log(Logger.LogSeverity.Debug, "Exiting: {0}", new object[] { "TransmitCache" });
            return returnValue;
        }
        private bool Pause(int pauseTime)
        {
            // True when threadKilledEvent is set within pauseTime milliseconds, false on timeout.
            return threadKilledEvent.WaitOne(pauseTime);
        }
        /// <summary>
        /// Failed to send the cached event or we need to bail out, re-cache
        /// </summary>
        /// <param name="cachedEvents"></param>
        /// <param name="cacheProvider"></param>
        private void DumpEventsToCache(List<string> cachedEvents, IEventCacheProvider cacheProvider)
        {
            // Replaces the cache contents with the given list, then empties the list so the
            // caller's loop treats the remaining events as handled.
            try
            {
                cacheProvider.ClearCache();
                cacheProvider.AddEventsToCache(cachedEvents);
                cachedEvents.Clear();
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Debug, "Exception occurred in {0}: {1}", new object[] { ex.Source, ex.Message });
            }
        }

        /// <summary>
        /// Returns 64 lowercase hex characters (32 bytes as "x2"), or an empty string for null or
        /// empty input. The same input always gives the same output.
        /// </summary>
        public static string HashData(string input)
        {
            string output = string.Empty;
            // Prepended to the input, so the hash differs from a plain SHA-256 of the input.
            var salt = "HASH_SALT_PLACEHOLDER";
            if (!string.IsNullOrEmpty(input))
            {
                using (var sha256 = SHA256.Create())
                {
                    var tempData = salt + input;
                    byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(tempData));
                    StringBuilder builder = new StringBuilder();
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        builder.Append(bytes[i].ToString("x2"));
                    }
                    output = builder.ToString();
                }
            }
            return output;
        }

        /// <summary>
        /// Proof-of-work: the counter starts at 1 and each try hashes the salt, timestamp and three
        /// identity values, followed by the counter's 8 bytes in machine byte order.
        /// </summary>
        private static Registration GenerateApiKey(UserIdentity userIdentity)
        {
            // The timestamp is fixed before the loop, so every try hashes the same prefix and only
            // the counter changes.
            var timestamp = DateTime.UtcNow.ToString(DateTimeFormat, new System.Globalization.CultureInfo("en"));
            var retKey = string.Empty;
            var nonce = new byte[0];

            try
            {
                var condition = true;
                byte[] key = null;
                ulong nonceCounter = 0;
                var value = string.Format("{0}{1}{2}{3}{4}", Sha512_Salt, timestamp, userIdentity.AnonymousUserId, userIdentity.AnonymousDeviceId, userIdentity.ClientAgentId);
                var keyBytes = Encoding.UTF8.GetBytes(value);
                var sha = new SHA512CryptoServiceProvider();

                while (condition)
                {
                    var nonceBytes = nonce = BitConverter.GetBytes(++nonceCounter);
                    var kb = Combine(keyBytes, nonceBytes);
                    key = sha.ComputeHash(kb);

                    if (key != null)
                    {
                        //The hash is valid once its first 18 bits are 0
                        condition = (0 != key[0]) || (0 != key[1]) || (0 != (key[2] & 0xc0));
                    }
                }

                // Gives 128 lowercase hex characters, the length LogJsonEvent and CreateJsonData
                // check for.
                foreach (var keyByte in key)
                {
                    retKey = retKey + string.Format("{0:x2}", keyByte);
                }
                sha.Dispose();
            }
            catch (Exception ex)
            {
                // Any failure, including one from the hash provider, is wrapped and rethrown;
                // RegisterDeviceFromService catches it.
                throw new Exception("Error while generating the APIKey", ex);
            }

            // Nonce is the winning counter's 8 bytes as 16 uppercase hex characters with the
            // dashes removed. Counter 1 on a little-endian machine gives "0100000000000000".
            return new Registration()
            {
                Timestamp = timestamp,
                Nonce = BitConverter.ToString(nonce).Replace("-", ""),
                ApiKey = retKey
            };
        }

        /// <summary>
        /// Joins two arrays, first then second; 3 bytes and 8 bytes give an 11-byte result.
        /// </summary>
        private static byte[] Combine(byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }
    }
}
