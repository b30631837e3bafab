/*
 * Fetches the device-metrics configuration XML over HTTP, keeps it only if XMLFileValidator
 * reports it as trusted, and stores it on disk. Each failure path reports its own numeric code to
 * the ErrorReportingAgent. DownloadFile drives the flow: it checks connectivity, asks
 * FileDownloadHttp for the file along with the caller's last-modified date, and checks the
 * returned XmlDocument through IsFileTrusted. It then hands the document to
 * WriteNewSubscriptionFile and prunes other versioned copies with DeleteOldFiles. The caller owns
 * the last-modified date and passes it by ref; the class holds no state besides the error agent.
 */
using System;
using System.IO;
using System.Net;
using System.Xml;
using Evritra.CertificateValidation;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Modern.Plugins.BelreNia.DMCore.InternetAccess;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration
{
    public sealed class ConfigFileDownloader
    {
        /// <summary>
        /// Glob that DeleteOldFiles uses to find every versioned config file in the folder, for
        /// example ldiconfig-2.7.xml as well as ldiconfig-2.8.xml.
        /// </summary>
        private const string oldXmlFileSearchPattern = "ldiconfig-*.xml";

        /// <summary>
        /// Production address of the config file; its last path segment is the same as XmlFileName.
        /// </summary>
        public static readonly string ProdConfigFileUrl = "https://filedownload.example/enm/devicemetrics/config/ldiconfig-2.8.xml";

        /// <summary>
        /// The only file name DeleteOldFiles keeps, so changing the version here also changes which
        /// stored copies count as old.
        /// </summary>
        public const string XmlFileName = "ldiconfig-2.8.xml";

        /// <summary>
        /// Receives the error codes 17 to 21 reported in this class; the constructor rejects null,
        /// so later calls use it without a check.
        /// </summary>
        private readonly ErrorReportingAgent _errorReportingAgent;

        public ConfigFileDownloader(ErrorReportingAgent errorHandler)
        {
            if (errorHandler == null)
                throw new ArgumentNullException("errorHandler");
            _errorReportingAgent = errorHandler;
        }

        /// <summary>
        /// Returns false only when the current local date is later than the date part of
        /// lastAttempt, so an attempt earlier today or a future date yields true. Time of day is
        /// ignored: an attempt at 23:59 yesterday gives false one minute later. The method does not
        /// change lastAttempt.
        /// </summary>
        public bool HaveWeAttemptedToDownloadTheFile(ref DateTime lastAttempt)
        {
            bool retVal = true;
            if (DateTime.Now.Date > lastAttempt.Date)
            {
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Asks XMLFileValidator for the trust status of an in-memory document, and only
        /// TrustStatus.Success counts as trusted. Any exception from the validator is logged,
        /// reported as error 17 and turned into false, so callers see such a failure only as an
        /// untrusted result.
        /// </summary>
        public bool IsFileTrusted(XmlDocument subscriptionFile)
        {
            bool isTrusted = false;
            try
            {
                XMLFileValidator validator = new XMLFileValidator();
                isTrusted = (validator.GetTrustStatus(subscriptionFile) == TrustStatus.Success);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception Occurred in {0}: {1}", "SubscriptionManager.IsFileTrusted:", ex.Message);
                _errorReportingAgent.LogError(17);
            }
            return isTrusted;
        }

        /// <summary>
        /// Path overload: a missing file gives false without calling the validator. Unlike the
        /// XmlDocument overload it catches nothing, so exceptions from the validator reach the
        /// caller.
        /// </summary>
        public bool IsFileTrusted(string subscriptionFile)
        {
            bool isTrusted = false;
            if (File.Exists(subscriptionFile))
            {
                XMLFileValidator validator = new XMLFileValidator();
                isTrusted = (validator.GetTrustStatus(subscriptionFile) == TrustStatus.Success);
            }
            return isTrusted;
        }

        /// <summary>
        /// lastModifiedDate is sent as the previous modification date so the server can answer
        /// NotModified. It is moved forward only when a trusted file arrives and is stored.
        /// </summary>
        public DownloadConfigFileResult DownloadFile(string subscriptionFileUrl, string subscriptionFolder, string xmlFileName, ref DateTime lastModifiedDate, bool notFoundOK = false)
        {
            DownloadConfigFileResult retVal = DownloadConfigFileResult.Success;
            try
            {
                // Connectivity is checked first, so an offline machine gets ServerCannotBeFound
                // with error 19 and no request is made.
                if (ToolsInet.IsInternetAvailable())
                {
                    Uri subscriptionFileUri = null;
                    FileDownloadHttp download = new FileDownloadHttp(null, _errorReportingAgent);
                    FileDownloadInfoHttp downloadInfo = null;
                    // Wrapped in a nullable only to match the downloader's parameter; it always
                    // holds the caller's value here.
                    DateTime? previousDate = lastModifiedDate;
                    subscriptionFileUri = new Uri(subscriptionFileUrl);
                    Logger.Log(Logger.LogSeverity.Info, "Config File information: Uri = {0}, Last Modified Date = {1}", subscriptionFileUri, previousDate);
                    // The parsed document comes back through subscriptionFile and is used only on
                    // the OK branch; notFoundOK is passed through unchanged.
                    downloadInfo = download.DownloadFile(subscriptionFileUri, previousDate, out var subscriptionFile, notFoundOK);
                    if (downloadInfo.HttpStatus == HttpStatusCode.OK)
                    {
                        Logger.Log(Logger.LogSeverity.Info, "XML File downloaded");
                        // The document is checked before anything touches the disk, so an
                        // untrusted response never replaces the stored file.
                        if (IsFileTrusted(subscriptionFile))
                        {
                            Logger.Log(Logger.LogSeverity.Info, "XML File trusted");
                            retVal = WriteNewSubscriptionFile(subscriptionFile, subscriptionFolder, xmlFileName);
                            // lastModifiedDate advances only after a successful write; when the
                            // write fails, the next call repeats the request with the old date.
                            if (retVal == DownloadConfigFileResult.Success)
                            {
                                lastModifiedDate = downloadInfo.DateLastModified.Value;
                            }
                            // Pruning runs whenever the file was trusted, even if the write
                            // failed. It keeps only files ending in the constant XmlFileName, not
                            // the xmlFileName argument, so a written file under another name that
                            // matches ldiconfig-*.xml is removed here.
                            DeleteOldFiles(subscriptionFolder);
                        }
                        else
                        {
                            Logger.Log(Logger.LogSeverity.Info, "Downloaded File {0} not trusted", subscriptionFileUrl);
                            // Untrusted content is discarded: nothing is written, lastModifiedDate
                            // keeps its value, and error 21 is reported.
                            retVal = DownloadConfigFileResult.Untrusted;
                            _errorReportingAgent.LogError(21);
                        }
                    }
                    else if (downloadInfo.HttpStatus == HttpStatusCode.NotModified)
                    {
                        // NotModified leaves both the stored file and lastModifiedDate as they
                        // were and reports no error.
                        retVal = DownloadConfigFileResult.NotModified;
                    }
                    else
                    {
                        string reason = "null";
                        // Another status fails the download. With no status at all, the result is
                        // ServerCannotBeFound with error 20, and the log shows "null".
                        if (downloadInfo.HttpStatus != null)
                        {
                            reason = downloadInfo.HttpStatus.ToString();
                            retVal = DownloadConfigFileResult.Failed;
                        }
                        else
                        {
                            retVal = DownloadConfigFileResult.ServerCannotBeFound;
                            _errorReportingAgent.LogError(20);
                        }
                        Logger.Log(Logger.LogSeverity.Info, "Http Status was {0}", reason);
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, "Internet not available");
                    retVal = DownloadConfigFileResult.ServerCannotBeFound;
                    _errorReportingAgent.LogError(19);
                }
            }
            catch (Exception ex)
            {
                // Any exception along the way, such as an invalid URL from the Uri constructor or
                // a failure inside the downloader, becomes Failed with error 18.
                Logger.Log(Logger.LogSeverity.Info, "Exception Occurred in {0}: {1}", "SubscriptionManager.DownloadSubscriptionFile:", ex.Message);
                retVal = DownloadConfigFileResult.Failed;
                _errorReportingAgent.LogError(18);
            }
            return retVal;
        }

        /// <summary>
        /// Replaces the stored file at the combined path with the document and returns Success, or
        /// Failed if any step throws. Unlike DownloadFile, it logs the failure but reports no error
        /// code.
        /// </summary>
        private DownloadConfigFileResult WriteNewSubscriptionFile(XmlDocument xmlDoc, string subscriptionFolder, string xmlFileName)
        {
            DownloadConfigFileResult retVal = DownloadConfigFileResult.Success;
            try
            {
                string subscriptionFilePath = Path.Combine(subscriptionFolder, xmlFileName);
                try
                {
                    // The old copy is deleted first. If that throws, the catch clears Hidden and
                    // ReadOnly and retries once, and a second failure falls through to the outer
                    // catch as Failed.
                    if (File.Exists(subscriptionFilePath))
                    {
                        File.Delete(subscriptionFilePath);
                    }
                }
                catch
                {
                    // Example: a file marked ReadOnly | Archive is left with Archive only, so the
                    // retried File.Delete is no longer refused because of the read-only flag.
                    FileAttributes attributes = File.GetAttributes(subscriptionFilePath);
                    attributes = RemoveAttribute(attributes, FileAttributes.Hidden);
                    attributes = RemoveAttribute(attributes, FileAttributes.ReadOnly);
                    File.SetAttributes(subscriptionFilePath, attributes);
                    File.Delete(subscriptionFilePath);
                }
                // The folder is created only at this point; in a folder that does not exist yet,
                // File.Exists above is false, so the delete step is skipped and the save still
                // runs.
                if (!Directory.Exists(subscriptionFolder))
                {
                    Directory.CreateDirectory(subscriptionFolder);
                }
                xmlDoc.Save(subscriptionFilePath);
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception Occurred in {0}: {1}", "ConfigFileDownloader.WriteNewSubscriptionFile:", ex.Message);
                retVal = DownloadConfigFileResult.Failed;
            }
            return retVal;
        }

        /// <summary>
        /// Clears the given flags with a bitwise AND NOT and leaves the other flags alone, e.g.
        /// Hidden | Archive with ReadOnly removed stays Hidden | Archive.
        /// </summary>
        private FileAttributes RemoveAttribute(FileAttributes attributes, FileAttributes attributesToRemove)
        {
            return attributes & ~attributesToRemove;
        }

        private void DeleteOldFiles(string subscriptionFolder)
        {
            try
            {
                // GetFiles returns full paths, so the EndsWith test below compares the end of each
                // path with XmlFileName.
                string[] filesToDelete = Directory.GetFiles(subscriptionFolder, oldXmlFileSearchPattern);
                foreach (string item in filesToDelete)
                {
                    // Example: ldiconfig-2.7.xml is deleted and ldiconfig-2.8.xml is kept. The
                    // comparison is case-sensitive.
                    if (!item.EndsWith(XmlFileName))
                    {
                        if (File.Exists(item))
                        {
                            File.Delete(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure while listing or deleting stops the loop and is only logged, so stale
                // copies can remain and the result of DownloadFile is not affected.
                Logger.Log(Logger.LogSeverity.Error, "Exception Occurred in DeleteOldFiles, error: " + ex.Message);
            }
        }
    }
}
