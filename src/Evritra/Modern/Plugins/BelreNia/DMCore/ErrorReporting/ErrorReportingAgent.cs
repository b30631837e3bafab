using System;
using System.Collections.Generic;
using BelreNia.DMCore.LUDP;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting
{
    /// <summary>
    /// Error reporting agent. Sends numbered errors as "Error" events, only while the config
    /// enables error logging.
    /// </summary>
    public sealed class ErrorReportingAgent
    {
        private readonly string _moduleName = null;
        private const string ErrorModule = "ErrorModule";
        private const string ErrorValue = "ErrorValue";
        private const string eventNameError = "Error";
        private const string Category = "Software";
        private const string SubCategory = "Status";

        /// <summary>
        /// Named error codes. Their values are kept apart from the numbered codes that other
        /// callers pass to LogError.
        /// </summary>
        public enum ErrorCode
        {
            FailedCreateSWInfoModuleFolder = 130,
            FailedRenameSWInfoReport = 131,
            FailedCollectSWInfo = 132
        }

        /// <summary>
        /// Initializes a new instance of the ErrorReportingAgent class.
        /// </summary>
        /// <param name="moduleName">Name of the module.</param>
        public ErrorReportingAgent(string moduleName)
        {
            // A null, empty or whitespace-only module name is rejected.
            if (string.IsNullOrWhiteSpace(moduleName))
            {
                throw new ArgumentException("Invalid arguments");
            }

            _moduleName = moduleName;
        }

        /// <summary>
        /// Logs the error.
        /// </summary>
        /// <param name="code">The code.</param>
        public void LogError(int code)
        {
            try
            {
                if (DeviceMetricsSystemConfigAgent.Instance.GetErrorLoggingEnabled())
                {
                    Dictionary<string, string> eventDetail = new Dictionary<string, string>();
                    eventDetail.Add(ErrorModule, _moduleName);
                    eventDetail.Add(ErrorValue, code.ToString());
                    // Any failure while sending is swallowed, so error reporting never throws to
                    // the caller.
                    LUDPEventAgent.GetInstance().LogEventWaited(eventNameError, eventDetail, Category, SubCategory, Evritra.QualityStats.EventPriority.Normal);
                }
            }
            catch
            {
            }
        }
    }
}
