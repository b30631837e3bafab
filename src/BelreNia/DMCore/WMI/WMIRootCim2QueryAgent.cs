/*
 * Runs one WMI query against the root\CIMV2 namespace and caches the resulting collection until
 * disposal. The constructor picks a SELECT statement by enum ordinal and builds the searcher.
 * GetManagementCollection runs the query on its first call through RefreshAsync and
 * QueryResultsAsync, which wait up to a fixed timeout and report None, Timeout or Exception. Later
 * calls return the cached collection without querying again, and Dispose releases the searcher and
 * the collection.
 */
using System;
using System.Management;
using System.Threading.Tasks;

namespace BelreNia.DMCore.WMI
{
    public sealed class WMIRootCim2QueryAgent : IDisposable
    {
        /// <summary>
        /// Each member's ordinal indexes QueryStrings, so members and array entries must stay in
        /// the same order and count. Win32_PnpSignedDriver (0) and Win32_PnPSignedDriver (32) both
        /// select the same query, and Win32_PnPEntity_MonitorService (33) selects PnP entities
        /// whose service is monitor.
        /// </summary>
        public enum ClassToQuery
        {
            Win32_PnpSignedDriver,
            Win32_SystemDriver,
            Win32_LogicalDisk,
            Win32_OperatingSystem,
            Win32_BIOS,
            Win32_CodecFile,
            Win32_ComputerSystem,
            Win32_DiskDrive,
            Win32_DeviceMemoryAddress,
            Win32_SystemEnclosure,
            Win32_IDEController,
            Win32_IRQResource,
            Win32_Keyboard,
            Win32_NetworkAdapter,
            Win32_CDROMDrive,
            Win32_PnPEntity,
            Win32_ParallelPort,
            Win32_PointingDevice,
            Win32_Process,
            Win32_Processor,
            Win32_SCSIController,
            Win32_SerialPort,
            Win32_Service,
            Win32_SoundDevice,
            Win32_USBController,
            Win32_VideoController,
            Win32_StartupCommand,
            Win32_DiskPartition,
            Win32_DiskDriveToDiskPartition,
            Win32_LogicalDiskToPartition,
            Win32_PhysicalMemory,
            Win32_USBHub,
            Win32_PnPSignedDriver, 
            Win32_PnPEntity_MonitorService,
            Win32_Battery,
            Win32_SystemDriverPnPEntity
        }
        public enum ErrorCodes
        {
            None,
            Timeout,
            Exception
        };
        private readonly ManagementObjectSearcher _searcher;
        private ManagementObjectCollection _collection = null;
        private EnumerationOptions _queryOptions = null;
        /// <summary>
        /// Enumeration timeout handed to WMI itself. It is separate from QueryTimeoutSeconds, which
        /// bounds how long QueryResultsAsync waits for Get to return.
        /// </summary>
        private int EnumerateTimeoutSeconds = 30;
        private int QueryTimeoutSeconds = 30;
        private readonly string WMINamespace = "root\\CIMV2";
        private string[] QueryStrings = new string[]
            {
                "SELECT * FROM Win32_PnPSignedDriver",
                "SELECT * FROM Win32_SystemDriver",
                "SELECT * FROM Win32_LogicalDisk",
                "SELECT * FROM Win32_OperatingSystem",
                "SELECT * FROM Win32_BIOS",
                "SELECT * FROM Win32_CodecFile",
                "SELECT * FROM Win32_ComputerSystem",
                "SELECT * FROM Win32_DiskDrive",
                "SELECT * FROM Win32_DeviceMemoryAddress",
                "SELECT * FROM Win32_SystemEnclosure",
                "SELECT * FROM Win32_IDEController",
                "SELECT * FROM Win32_IRQResource",
                "SELECT * FROM Win32_Keyboard",
                "SELECT * FROM Win32_NetworkAdapter",
                "SELECT * FROM Win32_CDROMDrive",
                "SELECT * FROM Win32_PnPEntity",
                "SELECT * FROM Win32_ParallelPort",
                "SELECT * FROM Win32_PointingDevice",
                "SELECT * FROM Win32_Process",
                "SELECT * FROM Win32_Processor",
                "SELECT * FROM Win32_SCSIController",
                "SELECT * FROM Win32_SerialPort",
                "SELECT * FROM Win32_Service",
                "SELECT * FROM Win32_SoundDevice",
                "SELECT * FROM Win32_USBController",
                "SELECT * FROM Win32_VideoController",
                "SELECT * FROM Win32_StartupCommand",
                "SELECT * FROM Win32_DiskPartition",
                "SELECT * FROM Win32_DiskDriveToDiskPartition",
                "SELECT * FROM Win32_LogicalDiskToPartition",
                "SELECT * FROM Win32_PhysicalMemory",
                "SELECT * FROM Win32_USBHub",
                "SELECT * FROM Win32_PnPSignedDriver",
                "SELECT * FROM Win32_PnPEntity where service=\"monitor\"",
                "SELECT * FROM Win32_Battery",
                "SELECT * FROM Win32_SystemDriverPnPEntity"
            };
        public WMIRootCim2QueryAgent(ClassToQuery queryClass, string condition = null)
        {
            _queryOptions = new EnumerationOptions();
            _queryOptions.Timeout = new TimeSpan(0, 0, this.EnumerateTimeoutSeconds);
            // The condition is appended with no separator, so it must start with a space. For
            // example, " WHERE DeviceID='C:'" gives "SELECT * FROM Win32_LogicalDisk WHERE
            // DeviceID='C:'", and a null condition adds nothing. For the monitor query, which
            // already has a where clause, any condition would have to continue that clause.
            _searcher = new ManagementObjectSearcher(this.WMINamespace, this.QueryStrings[(int)queryClass] + condition, _queryOptions);
        }

