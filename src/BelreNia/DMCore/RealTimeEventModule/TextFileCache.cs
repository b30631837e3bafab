/*
 * Keeps offline events as lines in a text file under rootFolder, together with an optional index
 * file that holds one line count. The count says how many leading lines of the cache file are
 * still kept. Every method that touches the files takes named mutexes built from appName, so all
 * instances with the same appName share them. The flow is AddEventToCache, then UpdateCacheFile,
 * then ReadEventsFromCache, ClearCache and AddEventsToCache, which together trim the cache to the
 * indexed lines before appending. CacheHasData follows whether the cache file was last seen to
 * exist or hold events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Evritra.Modern.Utilities.Services.Logging;

/// <summary>
/// This class provides methods to read, write, and delete offline event data in our
/// offline event data cache.
/// </summary>
namespace BelreNia.DMCore.RealTimeEventModule
{
    internal sealed class TextFileCache : IEventCacheProvider
    {
        //Max Size - 10 MBytes
        private const long Overgrowth = 1000000L;
        /// <summary>
        /// Used when the constructor is given no maxCacheSize. This is 10,000,000 bytes, compared
        /// with FileInfo.Length.
        /// </summary>
        private const long DefaultCacheSize = 10000000L;

        /// <summary>
        /// Read again on every CacheHasRoom and CacheTooBig call, so changing it after construction
        /// takes effect on the next add or read.
        /// </summary>
        public long MaxCacheSize { get; set; }

        /// <summary>
        /// Each instance holds its own handles to the named mutexes of its appName.
        /// </summary>
        private readonly Mutex CacheLock;
        private readonly Mutex IndexLock;
        private readonly Mutex UpdateCacheLock;
        /// <summary>
        /// Each mutex name is one of these GUIDs plus "-" plus appName. For appName "App" the cache
        /// lock is named "D51CCBA3-…-E342-App", so caches for different appNames do not block each
        /// other.
        /// </summary>
        private const string CacheLockGuid = "D51CCBA3-3047-4EC3-BE3C-BFAFB740E342";
        private const string IndexLockGuid = "2171F6A4-E4A0-4B5B-9DCD-E81600E70CFD";
        private const string UpdateCacheLockGuid = "30EDE8C2-AF3B-4D85-9911-41396970574C";

        private const string REQUEST_XML_ROOT = "localdata";

        // Cache files kept in user data
        /// <summary>
        /// Default cache file name
        /// </summary>
        private readonly string _cacheFile;
        /// <summary>
        /// Cached index file name. Contains index for cached data.
        /// This can be used to retrieve millions of events quickly.
        /// </summary>
        private readonly string _indexFile;
		/// <summary>
		/// Both names are prefixed with transmitterName, not placed in a subfolder. For
		/// transmitterName "Foo" the files are "Foounsent.txt" and "Foounsentindex.txt" in
		/// rootFolder.
		/// </summary>
		const string CacheFileName = "unsent.txt";
		const string CacheFileIndexName = "unsentIndex.txt";
        /// <summary>
        /// File based cache settings.
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="rootFolder"></param>
        /// <param name="transmitterName"></param>
        /// <param name="maxCacheSize"></param>
        public TextFileCache(string appName, string rootFolder, string transmitterName, long maxCacheSize = DefaultCacheSize)
        {
            this.MaxCacheSize = maxCacheSize;
            _cacheFile = Path.Combine(rootFolder, transmitterName + CacheFileName);
            _indexFile = Path.Combine(rootFolder, transmitterName + CacheFileIndexName);

            bool createNew;
            // The rule lets every account (World SID) fully open and use the mutexes, so processes
            // under other accounts can share the same locks.
            MutexAccessRule allowaccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
            MutexSecurity mSec = new MutexSecurity();
            mSec.AddAccessRule(allowaccessRule);
            CacheLock = new Mutex(false, $"{CacheLockGuid}-{appName}", out createNew, mSec);
            IndexLock = new Mutex(false, $"{IndexLockGuid}-{appName}", out createNew, mSec);
            UpdateCacheLock = new Mutex(false, $"{UpdateCacheLockGuid}-{appName}", out createNew, mSec);

            // This needs to be set to true while reporting events.
            if (File.Exists(_cacheFile))
            {
                // A cache file left from an earlier run marks the cache as holding data before
                // anything is read.
                CacheHasData = true;
            }
        }

		/// <summary>
		/// Set to true by adds and reads, and set to false by ClearCache, an oversized file or a
		/// missing cache file. It reflects the last operation, not a live check of the file.
		/// </summary>
		public bool CacheHasData { get; private set; }

        /// <summary>
        /// This method creates an index file for cached events.
        /// </summary>
        /// <param name="index"></param>
        /// 
        public void UpdateIndexFile(int index)
        {
            bool indexLocked = false;
            try
            {
                // File.CreateText overwrites the file, so the index always holds just the last
                // value written.
                indexLocked = IndexLock.WaitOne();
                using (StreamWriter sw = File.CreateText(_indexFile))
                {
                    sw.WriteLine(index);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception occurred in UpdateIndexFile: {0}", ex.Message);
            }
            finally
            {
                if (indexLocked)
                {
                    IndexLock.ReleaseMutex();
                }
            }
        }

        private void UpdateCacheFile()
        {
            bool updateLocked = false;
            try
            {
                // A separate lock from CacheLock, because the steps below take and release
                // CacheLock several times.
                updateLocked = UpdateCacheLock.WaitOne();
                if (File.Exists(_indexFile))
                {
                    // Runs only when an index exists. The first index lines are read, both files
                    // are deleted and those lines are written back. For example, an index of 3
                    // over a 5-line file leaves the first 3 lines and no index file. An index of 0
                    // leaves no cache file, since AddEventsToCache ignores an empty list.
                    List<string> events = ReadEventsFromCache();
                    ClearCache();
                    AddEventsToCache(events);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception occurred in UpdateCacheFile: {0}", ex.Message);
            }
            finally
            {
                if (updateLocked)
                {
                    UpdateCacheLock.ReleaseMutex();
                }
            }
        }
        /// <summary>
        /// Add events to update code file.
        /// </summary>
        /// <param name="eventData"></param>
        /// <returns></returns>
        public bool AddEventToCache(string eventData)
        {
            bool success = false;
            bool cacheLocked = false;
            try
            {
                if (eventData != null)
                {
                    // UpdateCacheFile below takes CacheLock again through ReadEventsFromCache,
                    // ClearCache and AddEventsToCache. A .NET Mutex can be re-acquired by the
                    // thread that owns it, so these nested waits do not block, and each one is
                    // released in turn.
                    cacheLocked = CacheLock.WaitOne();
                    // Mark current events as processed.
                    UpdateCacheFile();

                    // Make sure there's still room in the cache
                    if (CacheHasRoom())
                    {
                        // AppendText creates the file if it does not exist, which is the case
                        // right after ClearCache.
                        using (var sw = File.AppendText(_cacheFile))
                        {
                            sw.WriteLine(eventData);
                        }
                        CacheHasData = true;
                        success = true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Cache is full");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, "Event Data is null in {0}", "AddEventToCache");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception occurred in {0}: {1}", "AddEventToCache", ex.Message);
            }
            finally
            {
                if (cacheLocked)
                {
                    CacheLock.ReleaseMutex();
                }
            }
            return success;
        }

        public bool AddEventsToCache(List<string> eventList)
        {
            bool success = false;
            bool cacheLocked = false;
            try
            {
                // Null and empty lists are both rejected without taking the lock, and false is
                // returned.
                if (eventList != null && eventList.Any())
                {
                    cacheLocked = CacheLock.WaitOne();

                    // Make sure there's still room in the cache
                    if (CacheHasRoom())
                    {
                        using (StreamWriter sw = File.AppendText(_cacheFile))
                        {
                            foreach (string eventData in eventList)
                            {
                                // Each line is written under its own try, so one failed write is
                                // logged and the rest are still written. Success is still reported
                                // as true.
                                try
                                {
                                    sw.WriteLine(eventData);
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.LogSeverity.Info, "Exception occurred in AddEventToCache, error is " + ex.Message);
                                }
                            }
                        }
                        CacheHasData = true;
                        success = true;
                    }
                    else
                    {
                        Logger.Log(Logger.LogSeverity.Info, "Cache is full");
                    }
                }
                else
                {
                    Logger.Log(Logger.LogSeverity.Info, "Event Data is null in {0}", "AddEventToCache");
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception occurred in {0}: {1}", "AddEventToCache", ex.Message);
            }
            finally
            {
                if (cacheLocked)
                {
                    CacheLock.ReleaseMutex();
                }
            }
            return success;

        }
        
        /// <summary>
        /// This method reads events from cached file based on the offset in the index.
        /// </summary>
        /// <returns></returns>
        public List<string> ReadEventsFromCache()
        {
            List<string> events = new List<string>();
            bool hasIndex = false;
            int noOfLines = 0;
            bool indexLocked = false, cacheLocked = false;
            try
            {
                if (File.Exists(_cacheFile))
                {
                    if (!CacheTooBig())
                    {
                        // The index lock is held only while the count is read. If the line is
                        // missing or is not a number, TryParse leaves noOfLines at 0.
                        indexLocked = IndexLock.WaitOne();
                        if (File.Exists(_indexFile))
                        {
                            hasIndex = true;
                            using (StreamReader sr = new StreamReader(_indexFile))
                            {
                                Int32.TryParse(ReadNextLine(sr), out noOfLines);
                            }
                        }
                        // Released before CacheLock is taken, so the two mutexes are never held at
                        // the same time here. The finally block sees indexLocked false and does
                        // not release the lock twice.
                        IndexLock.ReleaseMutex();
                        indexLocked = false;

                        // Collect the full list of cached events
                        cacheLocked = CacheLock.WaitOne();
                        // using-block disposes this StreamReader and closes the file
                        using (StreamReader sr = new StreamReader(_cacheFile))
                        {
                            string eventData;
                            int index = 0;
                            // Set to true in case the file has been CLEARED due to an invalid value.
                            CacheHasData = true;
                            // With no index file, every line is read until ReadLine returns null.
                            // With an index, reading stops after noOfLines lines or at end of
                            // file, whichever comes first. For example, an index of 2 over 4 lines
                            // returns only the first 2 lines.
                            while ((!hasIndex && (eventData = ReadNextLine(sr)) != null) || (hasIndex && index < noOfLines && (eventData = ReadNextLine(sr)) != null))
                            {
                                try
                                {
                                    events.Add(eventData);
                                    index++;
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(Logger.LogSeverity.Info, string.Format("Exception occured at line {0} while loading cache file, might be corrupted, error is {1}", index, ex.Message));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Above MaxCacheSize plus Overgrowth, both files are deleted and an empty
                        // list is returned.
                        Logger.Log(Logger.LogSeverity.Info, "Cache file is larger than Exampleco allows, possible corruption / tampering");
                        CacheHasData = false;
                        ClearCache();
                    }
                }
                else
                {
                    CacheHasData = false;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception occurred in {0}: {1}", "ReadEventsFromCache", ex.Message);
            }
            finally
            {
                if (indexLocked)
                {
                    IndexLock.ReleaseMutex();
                }
                if (cacheLocked)
                {
                    CacheLock.ReleaseMutex();
                }
            }
            return events;
        }

        /// <summary>
        /// This method deletes cached event file.
        /// </summary>
        public void ClearCache()
        {
            // Deletes the cached file to clear our cache of events.
            bool cacheLocked = false;
            try
            {
                // Both the cache file and the index file are deleted under CacheLock only.
                // CacheHasData becomes false only if neither delete throws.
                cacheLocked = CacheLock.WaitOne();
                if (File.Exists(_cacheFile))
                {
                    File.Delete(_cacheFile);
                }
                if (File.Exists(_indexFile))
                {
                    File.Delete(_indexFile);
                }
                CacheHasData = false;
            }
            catch (Exception ex)
            {
                Logger.Log(Logger.LogSeverity.Info, "Exception thrown while deleting cache file {0}: {1}", _cacheFile, ex.Message);
            }
            finally
            {
                if (cacheLocked)
                {
                    CacheLock.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// This method reads the next line from the given reader.
        /// </summary>
        private string ReadNextLine(StreamReader sr)
        {
            // The result is empty if sr is null. Otherwise it is StreamReader.ReadLine, which
            // returns null at end of stream and so ends the read loop above.
            string input = string.Empty;
            if (sr != null)
            {
                input = sr.ReadLine();
            }
            return input;
        }


        /// <summary>
        /// Checks to see whether the cache has room for more events to be added to it
        /// </summary>
        /// <returns></returns>
        private bool CacheHasRoom()
        {
            bool hasRoom = true;
            if (File.Exists(_cacheFile))
            {
                var fi = new FileInfo(_cacheFile);
                // The check is a strict greater-than against the current size, so a file at
                // exactly MaxCacheSize still accepts another append.
                if (fi.Length > this.MaxCacheSize)
                {
                    hasRoom = false;
                }
            }

            return hasRoom;
        }
        private bool CacheTooBig()
        {
            bool tooBig = false;
            if (File.Exists(_cacheFile))
            {
                var fi = new FileInfo(_cacheFile);
                // With the defaults, the cache is too big only above 11,000,000 bytes (10,000,000
                // + 1,000,000). A missing file is never too big.
                if (fi.Length > (this.MaxCacheSize + Overgrowth))
                {
                    tooBig = true;
                }
            }

            return tooBig;
        }
    }
}
