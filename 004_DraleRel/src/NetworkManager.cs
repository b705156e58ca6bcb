/*
 * Keeps a persistent queue of HTTP requests in a database table and sends them in the background,
 * with retries, expiry and optional download to local files. The constructor starts a background
 * startup that resets interrupted requests, works out when the next cleanup and expiration are
 * due, and then completes the `ready` signal; the public methods wait on that signal first. ping
 * is the scheduler: it runs cleanup and expiry when due, picks due NEW requests up to Concurrency,
 * marks them SENT and hands them to ExecuteRequest. A completion callback then either puts the
 * request back to NEW with a later When, or marks it DONE and raises RequestComplete. State shared
 * across these threads is kept in reqRunning, paused, nextClean and nextExpire.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DraleRel.utils;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace DraleRel
{
    /// <summary>
    /// Each instance is bound to one namespace string, which picks its environment, logger and
    /// database, and names its subfolder under the app's local folder.
    /// </summary>
    class NetworkManager
    {
        IDiagnosticLog Log;

        /// <summary>
        /// Raised by FireNetworkResult for final outcomes only: success, FAILED, ERROR once retries
        /// run out, and ERROR for requests that expired. Requests that are put back for a retry
        /// raise nothing.
        /// </summary>
        public event EventHandler<NetworkResult> RequestComplete;

        /// <summary>
        /// ping starts at most Concurrency minus reqRunning requests per tick. For example, with 3
        /// allowed, 1 running and 5 due, it starts 2.
        /// </summary>
        public int Concurrency { get; set; } = 1;
        /// <summary>
        /// A DONE request keeps its row for this long. Its When is set to now plus this span, and
        /// clean deletes DONE rows whose When has passed.
        /// </summary>
        public TimeSpan Expiration { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>
        /// The startup task completes this once: true on success, false if startup threw. Public
        /// methods throw InvalidOperationException on false, and ping just returns.
        /// </summary>
        private TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();

        public NetworkManager(string ns)
        {
            Log = InstanceManager.Environment[ns].GetLogger<NetworkManager>();
            this.ns = ns;
            // The constructor returns at once; startup runs on the thread pool, so callers must
            // not touch db or table until ready completes.
            Task.Run(async () =>
            {
                db = await InstanceManager.Environment[ns].GetDbSafeAsync();
                // Interrupted SENT rows are reset, and both schedules are computed, before ready
                // is set, so requests added through AddRequestAsync only ever meet a restored
                // queue. The network status handler is attached only if every step succeeds.
                try
                {
                    table = InstanceManager.Environment[ns].GetTableSafe<NetworkRequest>(false);
                    //Update any requests that were left in the SENT state, probably as a result of a resume event, back to NEW
                    db.BulkWrite(ResetSentRequests);
                    //Get the next scheduled clean
                    AdjustNextClean();
                    //Get the next scheduled expiration
                    AdjustNextExpire(null, DateTime.Now);
                    //Signal to any waiting thread that this object is ready to process reqs
                    ready.SetResult(true);
                    //Trigger network processing
                    ping();
                    //Monitor network status
                    Windows.Networking.Connectivity.NetworkInformation.NetworkStatusChanged += NetworkInformation_NetworkStatusChanged;
                }
                catch (Exception ex)
                {
                    //Signal to any waiting thread that this object is not ready to process reqs
                    ready.SetResult(false);
                    Log.Fatal("NetworkManager startup", ex);
                }
            });
        }

        /// <summary>
        /// Saves the request, lowers the expiration timer if its BestBefore comes sooner, and
        /// pings. ping only picks up the request once it sits in the StateWhen index range for NEW
        /// at or before the tick time.
        /// </summary>
        public async Task AddRequestAsync(NetworkRequest request)
        {
            //Delay anything until startup operations complete
            var res = await ready.Task;
            if (!res) throw new InvalidOperationException("Network Manager startup error");
            //Save default values to the database
            await table.SaveAsync(request);
            //Adjust the scheduling of the next expiration, if needed
            AdjustNextExpire(request.BestBefore, DateTime.Now);
            //Trigger network processing
            ping();
        }

        /// <summary>
        /// While paused, ping returns at once. Requests already in flight still finish, save their
        /// outcome and raise events, but the ping that follows their completion does nothing until
        /// Resume.
        /// </summary>
        public void Pause()
        {
            paused = true;
        }

        public void Resume()
        {
            paused = false;
            // IsCompleted is checked so that reading Result never blocks. If startup is still
            // running, the startup task pings by itself once it is done.
            if (ready.Task.IsCompleted && ready.Task.Result)
            {
                ping();
            }
        }

        /// <summary>
        /// Marks a completed file download so that clean removes its row but leaves its cache
        /// folder on disk.
        /// </summary>
        public async Task RetainFileAsync(string requestId)
        {
            //Delay anything until startup operations complete
            var res = await ready.Task;
            if (!res) throw new InvalidOperationException("Network Manager startup error");

            //Perform operation
            await db.BulkWriteAsync(RetainFile);
            void RetainFile()
            {
                // The checks run inside the write batch against the stored row, so they see the
                // current state rather than a copy the caller holds.
                var req = table.LoadByKey(requestId);
                if (req == null) throw new ArgumentException("Invalid request id provided", nameof(requestId));
                if (!req.AsFile) throw new ArgumentException("Cannot retain non file based request");
                if (req.State != NetworkRequestState.DONE) throw new InvalidOperationException("Cannot be applied for not completed request");
                req.KeepFile = true;
                table.Save(req);
            }
        }

        /// <summary>
        /// Returns the ids of the rows under `group` in the "cid1" index whose state is anything
        /// other than DONE, which includes SENT rows. A null cid or cid2 turns off that filter; for
        /// example, cid null with cid2 "x" matches any Cid whose Cid2 is "x".
        /// </summary>
        public async Task<List<string>> FindActiveRequestsByCidsAsync(string group, string cid = null, string cid2 = null)
        {
            //Delay anything until startup operations complete
            var res = await ready.Task;
            if (!res) throw new InvalidOperationException("Network Manager startup error");

            //Perform operation
            var reqs = await table.IndexQueryByKey("cid1", group).ToListAsync();
            var ret = new List<string>();
            foreach (var req in reqs)
            {
                if (req.State != NetworkRequestState.DONE && (cid == null || req.Cid == cid) && (cid2 == null || req.Cid2 == cid2))
                    ret.Add(req.Id);
            }
            return ret;
        }

        /// <summary>
        /// This handler is what restarts the queue after being offline. When a tick finds no
        /// connection it returns without arming a timer, so it falls to this handler, a new request
        /// or a completion to ping again.
        /// </summary>
        void NetworkInformation_NetworkStatusChanged(object sender)
        {
            Log.Info("Network Status Changed");
            ping();
        }

        /// <summary>
        /// Deletes rows in the group that are NEW with a When strictly after `now`, and returns how
        /// many it deleted. That includes retries that are waiting in backoff. Rows due at or
        /// before `now` and SENT rows are kept, and no RequestComplete is raised for any deleted
        /// row.
        /// </summary>
        public async Task<int> CancelNewRequestByGroup(string group, DateTime now)
        {
            //Delay anything until startup operations complete
            var res = await ready.Task;
            if (!res) throw new InvalidOperationException("Network Manager startup error");

            // The count is raised inside the write delegate and read only after the batch has been
            // awaited.
            int result = 0;

            await db.BulkWriteAsync(() =>
            {
                var reqs = table.IndexQueryByKey("cid1", group).ToList();
                foreach (var req in reqs)
                {
                    if (req.State == NetworkRequestState.NEW && req.When > now)
                    {
                        result++;
                        table.DeleteByKey(req.Id);
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Builds a diagnostic snapshot of the StateWhen index range starting at (NEW,
        /// DateTime.MinValue), together with the current settings and timers. It does not wait on
        /// ready, so it needs db and table to be set already.
        /// </summary>
        public JsonObject DumpContent()
        {
            var result = new JsonObject();
            List<NetworkRequest> reqs = null;
            db.BulkRead(() =>
            {
                reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, DateTime.MinValue, true).ToList();
            });

            var reqArray = new JsonArray();
            foreach (var req in reqs)
            {
                reqArray.Add(req.ToJsonObject());
            }
            result.Add("Requests", reqArray);
            result.Add("ExpirationSpan", JsonValue.CreateStringValue(Expiration.ToString()));
            result.Add("Concurrency", JsonValue.CreateNumberValue(Concurrency));
            result.Add("nextClean", JsonValue.CreateStringValue(nextClean.ToString()));
            result.Add("nextExpire", JsonValue.CreateStringValue(nextExpire.ToString()));
            return result;
        }

        /// <summary>
        /// Callers fire this without awaiting it, from many places and threads, so ticks can
        /// overlap. Each tick handles its own exceptions so that an unobserved task never carries
        /// an error.
        /// </summary>
        private async Task ping()
        {
            if (paused)
                return;
            if (!await ready.Task)
                return;

            // One timestamp is shared by the clean and expire checks and the due query, so they
            // all judge "due" against the same instant.
            DateTime now = DateTime.Now;

            try
            {
                //Get the next scheduled clean
                if (nextClean <= now)
                    await clean();

                //Get the next scheduled expiration
                if (nextExpire <= now)
                    await expire(now);

                // The due query, and the switch of each picked row to SENT, run in one write
                // batch. The saved SENT state moves those rows out of the NEW range, so a tick
                // that overlaps will not start them a second time.
                await db.BulkWriteAsync(RunTick);
                void RunTick()
                {
                    //Find requests that are new and due
                    var txQuery = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.NEW, now, true);
                    // The count both decides whether the tick goes idle and caps how many rows are
                    // taken below.
                    int count = txQuery.Count();
                    if (count == 0)
                    {
                        //At this point, they are no new requests.
                        //It must be the case that all the new and processing requests are expired or waiting in a future retry
                        //Look for the next retry
                        var txQueryNextRetry = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.NEW, now, true).LessThan(NetworkRequestState.NEW, now + TimeSpan.FromDays(365), true);
                        if (txQueryNextRetry.Count() > 0)
                        {
                            //The next retry found, schedule network processing accordingly
                            var timeToExpire = txQueryNextRetry.Take(1).ToList()[0].When - now;
                            if (timeToExpire.TotalMilliseconds < 0) timeToExpire = TimeSpan.FromSeconds(1);
                            // Every idle tick that finds such a row arms its own timer. The timers
                            // are neither tracked nor cancelled, so several may fire pings.
                            Task.Delay(timeToExpire).ContinueWith(task => ping());
                        }
                        return;
                    }
                    //Get network connection status
                    try
                    {
                        // Connectivity is checked only when there is due work. With no internet
                        // profile, or a level of None, the rows stay NEW; if the check itself
                        // throws, the error is logged and the tick goes on as though connected.
                        var connProfile = Windows.Networking.Connectivity.NetworkInformation.GetInternetConnectionProfile();
                        var netLevel = Windows.Networking.Connectivity.NetworkConnectivityLevel.None;
                        if (connProfile != null)
                        {
                            netLevel = connProfile.GetNetworkConnectivityLevel();
                        }
                        if (netLevel == Windows.Networking.Connectivity.NetworkConnectivityLevel.None)
                        {
                            Log.Trace("No connection, skipping network tick");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Can't get network status", ex);
                    }

                    //There are new requests and should process them
                    //We can process request up to concurrency number
                    //Fire them up and keep track...
                    foreach (NetworkRequest request2 in txQuery.Take(Math.Min(count, Concurrency - reqRunning)).ToList())
                    {
                        Log.Trace("=> {0}", request2.Url);
                        request2.State = NetworkRequestState.SENT;
                        table.Save(request2);
                        //Fire and forget
                        ExecuteRequest(request2).ContinueWith(async t =>
                        {
                            if (t.IsFaulted)
                            {
                                Log.Error("Unexpected faulted ExecutedRequest");
                                return;
                            }

                            // Outcomes are collected inside the write batch but published after
                            // it, so subscribers run outside the database write.
                            var completed = new List<NetworkResult>();
                            await db.BulkWriteAsync(CompleteRequest);
                            void CompleteRequest()
                            {
                                Log.Trace("<= " + request2.Url);
                                // The row is loaded again because expire may have marked it DONE,
                                // or it may have been removed, while it was in flight. In that
                                // case the outcome is dropped, and expire has already reported the
                                // request.
                                var req = table.LoadByKey(request2.Id);
                                //The request may have expired before it has completed
                                if (req != null && req.State != NetworkRequestState.DONE)
                                {
                                    // RetryPass counts attempts. Only an ERROR result retries, and
                                    // only while RetryPass has not reached RetryCount; FAILED (a
                                    // 4xx status) is final. With RetryCount 3, the first two
                                    // ERRORs go back to NEW and the third is final. With
                                    // RetryCount 0, the counts never match, so ERRORs keep
                                    // retrying.
                                    req.RetryPass++;
                                    if (t.Result.Result == NetworkResultStatus.ERROR && req.RetryCount != req.RetryPass)
                                    {
                                        //Retry
                                        req.State = NetworkRequestState.NEW;
                                        if (req.ProgressiveBackoffEnabled)
                                        {
                                            // The delay doubles with each pass up to an exponent
                                            // of MAX_DELAY_EXP. With RetryPeriod 10 s, passes 1, 2
                                            // and 3 give 10, 20 and 40 s, pass 6 and later give
                                            // 320 s, and MaxBackoffPeriod then caps the value (60
                                            // s turns 80 s into 60 s).
                                            TimeSpan retryPeriod = TimeSpan.FromSeconds(req.RetryPeriod.TotalSeconds * Math.Pow(2, Math.Min(req.RetryPass - 1, MAX_DELAY_EXP)));
                                            //if there is maxBackoffPeriod configured and retry period is bigger than it
                                            if (retryPeriod > req.MaxBackoffPeriod)
                                            {
                                                retryPeriod = req.MaxBackoffPeriod;
                                            }
                                            // The retry time counts from the moment of completion,
                                            // not from the tick's `now`.
                                            req.When = DateTime.Now + retryPeriod;
                                        }
                                        else
                                        {
                                            req.When = DateTime.Now + req.RetryPeriod;
                                        }
                                    }
                                    else
                                    {
                                        //Done
                                        req.State = NetworkRequestState.DONE;
                                        // For a DONE row, When becomes the time its row is
                                        // deleted. nextClean is only moved earlier here and no
                                        // timer is set, so the cleanup happens on the first ping
                                        // at or after that time.
                                        req.When = DateTime.Now + Expiration;
                                        if (nextClean > req.When) nextClean = req.When;
                                    }
                                    table.Save(req);

                                    //Send out notifications for finally completed (failed or done) requests
                                    if (t.Result.Result != NetworkResultStatus.ERROR || req.RetryCount == req.RetryPass)
                                    {
                                        completed.Add(t.Result);
                                    }
                                }
                                // The slot is freed even when the row was gone, so the count still
                                // matches the requests in flight.
                                reqRunning--;
                            }

                            //Give the results back to the caller and fire up a callback
                            foreach (var result in completed)
                            {
                                FireNetworkResult(result);
                            }
                            //This request is finished, start processing queue again
                            ping();
                        });
                        reqRunning++;
                    }
                }
            }
            catch (Exception ex)
            {
                //Trap all exceptions so the task doesn't crash in the event of an unexpected error scenario
                Log.Error("Network Manager Ping", ex);
            }
        }

        /// <summary>
        /// Caps the backoff exponent at 5, so the multiplier is at most 32.
        /// </summary>
        readonly int MAX_DELAY_EXP = 5;
        /// <summary>
        /// Marks every request whose BestBefore is before `now` and that is not yet DONE as DONE,
        /// and gives it a deletion time. Each one then gets an ERROR result with no Data or Status.
        /// For example, a request with BestBefore 10:00 still NEW at a 10:00:01 tick becomes DONE
        /// and reports ERROR.
        /// </summary>
        private async Task expire(DateTime now)
        {
            List<NetworkRequest> expiredReqs = null;
            await db.BulkWriteAsync(MarkExpired);
            void MarkExpired()
            {
                var txQuery = table.IndexQuery<DateTime>("BestBefore").LessThan(now, true);
                //We treat expired request as completed ones
                expiredReqs = txQuery.ToList().Where(request => request.State != NetworkRequestState.DONE).ToList();

                foreach (var request in expiredReqs)
                {
                    if (request.State != NetworkRequestState.DONE)
                    {
                        request.State = NetworkRequestState.DONE;
                        request.When = DateTime.Now + Expiration;
                        if (nextClean > request.When) nextClean = request.When;
                        table.Save(request);
                    }
                }
            }

            // Events fire only after the write batch has finished, using the rows collected inside
            // it.
            foreach (var expiredReq in expiredReqs)
            {
                var res = new NetworkResult();
                res.Id = expiredReq.Id;
                res.Cid = expiredReq.Cid;
                res.Cid2 = expiredReq.Cid2;
                res.Group = expiredReq.Group;
                res.Result = NetworkResultStatus.ERROR;
                //Give the result back to the caller and fire up a callback
                FireNetworkResult(res);
            }
            // nextExpire has passed by this point, so any future BestBefore replaces it and arms a
            // new timer. If there is none, nextExpire is reset to MaxValue.
            AdjustNextExpire(null, now);
        }

        /// <summary>
        /// Deletes DONE rows whose When has passed, then removes their cache folders on a
        /// background task. nextClean is not reset here, so once it has passed, every later ping
        /// runs this method again.
        /// </summary>
        private async Task clean()
        {
            List<NetworkRequest> reqs = null;

            await db.BulkWriteAsync(() =>
            {
                reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.DONE, DateTime.MinValue, true).LessThan(NetworkRequestState.DONE, DateTime.Now, true).ToList();
                // Deleting runs over a copy of the list, and the original list is kept for the
                // file cleanup below.
                foreach (var request in reqs.ToList()) //clone collection
                {
                    table.DeleteByKey(request.Id);
                }
            });

            if (reqs.Count > 0)
                Task.Run(() => DeleteCompletedAsync());

            async Task DeleteCompletedAsync()
            {
                foreach (var request in reqs)
                {
                    if (request.AsFile && !request.KeepFile)
                    {
                        try
                        {
                            var folder = ApplicationData.Current.LocalFolder;
                            // Opens or creates the namespace folder, which is the same layout
                            // ExecuteRequest writes into.
                            folder = await folder.CreateFolderAsync(ns, CreationCollisionOption.OpenIfExists);

                            // Only a request's own cache subfolder is deleted, along with
                            // everything in it. A file saved straight into the namespace folder,
                            // because its folder name was empty, stays on disk.
                            if (request.LocalCacheFileFolderName != String.Empty)
                            {
                                folder = await folder.GetFolderAsync(request.LocalCacheFileFolderName);
                                await folder.DeleteAsync();
                            }
                        }
                        catch (FileNotFoundException ex)
                        {
                            // Missing file, can't do much about it
                            Log.Warn("Missing file to delete", ex);
                        }
                        catch (Exception ex)
                        {
                            // Something going wrong here too, should avoid crashing parent task
                            Log.Error("Error deleting file", ex);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Runs at startup only. It sets nextClean to the When of the first row in the StateWhen
        /// range above (DONE, now), or to MaxValue if that range is empty; DONE rows whose time has
        /// already passed are picked up by the first clean after that.
        /// </summary>
        private void AdjustNextClean()
        {
            db.BulkRead(FindNextClean);
            void FindNextClean()
            {
                var txQuery = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").GreaterThan(NetworkRequestState.DONE, DateTime.Now, true);
                if (txQuery.Count() == 0)
                {
                    nextClean = DateTime.MaxValue;
                    return;
                }
                nextClean = txQuery.Take(1).ToList()[0].When;
            }
        }
        /// <summary>
        /// Adopts a candidate expiration time when it comes before the current one, or when the
        /// current one has passed, and then arms a ping timer. With no candidate given, it looks up
        /// the earliest future BestBefore. For example, at 12:00:00 with nextExpire at MaxValue and
        /// a new BestBefore of 12:00:30, it sets nextExpire to 12:00:30 and delays 30.05 s.
        /// </summary>
        private void AdjustNextExpire(DateTime? newExpire, DateTime now)
        {
            if (newExpire == null)
            {
                db.BulkRead(FindNextExpire);
                void FindNextExpire()
                {
                    var txQuery = table.IndexQuery<DateTime>("BestBefore").GreaterThan(now, true);
                    if (txQuery.Count() > 0)
                    {
                        // The BestBefore index returns the earliest value first.
                        newExpire = txQuery.Take(1).ToList()[0].BestBefore;
                    }
                }
            }
            if (newExpire != null && (newExpire.Value < nextExpire || nextExpire <= now))
            {
                nextExpire = newExpire.Value;
                TimeSpan timeToExpire = nextExpire - now;
                //Calls to this AdjustNextExpire function originating from the worker (expire) thread can sometimes provide a negative delay.
                //Add a minor delay here to avoid Task.Delay throwing an exception because of a negative value.
                timeToExpire += TimeSpan.FromMilliseconds(50);
                // A BestBefore already in the past gives a negative span. After the 50 ms is
                // added, the span is floored to zero, so the ping runs at once and expires that
                // request.
                if (timeToExpire.TotalMilliseconds < 0) timeToExpire = TimeSpan.FromMilliseconds(0);
                Task.Delay(timeToExpire).ContinueWith(task => ping());
                return;
            }
            //If this method is called and the previous exipry has already been called, then default to max time
            if (nextExpire <= now)
                nextExpire = DateTime.MaxValue;
        }
        /// <summary>
        /// Changes only When; the state stays as it was, and an unknown id is ignored. For a DONE
        /// row, When is its deletion time, so this moves when clean removes it. The ping makes an
        /// earlier time take effect.
        /// </summary>
        public async Task RescheduleRequestAsync(string requestId, DateTime newWhen)
        {
            //Delay anything until startup operations complete
            var res = await ready.Task;
            if (!res) throw new InvalidOperationException("Network Manager startup error");

            //Perform operation
            await db.BulkWriteAsync(() =>
            {
                var request = table.LoadByKey(requestId);
                if (request != null)
                {
                    request.When = newWhen;
                    table.Save(request);
                }
            });

            ping();
        }

        /// <summary>
        /// Rows already removed by clean or by CancelNewRequestByGroup count as invalid ids here.
        /// </summary>
        public async Task<NetworkRequest> GetRequestAsync(string requestId)
        {
            //Delay anything until startup operations complete
            var res = await ready.Task;
            if (!res) throw new InvalidOperationException("Network Manager startup error");

            //Perform operation
            var request = await table.LoadByKeyAsync(requestId);
            if (request == null) throw new ArgumentException("Invalid request id provided", nameof(requestId));
            return request;
        }

        /// <summary>
        /// Sends one request and turns every outcome into a NetworkResult without throwing: DONE on
        /// success, FAILED for a 4xx status, and ERROR for everything else, including timeouts,
        /// short bodies and invalid JSON. ping's continuation uses ERROR to decide whether to
        /// retry.
        /// </summary>
        private async Task<NetworkResult> ExecuteRequest(NetworkRequest request)
        {
            string url = request.Url;

            //instantiate network result if success it will be json wrapped data from request if failed - wrapped error
            var netResult = new NetworkResult();
            netResult.Id = request.Id;
            netResult.Cid = request.Cid;
            netResult.Cid2 = request.Cid2;
            netResult.Group = request.Group;
            // The code stays 0 when no response arrives, so the catch blocks map that case to
            // ERROR.
            int statusCode = 0;

            //Never execute fake url
            if (url == "loopback")
            {
                // A loopback result has Status 0 and no Data.
                netResult.Result = NetworkResultStatus.DONE;
                return netResult;
            }

            try
            {
                foreach (var key in request.Query.Keys)
                {
                    url += (url.IndexOf('?') != -1 ? "&" : "?") + String.Format("{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(request.Query[key]));
                }

                // A new client is made per request so that its Timeout can be set from this
                // request's BestBefore.
                using var http = new HttpClient();
                using HttpRequestMessage httpRequest = new HttpRequestMessage();
                httpRequest.RequestUri = new Uri(url);
                // GET is the default; only the POST and POSTJSON branches below switch the method
                // to Post.
                httpRequest.Method = HttpMethod.Get;

                //Add headers
                foreach (var key in request.Headers.Keys)
                    httpRequest.Headers.TryAddWithoutValidation(key, request.Headers[key]);

                //Check if file already downloaded
                StorageFolder folder = null;
                StorageFolder cacheFolder = null;
                StorageFile file = null;
                // For file requests, an existing non-empty file makes this a resumed download.
                // With 1000 bytes already saved, the request carries Range: bytes=1000- to fetch
                // only the rest.
                if (request.AsFile)
                {
                    folder = await ApplicationData.Current.LocalFolder.CreateFolderAsync(ns, CreationCollisionOption.OpenIfExists);

                    String fileName = string.Empty;

                    // With no folder name the file goes straight into the namespace folder.
                    if (request.LocalCacheFileFolderName != String.Empty)
                        cacheFolder = await folder.CreateFolderAsync(request.LocalCacheFileFolderName, CreationCollisionOption.OpenIfExists);
                    else
                        cacheFolder = folder;

                    // The default name is namespace + id + URL extension. A non-empty Cid2
                    // replaces it, and the URL extension is added when Cid2 has none: "banner"
                    // from ".../a.png?v=2" becomes "banner.png". The extension is taken from the
                    // URL's path, so a query does not end up in the name.
                    fileName = ns + request.Id + Path.GetExtension(httpRequest.RequestUri.AbsolutePath);

                    if (request.Cid2 != string.Empty)
                    {
                        fileName = Path.GetExtension(request.Cid2) == String.Empty ? request.Cid2 + Path.GetExtension(httpRequest.RequestUri.AbsolutePath) : request.Cid2;
                    }

                    // OpenIfExists keeps a partial file from an earlier attempt so its size can
                    // drive the Range header.
                    file = await cacheFolder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
                    var fileInfo = await file.GetBasicPropertiesAsync();
                    if (fileInfo.Size > 0)
                    {
                        httpRequest.Headers.Range = new RangeHeaderValue((long)fileInfo.Size, null);
                    }
                }

                string data = "";
                if (request.Method == NetworkRequestMethod.POST)
                {
                    foreach (var key in request.Data.Keys)
                    {
                        // Form body encoding: {a: "1", b: "x&y"} becomes "a=1&b=x%26y".
                        data += (data.Length > 0 ? "&" : "") + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(request.Data[key]);
                    }
                }
                else if (request.Method == NetworkRequestMethod.POSTJSON && request.Data.Count > 0)
                {
                    data = MiscUtils.DictionaryToJson(request.Data, false).Stringify();
                }

                if (request.UseGzip)
                {
                    // Content-Encoding is a content header: request headers take it only with no
                    // effect, so the compressed body below carries it.
                    httpRequest.Headers.TryAddWithoutValidation("Content-Encoding", "gzip");
                }
                // With no data, no content is set here; the POST branches below then attach an
                // empty body so the Content-Type header has somewhere to go.
                if (data.Length > 0)
                {
                    byte[] serializedData = Encoding.UTF8.GetBytes(data);

                    if (request.UseGzip)
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            // leaveOpen keeps the MemoryStream usable after the GZipStream is
                            // disposed. Disposing the GZipStream writes the final compressed
                            // block, so ToArray has to run after the inner using ends.
                            using (GZipStream compressionStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                            {
                                compressionStream.Write(serializedData, 0, serializedData.Length);
                            }
                            httpRequest.Content = new ByteArrayContent(memoryStream.ToArray());
                            httpRequest.Content.Headers.ContentEncoding.Add("gzip");
                        }
                    }
                    else
                    {
                        httpRequest.Content = new ByteArrayContent(serializedData);
                    }
                }

                if (request.Method == NetworkRequestMethod.POST)
                {
                    httpRequest.Content = httpRequest.Content == null ? new ByteArrayContent(new byte[] { }) : httpRequest.Content;
                    httpRequest.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/x-www-form-urlencoded");
                    httpRequest.Method = HttpMethod.Post;
                }
                else if (request.Method == NetworkRequestMethod.POSTJSON)
                {
                    httpRequest.Content = httpRequest.Content == null ? new ByteArrayContent(new byte[] { }) : httpRequest.Content;
                    httpRequest.Content.Headers.ContentType = new MediaTypeWithQualityHeaderValue("application/json");
                    httpRequest.Method = HttpMethod.Post;
                }

                //Determine the shortest time before expiration
                //Verify that the timeout is not < 1 sec and is within reason
                TimeSpan timeout = request.BestBefore - DateTime.Now;
                if (timeout.TotalSeconds < 1)
                    timeout = TimeSpan.FromSeconds(1);
                if (timeout.TotalMinutes > 1)
                    timeout = TimeSpan.FromMinutes(1);
                http.Timeout = timeout;

                using var response = await http.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);
                // The status code is recorded before the check, so the WebException catch can tell
                // a 4xx from other failures. A 404 becomes FAILED and is not retried; a 503
                // becomes ERROR and is retried.
                statusCode = (int)response.StatusCode;
                if (!response.IsSuccessStatusCode)
                {
                    throw new WebException(string.Format("Server returns wrong status code: {0}", response.StatusCode.ToString()));
                }

                //Get content
                var buffer = new byte[4096];
                int bytesRead = 0, bytesReadTotal = 0;
                using (var content = await response.Content.ReadAsStreamAsync())
                {
                    if (request.AsFile)
                    {
                        // Store file locally
                        using (var outputStream = await file.OpenStreamForWriteAsync())
                        {
                            // A 206 means the server honoured the Range header, so the new bytes
                            // are appended after the existing ones.
                            if ((int)response.StatusCode == 206)
                            {
                                // Seek to end
                                outputStream.Seek(0, SeekOrigin.End);
                            }
                            while ((bytesRead = await content.ReadAsync(buffer, 0, 4096)) != 0)
                            {
                                // Write buffer into local file
                                outputStream.Write(buffer, 0, bytesRead);
                                bytesReadTotal += bytesRead;
                            }
                        }

                        netResult.Data = "ms-appdata:///local/" + folder.Name;
                        if (cacheFolder != folder)
                            netResult.Data += "\\" + cacheFolder.Name;
                        netResult.Data += "\\" + file.Name;
                        netResult.IsFile = true;
                    }
                    else
                    {
                        while ((bytesRead = await content.ReadAsync(buffer, 0, 4096)) != 0)
                        {
                            netResult.Data += Encoding.UTF8.GetString(buffer, 0, bytesRead);
                            bytesReadTotal += bytesRead;
                        }
                    }
                }
                //Ensure completion for next checks
                if (response.Content.Headers.ContentLength > 0 && bytesReadTotal != response.Content.Headers.ContentLength)
                {
                    throw new Exception("Incomplete request received");
                }

                //Process data back
                if (request.ExpectedContentType == NetworkResultContentType.JSON)
                {
                    JsonObject unused = null;
                    if (!JsonObject.TryParse(netResult.Data, out unused))
                    {
                        throw new Exception("Request contains invalid JSON");
                        //Request that gets JSON parse error is considered failed
                        //and is retried according to retry policy
                        //First case is parse error while reading whole response
                        //Second is incomplete response. both should be retried
                    }
                }
                // Status is set here only on success; the catch blocks set it on failure.
                netResult.Status = (int)response.StatusCode;
                netResult.Result = NetworkResultStatus.DONE;
            }
            catch (WebException ex)
            {
                // Here a WebException comes only from the status check above. Connection failures
                // and timeouts from SendAsync are other exception types and land in the general
                // catch as ERROR.
                netResult.Result = statusCode >= 400 && statusCode < 500 ? NetworkResultStatus.FAILED : NetworkResultStatus.ERROR;
                netResult.Data = ex.Message;
                netResult.Status = statusCode;
                Log.Error(string.Format("Url: {0}. Error: {1} {2}", request.Url, ex.Message, ex.Status.ToString()));
            }
            catch (Exception ex)
            {
                netResult.Result = NetworkResultStatus.ERROR;
                netResult.Data = ex.Message;
                netResult.Status = statusCode;
                Log.Error(string.Format("Url: {0}. ExecuteRequest Exception", request.Url), ex);
            }
            return netResult;
        }

        /// <summary>
        /// Subscribers run on the caller's thread. Exceptions are logged so that a failing handler
        /// cannot break expire's loop or a completion continuation, but a throw skips any
        /// subscribers later in the invocation list.
        /// </summary>
        private void FireNetworkResult(NetworkResult netResult)
        {
            if (RequestComplete != null)
            {
                try
                {
                    RequestComplete(this, netResult);
                }
                catch (Exception ex)
                {
                    Log.Error("RequestComplete Exception", ex);
                }
            }
        }

        string ns;
        DbInstance db;
        TypedDbTable<NetworkRequest> table;
        /// <summary>
        /// Counts requests that have been launched and not yet completed; ping compares it with
        /// Concurrency.
        /// </summary>
        int reqRunning = 0;
        bool paused = false;
        /// <summary>
        /// MaxValue means nothing is scheduled. A ping runs clean or expire once the stored time is
        /// at or before its tick time.
        /// </summary>
        DateTime nextClean = DateTime.MaxValue;
        DateTime nextExpire = DateTime.MaxValue;

        /// <summary>
        /// Runs at startup inside a write batch. SENT rows keep their earlier When, which is
        /// already past, so once they are back to NEW the first ping treats them as due and sends
        /// them again.
        /// </summary>
        private void ResetSentRequests()
        {
            //Update any requests that were left in the SENT state,
            //probably as a result of a resume event, back to NEW
            var reqs = table.IndexQuery<NetworkRequestState, DateTime>("StateWhen").LessThan(NetworkRequestState.SENT, DateTime.Now, true).GreaterThan(NetworkRequestState.SENT, DateTime.MinValue, true).ToList();
            foreach (var req in reqs)
            {
                req.State = NetworkRequestState.NEW;
                table.Save(req);
            }
        }
    }
}