        /// <summary>
        /// The finalizer passes false, so no managed objects are disposed from here.
        /// </summary>
        ~WMIRootCim2QueryAgent()
        {
            Dispose(false);
        }

        /// <summary>
        /// Any exception from the query, including the AggregateException that Wait rethrows when
        /// Get fails, becomes ErrorCodes.Exception. A null searcher leaves the result at None.
        /// </summary>
        public async Task<ErrorCodes> RefreshAsync()
        {
            ErrorCodes retcode = ErrorCodes.None;
            try
            {
                if (this._searcher != null)
                {
                    retcode = await this.QueryResultsAsync();
                }
            }
            catch (Exception)
            {
                retcode = ErrorCodes.Exception;
            }
            return retcode;
        }

        /// <summary>
        /// Queries only while no collection is cached, blocking the caller on a thread pool task;
        /// with a cached collection, errorCode stays None. After a timeout or exception the
        /// returned collection can be null, so callers need to check errorCode or the return value.
        /// </summary>
        public ManagementObjectCollection GetManagementCollection(out ErrorCodes errorCode)
        {
            errorCode = ErrorCodes.None;
            if (this._collection == null)
            {
                errorCode = Task.Run(this.RefreshAsync).Result;
            }
            return this._collection;
        }

        /// <summary>
        /// Blocks the calling thread for up to QueryTimeoutSeconds, then returns an
        /// already-completed task, so nothing here is awaited asynchronously.
        /// </summary>
        private Task<ErrorCodes> QueryResultsAsync()
        {
            var taskCompletionSource = new TaskCompletionSource<ErrorCodes>();
            
            var timeout = new TimeSpan(0, 0, QueryTimeoutSeconds);
            var completed = Task.Run(() => {
                if (_searcher != null)
                {
                    this._collection = _searcher.Get();
                }
            }).Wait(timeout);
            
            if (completed)
            {
                taskCompletionSource.SetResult(ErrorCodes.None);
            }
            else
            {
                taskCompletionSource.SetResult(ErrorCodes.Timeout);
            }
            return taskCompletionSource.Task;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// With disposing true, the searcher and any cached collection are disposed and the
        /// collection field is cleared.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_searcher != null)
                {
                    _searcher.Dispose();
                }

                if (this._collection != null)
                {
                    this._collection.Dispose();
                    this._collection = null;
                }
            }
        }
    }
}
