using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace DraleRel
{
    class AdManager
    {
        /**
         * Main DB for ads
         */
        private DbInstance db;
        /**
         * AdBundles container
         */
        private TypedDbTable<AdBundle> bundles;

        /**
         * Log writer
         */
        private IDiagnosticLog Log;

        /**
         * namespaces
         */
        private string ns;
        private string nsRequestAd;
        private string nsBundleExpire;

        /**
         * Fired when AdManager may have changed the count of available ads.
         */
        public class AdAvailabilityEvent : EventArgs {
            public int Count { get; set; }
        }
        public event EventHandler<AdAvailabilityEvent> AdAvailability;

        public string EndPoint { get; set; }

        /**
         * How many Ad we can hold. THe sum of ready + cached.
         */
        public int MaxBundles { get; set; } = 5;

        /**
         * We may not cache, but download ready.
         */
        public int MaxReadyBundles { get; set; } = 1;

        /**
         * Bundles, that are now in progress, to avoid dups from request
         *
         * This set contains bundles, that are in loading stage, e.g. from Ad
         * until render is finished. After render, ads is removed from here
         * and returned to cache.
         */
        private HashSet<string> bundlesInDelete = new HashSet<string>();
        private HashSet<string> contributedBundles = new HashSet<string>();

        /**
         * Mutex used to guard executing of pingBundle cycle.
         */
        private SemaphoreSlim pingBundleMutex;

        /**
         * Interface to location manager
         */
        private ILocationManager locationManager;

        /**
         * TaskComplete source and Task used to indicate that istance is ready
         */
        TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();

        public AdManager(string ns, string endPoint = "https://api.adserver.example/api/v3")
        {
            this.ns = ns;

            Log = InstanceManager
                .Environment[ns]
                .GetLogger<AdManager>();

            locationManager = InstanceManager
                .Environment[ns]
                .LocationManager;

            netManager = InstanceManager
                .Environment[ns]
                .NetworkManager;
            netManager.RequestComplete += NetManager_RequestComplete;
            
            this.EndPoint = endPoint;

            nsAdPart = ns + "_ad_part";
            nsRequestAd = ns + "_ad_request";
            nsBundleExpire = ns + "_ad_expire";

            pingBundleMutex = new SemaphoreSlim(1);

            // All database setup runs off the constructor thread. Every public async method first
            // awaits ready.Task, and throws if it holds false.
            Task.Run(async ()=> {
                // Important to start with await code, otherwise synchronized
                // code will be executed in constructor context and cause
				// impossible to wait inside Task.Run from caller context
                db = await InstanceManager.Environment[ns].GetDbSafeAsync();

                try
                {
                    // ready is set only after the table is obtained. Callers that await it can
                    // therefore rely on bundles being non-null when the result is true.
                    bundles = InstanceManager.Environment[ns].GetTableSafe<AdBundle>(true);
                    // IfSchema only exception is in new install. For upgrade this stache
                    // will wait for migration
                    ready.SetResult(true);
                    // The background loops start only after ready is set. PingBundleExpiration
                    // also awaits ready, so it returns early if startup failed.
                    pingBundle();
                    pingBundleParts();
                    pingStaleBundles();
                    PingBundleExpiration();
                }
                catch(Exception e)
                {
                    // On failure, ready holds false for good. Every later public call throws
                    // InvalidOperationException, and PingBundleExpiration does nothing.
                    ready.SetResult(false);
                    Log.Fatal("AdManager startup", e);
                }
            });
        }

        /*
         * Is Ad available in the pool.
         */
        async public Task<bool> isAdAvailableAsync()
        {
            if (! await ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            int n = await bundles
                .IndexQueryByKey<AdBundleState>("State", AdBundleState.READY)
                .CountAsync();
            return n != 0;
        }

        async public Task<AdBundle> GetBundleToPlayAsync()
        {
            if (!await ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            AdBundle bundle;
            // This loop keeps picking the first READY bundle until one passes the part check. A
            // failing bundle is moved back to LOAD by GotCorruptedBundle, so the next pass sees a
            // different bundle or none. When none is left, the InvalidOperationException from
            // inside the read escapes to the caller.
            while (true)
            {
                bundle = null;
                await db.BulkReadAsync(() => {
                    List<AdBundle> bundles = this.bundles
                        .IndexQueryByKey<AdBundleState>("State", AdBundleState.READY)
                        .Take(1)
                        .ToList();

                    if (bundles.Count == 0)
                    {
                        throw new InvalidOperationException(
                            "Bundle requested when no one is ready to play"
                        );
                    }

                    bundle = bundles[0];

                    // Adding the bundle to contributedBundles keeps CleanBundles and the
                    // expiration scan from touching it while it plays. It is removed again in
                    // NotifyAdIsSeen or NotifyAdIsBad.
                    lock (contributedBundles) {
                        contributedBundles.Add(bundle.Id);
                    }

                });

                if (await IsBundlePartsGood(bundle))
                {
                    break;
                }
                else
                {
                    Log.Warn("Got corrupted ad bundle, will try another");
                    // A bundle that failed the check is released from contributedBundles so it can
                    // be cleaned or reloaded.
                    lock (contributedBundles) {
                        contributedBundles.Remove(bundle.Id);
                    }
                }
            }

            return bundle;
        }

        /**
         * Special data for Ads Provider
         */
        public Windows.Data.Json.JsonObject DumpContent()
        {
            Windows.Data.Json.JsonObject ret = new Windows.Data.Json.JsonObject();

            List<AdBundle> allBundles = null;
            db.BulkRead(() => {
                allBundles = bundles
                    .IndexQuery<AdBundleState>("State")
                    .GreaterThan(AdBundleState.NEW, true)
                    .ToList();
            });

            Windows.Data.Json.JsonArray list = new Windows.Data.Json.JsonArray();

            foreach (AdBundle bundle in allBundles)
            {
                list.Add(bundle.ToJsonObject());
            }

            ret.Add("adBundles", list);
            return ret;
        }


        /**
         * Notify AdManager that Ad is broken
         */
        async public Task NotifyAdIsBad(string bundleId)
        {
            if (! await ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            try
            {
                await db.BulkWriteAsync(() => {
                    // LoadByKey for an unknown id leaves b null. The exception that follows is
                    // caught below and logged, and the pings still run.
                    AdBundle b = bundles.LoadByKey<string>(bundleId);
                    b.Status = AdBundleState.BAD;
                    bundles.Save(b);

                });

                // Removal happens only after the state is saved. If the write throws, this step is
                // skipped and the bundle stays in contributedBundles.
                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundleId))
                    {
                        contributedBundles.Remove(bundleId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Can't mark bundle seen", e);
            }

            // Marking a bundle as finished can free a slot. Expiration is rescheduled, stale
            // bundles are trimmed and a new ad may be requested.
            PingBundleExpiration();
            pingStaleBundles();
            pingBundle();
        }
        /**
         * Notify AdManager that Ad is seen
         */

        async public Task NotifyAdIsSeen(string bundleId)
        {
            if (!await ready.Task)
            {
                throw new InvalidOperationException("Ad Manager startup error");
            }

            try 
            {
                await db.BulkWriteAsync(() =>
                {
                    AdBundle b = bundles.LoadByKey<string>(bundleId);
                    b.Status = AdBundleState.SEEN;
                    bundles.Save(b);

                });

                lock (contributedBundles)
                {
                    if (contributedBundles.Contains(bundleId))
                    {
                        contributedBundles.Remove(bundleId);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Fatal("Can't mark bundle seen", e);
            }

            // Add to cache the bundle, that was CLOSED, no matter with what
            // reason
            PingBundleExpiration();
            pingStaleBundles();
            pingBundle();
        }

        static int compareByReceiveTime(AdBundle lhs, AdBundle rhs)
        {
            // The difference in seconds is mapped to -1, 0 or +1, because List.Sort needs an int
            // comparison result.
            double diff = (lhs.ReceivedAt-rhs.ReceivedAt).TotalSeconds;
            if (diff == 0) return 0;
            if (diff < 0) return -1;
            return +1;
        }

        private void pingStaleBundles()
        {
            Task.Run(async () => {
                await PingStaleBundlesAsync();
            });
        }

        async public Task PingStaleBundlesAsync()
        {
            List<AdBundle> dust = null;

            // Bundle received, try to remove dust
            await db.BulkReadAsync(() => {
                // Counts every stored bundle, whatever its state, and reserves one slot for the
                // next download. With MaxBundles = 5 and 6 bundles stored, extra = 6 - 5 + 1 = 2,
                // so the two oldest candidates go.
                int extra = bundles.Count() - MaxBundles + 1;
                Log.Trace("Has stale bundles? Answer = {0}", extra > 0);

                if (extra > 0)
                {
                    // Only bundles whose State is past READY are candidates here, so READY, LOAD
                    // and NEW bundles are never picked as dust by this method.
                    List<AdBundle> all = bundles
                        .IndexQuery<AdBundleState>("State")
                        .GreaterThan(AdBundleState.READY, false)
                        .ToList();

                    // Sorting ascending by ReceivedAt puts the oldest bundles first, so
                    // GetRange(0, extra) removes the oldest ones.
                    all.Sort(compareByReceiveTime);

                    // At least one candidate is always kept. With 3 candidates and extra = 5,
                    // extra becomes 2. With a single candidate, extra becomes 0 and nothing is
                    // removed.
                    if (extra >= all.Count)
                    {
                        extra = all.Count - 1;
                    }

                    if (extra > 0)
                    {
                        dust = all.GetRange(0, extra);
                    }
                }

            });

            if (dust != null && dust.Count > 0) {
                await CleanBundles(dust);

                // Need to try download more if possible. 
                pingBundle();
            }

        }

        async private Task<bool> IsBundlePartsGood(AdBundle ad)
        {
            try
            {
                List<string> badParts = new List<string>();
                // badParts collects the ids of parts that failed. Any failed part sends the
                // whole bundle back to LOAD through GotCorruptedBundle, and only the failed parts
                // are dropped there.
                foreach (string partid in ad.PartsReady.Keys)
                {
                    bool goodPart = await isPartGoodById(ad, partid);
                    if (!goodPart)
                    {
                        badParts.Add(partid);
                    }
                }

                if (badParts.Count > 0)
                {
                    GotCorruptedBundle(ad.Id, badParts);
                    return false;
                }
               
            }
            catch (Exception e)
            {
                Log.Warn("Corrupted bundle detected " + ad.Id, e);
                return false;
            }
            return true;
        }

        /**
         * Check that file exists, deteremen by date that it is same as expected
         * and if not, calculate MD5 to check file integrity
         */
        async private Task<bool> isPartGoodById(AdBundle ad, string partid)
        {
            try
            {

                Windows.Storage.StorageFile file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(
                    new Uri(ad.PartsReady[partid])
                );

                Windows.Storage.FileProperties.BasicProperties prop = await file.GetBasicPropertiesAsync();
                // The MD5 hash is computed only when the file's modified time differs from the one
                // stored at download. A matching date is taken as proof that the file is intact.
                if (prop.DateModified != ad.PartsDate[partid])
                {
                    // Date modification is not same, try to check MD5
                    string md5 = await utils.MiscUtils.GetFileMD5Async(file);
                    // A missing key in PartsMD5 or PartsDate throws KeyNotFoundException. That
                    // exception is caught below and treated as a corrupt part, just like a hash
                    // mismatch.
                    if (ad.PartsMD5[partid] != md5)
                    {
                        throw new InvalidDataException("Corrupted file");
                    }
                }

            }
            catch (Exception e)
            {
                Log.Warn("Corrupted bundle detected " + ad.Id, e);
                return false;
            }
            return true;
        }


        /**
         * Delete dust, e.g. unpacked and zip bundles files, MPD and directory
         * with all uncompressed files
         */
        async private Task CleanBundles(List<AdBundle> dust)
        {

            foreach (AdBundle oldBundle in dust)
            {

                // Don't do it for now played bundles 
                {
                    // Bundles handed out for playing are skipped. They stay stored until a seen or
                    // bad notification, and are handled by a later cleanup.
                    lock (contributedBundles)
                    {
                        if (contributedBundles.Contains(oldBundle.Id))
                        {
                            continue;
                        }
                    }

                    // Don't clean the same bundle twice
                    {
                        lock (bundlesInDelete)
                        {
                            // Cleanup can run from several tasks at once, such as stale trimming,
                            // expiration and a duplicate campaign. bundlesInDelete makes sure only
                            // one of them deletes a given bundle.
                            if (bundlesInDelete.Contains(oldBundle.Id))
                            {
                                continue;
                            }
                            bundlesInDelete.Add(oldBundle.Id);
                        }
                    }
                }
                try
                {
                    // Now see, if some parts was unpacked and delete it.
                    // The reason, why AdBundle contains metadata, that contain
                    // MPD file and LocalCache is to be able to easily delete
                    // it without re-requesting ad 

                    // Find the cache directory
                    Windows.Storage.StorageFolder local = Windows.Storage.ApplicationData
                        .Current
                        .LocalFolder;
                    Windows.Storage.StorageFolder folder;

                    try
                    {
                        // Deleting the bundle's cache folder under the ns folder removes all of
                        // its parts at once. Only when that folder is missing are the part files
                        // deleted one by one from their stored URIs.
                        folder = await local
                            .GetFolderAsync(ns);

                        folder = await folder.GetFolderAsync(oldBundle.LocalCacheFolderName);

                        // Entire folder and MPD can be removed.
                        await folder.DeleteAsync();
                    }
                    catch (System.IO.FileNotFoundException)
                    {
                        folder = null;
                    }

                    if (folder == null)
                    {
                        foreach (string url in oldBundle.PartsReady.Values)
                        {
                            Log.Trace("Going to delete part {0}", url);
                            try
                            {
                                // Delete part file from cache
                                Windows.Storage.StorageFile file = await Windows
                                    .Storage
                                    .StorageFile
                                    .GetFileFromApplicationUriAsync(
                                        new Uri(url)
                                    );

                                await file.DeleteAsync();
                            }
                            catch (System.IO.FileNotFoundException)
                            {
                                Log.Error("Missing file to delete {0}", url);
                            }
                            catch (Exception e)
                            {
                                Log.Error("Error deleting file", e);
                            }
                        }
                    }

                    // The database row is removed even if some of the part files could not be
                    // deleted.
                    await bundles.DeleteByKeyAsync<string>(oldBundle.Id);

                }
                catch (Exception e)
                {
                    Log.Error("Error deleting bundle", e);
                }

                // This runs whether or not the deletion succeeded, so a bundle whose delete failed
                // can be tried again later.
                lock (bundlesInDelete)
                {
                    bundlesInDelete.Remove(oldBundle.Id);
                }


            }

        }

        public void FireAdAvailabilityChanges()
        {
            try
            {
                int count = 0;
                // The count of READY bundles is read inside a bulk read, so handlers receive a
                // consistent number. Exceptions thrown by handlers are caught below and only
                // logged.
                db.BulkRead(() => {
                    count = bundles
                        .IndexQueryByKey<AdBundleState>("State", AdBundleState.READY)
                        .Count();
                    Log.Trace("Firing {0} ads available", count);
                });
                if (AdAvailability != null)
                {
                    AdAvailability.Invoke(this, new AdAvailabilityEvent()
                    {
                        Count = count
                    });
                }
            }
            catch (Exception e)
            {
                Log.Warn("Error in AdAvailability handler", e);
            }
        }

        /**
         * Update AdManager by talking with content server
         */
        private void pingBundle(TimeSpan? sleep = null)
        {
            Task.Run(async () => {
                // The guard over pingBundleMutex keeps pingBundle runs from overlapping. Several
                // callers fire pingBundle at once, for example after a seen notification and again
                // after stale cleanup.
                await utils.MiscUtils.ExclusiveTaskExecutionGuard<bool>(pingBundleMutex, async () =>
                {
                    // When space is still short after cleanup, the network manager is paused and
                    // no request is sent. The delegate still returns true.
                    if (!await checkSpace())
                    {
                        Log.Fatal("Error not enough space for ad storage!");
                        netManager.Pause();
                        return true;
                    }

                    bool needToSendMore = false;
                    try
                    {
                        await db.BulkReadAsync(() => {
                            // This function send more than one request?
                            int total = bundles.Count();
                            int ready = bundles.IndexQueryByKey<AdBundleState>("State", AdBundleState.READY).Count();
                            int loading = bundles.IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD).Count();

                            // A new ad request is sent only when all three limits allow it. The
                            // total is below MaxBundles, no bundle is still loading, and ready
                            // bundles are below MaxReadyBundles. So at most one bundle is ever in
                            // LOAD state because of this path.
                            needToSendMore =
                                 bundles.Count() < MaxBundles &&
                                 loading == 0 &&
                                 ready < MaxReadyBundles;

                            Log.Trace(
                                "Have {0} total, {1} ready, {2} loading. Get more ads? Answer = {3}",
                                total, ready, loading, needToSendMore
                            );
                        });

                        if (needToSendMore)
                        {

                            // Ad requests share the nsRequestAd group. Checking for an active one
                            // first keeps a second requestAd from being queued while a reply is
                            // still pending.
                            if ((await netManager.FindActiveRequestsByCidsAsync(
                                    nsRequestAd,
                                    null,
                                    null
                                )).Count == 0)
                            {
                                // Create request

                                NetworkRequest request = InstanceManager
                                    .Environment[ns]
                                    .NetworkRequest;

                                utils.MiscUtils.Merge(
                                        request.Data,
                                        InstanceManager
                                            .Environment[ns]
                                            .DeviceInfo
                                            .AsUrlPost()
                                );

                                utils.MiscUtils.Merge(
                                        request.Data,
                                        InstanceManager
                                            .Environment[ns]
                                            .DeviceId
                                            .AsUrlPost()
                                );

                                if (locationManager.IsLocationAvailable)
                                {
                                    utils.MiscUtils.Merge(
                                        request.Data,
                                        locationManager.AsUrlPost()
                                    );
                                }

                                // add additinal params

                                // bytesAvailable
                                {
                                    UInt64 bytes = await utils.MiscUtils.GetFreeSpace(
                                        Windows.Storage.ApplicationData.Current.LocalFolder
                                    );
                                    request.Data.Add("bytesAvailable", bytes.ToString());
                                }

                                // batteryState
                                {
                                    string val = utils.MiscUtils.GetBatteryState();
                                    if (val != "")
                                    {
                                        request.Data.Add("batteryState", val);
                                    }

                                }

                                // isBatterySaverEnabled
                                {
                                    string val = utils.MiscUtils.IsBatterySaverEnabled();
                                    if (val != "")
                                    {
                                        request.Data.Add("isBatterySaverEnabled", val);
                                    }

                                }

                                // batteryLevel
                                {
                                    string val = utils.MiscUtils.GetBatteryLevel();
                                    if (val != "")
                                    {
                                        request.Data.Add("batteryLevel", val);
                                    }

                                }

                                request.Url = EndPoint + "/requestAd";
                                request.Method = NetworkRequestMethod.POSTJSON;
                                request.RetryCount = InstanceManager
                                    .Environment[ns]
                                    .RetryAttemptsImportant;
                                

                                request.RetryPeriod = InstanceManager
                                    .Environment[ns]
                                    .DelayForBackoff;

                                request.MaxBackoffPeriod = InstanceManager
                                    .Environment[ns]
                                    .DelayForHardError;

                                request.ProgressiveBackoffEnabled = true;

                                request.Group = nsRequestAd;
                                request.ExpectedContentType = NetworkResultContentType.JSON;

                                // A sleep given by the server, or a back-off after an error,
                                // delays the request through When instead of blocking this task.
                                if (sleep != null)
                                {
                                    request.When = DateTime.Now + sleep.Value;
                                    Log.Trace(
                                        "Posponing request ad to {0} seconds",
                                        sleep.Value.TotalSeconds
                                    );
                                }

                                // Every ad request carries the same Cid. Deduplication relies on
                                // the group check above, not on this value.
                                request.Cid = "1";

                                await netManager.AddRequestAsync(request);

                            }
                            else
                            {
                                Log.Trace("There are active ad requests, waiting for completion");
                            }

                        }

                    }
                    catch (Exception e)
                    {
                        Log.Error("PingBundle", e);
                    }

                    return true;
                });

            });
        }

        /*
         * Checks if there is enough space to download additional ads.
         * 
         * If this methos returns false the ns is broken and unrecoverable.
         * 
         * Currently, we use arbitrary value of 3Mb. In order to determen real
         * size of Bundle you'll have to download a lot of ads for all possible
         * platforms and use desing time file size check.
         * 
         * However iPad bundle size is now about 1.7mb, iPhone 1.2mb and android
         * 2Mb.
         */
        async Task<bool> checkSpace()
        {
            UInt64 a = await utils.MiscUtils.GetFreeSpace(
                Windows.Storage.ApplicationData.Current.LocalFolder
            );

            // 3145728 bytes is 3 * 1024 * 1024, the 3 MB threshold from the comment above.
            // MaxBundles is lowered to 1 for the stale cleanup, and goes back to 5 once there is
            // enough space again, after that cleanup or at a later check.
            if (a < Constants.SPACE_BYTES_NEEDED)
            {
                // will delete one bundle if possible (keep one)
                MaxBundles = 1;

                // This runs inside the pingBundle guard, so the cleanup is awaited directly. The
                // free space is then measured a second time after stale bundles have been deleted.
                await PingStaleBundlesAsync();

                a = await utils.MiscUtils.GetFreeSpace(
                    Windows.Storage.ApplicationData.Current.LocalFolder
                );

                if (a < Constants.SPACE_BYTES_NEEDED)
                {
                    return false;
                }

            }

            MaxBundles = 5;
            return true;
        }

        private void pingBundleParts()
        {
            Task.Run(async ()=>{
                await PingBundlePartsAsync();
            });

        }

        async private Task PingBundlePartsAsync()
        {
            try
            {
                // Find bundle that is not ready yet, just to find Ad, for what
                // we don't have parts. Parts will be requested in this scope.
                List<AdBundle> loads = null;
                await db.BulkReadAsync(() =>
                {
                    loads = bundles
                        .IndexQueryByKey<AdBundleState>("State", AdBundleState.LOAD)
                        .ToList();
                });

                Log.Trace("How many ads need parts? Answer = {0}", loads.Count);
              
                foreach (AdBundle bundle in loads)
                {                      
                    foreach (string partid in bundle.PartsUrls.Keys)
                    {
                        // Part loaded, no need to do antything
                        if (bundle.PartsReady.ContainsKey(partid))
                        {
                            continue;
                        }

                        // Don't load if parts in cache already requested
                        if ((await netManager.FindActiveRequestsByCidsAsync(
                                nsAdPart,
                                bundle.Id,
                                partid
                            )).Count > 0)
                        {
                            continue;
                        }

                        Log.Trace(
                            "Scheduling download of {0} ({1}) for AdBundle {2}",
                            partid,
                            bundle.PartsUrls[partid],
                            bundle.Id
                        );

                        // Add download request.
                        NetworkRequest request = InstanceManager.Environment[ns].NetworkRequest;

                        // It's file request

                        request.Url = bundle.PartsUrls[partid];
                        request.AsFile = true;

                        // Result should be returned with namespace, so other
                        // mechanisms (e.g. toast notification or foreground
                        // update) can use us.

                        request.Group = nsAdPart;

                        // Also ID is important, so we know which bundle we
                        // attempt to fill and what part it is. File name or
                        // full URL are used to request the file.

                        request.Cid = bundle.Id;
                        request.Cid2 = partid;

                        // For the AdManager it is important to know what folder
                        // to use for the file, so it will be easy to check 

                        request.LocalCacheFileFolderName = bundle.LocalCacheFolderName;

                        request.RetryCount = InstanceManager
                                .Environment[ns]
                                .RetryAttemptsNormal;
                        request.RetryPeriod = InstanceManager
                             .Environment[ns]
                             .DelayForSoftError;

                        await netManager.AddRequestAsync(request);

                    }
                }

            }
            catch (Exception e)
            {
                Log.Error("PingBundleParts", e);
            }

        }

        /**
         * Update bundle expiration directory, to we will get eventDispatch
         * when bundle expires.
         */
        private void PingBundleExpiration(DateTime? newExpire = null)
        {
            Task.Run(async () => {
                if (!await ready.Task)
                {
                    return;
                }

                try
                {
                    // Only one loopback wakeup is kept in the nsBundleExpire group. When a newer,
                    // earlier expiry arrives, the existing wakeup is moved earlier, but never
                    // later.
                    List<string> requests = await netManager.FindActiveRequestsByCidsAsync(
                        nsBundleExpire,
                        null,
                        null
                    );

                    if (requests.Count == 0)
                    {
                        DateTime? expire = newExpire;
                        if (expire == null)
                        {
                            // Find bundles, that have expiration date
                            List<string> variants = null;
                            await db.BulkReadAsync(() => {
                                // The index is assumed to be ordered by BestBefore, so the first
                                // bundle that is not currently playing gives the earliest expiry.
                                // Bundles that are playing are skipped, so a bundle in use does
                                // not trigger its own expiration.
                                variants = bundles
                                    .IndexQuery<DateTime>("BestBefore")
                                    .LessThan(DateTime.MaxValue, false)
                                    .ToIdList<string>();
                            });

                            // Find earliest
                            lock (contributedBundles)
                            {
                                foreach (string bundleid in variants)
                                {
                                    if (!contributedBundles.Contains(bundleid))
                                    {
                                        AdBundle bundle = bundles.LoadByKey<string>(bundleid);
                                        if (bundle != null)
                                        {
                                            expire = bundle.BestBefore;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (expire == null)
                            {
                                // With nothing left to expire, the wakeup is set for
                                // DateTime.MaxValue, so one request still occupies the group.
                                expire = DateTime.MaxValue;
                            }
                            Log.Trace("Schedule expiration check at {0}", expire);
                        }

                        // Schedule wakeup
                        NetworkRequest request = new NetworkRequest();
                        // The loopback request does no network work. Its completion comes back
                        // through RequestComplete in the nsBundleExpire group, and that starts the
                        // expiry sweep.
                        request.Url = "loopback";
                        request.Group = nsBundleExpire;

                        request.When = expire.Value;

                        await netManager.AddRequestAsync(request);
                    }
                    else if (newExpire != null)
                    {
                        NetworkRequest request = await netManager.GetRequestAsync(requests[0]);

                        if (request.When > newExpire)
                        {
                            Log.Trace(
                                "Re-schedule expiration check at {0}",
                                newExpire
                            );

                            await netManager.RescheduleRequestAsync(
                                requests[0],
                                newExpire.Value
                            );

                        }

                    }

                }
                catch (Exception e)
                {
                    Log.Error("PingBundleExpiration", e);
                }
            });
        }

        /*
         * Send signal to server and AdManager than we spoted bad ad without
         * knowning about which of it's parts is bad. Next time Ads wil be
         * different
         */
        void GotBadAdPart(string bundleId)
        {
            Task.Run(async ()=>{
                bool isFirstTimeMarkBundleBad = false;
                try
                {
                    await db.BulkWriteAsync(() =>
                    {
                        AdBundle b = bundles.LoadByKey<string>(bundleId);
                        // A bundle is marked BAD only once. Repeated part failures for the same
                        // bundle trigger only a single cleanup and request cycle.
                        if (b != null && b.Status != AdBundleState.BAD)
                        {
                            b.Status = AdBundleState.BAD;
                            bundles.Save(b);

                            isFirstTimeMarkBundleBad = true;
                        }
                    });
                }
                catch (Exception e)
                {
                    Log.Fatal("Can't mark bundle bad", e);
                }

                if (isFirstTimeMarkBundleBad)
                {
                    // Bundle marked, try to Ping bundle, maybe we need to get
                    // more ads
                    pingStaleBundles();
                    pingBundle();
                }

            });
        }

        /*
         * Send signal to the server I receive some bundle, that is nor compliant
         * with our MD5 database. This results in new ad requested, with hope
         * not same broken.
         */
        void GotCorruptedBundle(string bundleId, List<string> badParts)
        {
            try
            {
                db.BulkWrite(() =>
                {
                    AdBundle b = bundles.LoadByKey<string>(bundleId);
                    // Only the corrupt parts are dropped and the bundle goes back to LOAD.
                    // pingBundleParts then downloads again just those parts, because the others
                    // remain in PartsReady.
                    b.Status = AdBundleState.LOAD;
                    foreach (string partid in badParts)
                    {
                        b.PartsReady.Remove(partid);
                        b.PartsDate.Remove(partid);
                        b.PartsMD5.Remove(partid);
                    }
                    bundles.Save(b);
                });
            }
            catch (Exception e)
            {
                Log.Fatal("Can't mark corrupted bundle", e);
            }

            FireAdAvailabilityChanges();
            this.pingBundleParts();
        }

        NetworkManager netManager;
        string nsAdPart;

        /**
         * Request complete arrived, get id and make an update if needed. 
         */
        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            Task.Run(async () => {

                // This is bundle expire. Remove stale files
                if (e.Group == nsBundleExpire)
                {
                    try
                    {
                        List<AdBundle> dust = null;

                        // Bundle received, try to remove dust
                        await db.BulkReadAsync(() => {
                            // Every bundle whose BestBefore has already passed is removed,
                            // including bundles that are READY. Bundles currently playing are
                            // protected by the check inside CleanBundles.
                            dust = bundles
                                .IndexQuery<DateTime>("BestBefore")
                                .LessThan(DateTime.Now, false)
                                .ToList();
                        });

                        if (dust.Count > 0)
                        {
                            await CleanBundles(dust);
                            FireAdAvailabilityChanges();
                            PingBundleExpiration();

                            // Need to try download more if possible.
                            pingBundle();
                        }
                        // The wakeup's bundle may already be gone (stale cleanup), so the next
                        // wakeup is still scheduled for the bundles left.
                        else PingBundleExpiration();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("RequestComplete {0}", e.Group, ex);
                    }

                }

                if (e.Group == nsRequestAd)
                {
                    try
                    {

                        if (e.Result != NetworkResultStatus.DONE)
                        {
                            Log.Warn("Got error for requestAd - {0} ", e.Data);

                            // Will get more ads later
                            pingBundle(InstanceManager.Environment[ns].DelayForHardError);

                        }
                        else
                        {

                            Log.Trace("Got requestAd reply");

                            // This is reply for requestAd, parse it and make
                            // XmlDocument. New AdBundle can be created out of
                            // it. CreateAdBundle uses FromXmlDocument to create
                            // AdBundle, if format is MPD.
                            Windows.Data.Json.JsonObject jsonAd = Windows.Data
                                .Json
                                .JsonObject.Parse(e.Data)
                                .GetObject();

                            string sleepCode;
                            // A pubNotFound code is only logged. Handling then goes on to the
                            // sleep check like any other reply.
                            if (utils.MiscUtils.TryGetNamedValue<string>(jsonAd, "sleepCode", out sleepCode, null) && sleepCode.Equals("pubNotFound"))
                            {
                                Log.Error("received 'publisher app id not found' error from server, please fix and try again");
                            }

                            Windows.Data.Json.IJsonValue jValue;
                            if (jsonAd.TryGetValue("sleep", out jValue))
                            {
                                Log.Trace("No ads from server, sleeping");

                                // reply contains "sleep" attribute and may be
                                // some other things, but we don't need it so
                                // far (for example x-zenteza-series-campaign-id).

                                TimeSpan sleep = TimeSpan.FromSeconds(
                                    jValue.GetNumber()
                                );

                                // The server's sleep value is clamped to the range 0 to 24 hours
                                // before it delays the next request. For example, 90000 s becomes
                                // 86400 s.
                                if (sleep.TotalSeconds < 0)
                                {
                                    Log.Warn("Sleep is lower than 0. Replaced to 0s");
                                    sleep = TimeSpan.FromSeconds(0);
                                }
                                else if (sleep.TotalHours > 24)
                                {
                                    Log.Warn("Sleep is greater than 24h. Replaced to 24h");
                                    sleep = TimeSpan.FromHours(24);
                                }

                                // delay ping till end of serve sleep period
                                pingBundle(sleep);
                                return;
                            }


                            // The bundle is created before the expiry and duplicate checks, so
                            // even an expired reply is fully parsed.
                            AdBundle ad = AdBundleLoader.CreateAdBundle(jsonAd, "zenteza_local");

                            // Check if bundle is expired.
                            if (ad.BestBefore <= DateTime.Now)
                            {
                                Log.Warn("Received expired ad. Ignore it");
                                // best way is to try to download it again and get new ad
                                ad = null;
                                // will get more ads later
                                pingBundle(InstanceManager.Environment[ns].DelayForSoftError);
                                return;
                            }

                            // keep original bundle ID to send requestAd ACK
                            ad.RequestAd = e.Data;

                            // Find bundle with the same campaign. It will be
                            // good to get new ad now, but server does't provide
                            // appropriate API.

                            AdBundle prevCampaign = null;

                            foreach (AdBundle prevBundle in bundles
                                .IndexQuery<AdBundleState>("State")
                                .GreaterThan(AdBundleState.NEW, true)
                                .ToList()
                            )
                            {

                                if (prevBundle.Campaign == ad.Campaign)
                                {
                                    Log.Warn("There is cached bundle with same Campaign");
                                    prevCampaign = prevBundle;
                                    break;                                    

                                    //possible reason for this situation web-side might hadn't got acknowledge about BEST_BEFORE, and prepared already expired ad.
                                    //for server that's the same as it hadn't got my acknowledge.
                                    //that's happened when database instance was destroyed before async event with acknowledgement has been fired.
                                    //potentially we still can have same error even with guard for acknowledgments.
                                }
                            }

                            // is there is cached same campaign
                            if (prevCampaign != null)
                            {
                                // it has been served before. should be impossible
                                if (prevCampaign.Status <= AdBundleState.READY)
                                {
                                    throw new InvalidOperationException("Same Campaign shouldn't be downloaded twice");
                                }
                                // bad bundle is on reserve in case, we need to reclean guts of old GOOD and BAD bundle
                                else if (prevCampaign.Status == AdBundleState.BAD)
                                {
                                    Log.Warn("The cached same compaign bundle is Bad, we need clean its data");
                                    List<AdBundle> prevBundles = new List<AdBundle>();
                                    prevBundles.Add(prevCampaign);
                                    // The old BAD bundle with the same campaign is deleted. The
                                    // new ad then continues and is saved as a fresh bundle.
                                    await CleanBundles(prevBundles);
                                }
                                else
                                {

                                    // make sure old and new bundles has same locations for every part
                                    foreach (var part in ad.TemplateSettingMap)
                                    {
                                        // Reusing a cached bundle keeps its files. Only the
                                        // template settings and the request ack are taken from the
                                        // new reply, and the bundle goes straight to READY.
                                        prevCampaign.TemplateSettingMap[part.Key] = part.Value;
                                    }
                                    // don't forget to update requestAd ack id
                                    prevCampaign.RequestAd = ad.RequestAd;
                                    // finishing touch - replace new bundle with old one
                                    ad = prevCampaign;
                                    ad.ReceivedAt = DateTime.Now; // do not count old time in bundle ready stats
                                    ad.Status = AdBundleState.READY;
                                }
                            }
                            // Received JSON desecribed ad is OK to be cached, but it might had been already cached
                            else
                            {
                                await db.BulkReadAsync(() => {
                                    // Ok, the thread is different, we need to
                                    // check if we haven't received the same bundle
                                    // yet. With MPD format this is not likely a
                                    // possible condition, but lets be save
                                    if (bundles.LoadByKey<string>(ad.Id) != null)
                                    {
                                        // On an id collision, a fresh GUID is used, so Save does
                                        // not overwrite an existing bundle.
                                        ad.Id = Guid.NewGuid().ToString();
                                        Log.Warn(String.Format("Receved already cached bundle. Id will be replaced to {0}", ad.Id));
                                    }
                                });
                            }

                            await db.BulkWriteAsync(() => {
                                Log.Warn(string.Format("Persisit new Bundle with Bundle ID = {0}", ad.Id));
                                this.bundles.Save(ad);
                            });

                            // A new bundle still in LOAD needs its parts fetched. A reused READY
                            // bundle is announced at once instead.
                            if(ad.Status == AdBundleState.LOAD)
                            {
                                pingBundleParts();
                            }
                            else{// if bundle's loaded/already processed earlier - no need ping stale/load parts
                              // Fire ad available (in case it is not already
                              // notified, using Workers API, not new code). Let the 
                              // upper level know the Ad is available. This must be
                              // called for bundle in READY state, so there are a 
                              // lot of place, where it should be called.
                                FireAdAvailabilityChanges();
                                pingBundle();
                            }

                            // Schedule periodic Bundle check using AdManager API.
                            PingBundleExpiration(ad.BestBefore);
                        }
                    }
                    catch (InvalidOperationException ex)
                    {
                        // InvalidOperationException comes from the duplicate-campaign rule above.
                        // A retry is made at once, without the hard-error delay.
                        Log.Warn("Requested Ad have already in the process of downloading or waiting for view {0} ", e.Group, ex);
                        pingBundle();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("RequestComplete {0}", e.Group, ex);
                        pingBundle(InstanceManager.Environment[ns].DelayForHardError);
                    }
                }

                if (e.Group == nsAdPart)
                {
                    try
                    {

                        if (e.Result != NetworkResultStatus.DONE)
                        {

                            Log.Trace("Got bad ad part {0}", e.Cid2);
                            // We know what bundle is broken, but we don't know
                            // what part. AdManager can delete the bundle anf
                            // ask for another.
                            GotBadAdPart(e.Cid);

                        }
                        else
                        {

                            // Url is generally a path to new AdPart. Ne need
                            // to calculate MD5 and BasicProperties followinf
                            // file:/// scheme

                            Log.Trace("Got ad part {0}", e.Cid2);

                            Windows.Storage.StorageFile file = await Windows
                                .Storage
                                .StorageFile
                                .GetFileFromApplicationUriAsync(
                                    new Uri(e.Data)
                                );

                            Windows.Storage.FileProperties.BasicProperties props = await file
                                .GetBasicPropertiesAsync();

                            // Date and MD5 hash are recorded at download time. isPartGoodById
                            // later compares the file against them.
                            string md5 = await utils.MiscUtils.GetFileMD5Async(file);

                            AdBundle ad = null;

                            await db.BulkWriteAsync(() => {
                                ad = bundles.LoadByKey<string>(e.Cid);
                                if (ad != null)
                                {
                                    // There are some not-weel-formed functions in
                                    // there for the same reschon the bundle template
                                    // setting map should be constant
                                    ad.PartsDate[e.Cid2] = props.DateModified;
                                    ad.PartsMD5[e.Cid2] = md5;
                                    ad.PartsReady[e.Cid2] = e.Data;
                                    // The template points at the part by a path relative to the ns
                                    // cache folder, using the bundle's folder and the downloaded
                                    // file's name.
                                    ad.TemplateSettingMap[e.Cid2] = "/relativePath/" + ns + "/" + ad.LocalCacheFolderName + "/" + file.Name;

                                    // If all parts are good, we can mark bundle
                                    // as ready
                                    if (ad.PartsUrls.Count == ad.PartsReady.Count)
                                    {
                                        // Bundle is ready.
                                        ad.ReadyIn = DateTime.Now - ad.ReceivedAt;
                                        ad.Status = AdBundleState.READY;
                                    }

                                    // Note, that even if bundle is not ready yet,
                                    // file system changed and meay be there is enough
                                    // space now to enqueue another bundle
                                    bundles.Save(ad);

                                }
                            });

                            // Check space and enqueue new bundle if casn't
                            // done before due to space pressure 
                            if (ad != null)
                            {
                                // this will free space
                                await ((NetworkManager)sender).RetainFileAsync(e.Id);

                                if (ad.PartsReady.Count == ad.PartsUrls.Count)
                                {
                                    FireAdAvailabilityChanges();
                                }

                                // Each finished part can change how much space is used, so stale
                                // trimming runs. Stale trimming in turn may request more ads.
                                pingStaleBundles();
                            }

                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("RequestComplete {0}", e.Group, ex);
                    }

                }

            });
        }

    }
}
