using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Android.Graphics;
using Android.App;
using Android.Content;
using Android.OS;

namespace HMI.Utils
{
    /// <summary>
    /// This class manages the refresh of thumbnails when a CHV site becomes available.  Once a site is found, the hosted apps are loaded.
    /// In this process the thumbnails may either get loaded from cache, or if the cache indicates that the data is stale,
    /// we go get the data off the network and update the cache.
    /// </summary>
    public class ThumbnailManager
    {
        #region Singleton

        private static ThumbnailManager instance = null;
        private static readonly object instanceLock = new object();
        /// <summary>
        /// Both paths live in the app's private folder. thumb.tmp is one shared download target
        /// reused for every thumbnail, one download at a time.
        /// </summary>
        private static readonly String cacheListPath = Util.GetPrivateApplicationFolder() + "/thumbs.bin";
        private static readonly string tempThumb = Util.GetPrivateApplicationFolder() + "/thumb.tmp";

        public static ThumbnailManager Instance
        {
            get
            {
                // Creation is locked so concurrent first calls cannot build two managers, each
                // loading the cache and starting its own update thread.
                lock (instanceLock)
                {
                    if (instance == null)
                        instance = new ThumbnailManager();

                    return instance;
                }
            }
        }

        #endregion

        /// <summary>
        /// Runs when the singleton is first built. A missing or unreadable cache file also wipes
        /// the thumbnail folder, in Load.
        /// </summary>
        private Dictionary<string, ThumbnailCacheItem> cacheList = Load();
        private ThumbnailUpdateChecker mUpdateChecker = null;
        private Action<RemoteApplication> mThumbnailUpdated = null;
        private static TimeSpan MEDIUM_REFRESH = new TimeSpan(0, 0, 30);
        private static TimeSpan SHORT_REFRESH = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Class instance constructor - the thumbnail cache list is loaded from disk on creation
        /// </summary>
        private ThumbnailManager()
        {            
        }

        #region Reporting to UI

        public event Action<RemoteApplication> ThumbnailUpdated
        {
            add
            {
                // The event uses instanceLock, the same lock as the singleton and update-checker
                // management. A handler raised from HandleThumbnailUpdate runs while that lock is
                // held.
                lock (instanceLock)
                {
                    mThumbnailUpdated += value;
                }
            }

            remove
            {
                lock (instanceLock)
                {
                    mThumbnailUpdated -= value;
                }
            }
        }

        /// <summary>
        /// Gets the thumbnail bitmap for the remote app, if one is available.
        /// </summary>
        /// <param name="app">The application to get the thumbnail for</param>
        /// <returns>A bitmap for the app, or null</returns>
        public Bitmap GetThumbnail(RemoteApplication app)
        {
            return GetThumbnailObject(app) as Bitmap;
        }

        private object RetrieveThumbnailFromCacheOrDisk(ThumbnailCacheItem item)
        {
            if (item.Thumbnail != null)
                return item.Thumbnail;

            Bitmap thumbnail = BitmapFactory.DecodeFile(item.ThumbPath);
            if (thumbnail != null)
            {
                item.Thumbnail = thumbnail;
                return thumbnail;
            }

            // Couldn't find the thumbnail
            item.LastModified = null;
            return null;
        }

        private void HandleThumbnailUpdate(RemoteApplication ra)
        {
            // Notify listeners
            lock (instanceLock)
            {
                // Raised on the update thread, not the UI thread. Handlers must marshal any UI
                // work themselves.
                if (mThumbnailUpdated != null)
                    mThumbnailUpdated(ra);
            }
        }

        #endregion

        #region Adding, Refreshing and Updating

        public void ResetRefreshList()
        {
            lock (instanceLock)
            {
                // Cleanup the refresh queue thread
                if (mUpdateChecker != null)
                {
                    // Dispose only signals the thread to stop. The next AddToRefreshList creates a
                    // fresh checker with an empty added-apps set, so apps are queued again.
                    mUpdateChecker.Dispose();
                    mUpdateChecker = null;
                }
            }
        }

        public void AddToRefreshList(List<RemoteApplication> apps)
        {
            if (apps == null)
                return;

            // Add each app to the queue
            foreach (RemoteApplication ra in apps)
            {
                ThumbnailCacheItem item = GetCacheItem(ra);
                AddApplicationToRefreshQueue(ra, item);
            }
        }

        /// <summary>
        /// Stops the background update thread and saves the cache list
        /// </summary>
        public void StopUpdates()
        {
            // Stops the checker before saving; Save itself keeps a refresh still in progress from
            // writing at the same time.
            ResetRefreshList();
            Save();
        }

        #endregion

        #region Helpers

        private object GetThumbnailObject(RemoteApplication ra)
        {
            ThumbnailCacheItem item;
            lock (cacheList)
            {
                if (!cacheList.TryGetValue(ra.UniqueKey, out item))
                    return null;
            }
            return RetrieveThumbnailFromCacheOrDisk(item);
        }

