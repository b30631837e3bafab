/*
 * Turns a CSV process log, written into a per-user data folder by another process, into a
 * DataTable of application events sorted by time. CreateTargetFolder prepares the folder and
 * records through FirstRun whether it had to create it. While the cached table is empty,
 * LoadIMCData moves the incoming processlog.csv to DMprocesslog.csv, or reuses a DMprocesslog.csv
 * already there, and parses it into rows. RemoveTargetFile deletes that copy and empties the table
 * so the next load reads a fresh log, and RemoveTargetFolder wipes the folder. The public methods
 * guard _rawData and the files with one lock and log failures instead of throwing, and the private
 * helpers run only inside the lock taken by LoadIMCData.
 */
using System;
using System.Data;
using System.Linq;
using Evritra.Modern.Utilities.Services.Logging;
using System.IO;
using Evritra.Modern.Plugins.BelreNia.DMCore.ErrorReporting;
using System.Threading;


namespace BelreNia.DMCore.Utilities
{
    #region [Type:AppUsageMonitorAgent]
    /// <summary>
    /// communicate with IMC daemon which collect IMC software info in memory 
    /// save data in temp folder, then generate report file anfter certain time, 
    /// then report file is passed to us by calling a method
    /// </summary>
    public sealed class AppUsageMonitorAgent
    {
        #region [PrivateFields]
        /// <summary>
        /// Incoming log name; the file is never parsed in place, only moved to the name below
        /// before reading.
        /// </summary>
        private const string IMCSoftwareInfoInfoFileName = @"processlog.csv";
        /// <summary>
        /// Name of the moved copy that this class parses and later deletes; while it exists,
        /// RenameTargetFile reuses it and leaves any newer incoming log untouched.
        /// </summary>
        private const string SWUsageSoftwareInfoInfoFileName = @"DMprocesslog.csv";
        /// <summary>
        /// Counts total Move attempts, not retries: with WaitTime between failures, a rename that
        /// keeps failing makes five attempts with four waits, about four seconds.
        /// </summary>
        private const int NumAttemptsToRenameFile = 5;
        private const int WaitTime = 1000; // Delay time in milliseconds
        /// <summary>
        /// Cached event rows; an empty table tells LoadIMCData to read the file again, and
        /// LoadRawData replaces this reference with a newly sorted table.
        /// </summary>
        private DataTable _rawData;
        private readonly ErrorReportingAgent _errorReportingAgent;
        private readonly string _dataFolder;
        private readonly string _imcInfoReportFile;
        private readonly string _localReportFile;
        // lock object for writing and reading file
        private readonly object Locker = new object();
        #endregion

        #region [Constructors]
        public AppUsageMonitorAgent(ErrorReportingAgent errorReportingAgent)
        {
            // Only paths are built here; no folder or file is touched until CreateTargetFolder or
            // LoadIMCData runs.
            _dataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Evritra\ImController\PluginData\BelreNia\AppUsageMonitor");
            _imcInfoReportFile = Path.Combine(_dataFolder, IMCSoftwareInfoInfoFileName);
            _localReportFile = Path.Combine(_dataFolder, SWUsageSoftwareInfoInfoFileName);
            _errorReportingAgent = errorReportingAgent;
            // Starts empty with the five-column schema, so the first LoadIMCData call always tries
            // to read.
            _rawData = DefineRawDataTable();
        }
        #endregion

        #region [Properties]
        /// <summary>
        /// True only when the last CreateTargetFolder call created the folder; RenameTargetFile
        /// uses it to skip the missing-log error, since a folder that did not exist held no log.
        /// </summary>
        public bool FirstRun { get; private set; }
        #endregion

