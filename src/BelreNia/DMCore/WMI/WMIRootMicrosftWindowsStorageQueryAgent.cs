/*
 * Same query-and-cache pattern as WMIRootCim2QueryAgent, aimed at the
 * root\Microsoft\Windows\Storage namespace with one query for MSFT_PhysicalDisk objects.
 * ManagementCollection runs the query on its first call, blocking up to the fixed timeout, and
 * returns the cached collection afterwards. Its errorCode reports None, Timeout or Exception.
 */
using System;
using System.Management;
using System.Threading.Tasks;

namespace BelreNia.DMCore.WMI
{
    public sealed class WMIRootMicrosftWindowsStorageQueryAgent : IDisposable
    {
        /// <summary>
        /// The member's ordinal indexes QueryStrings, so a new class needs a matching entry at the
        /// same position.
        /// </summary>
        public enum ClassToQuery
        {
            MSFT_PhysicalDisk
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
        private int EnumerateTimeoutSeconds = 30;
        private int QueryTimeoutSeconds = 30;

        private readonly string WMINamespace = "root\\Microsoft\\Windows\\Storage";
        private string[] QueryStrings = new string[]
        {
            "SELECT * FROM MSFT_PhysicalDisk"
        };
        public WMIRootMicrosftWindowsStorageQueryAgent(ClassToQuery queryClass)
        {
            _queryOptions = new EnumerationOptions();
            _queryOptions.Timeout = new TimeSpan(0, 0, this.EnumerateTimeoutSeconds);
            // Unlike the CIMV2 agent, no condition can be appended, so the whole class is always
            // enumerated.
            _searcher = new ManagementObjectSearcher(this.WMINamespace, this.QueryStrings[(int)queryClass], _queryOptions);
        }
        ~WMIRootMicrosftWindowsStorageQueryAgent()
        {
            Dispose(false);
        }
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

        public ManagementObjectCollection ManagementCollection(out ErrorCodes errorCode)
        {
            errorCode = ErrorCodes.None;
            if (this._collection == null)
            {
                // Runs RefreshAsync on the thread pool and blocks on its result; this is reached
                // only while no collection is cached.
                errorCode = Task.Run(this.RefreshAsync).Result;
            }
            return this._collection;
        }
        /// <summary>
        /// Waits synchronously for Get up to QueryTimeoutSeconds. If Get throws, Wait rethrows and
        /// RefreshAsync turns that into Exception.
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
        /// Only the disposing path releases the searcher and the collection; the finalizer passes
        /// false and releases nothing.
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
