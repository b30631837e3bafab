/*
 * Base class for metrics modules that decides when a module may collect or send, asks the derived
 * class for events and forwards them to the LUDP event agent. ProcessModuleAsync drives one send
 * cycle: GetDeviceMetricsData calls ReportActivityData on the thread pool only when the schedule
 * allows, then TransmitMetricsData forwards the events. Only a Success result triggers the
 * callback, deletion of the processing file and a new transmit date. Collected lines go to an
 * intermediate file that is moved to the processing file under a shared lock, so a failed send
 * leaves the processing file for a later cycle.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Management;
using Evritra.Modern.Utilities.Services.Logging;
using Evritra.Modern.Plugins.BelreNia.DMCore;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsConfiguration;
using Evritra.Modern.Plugins.BelreNia.DMCore.DebugLogging;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using Evritra.Modern.Plugins.BelreNia.DMCore.DeviceMetricsSettings;

using BelreNia.DMCore.Utilities;
using BelreNia.DMCore.SystemInformation;
using BelreNia.DMCore.LUDP;
using BelreNia.DMCore.Win32Events;
using System.Windows.Forms;

namespace BelreNia.DMCore
{
    public class ModuleBase
    {
        /// <summary>
        /// Read once when ModuleBase is first initialized, which also forces
        /// DMCoreProcessor.Instance to exist; every module shares these values.
        /// </summary>
        protected readonly static string userSetttingsFolder = DMCoreProcessor.Instance.UserSettingsFolder;
        protected readonly static string userDataFolder = DMCoreProcessor.Instance.UserDataFolder;
        protected readonly static DeviceMetricsSettingsAgent settingsAgent = DMCoreProcessor.Instance.SettingsAgent;
        protected readonly static SystemInformationAgent systemInformationAgent = DMCoreProcessor.Instance.SystemInformationAgent;
        protected readonly static AppUsageMonitorAgent appUsageMonitorAgent = DMCoreProcessor.Instance.AppUsageMonitorAgent;
        protected readonly DebugLoggingAgent debugLoggingAgent = null;
        protected readonly ErrorReportingAgent errorReportingAgent = null;
        /// <summary>
        /// Per-module schedule and report flags looked up by module name. The send and collect
        /// checks call into it directly, while the date setters skip their work when it is null.
        /// </summary>
        protected readonly CustomSetting customSetting = null;
        protected readonly string moduleSettingName = "";
        protected readonly bool isDebugMode = false;

        
        /// <summary>
        /// These paths are not assigned in this class. While they are null, File.Exists reports
        /// false, and the append in WriteNewRecord throws, which its catch logs.
        /// </summary>
        protected string intermediateDataFile;
        protected string processingDataFile;
        /// <summary>
        /// Shared by WriteNewRecord and RenameIntermediateDataFile so that an append never runs
        /// while the intermediate file is being moved.
        /// </summary>
        private readonly object lockFile = new object();
        public delegate void OnTransmitMetricsDataDelegate(object[] paramters = null);
        /// <summary>
        /// Invoked with a null argument after a fully successful send, before the processing file
        /// is deleted.
        /// </summary>
        protected OnTransmitMetricsDataDelegate TransmitMetricsDataCallback { get; set; }

        protected ModuleBase(string moduleName, bool isDebugMode = false)
        {
            this.moduleSettingName = moduleName;
            this.isDebugMode = isDebugMode;
            this.debugLoggingAgent = new DebugLoggingAgent(moduleName);
            this.errorReportingAgent = new ErrorReportingAgent(moduleName);
            this.customSetting = DeviceMetricsSystemConfigAgent.Instance.GetCustomSetting(moduleName);
        }
        
        public async Task ProcessModuleAsync()
        {
            string functionName = this.moduleSettingName + "_ProcessModuleAsync";
            LogMethodEntry(functionName);
            try
            {
                DeviceMetricsData DM_Data = await GetDeviceMetricsData();
                if (DM_Data != null)
                {
                    // A true result with a non-Success code means nothing was sent; the nested
                    // check then leaves the processing file and the transmit date untouched.
                    if (TransmitMetricsData(DM_Data))
                    {
                        // if data is partially sent, don't delete but retain the processing file to send later
                        if (DM_Data.ReturnCode == (int)DeviceMetricsReturnCodeEnum.Success)
                        {
                            // If the callback throws, the catch below skips the deletion and the
                            // date update, so the processing file stays for a later cycle.
                            TransmitMetricsDataCallback?.Invoke(null);
                            DeleteProcessingDataFile();
                            SetLastTransmitDate();
                        }
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "TransmitMetricsData returned error in " + functionName);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Exception, "Exception thrown in " + functionName + ", error: " + ex.Message);
            }
            finally
            {
                LogMethodExit(functionName);
            }
        }

        /// <summary>
        /// Returns true when the data carries a non-Success code, in which case nothing is sent, or
        /// when its event list is non-null. It returns false for null data, or for a null list on
        /// Success. Each event needs non-null EventData and a non-blank name, category and
        /// subcategory to be logged with critical priority and a wait. Incomplete events are logged
        /// as skipped and do not change the result. Example: of three events where one lacks a
        /// Category, two are sent and the method still returns true.
        /// </summary>
        private bool TransmitMetricsData(DeviceMetricsData moduleData)
        {
            Logger.Log(Logger.LogSeverity.Info, "Enter TransmitMetricsData");
            bool finalRet = false;
            if (moduleData != null)
            {
                if (moduleData.ReturnCode == (int)DeviceMetricsReturnCodeEnum.Success)
                {
                    if (moduleData.Events != null)
                    {
                        foreach (DeviceMetricsEvent eventData in moduleData.Events)
                        {
                            if ((eventData != null) && (eventData.EventData != null) && (!String.IsNullOrWhiteSpace(eventData.EventName))
                                && (!String.IsNullOrWhiteSpace(eventData.Category)) && (!String.IsNullOrWhiteSpace(eventData.SubCategory)))
                            {
                                LUDPEventAgent.GetInstance().LogEventWaited(eventData.EventName, eventData.EventData, eventData.Category, eventData.SubCategory, Evritra.QualityStats.EventPriority.EventPriority_Critical);
                            }
                            else
                            {
                                Logger.Log(Logger.LogSeverity.Info, "Module data event missing data in TransmitMetricsData for " + this.moduleSettingName);
                            }
                        }
                        finalRet = true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Module data events null in TransmitMetricsData for " + this.moduleSettingName);
                    }
                }
                else
                {
                    finalRet = true;
                }
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Info, "Module data null in TransmitMetricsData for " + this.moduleSettingName);
            }
            Logger.Log(Logger.LogSeverity.Info, "Exist TransmitMetricsData");
            return finalRet;
        }

        /// <summary>
        /// Runs on the thread pool and returns null when it is not yet time to send or when any
        /// step throws. Otherwise the data starts as ErrorOccurred with an empty list and becomes
        /// Success only if ReportActivityData returns true.
        /// </summary>
        protected virtual async Task<DeviceMetricsData> GetDeviceMetricsData()
        {
            LogMethodEntry("GetDeviceMetricsData");
            return await Task.Run(() =>
            {
                DeviceMetricsData DM_Data = null;
                try
                {
                    if (IsItTimeToRunSendModule())
                    {
                        DM_Data = new DeviceMetricsData();
                        DM_Data.Events = new List<DeviceMetricsEvent>();
                        DM_Data.ReturnCode = (int)DeviceMetricsReturnCodeEnum.ErrorOccurred;

                        if (ReportActivityData(ref DM_Data, customSetting))
                        {
                            DM_Data.ReturnCode = (int)DeviceMetricsReturnCodeEnum.Success;
                        }
                        
                        // An empty event list counts as a completed send, so the transmit date
                        // moves forward here even when ReportActivityData returned false.
                        if(DM_Data?.Events.Count <= 0)
                        {
                            SetLastTransmitDate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(Logger.LogSeverity.Exception, "Exception Occurred in GetDeviceMetricsData for " + this.moduleSettingName + ", error: " + ex.Message);
                }
                LogMethodExit("GetDeviceMetricsData");
                return DM_Data;
            });
        }

        /// <summary>
        /// Derived modules override this to fill metricsData.Events. The base version adds nothing
        /// and reports failure, so a module that doesn't override it yields an ErrorOccurred result
        /// with no events.
        /// </summary>
        protected virtual bool ReportActivityData(ref DeviceMetricsData metricsData, CustomSetting customSetting = null)
        {
            return false;
        }

        /// <summary>
        /// Hooks for derived modules to attach to and detach from the shared invisible event
        /// window; the base versions do nothing.
        /// </summary>
        public virtual void SetEventsCallback(InvisibleForm form)
        {

        }
        public virtual void RemoveEventsCallback(InvisibleForm form)
        {

        }
        public virtual void LogActivityData()
        {
            
        }
        /// <summary>
        /// The report-item flag is checked first, so a module whose item is disabled returns false
        /// without consulting the send schedule. customItemName is passed through to that check.
        /// </summary>
        public bool IsItTimeToRunSendModule(string customItemName = null)
        {
            // Check if report item then see time or not
            if (!this.customSetting.IsReportThisItem(customItemName))
            {          
                Logger.Log(Logger.LogSeverity.Info, this.moduleSettingName + "_IsItTimeToRunSendModule " + "Report item is false");
                return false;

            }
            if (SystemUtilities.IsNextTimeToSend(settingsAgent, DeviceMetricsSystemConfigAgent.Instance, this.customSetting))
            {
                return true;
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Info, this.moduleSettingName + "_IsItTimeToRunSendModule " + "Not reporting Metrics");
                return false;
            }
        }

        public bool IsItTimeToRunCollectModule(string customItemName = null)
        {
            // Check if report item then see time or not
            if (!this.customSetting.IsReportThisItem(customItemName))
            {
                Logger.Log(Logger.LogSeverity.Info, this.moduleSettingName + "_IsItTimeToRunCollectModule " + "Report item is false");
                return false;

            }
            // A MinValue last-collect date means no collection has been recorded for this setting
            // name, so collection runs at once, and the || short-circuit skips the schedule check.
            if ((settingsAgent.GetLastCollectDate(this.customSetting.Name) == DateTime.MinValue) || (SystemUtilities.IsNextTimeToCollect(settingsAgent, DeviceMetricsSystemConfigAgent.Instance, this.customSetting)))
            {
                return true;
            }
            else
            {
                Logger.Log(Logger.LogSeverity.Info, this.moduleSettingName + "_IsItTimeToRunCollectModule " + "Not reporting Metrics");
                return false;
            }
        }

        /// <summary>
        /// Does nothing when customSetting is null. Failures are logged and swallowed, so the
        /// caller's flow continues even if the date cannot be stored.
        /// </summary>
        public void SetLastTransmitDate()
        {
            try
            {
                if (this.customSetting != null)
                {
                    settingsAgent.SetCXPLastTransmitDate(this.customSetting.Name);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Exception, this.moduleSettingName + " SetLastTransmitDate throws an Exception, error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same guard and error handling as SetLastTransmitDate, but for the collect date read by
        /// IsItTimeToRunCollectModule.
        /// </summary>
        public void SetLastCollectDate()
        {
            try
            {
                if (this.customSetting != null)
                {
                    settingsAgent.SetCXPLastCollectDate(this.customSetting.Name);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Exception, this.moduleSettingName + " SetLastCollectDate throws an Exception, error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true whenever a processing file exists afterwards, whether it was just moved or
        /// left from an earlier failed send. If only the intermediate file exists, it is moved and
        /// true is returned. If both exist, nothing moves, true is returned and new records stay in
        /// the intermediate file. If neither exists, false is returned.
        /// </summary>
        public bool RenameIntermediateDataFile()
        {
            LogMethodEntry("RenameIntermediateDataFile");
            try
            {
                lock (lockFile)
                {
                    bool returnValue = false;
                    // we should never rename when processing data exists - to avoid overwriting the processingdataFile
                    if ((!File.Exists(processingDataFile)) && (File.Exists(intermediateDataFile)))
                    {
                        File.Move(intermediateDataFile, processingDataFile);
                    }

                    if (File.Exists(processingDataFile))
                    {
                        returnValue = true;
                    }
                    return returnValue;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Exception, "Exception Occurred in RenameIntermediateDataFile for " + this.moduleSettingName + ", error: " + ex.Message);
                return false;
            }
            finally
            {
                LogMethodExit("RenameIntermediateDataFile");
            }
        }

        /// <summary>
        /// A missing file is not an error, and exceptions are logged rather than propagated.
        /// </summary>
        public void DeleteProcessingDataFile()
        {
            LogMethodEntry("DeleteProcessingDataFile");
            try
            {
                if (File.Exists(this.processingDataFile))
                {
                    File.Delete(this.processingDataFile);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Exception, "Exception Occurred in DeleteProcessingDataFile for " + this.moduleSettingName + ", error: " + ex.Message);
            }
            LogMethodExit("DeleteProcessingDataFile");
        }

        public void WriteNewRecord(string dataLine)
        {
            try
            {
                lock (lockFile)
                {
                    // Null or empty lines are dropped. Each accepted line is appended with a line
                    // terminator, and the file is created if absent.
                    if (!string.IsNullOrEmpty(dataLine))
                    {
                        using (StreamWriter sw = File.AppendText(intermediateDataFile))
                        {
                            sw.WriteLine(dataLine);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Exception, "Exception Occurred in WriteNewRecord for " + this.moduleSettingName + ", error: " + ex.Message);
            }
        }

        /// <summary>
        /// Logging failures are swallowed so that tracing never interrupts the calling method.
        /// </summary>
        public void LogMethodEntry(string methodName, bool logToDebug = false)
        {
            try
            {
                string logstr = "Entered " + this.moduleSettingName + ":" + methodName;
                Logger.Log(Logger.LogSeverity.Info, logstr);
            }
            catch { }
        }
        public void LogMethodExit(string methodName, bool logToDebug = false)
        {
            try
            {
                string logstr = "Exited " + this.moduleSettingName + ":" + methodName;
                Logger.Log(Logger.LogSeverity.Info, logstr);
            }
            catch { }
        }
        public string GetModuleSettingName()
        {
            return moduleSettingName;
        }
    }
}