        #region Public Methods
        /// <summary>
        /// load utility info we collected from IMC, 
        /// may not any changes in file, so check before loading
        /// </summary>
        /// <returns>collections of IMC software info</returns>
        public DataTable LoadIMCData()
        {
            const string sFunctionName = "AppUsageMonitorAgent.LoadIMCData";
            Logger.Log(Logger.LogSeverity.Debug, @"Entered {0}", sFunctionName);
            try
            {
                // Holding the lock across the rename, parse and sort keeps RemoveTargetFile from
                // clearing rows or deleting the file partway through; other callers also wait
                // through any rename retries.
                lock (Locker)
                {
                    // load data if need
                    if (_rawData.Rows.Count == 0)
                    {
                        // rename if target file exist, or report file failed to rename
                        if (RenameTargetFile())
                        {
                            // The bool result is ignored; a failed parse keeps whatever rows were
                            // added before the failure. Rows stay until RemoveTargetFile clears
                            // them, so later calls return the cached table without reading.
                            LoadRawData();
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, @"Exception occurred in " + sFunctionName + ", error: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Debug, @"Exited {0}", sFunctionName);
            // Returns the field itself, not a copy, so a later RemoveTargetFile also empties the
            // table the caller holds; after a logged exception the current table is still
            // returned.
            return _rawData;
        }

        /// <summary>
        /// create target folder for saving imc info report
        /// </summary>
        public void CreateTargetFolder()
        {
            const string sFunctionName = "AppUsageMonitorAgent.CreateTargetFolder";
            Logger.Log(Logger.LogSeverity.Debug, @"Entered {0}", sFunctionName);
            FirstRun = false;
            try
            {
                lock (Locker)
                {
                    if (!Directory.Exists(_dataFolder))
                    {
                        Directory.CreateDirectory(_dataFolder);
                        // Set only after CreateDirectory succeeds; if the folder already exists or
                        // creation throws, FirstRun stays false because it was reset above.
                        FirstRun = true;
                    }
                }
            }
            catch (Exception ex)
            {
                _errorReportingAgent.LogError((int)ErrorReportingAgent.ErrorCode.FailedCreateSWInfoModuleFolder);
                Logger.Log(Logger.LogSeverity.Error, @"Exception occurred in " + sFunctionName + ", error: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Debug, @"Exited {0}", sFunctionName);
        }

        /// <summary>
        /// remove target file
        /// </summary>
        public void RemoveTargetFile()
        {
            const string sFunctionName = "AppUsageMonitorAgent.RemoveTargetFile";
            Logger.Log(Logger.LogSeverity.Debug, @"Entered {0}", sFunctionName);
            try
            {
                lock (Locker)
                {
                    // The incoming processlog.csv is left alone; only the copy that was already
                    // read is removed.
                    if (File.Exists(_localReportFile))
                    {
                        File.Delete(_localReportFile);
                    }
                    // Emptying the table is what lets the next LoadIMCData read again; if
                    // File.Delete throws, this line is skipped and the old rows stay cached.
                    _rawData.Rows.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, @"Exception occurred in " + sFunctionName + ", error: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Debug, @"Exited {0}", sFunctionName);
        }

        /// <summary>
        /// remove folder for plugin, not work if plugin is removed
        /// </summary>
        public void RemoveTargetFolder()
        {
            const string sFunctionName = "AppUsageMonitorAgent.RemoveTargetFolder";
            Logger.Log(Logger.LogSeverity.Debug, "Entered {0}", sFunctionName);
            try
            {
                lock (Locker)
                {
                    if (Directory.Exists(_dataFolder))
                    {
                        // Only top-level files are deleted, each in its own try, so one file that
                        // cannot be deleted does not stop the rest.
                        foreach (var strFile in Directory.EnumerateFiles(_dataFolder))
                        {
                            //Could not delete all files, if time out and failed to release lock, 
                            //just delete the target folder
                            try
                            {
                                File.Delete(strFile);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log(Logger.LogSeverity.Error, @"Exception caught in " +
                                    strFile + " while clearing file, error is " + ex.Message);
                            }
                        }
                        // Without the recursive flag, Directory.Delete throws if any file or
                        // subfolder remains; the outer catch then logs it and the folder stays.
                        Directory.Delete(_dataFolder);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Error, @"Exception occurred in " + sFunctionName + ", error: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Debug, @"Exited {0}", sFunctionName);
        }
        #endregion


        #region Private Methods
        /// <summary>
        /// rename report file saved by IMC
        /// </summary>
        /// <returns>true after rename</returns>
        private bool RenameTargetFile()
        {
            var bRename = false;

            const string sFunctionName = "AppUsageMonitorAgent.RenameTargetFile";
            Logger.Log(Logger.LogSeverity.Debug, @"Entered {0}", sFunctionName);
            try
            {
                // An existing copy is read as it is rather than replaced, so a newer
                // processlog.csv waits until RemoveTargetFile has removed this copy.
                if (File.Exists(_localReportFile))
                {
                    bRename = true;
                }
                else if (File.Exists(_imcInfoReportFile))
                {
                    var nums = NumAttemptsToRenameFile;
                    // Trace: each failed Move lowers nums from 5; after failures one to four it
                    // sleeps WaitTime, and after the fifth nums is 0 and the loop ends without
                    // sleeping. File.Move throws if the destination exists, which is why the
                    // branch above checks it first.
                    do
                    {
                        try
                        {
                            File.Move(_imcInfoReportFile, _localReportFile);
                            bRename = true;
                        }
                        catch
                        {
                            nums--;
                            if (nums > 0)
                            {
                                Thread.Sleep(WaitTime);
                            }
                        }
                    } while (nums > 0 && !bRename);

                    if (!bRename)
                    {
                        Logger.Log(Logger.LogSeverity.Error, @"Unable to rename process log");
                    }
                }
                else if (!FirstRun)
                {
                    Logger.Log(Logger.LogSeverity.Error, @"Process log not found");
                }
            }
            catch (Exception ex)
            {
                // The inner catch swallows each failed Move, so this error code reports only
                // failures outside the retry loop.
                _errorReportingAgent.LogError((int)ErrorReportingAgent.ErrorCode.FailedRenameSWInfoReport);
                Logger.Log(Logger.LogSeverity.Error, @"Exception occurred in " + sFunctionName + ", error: " + ex.Message);
            }
            Logger.Log(Logger.LogSeverity.Debug, @"Exited {0}", sFunctionName);
            return bRename;
        }

        /// <summary>
        /// define data table for raw IMC software info
        /// </summary>
        /// <returns>target data table with IMC data</returns>
        private DataTable DefineRawDataTable()
        {
            // Create Table
            var dataTable = new DataTable();

            // EventTime is typed DateTime so that the later sort is chronological rather than
            // textual; PID is kept as the text read from the file.
            var col = new DataColumn("AppName", typeof(string));
            dataTable.Columns.Add(col);
            col = new DataColumn("PID", typeof(string));
            dataTable.Columns.Add(col);
            col = new DataColumn("EventType", typeof(string));
            dataTable.Columns.Add(col);
            col = new DataColumn("EventTime", typeof(DateTime));
            dataTable.Columns.Add(col);
            col = new DataColumn("YogaMode", typeof(string));
            dataTable.Columns.Add(col);

            return dataTable;
        }

        /// <summary>
        /// load IMC data from local folder
        /// </summary>
        /// <returns>true after success</returns>
        private bool LoadRawData()
        {
            var bLoad = false;
            const string sFunctionName = "SWUsageModule.LoadRawData";
            Logger.Log(Logger.LogSeverity.Debug, @"Entered {0}", sFunctionName);
            DataView dataView = null;

            try
            {
                // Append data loaded from CSV log file
                var files = File.ReadAllLines(_localReportFile);
                foreach (var strLine in files)
                {
                    // Blank lines are skipped; every quote character is removed before splitting
                    // on commas, so a quoted field that contains a comma is split like any other.
                    if (!string.IsNullOrWhiteSpace(strLine))
                    {
                        var strSub = strLine.Replace("\"", "").Split(',');
                        // A line needs at least five fields, and extra fields are ignored; fields
                        // name, id, type, time and mode become one row, with the fourth field
                        // parsed as EventTime.
                        if (strSub.Count() > 4)
                        {
                            var dt = ParseDate(strSub[3]);
                            // save data into table
                            if (dt != DateTime.MinValue)
                            {
                                var row = _rawData.NewRow();
                                row["AppName"] = strSub[0];
                                row["PID"] = strSub[1];
                                row["EventType"] = strSub[2];
                                row["EventTime"] = dt;
                                row["YogaMode"] = strSub[4];
                                _rawData.Rows.Add(row);
                            }
                        }
                    }
                }
                if (_rawData.Rows != null)
                {
                    // Sorting through DefaultView and ToTable copies the rows, in EventTime order
                    // and with the same columns, into a new table that replaces the unsorted one.
                    dataView = _rawData.DefaultView;
                    dataView.Sort = @"EventTime ASC";
                    _rawData = dataView.ToTable();
                    bLoad = true;
                }
            }
            catch (Exception ex)
            {
                _errorReportingAgent.LogError((int)ErrorReportingAgent.ErrorCode.FailedCollectSWInfo);
                Logger.Log(Logger.LogSeverity.Error, @"Exception occurred in " + sFunctionName + ", error: " + ex.Message);
            }
            finally
            {
                if (dataView != null)
                {
                    dataView.Dispose();
                }
            }
            Logger.Log(Logger.LogSeverity.Debug, @"Exited {0}", sFunctionName);
            return bLoad;
        }

        /// <summary>
        /// get date time from file
        /// </summary>
        /// <param name="datetimeFromFile"></param>
        /// <returns></returns>
        private DateTime ParseDate(string datetimeFromFile)
        {
            var dtCollect = DateTime.MinValue;
            if (!string.IsNullOrEmpty(datetimeFromFile))
            {
                // TryParse uses the current culture and also sets MinValue on failure, so null,
                // empty and unparsable text all give MinValue to the caller.
                DateTime.TryParse(datetimeFromFile, out dtCollect);
            }
            return dtCollect;
        }
        #endregion
    }
    #endregion
}