        /// <summary>
        /// Gets the cache item for the application
        /// </summary>
        /// <param name="ra">The remote application to get the thumbnail for</param>
        /// <returns>The cache item for this application</returns>
        private ThumbnailCacheItem GetCacheItem(RemoteApplication ra)
        {
            lock (cacheList)
            {
                // Creates an entry on first sight, keyed by UniqueKey. Its ThumbPath is set, but
                // LastModified is null until a download succeeds.
                if (!cacheList.ContainsKey(ra.UniqueKey))
                {
                    cacheList[ra.UniqueKey] = new ThumbnailCacheItem(ra);
                }

                return cacheList[ra.UniqueKey];
            }
        }
        
        /// <summary>
        /// Adds a new application to the image update queue
        /// </summary>
        /// <param name="ra">The remote application </param>        
        private void AddApplicationToRefreshQueue(RemoteApplication ra, ThumbnailCacheItem item)
        {
            lock (instanceLock)
            {
                if (mUpdateChecker == null)
                    mUpdateChecker = new ThumbnailUpdateChecker(this);
                
                mUpdateChecker.QueueThumbnailUpdate(ra, item);
            }
        }
        #endregion

        #region Saving and Loading

        private void Save()
        {
            try
            {
                // One writer at a time, and no entry added while the list is written
                lock (cacheList)
                using (Stream stream = File.Create(cacheListPath))
                {
                    BinaryWriter writer = new BinaryWriter(stream);
                    // The file layout is: a count, then for each entry the key followed by three
                    // nullable strings, each as a presence bool plus an optional string. Load must
                    // read in exactly this order. Thumbnail bitmaps are not stored.
                    writer.Write(cacheList.Count);
                    foreach (KeyValuePair<string, ThumbnailCacheItem> entry in cacheList)
                    {
                        writer.Write(entry.Key);
                        WriteNullableString(writer, entry.Value.ThumbName);
                        WriteNullableString(writer, entry.Value.ThumbPath);
                        WriteNullableString(writer, entry.Value.LastModified);
                    }
                    writer.Flush();
                    stream.Close();
                }
            }
            catch (Exception ex)
            {//Error cache not saved
                Trace.Debug("Save thumbnail cache fail: " + ex.Message);
            }
        }

        private static Dictionary<string, ThumbnailCacheItem> Load()
        {
            if (File.Exists(cacheListPath))
            {
                try
                {
                    using (Stream stream = File.OpenRead(cacheListPath))
                    {
                        BinaryReader reader = new BinaryReader(stream);
                        // Entries are gathered into a new dictionary, so a truncated or corrupt
                        // file never returns a partial cache. The exception drops through to the
                        // wipe below.
                        Dictionary<string, ThumbnailCacheItem> ret = new Dictionary<string, ThumbnailCacheItem>();
                        int count = reader.ReadInt32();
                        for (int i = 0; i < count; ++i)
                        {
                            string key = reader.ReadString();
                            ThumbnailCacheItem item = new ThumbnailCacheItem();
                            item.ThumbName = ReadNullableString(reader);
                            item.ThumbPath = ReadNullableString(reader);
                            item.LastModified = ReadNullableString(reader);
                            ret[key] = item;
                        }
                        stream.Close();

                        return ret;
                    }
                }
                catch (Exception ex)
                {
                    Trace.Debug("Load thumbnail cache fail: " + ex.Message);
                }
            }

            // Delete everything
            try { Directory.Delete(Util.GetThumbnailFolder(), true); }
            catch { }

            return new Dictionary<string, ThumbnailCacheItem>();
        }

        private static void WriteNullableString(BinaryWriter writer, string value)
        {
            // The flag lets null be written. BinaryWriter.Write(string) throws on null.
            writer.Write(value != null);
            if (value != null)
                writer.Write(value);
        }

        private static string ReadNullableString(BinaryReader reader)
        {
            return reader.ReadBoolean() ? reader.ReadString() : null;
        }

        #endregion
        /// <summary>
        /// This class serves as the manager for the thumbnail list which is kept within a secondary thread.
        /// </summary>
        private class ThumbnailUpdateChecker : IDisposable
        {
            private const int MAX_ATTEMPTS = 5;
            /// <summary>
            /// A due time within 50 ms counts as reached, which avoids very short waits.
            /// </summary>
            static readonly TimeSpan closeEnough = TimeSpan.FromMilliseconds(50);
            HashSet<RemoteApplication> mAddedApps = new HashSet<RemoteApplication>();
            /// <summary>
            /// false selects a min-heap keyed by due time, so Peek always yields the earliest
            /// check.
            /// </summary>
            PriorityQueue<DateTime, ThumbnailRefreshInfo> mUpdateCheckQueue = new PriorityQueue<DateTime, ThumbnailRefreshInfo>(false);
            private Thread mUpdateThread = null;
            private AutoResetEvent mResetThread = new AutoResetEvent(false);
            private volatile bool mIsDisposed = false;
            private ThumbnailManager mManager = null;

