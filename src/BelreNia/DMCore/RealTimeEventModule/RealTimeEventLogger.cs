/*
 * Sends JSON event payloads by HTTP POST to one fixed URL. The constructor checks and normalizes
 * that URL. LogEvent first passes the payload through DetectPostData, which puts the API key from
 * the stored credential into the identity and rewrites dotted event times, and PostRequest posts
 * only a non-empty result. An exception whose message contains 401 makes PostRequest hand
 * CredentialMethods.PutCredential a value whose second part is "0". Errors are logged at Info
 * severity and turned into false or empty results instead of being thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using Evritra.Modern.Utilities.Services.Logging;
using BelreNia.DMCore.RealTimeEventModule.Json;
using BelreNia.DMCore.Utilities;

namespace BelreNia.DMCore.RealTimeEventModule
{
    public class RealTimeEventLogger
    {
        #region Constants
        private const String REQUEST_METHOD = "POST";
        private const String REQUEST_CONTENT_TYPE = "application/json";
        private const Int32 REQUEST_TIMEOUT = 30000;//30 seconds
        #endregion

        #region Data Members
        /// <summary>
        /// Set once by the constructor and used as the target of every post.
        /// </summary>
        private readonly Uri _targetUrl;
        #endregion

        #region Properties
        private String _transmitterUrl { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Rejects null, empty or whitespace-only URLs. It then turns every backslash into a
        /// forward slash and requires the result to be a well-formed absolute URI with a scheme.
        /// Either failure throws ArgumentException, so no instance is created with an unusable
        /// target.
        /// </summary>
        public RealTimeEventLogger(String url)
        {
            if (String.IsNullOrWhiteSpace(url))
            {
                throw new ArgumentException(
                    "Config class not created correctly, empty or null values present");
            }

            var urlString = url;
            //Occasionally the URL may get changed to a different format due to
            //WCF serialization or something, due to the backslash characters
            //which cannot be safely escaped, hence we must manually
            //perform the un-escape here.
            urlString = urlString.Replace(@"\", "/");

            if (!Uri.IsWellFormedUriString(urlString, UriKind.Absolute))
            {
                throw new ArgumentException(
                    String.Format("Config parameters do not create valid url: {0}", urlString));
            }
            _targetUrl = new Uri(urlString);
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Returns the payload to post, or an empty string when nothing should be posted. The
        /// credential must contain a comma and split into exactly two parts of 36 and 128
        /// characters; the second part becomes the API key. The JSON is re-serialized only when the
        /// key or a timestamp actually changed, so a payload that needs no change is returned
        /// exactly as received. Any exception, such as unparsable JSON or a missing identity or
        /// events member, is logged and yields an empty string.
        /// </summary>
        public String DetectPostData(string jsonData)
        {
            bool bDataChanged = false;
            String apiKey = String.Empty;
            JsonData payload;

            try
            {
                payload = JsonSerializer.Deserialize<JsonData>(jsonData);
                bDataChanged = false;

                string credential = CredentialMethods.GetCredential();
                if (string.IsNullOrEmpty(credential) || !credential.Contains(","))
                {
                    return string.Empty;
                }
                string[] credentialParts = credential.Split(',');
                // A credential with more than one comma splits into more than two parts and fails
                // this test, leaving apiKey empty and the method returning an empty string.
                if (credentialParts.Length == 2 && credentialParts[0].Length == 36 && credentialParts[1].Length == 128)
                {
                    apiKey = credentialParts[1];
                }
                if (String.IsNullOrEmpty(apiKey))
                {
                    return string.Empty;
                }

                //Update if different from the USER Key
                if (payload.identity.APIKey != apiKey)
                {
                    payload.identity.APIKey = apiKey;
                    bDataChanged = true;
                }

                // Temporary - for handling timestamps created with "." instead of ":"
                if (payload.events.Count() > 0)
                {
                    foreach (JsonEventData oEvent in payload.events)
                    {
                        if (oEvent.e_time.Contains('.'))
                        {
                            // Replace swaps every '.' in e_time, not only those between time
                            // fields, so "15.05.09" becomes "15:05:09".
                            oEvent.e_time = oEvent.e_time.Replace('.', ':');
                            bDataChanged = true;
                        }
                    }
                }

                if (bDataChanged)
                {
                    jsonData = JsonSerializer.Serialize(payload);
                }

                return jsonData;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception caught in CheckAPIKEY {0}", e.Message);
            }

            return String.Empty;
        }

        /// <summary>
        /// Returns true only when PostRequest received a 200 OK. An empty result from
        /// DetectPostData skips the post and returns false, unless bRetransmitt is set.
        /// </summary>
        public bool LogEvent(string jsonData, bool bRetransmitt = false)
        {
            Boolean returnVal = false;

            Logger.Log(Logger.LogSeverity.Info, "Entering: {0}", "JsonTransmitter.LogEvent");

            try
            {
                // An empty result means the credential or the payload could not be used, and no
                // request is sent.
                String strPostData = DetectPostData(jsonData);
                if (!String.IsNullOrEmpty(strPostData))
                {
                    returnVal = PostRequest(_targetUrl, strPostData);
                }

                // With bRetransmitt, a payload that cannot be posted at all returns true, so it
                // leaves the cache instead of blocking it. A failed post returns false.
                if (bRetransmitt && String.IsNullOrEmpty(strPostData)) return true;
            }
            catch (Exception e)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception caught in LogEvent {0}", e.Message);
            }
            return returnVal;
        }
        #endregion

        #region Private Helpers
        /// <summary>
        /// Posts the payload as UTF-8 JSON with a 30-second timeout and returns true only for
        /// status 200, so other success codes such as 204 return false. Error statuses make
        /// GetResponse throw a WebException, so they end in the catch block rather than in the
        /// status check.
        /// </summary>
        private static bool PostRequest(Uri url, String payload)
        {
            Logger.Log(Logger.LogSeverity.Info, "Entering: {0}", "AdobeEventTransmitter.PostRequest");

            HttpStatusCode webresponse;
            Boolean returnVal = false;

            try
            {
                if (null == url)
                    throw new ArgumentNullException("url");
                if (String.IsNullOrEmpty(payload))
                    throw new ArgumentNullException("payload", "Value cannot be null or an empty string");

                // ContentLength must be the UTF-8 byte count, not the string length: "é" is one
                // character but two bytes.
                Byte[] bytes = Encoding.UTF8.GetBytes(payload);

                // These two lines change the process-wide ServicePointManager setting, not just
                // this request. TLS 1.2 is added and SSL 3, TLS 1.0 and TLS 1.1 are removed, which
                // affects every later HttpWebRequest in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11);

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

                request.ContentLength = bytes.Length;
                request.Method = REQUEST_METHOD;
                request.ContentType = REQUEST_CONTENT_TYPE;
                request.Timeout = REQUEST_TIMEOUT;
                // Sends the body together with the headers instead of first waiting for a
                // 100-Continue reply.
                request.ServicePoint.Expect100Continue = false;

                using (var reqStream = request.GetRequestStream())
                {
                    reqStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    webresponse = response.StatusCode;
                    Logger.Log(Logger.LogSeverity.Info, "Status from webResponse: {0}", webresponse);
                    if (webresponse == HttpStatusCode.OK)
                    {
                        returnVal = true;
                    }
                }
            }
            catch (Exception e)
            {
                // The 401 check is a text match on the exception message. If the stored value is
                // read back, its second part "0" fails the 128-character test in DetectPostData,
                // so later calls post nothing.
                if (e.Message.Contains("401"))
                {
                    CredentialMethods.PutCredential(CredentialMethods.GetUserId() + ",0");
                }

                Logger.Log(Logger.LogSeverity.Info, "Exception caught in PostRequest {0}", e.Message);
            }

            Logger.Log(Logger.LogSeverity.Info, "Result from webResponse: {0}", returnVal);
            return returnVal;
        }
        #endregion
    }
}
