using System;
using System.Net;
using System.Xml;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.InternetAccess
{
    /// <summary>
    /// Result of one download: the HTTP status, or null when no answer came, and the server's
    /// Last-Modified date.
    /// </summary>
    public sealed class FileDownloadInfoHttp
    {
        public HttpStatusCode? HttpStatus { get; set; }
        public DateTime? DateLastModified { get; set; }
    }

    /// <summary>
    /// Downloads an XML file over HTTP, conditionally on its last modification date.
    /// </summary>
    public sealed class FileDownloadHttp
    {
        private readonly IWebProxy _proxy;
        private readonly ErrorReportingAgent _errorReportingAgent;

        /// <summary>
        /// A null proxy keeps the default proxy settings.
        /// </summary>
        public FileDownloadHttp(IWebProxy proxy, ErrorReportingAgent errorReportingAgent)
        {
            _proxy = proxy;
            _errorReportingAgent = errorReportingAgent;
        }

        /// <summary>
        /// Sends If-Modified-Since when lastModified is later than DateTime.MinValue. On 200 the body
        /// is loaded as it is, whitespace kept and no resolver, so its signature can be checked. A 404
        /// is reported unless notFoundOK.
        /// </summary>
        public FileDownloadInfoHttp DownloadFile(Uri uri, DateTime? lastModified, out XmlDocument file, bool notFoundOK = false)
        {
            var info = new FileDownloadInfoHttp();
            file = null;
            var request = (HttpWebRequest)WebRequest.Create(uri);
            if (_proxy != null)
            {
                request.Proxy = _proxy;
            }
            if (lastModified.HasValue && lastModified.Value > DateTime.MinValue)
            {
                request.IfModifiedSince = lastModified.Value;
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    info.HttpStatus = response.StatusCode;
                    if (response.Headers[HttpResponseHeader.LastModified] != null)
                    {
                        info.DateLastModified = response.LastModified;
                    }
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        var document = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
                        using (var stream = response.GetResponseStream())
                        {
                            document.Load(stream);
                        }
                        file = document;
                    }
                }
            }
            catch (WebException ex)
            {
                // GetResponse throws for 304 and error statuses; the status is still in the response.
                var response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    info.HttpStatus = response.StatusCode;
                    if (response.StatusCode == HttpStatusCode.NotFound && !notFoundOK)
                    {
                        _errorReportingAgent?.LogError(22);
                    }
                    response.Close();
                }
                Logger.Log(Logger.LogSeverity.Info, "Download of {0} failed: {1}", uri, ex.Message);
            }
            return info;
        }
    }
}