            /// <summary>
            /// Instantiates a new ThumbnailUpdateChecker class instance
            /// </summary>
            /// <param name="manager"></param>
            public ThumbnailUpdateChecker(ThumbnailManager manager)
            {
                mManager = manager;
                mUpdateThread = new Thread(new ThreadStart(() =>
                {
                    UpdateThread();
                }));
                mUpdateThread.Start();
            }

            /// <summary>
            /// Adds a RemoteApplication to the queue to check if the thumbnail on the server is stale
            /// </summary>
            /// <param name="app">The RemoteApplication to check the cache of</param>
            /// <param name="item">The ThumbnailCacheItem to check the cache against</param>
            public void QueueThumbnailUpdate(RemoteApplication app, ThumbnailCacheItem item)
            {
                // Only add the item if it hasn't already been added
                lock (mAddedApps)
                {
                    // Each app is queued at most once per checker, even if AddToRefreshList
                    // repeats it.
                    if (mAddedApps.Contains(app))
                        return;

                    mAddedApps.Add(app);
                }

                ThumbnailRefreshInfo info = new ThumbnailRefreshInfo();
                info.App = app;
                info.CacheItem = item;
                // AttemptCount 0 makes ScheduleThumbUpdate set the first check to now. The
                // interval applies only to retries.
                info.RefreshInterval = MEDIUM_REFRESH;
                info.AttemptCount = 0;

                // Schedule the update
                ScheduleThumbUpdate(info);
                // Wakes the thread if it is blocked on an empty queue or on a later due time, so
                // the new item is seen.
                mResetThread.Set();
            }

            public void Dispose()
            {
                mIsDisposed = true;
                mResetThread.Set();
            }

            private void UpdateThread()
            {
                PriorityNode<DateTime, ThumbnailRefreshInfo> nextUpdate;

                while (!mIsDisposed)
                {
                    // Validate we have an image to update
                    nextUpdate = mUpdateCheckQueue.Peek();
                    if (nextUpdate == null)
                    {
                        // The thread sleeps until a queue or Dispose signal arrives.
                        mResetThread.WaitOne();
                        continue;
                    }

                    TimeSpan waitFor = nextUpdate.Key - DateTime.Now;
                    if (waitFor > closeEnough)
                    {
                        // A new Set cuts the wait short. The loop then peeks again, in case an
                        // earlier item arrived.
                        mResetThread.WaitOne(waitFor);
                        continue;
                    }

                    nextUpdate = mUpdateCheckQueue.Dequeue();
                    // The disposed check is repeated because Dispose may have run while this
                    // thread was waiting.
                    if (nextUpdate == null || mIsDisposed)
                    {// An item was removed from the queue while we were waiting
                        continue;
                    }

                    // Got one to process, retrieve it
                    ThumbnailRefreshInfo info = nextUpdate.Value;

                    bool reschedule = true;
                    try
                    {
                        if (AttemptRefresh(ref info))
                            reschedule = false;
                        // If false, the timestamp could not be retrieved, keep trying
                    }
                    catch (Exception ex)
                    {// Exceptions should never occur in normal use, need to examine if it is a ThreadAbortException due to aborting threads on application exit
                        Trace.Debug("Caught exception while refreshing thumbnail: " + info.App.ThumbnailUrl);
                        Trace.Debug(ex.Message);
                    }
                    finally
                    {
                        // Runs after both a false result and an exception, so failures retry until
                        // MAX_ATTEMPTS is reached.
                        if (reschedule && !mIsDisposed)
                            ScheduleThumbUpdate(info);
                    }
                }
            }

            private enum TimeStampResult
            {
                SAME,
                DIFFERENT,
                FAIL
            }

            /// <summary>
            /// A struct: AttemptRefresh takes it by reference, so the RefreshInterval it chooses is
            /// the one that UpdateThread reschedules with.
            /// </summary>
            struct ThumbnailRefreshInfo
            {
                public DateTime NextCheck;
                public RemoteApplication App;
                public ThumbnailCacheItem CacheItem;
                public TimeSpan RefreshInterval;
                public int AttemptCount;
            }

            private bool AttemptRefresh(ref ThumbnailRefreshInfo info)
            {
                RemoteApplication ra = info.App;
                ThumbnailCacheItem item = info.CacheItem;

                // Don't do anything if we've been disposed
                if (mIsDisposed)
                    return true;

                // Check that they timestamps are the same
                string lastModified;
                // SAME ends the retries. FAIL retries. DIFFERENT goes on to download.
                switch (CheckCacheTimestamp(ra, item, out lastModified))
                {
                    case TimeStampResult.SAME:
                        return true;

                    case TimeStampResult.FAIL:
                        info.RefreshInterval = MEDIUM_REFRESH;
                        return false;

                    case TimeStampResult.DIFFERENT:
                        info.RefreshInterval = SHORT_REFRESH;                        
                        break;
               }

                // Don't do anything if we've been disposed
                if (mIsDisposed)
                    return true;

                // Make sure directory exists
                Directory.CreateDirectory(Util.GetThumbnailFolder() + ra.UniqueKey);

                // Don't do anything if we've been disposed
                if (mIsDisposed)
                    return true;

                // Save the thumbnail; a checker still finishing after a reset waits its turn for
                // the shared temp file
                lock (tempThumb)
                {
                    using (NoKeepAliveWebClient wc = new NoKeepAliveWebClient())
                        wc.DownloadFile(ra.ThumbnailUrl, tempThumb);

                    // Invalidate the cached timestamp
                    lock(item)
                    {
                        // The timestamp is cleared before the file is overwritten. If the copy fails,
                        // the next check reports DIFFERENT instead of trusting a half-replaced file.
                        item.LastModified = null;
                    }

                    // Move to new file
                    File.Copy(tempThumb, item.ThumbPath, true);
                }

                // Update the new last modified date
                lock (item)
                {
                    item.LastModified = lastModified;
                    // The cached bitmap is dropped so the next read decodes the new file.
                    item.Thumbnail = null;
                }

                // Write the new cache to disk
                mManager.Save();

                // Reload the new thumbnail
                mManager.HandleThumbnailUpdate(ra);
                return true;
            }

            private void ScheduleThumbUpdate(ThumbnailRefreshInfo info)
            {
                // Drop out if we can't attempt anymore
                if (info.AttemptCount >= MAX_ATTEMPTS)
                    return;

                // Example: the first scheduling is due at once. Later ones are due at now + 30 s.
                info.NextCheck = (info.AttemptCount == 0 ? DateTime.Now : DateTime.Now + info.RefreshInterval);
                info.AttemptCount = info.AttemptCount + 1;

                mUpdateCheckQueue.Enqueue(info.NextCheck, info);
            }

            private TimeStampResult CheckCacheTimestamp(RemoteApplication ra, ThumbnailCacheItem cache, out string lastModified)
            {
                lastModified = null;

                // Get the timestamp
                HttpWebRequest hwr = (HttpWebRequest)WebRequest.Create(ra.ThumbnailUrl);
                // The timeout is 1000 ms, so a slow server counts as FAIL and is retried rather
                // than blocking the queue.
                hwr.Timeout = 1000;
                hwr.Method = "HEAD";

                try
                {
                    using (var response = (HttpWebResponse)hwr.GetResponse())
                    {
                        lastModified = response.Headers[HttpRequestHeader.LastModified];
                    }
                }
                catch
                {
                    // Can't get last modified, assume no update                
                    Trace.Debug("Error getting LastModified header. App: " + ra.HostString);
                }

                // A missing header and a failed request both end up here as FAIL.
                if (lastModified == null)
                    return TimeStampResult.FAIL;

                // Check if it is the same
                else if (lastModified.Equals(cache.LastModified))
                    return TimeStampResult.SAME;

                return TimeStampResult.DIFFERENT;
            }
        }

        /// <summary>
        /// Holds information about a thumbnail on disk, what it's cached timestamp is, and the thumbnail itself once it has been 
        /// loaded from disk
        /// </summary>
        [Serializable]
        private class ThumbnailCacheItem
        {
            /// <summary>
            /// The name of the thumbnail
            /// </summary>
            public string ThumbName { get; set; }

            /// <summary>
            /// The path to the thumbnail in local storage
            /// </summary>
            public string ThumbPath { get; set; }

            /// <summary>
            /// The timestamp of the cached image
            /// </summary>
            public string LastModified { get; set; }

            /// <summary>
            /// The thumbnail image, once loaded from disk
            /// </summary>
            public object Thumbnail
            {
                get
                {
                return _thumbnail;
                }
                set
                {
                    _thumbnail = value;
                }
            }

           /// <summary>
           /// Only affects serializer-based saving. Save writes its fields by hand and never stores
           /// the bitmap.
           /// </summary>
           [NonSerialized]
            private object _thumbnail = null;

            public ThumbnailCacheItem()
            {
            }

            public ThumbnailCacheItem(RemoteApplication ra)
            {
                // Example: the thumbnail folder followed by "abc" gives "<folder>abc/cache.png".
                // The folder string must end with a separator.
                ThumbPath = String.Format("{0}{1}/cache.png", Util.GetThumbnailFolder(), ra.UniqueKey);
            }
        }
    }
}
