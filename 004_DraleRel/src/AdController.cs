/*
 * Runs ad playback for one environment keyed by the ns string. The constructor checks disk space,
 * opens the database, queues first-start, session-start and config requests, and re-reports stored
 * ad sessions; it then completes the ready task, which playback, availability updates and
 * suspension await. PlayAdAsync tries a streaming ad when the shared config allows it, falls back
 * to a cached bundle, and saves an AdSession once the player reports a start. The player's start
 * and end events go through OnStateChanged, which raises the public events, sets the next allowed
 * play time and queues the ad report. Network completions come back through
 * NetManager_RequestComplete, which applies fetched config and schedules the next fetch, while
 * suspend and resume queue and cancel a delayed session-end request.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Windows.Data.Json;
using Windows.UI.Xaml;

using DraleRel.utils;
using DraleRel.adplay;

namespace DraleRel
{
    internal sealed partial class AdController : IZentezaAdClass
    {
        //------------------------------info for each ad was shown--------------------------------
        private class adSessionInfo
        {
            /// <summary>
            /// Links a played ad's id, the SessionToAd key, to the key of its stored AdSession in
            /// Id. ready completes once that session row has been saved, so the end handler never
            /// loads a session that does not exist yet.
            /// </summary>
            public string Id { get; set; }
            public TaskCompletionSource<bool> ready { get; set; }
        }
        //----------------------------------------------------------------------------------------

        private UIElement prevView;

        /// <summary>
        /// Shared network manager from the environment; its RequestComplete event drives config
        /// handling and the wait for a streaming reply.
        /// </summary>
        private NetworkManager netManager;
        private AdManager adManager;

        /// <summary>
        /// Key into InstanceManager.Environment for every shared service, and the prefix of each
        /// request group name below.
        /// </summary>
        private string ns;

        private IDiagnosticLog Log;
        /// <summary>
        /// Group names built from ns in the constructor. NetManager_RequestComplete and the
        /// streaming handler tell results apart by these; for example, ns "a" gives "a_sdk_config".
        /// </summary>
        private string nsNewRequest;
        private string nsConfig;
        private string nsTPAT;
        private string nsRequestStreamingAd;
        private string nsReportAd;
        private string nsSessionStart;
        private string nsSessionEnd;
        DbInstance db;

        /// <summary>
        /// Stored AdSession rows. A row is saved when a play starts and deleted once its report is
        /// queued in SendAdReport; rows left from earlier runs are reported at startup.
        /// </summary>
        TypedDbTable<AdSession> sessions;
        ILocationManager locationManager;

        /// <summary>
        /// Keyed by the played ad's Id. An entry is added just before PlayAd and removed at end.
        /// Every access locks on the dictionary itself.
        /// </summary>
        Dictionary<string, adSessionInfo> SessionToAd = new Dictionary<string, adSessionInfo>();

        /// <summary>
        /// Guards adPlayable and the Diagnostic add and remove accessors.
        /// </summary>
        object objectLock = new object();

        /// <summary>
        /// Held only while checking and setting isPlaying, so two overlapping playAdAsync calls
        /// cannot both claim the player.
        /// </summary>
        object playLock = new object();

        /// <summary>
        /// Completed once by the startup task: true when startup finished, false when it threw.
        /// Callers return early on false.
        /// </summary>
        TaskCompletionSource<bool> ready = new TaskCompletionSource<bool>();

        /// <summary>
        /// Set true on suspend and false on resume. scheduleSessionEnd checks it after its wait, so
        /// a resume inside that window keeps the network manager running.
        /// </summary>
        bool Suspending = false;

        /// <summary>
        /// True from a successful claim in playAdAsync until disposePlayer runs, or until a failed
        /// or ended-before-start play clears it.
        /// </summary>
        bool isPlaying = false;
        /// <summary>
        /// Earliest time at which an availability rise may make AdPlayable true again.
        /// OnStateChanged sets it from the ad's "delay". MinValue means there is no wait.
        /// </summary>
        DateTime nextPlayTime = DateTime.MinValue;

        /// <summary>
        /// Set only by the three-argument constructor, and passed with gender into every ad report.
        /// </summary>
        int age;
        UserGender gender = UserGender.Unknown;

        public event EventHandler<DiagnosticLogEventImpl> Diagnostic
        {
            add
            {
                lock (objectLock)
                {
                    // Diagnostic handlers are stored in the shared environment's event, not in
                    // this instance.
                    InstanceManager.Environment[ns].Diagnostic += value;
                }
            }
            remove
            {
                lock (objectLock)
                {
                    InstanceManager.Environment[ns].Diagnostic -= value;
                }
            }
        }

        /// <summary>
        /// The table is created lazily by GetOrCreateEventRegistrationTokenTable on the first add,
        /// remove or raise. InvocationList is null while no handler is registered, and each raise
        /// checks for that first.
        /// </summary>
        EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs2>> adPlayableChangedTable;
        public event EventHandler<AdPlayableEventArgs2> OnAdPlayableChanged
        {
            add
            {
                // Handlers are kept in a token table, as WinRT-style events do.
                EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adPlayableChangedTable).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adPlayableChangedTable).RemoveEventHandler(value);
            }
        }

        EventRegistrationTokenTable<EventHandler<AdEventArgs2>> adStartTable;
        public event EventHandler<AdEventArgs2> OnAdStart
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<AdEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adStartTable).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<AdEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adStartTable).RemoveEventHandler(value);
            }
        }

        EventRegistrationTokenTable<EventHandler<AdEndEventArgs2>> adEndTable;
        public event EventHandler<AdEndEventArgs2> OnAdEnd
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<AdEndEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adEndTable).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<AdEndEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adEndTable).RemoveEventHandler(value);
            }
        }

        EventRegistrationTokenTable<EventHandler<AdViewEventArgs2>> videoViewTable;
        public event EventHandler<AdViewEventArgs2> OnVideoView
        {
            add
            {
                EventRegistrationTokenTable<EventHandler<AdViewEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref videoViewTable).AddEventHandler(value);
            }
            remove
            {
                EventRegistrationTokenTable<EventHandler<AdViewEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref videoViewTable).RemoveEventHandler(value);
            }
        }

        bool adPlayable = false;
        /// <summary>
        /// Reads and writes go through objectLock. The setter raises OnAdPlayableChanged on a pool
        /// thread only when the stored value changed and a handler exists: false to true raises the
        /// event, true to true does not.
        /// </summary>
        public bool AdPlayable
        {
            get 
            {
                bool o = false;
                lock (objectLock)
                {
                    o = adPlayable;
                }
                return o; 
            }
            private set
            {
                bool prev;
                lock (objectLock)
                {
                    prev = adPlayable;
                    adPlayable = value;
                }
                if (prev != adPlayable && EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adPlayableChangedTable).InvocationList != null)
                    Task.Run(delegate
                    {
                        // Handler exceptions are logged inside the pool task, so they never reach
                        // the code that set the property.
                        try { EventRegistrationTokenTable<EventHandler<AdPlayableEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adPlayableChangedTable).InvocationList(this, new AdPlayableEventArgs2(adPlayable)); }
                        catch (Exception ex) { Log.Error("OnAdPlayableChanged", ex); }
                    });
            }
        }

        /// <summary>
        /// Chains to the ns constructor, then stores the age and gender used in ad reports.
        /// </summary>
        internal AdController(string ns, int age, UserGender gender) : this(ns)
        {
			this.age = age;
			this.gender = gender;
		}

        /// <summary>
        /// Set by sendSessionStart and sent as "start" in the delayed sessionEnd request.
        /// </summary>
        DateTime sessionStartTime;

        /*  utility metods  */
        public string DumpContent()
        {
            // Nests the network and ad managers' own JSON dumps under two keys, giving
            // {"networkManager":{...},"adManager":{...}} as one string.
            JsonObject o = new JsonObject();
            JsonObject nm = netManager.DumpContent();
            JsonObject am = adManager.DumpContent();
            o.Add("networkManager", nm);
            o.Add("adManager", am);
            return o.Stringify();
        }

        /// <summary>
        /// Wires the event handlers synchronously, then runs the asynchronous startup on a pool
        /// thread. The instance is returned before startup finishes, so the other members gate on
        /// ready.
        /// </summary>
        internal AdController(string ns)
		{
            this.ns = ns;
			Log = InstanceManager.Environment[ns].GetLogger<AdController>();

            // Each group name is ns plus a fixed suffix, which keeps requests from different
            // environments apart in the shared network manager.
            nsNewRequest = ns + "_sdk_new";
            nsConfig = ns + "_sdk_config";
            nsTPAT = ns + "_sdk_tpat";
            nsRequestStreamingAd = ns + "_sdk_request_streaming_ad";
            nsReportAd = ns + "_sdk_report_ad";
            nsSessionStart = ns + "_sdk_session_start";
            nsSessionEnd = ns + "_sdk_session_end";

            // Suspend and resume drive the delayed session-end handling in DraleRel_Suspending and
            // DraleRel_Resuming.
            InstanceManager.Environment[ns].Resuming += this.DraleRel_Resuming;
            InstanceManager.Environment[ns].Suspending += this.DraleRel_Suspending;

            netManager = InstanceManager.Environment[ns].NetworkManager;
            netManager.RequestComplete += NetManager_RequestComplete;

            adManager = InstanceManager.Environment[ns].AdManager;
			adManager.AdAvailability += AdManager_AdAvailability;

            locationManager = InstanceManager.Environment[ns].LocationManager;

            // Startup order: disk space check, database, first-start request, session start,
            // config, reports for old sessions, initial AdPlayable, then ready.
            Task.Run(async delegate
            {                
                Log.Info(string.Format("Library: {0}", this.GetType().GetTypeInfo().Assembly.FullName));
                bool ok = await checkDiskSpace();
                // When free space is below the required amount, network traffic is paused and
                // startup stops before the database or sessions table is set.
                if (!ok)
                {                        
                    Log.Fatal(string.Format("Doesn't have enough space for dralerel init, stop it"));
                    netManager.Pause();
                    return;
                }

                db = await InstanceManager.Environment[this.ns].GetDbSafeAsync();
                try
                {
                    sessions = InstanceManager.Environment[this.ns].GetTableSafe<AdSession>(false);

                    // The "new" request is queued only on first start and only if none is already
                    // pending in its group, so repeated launches before it succeeds don't stack
                    // duplicates. Its success clears IsFirstStart in NetManager_RequestComplete.
                    List<String> cids = await netManager.FindActiveRequestsByCidsAsync(nsNewRequest);
                    if (InstanceManager.Environment[ns].IsFirstStart && cids.Count == 0)
                    {
                        NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
                        req.Query.Merge(InstanceManager.Environment[ns].DeviceId.AsQuery());

                        req.Method = NetworkRequestMethod.POSTJSON;
                        req.Url = InstanceManager.Environment[ns].EndPoint + "/new";

                        req.RetryCount = 5;
                        req.Group = nsNewRequest;
                        req.ExpectedContentType = NetworkResultContentType.JSON;

                        await netManager.AddRequestAsync(req);
                    }
                    // A session start is sent on every startup. Resume may send another one,
                    // depending on whether a pending session end was cancelled.
                    await sendSessionStart();

                    // With no pending config request, one is queued to run now. Otherwise the
                    // first pending one supplies the last applied config text from its Cid2, and
                    // that request keeps its schedule.
                    List<string> conf = await netManager.FindActiveRequestsByCidsAsync(nsConfig);
                    if (conf.Count == 0)
                    {
                        Log.Trace("Using default config, requesting new");
                        RequestConfig(TimeSpan.FromSeconds(0));
                    }
                    else
                    {
                        NetworkRequest cr = await netManager.GetRequestAsync(conf[0]);
                        try
                        {
                            Log.Trace("Using previos config, next update is on {0}", cr.When);
                            ApplyConfig(cr.Cid2);
                        } catch(Exception)
                        {
                            Log.Trace("Error applying previos config, reschedulling config to now");
                            await netManager.RescheduleRequestAsync(conf[0], DateTime.Now);
                        }
                    }

                    // Rows still present here were never reported; SendAdReport queues each report
                    // and deletes the row.
                    foreach (AdSession session in await sessions.LoadAllAsync())
                        await SendAdReport(session);

                    AdPlayable = await adManager.isAdAvailableAsync();

                    ready.SetResult(true);
                }
                catch (Exception ex)
                {
                    // A false result makes playAdAsync, availability updates and suspension return
                    // early.
                    ready.SetResult(false);
                    Log.Fatal("AdManager startup", ex);
                }
            });
        }

        private async Task<bool> checkDiskSpace()
        {
            // Compares the free space of the app's local folder with Constants.SPACE_BYTES_NEEDED;
            // equal counts as enough.
            return (await MiscUtils.GetFreeSpace(Windows.Storage.ApplicationData.Current.LocalFolder)) >= Constants.SPACE_BYTES_NEEDED;
        }

        /// <summary>
        /// Runs on a pool thread so the ad manager's event returns at once. When ads are available
        /// it waits out nextPlayTime before re-querying. For example, an ad that ended 10 s ago
        /// with delay 30 holds AdPlayable back for 20 more seconds. A count of zero drops
        /// AdPlayable straight away.
        /// </summary>
        private void AdManager_AdAvailability(object sender, AdManager.AdAvailabilityEvent e)
        {
            Task.Run(async delegate
            {
                if (!await this.ready.Task) return;
                if (e.Count > 0)
                {
                    DateTime now = DateTime.Now;
                    if (now < nextPlayTime)
                        await Task.Delay(nextPlayTime - now);
                    AdPlayable = await adManager.isAdAvailableAsync();
                } else
                {
                    AdPlayable = false;
                }
            });
        }

        /*  ad show  */

        public Windows.Foundation.IAsyncOperation<string> PlayAdAsync(AdConfig2 config)
        {
            // Wraps the task-based implementation as a WinRT IAsyncOperation for callers outside
            // .NET.
            return playAdAsync(config).AsAsyncOperation<string>();
        }

        /// <summary>
        /// Returns the Id of the ad the player started. It returns null when not ready, already
        /// playing, no ad could load, the player ended before starting, or an exception was caught.
        /// </summary>
        async Task<string> playAdAsync(AdConfig2 config)
        {
            if (!await this.ready.Task) return null;
            lock (playLock)
            {
                if (isPlaying) return null;
                isPlaying = true;
            }

            try
            {
                // A null config is replaced by default settings. Later steps read Placement,
                // UserId, Extra and Incentivized without null checks on config.
                if (config == null) config = new AdConfig2();

                Windows.Graphics.Display.DisplayOrientations curOrientation = Windows.Graphics.Display.DisplayOrientations.None;
                Windows.Graphics.Display.DisplayOrientations origOrientation = Windows.Graphics.Display.DisplayOrientations.None;

                IAdViewPlay player = null;

                // The environment's device volume follows the config: 1 with sound, 0 muted.
                InstanceManager.Environment[ns].DeviceInfo.Volume = config.SoundEnabled ? 1 : 0;

                // Takes the environment's player and initializes it with a clone of the config and
                // the current window content. It is called on the UI thread.
                Func<IAdViewPlay> getPlayer = delegate
                {
                    IAdViewPlay o = InstanceManager.Environment[ns].AdPlayer;
                    o.Initialize(config.Clone(), MiscUtils.CurrentContent);
                    return o;
                };

                bool wasStatusBarShown = false;

                // Teardown in this order: dispose the player, show the phone status bar again if
                // flagged, restore rotation preferences, collect garbage, then clear isPlaying so
                // the next play can be claimed.
                Func<Task> disposePlayer = async delegate
                {
                    if(player != null)
                    {
                        player.Dispose();
                        player = null;
                    }

                    if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Phone.PhoneContract", 1))
                    {
                        // Deal with Mobile-specific functionality.
                        if (wasStatusBarShown)
                            await Windows.UI.ViewManagement.StatusBar.GetForCurrentView().ShowAsync();
                    }

                    // The orientation at play start is assigned first and the saved preference
                    // second, so the saved preference is the one left in effect.
                    Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = curOrientation;
                    Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences = origOrientation;
                    GC.Collect();

                    isPlaying = false;
                };

                AdManager am = InstanceManager.Environment[ns].AdManager;

                // Inner flow that resolves to the bundle the player actually started, or null. Its
                // result decides the outer success path.
                AdBundle ad = await (new Func<Task<AdBundle>>(async delegate
                {
                    // Completed with player.Ad by the first start event, or with null by an end
                    // that arrives before any start.
                    TaskCompletionSource<AdBundle> beginShowAd = new TaskCompletionSource<AdBundle>();
                    bool started = false;
                    AdBundle ad0 = null;

                    // A fresh session is handed to LoadAdAsync and saved only after the player
                    // starts; its Id becomes the key linked in SessionToAd.
                    AdSession session = new AdSession();

                    // Registers the SessionToAd entry before PlayAd so both player events can find
                    // it. Its ready stays incomplete until the session row is saved near the end
                    // of the inner flow.
                    Func<Task> onBeforePlay = delegate
                    {
                        lock (SessionToAd)
                        {
                            SessionToAd[player.Ad.Id] = new adSessionInfo()
                            {
                                Id = session.Id,
                                ready = new TaskCompletionSource<bool>()
                            };
                        }
                        return MiscUtils.ExecuteActionInUIThreadAsync(delegate
                        {
                            player.PlayAd();
                        });
                    };

                    bool isAdViewLoaded = false;

                    // Loads the ad view on the UI thread and skips the load once it has succeeded,
                    // so the streaming and cached paths can both call it. isAdViewLoaded also
                    // tells the failure path whether to put prevView back.
                    Func<Task> ensureAdViewLoaded = async delegate
                    {
                        if (!isAdViewLoaded)
                        {
                            await MiscUtils.ExecuteTaskInUIThreadAsync(async delegate
                            {
                                isAdViewLoaded = await LoadAdViewAsync(player);
                            });
                        }
                    };

                    // Orientation reads and player creation happen on the UI thread, where display
                    // and content APIs are used.
                    await MiscUtils.ExecuteActionInUIThreadAsync(delegate
                    {
                        curOrientation = Windows.Graphics.Display.DisplayInformation.GetForCurrentView().CurrentOrientation;
                        origOrientation = Windows.Graphics.Display.DisplayInformation.AutoRotationPreferences;

                        player = getPlayer();
                    });

                    // A start sets started, runs OnStateChanged and then hands the ad to
                    // beginShowAd. An end runs OnStateChanged, restores the window content unless
                    // the player reports an unexpected change, disposes the player, and completes
                    // beginShowAd with null if it is still pending.
                    player.OnStartEnd += async delegate (object sender, StartEndEvent arg)
                    {
                        // An end with no start before it has no session to wait for, so its entry
                        // goes and the end handling does not wait on it.
                        if (!arg.IsEnd) started = true;
                        else if (!started) lock (SessionToAd) SessionToAd.Remove(player.Ad.Id);
                        // This runs before beginShowAd completes, so OnAdStart has been raised and
                        // AdPlayable cleared before playAdAsync returns the Id.
                        await OnStateChanged(sender, arg);
                        if (arg.IsEnd)
                        {
                            await MiscUtils.ExecuteActionInUIThreadAsync(delegate
                            {
                                if (!player.EndUnexpectedly)
                                    MiscUtils.CurrentContent = prevView;
                                else
                                    Log.Warn("Window content changed unexpectedly");

                                disposePlayer();
                            });

                            // After a start, beginShowAd is already complete; the check keeps the
                            // end from completing it a second time.
                            if (!beginShowAd.Task.IsCompleted) beginShowAd.SetResult(null);
                        }
                        else beginShowAd.SetResult(player.Ad);
                    };

                    // The cached candidate is fetched before any streaming attempt; its campaign
                    // is sent with the streaming request, and it is the fallback.
                    if (await am.isAdAvailableAsync())
                    {
                        ad0 = await am.GetBundleToPlayAsync();
                    }

                    ISharedConfig state_config = InstanceManager.Environment[ns].Config;

                    bool ok = false;
                    // Streaming is tried only if it is enabled, both waits are positive, and the
                    // device is on WIFI or the config allows ANY connection. On cellular with a
                    // WIFI-only setting, for example, the cached ad is used.
                    if (state_config.EnableStreaming &&
                        state_config.StreamingBufferWait.TotalMilliseconds > 0 &&
                        state_config.StreamingReplyWait.TotalMilliseconds > 0 &&
                        (InstanceManager.Environment[ns].DeviceInfo.ConnectionType == ConfigConnectionType.WIFI || state_config.StreamingConnection == ConfigConnectionType.ANY))
                    {
                        NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
                        req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());
                        req.Data.Merge(InstanceManager.Environment[ns].DeviceInfo.AsUrlPost());

                        if (locationManager.IsLocationAvailable)
                            req.Data.Merge(locationManager.AsUrlPost());

                        if (ad0 != null)
                        {
                            // The cached bundle's RequestAd is JSON, and its "campaign" string is
                            // forwarded as campaignId.
                            JsonObject adobj = JsonValue.Parse(ad0.RequestAd).GetObject();
                            req.Data.Add("campaignId", adobj.GetNamedString("campaign"));
                        }

                        if (!string.IsNullOrEmpty(config.Placement))
                            req.Data.Add("placement", config.Placement);
                        if (!string.IsNullOrEmpty(config.UserId))
                            req.Data.Add("user", config.UserId);
                        // Non-empty slots of config.Extra are sent as extraInfo[extra1] through
                        // extraInfo[extra8], with Extra[0] mapping to extra1.
                        for (int i = 1; i <= 8; ++i)
                            if (!string.IsNullOrEmpty(config.Extra[i - 1]))
                                req.Data.Add(string.Format("extraInfo[extra{0}]", i.ToString()), config.Extra[i - 1]);
                        // Boolean.ToString gives "True" or "False", so the value is lowercased to
                        // "true" or "false".
                        req.Data.Add("incentivized", config.Incentivized.ToString().ToLower());

                        req.Url = InstanceManager.Environment[ns].EndPoint + "/requestStreamingAd";
                        req.Method = NetworkRequestMethod.POSTJSON;

                        // One retry, and BestBefore set to now plus StreamingReplyWait, bound how
                        // long the network manager keeps this request.
                        req.RetryCount = 1;

                        req.BestBefore = DateTime.Now + InstanceManager.Environment[ns].Config.StreamingReplyWait;

                        req.Group = nsRequestStreamingAd;
                        // A fresh Guid as Cid lets the handler match only this call's completion
                        // when several plays overlap.
                        req.Cid = Guid.NewGuid().ToString();
                        req.ExpectedContentType = NetworkResultContentType.JSON;

                        TaskCompletionSource<NetworkResult> streamingRequest = new TaskCompletionSource<NetworkResult>();

                        // Filters every network completion down to this request's group and Cid
                        // before completing the wait.
                        EventHandler<NetworkResult> handler = delegate (object source, NetworkResult e)
                        {
                            if (e.Group == nsRequestStreamingAd && e.Cid == req.Cid)
                                streamingRequest.SetResult(e);
                        };
                        try
                        {
                            // Subscribing before AddRequestAsync means a fast completion is not
                            // missed; finally removes the handler on every path.
                            netManager.RequestComplete += handler;

                            // Start of the shared budget: time spent waiting for the reply is
                            // taken off the buffer wait below.
                            DateTime now0 = DateTime.Now;

                            await netManager.AddRequestAsync(req);

                            await streamingRequest.Task;
                            NetworkResult res = streamingRequest.Task.Result;
                            if (res.Result == NetworkResultStatus.DONE)
                            {
                                JsonObject json = JsonValue.Parse(res.Data).GetObject();
                                bool val = false;
                                // Streams only when "shouldStream" is present and true. Anything
                                // else falls through to the cached ad.
                                if (json.TryGetNamedValue("shouldStream", out val, false) && val)
                                {
                                    AdBundle streamingAd = AdBundleLoader.CreateAdBundle(json, "zenteza_streaming");
                                    streamingAd.RequestAd = res.Data;
                                    // A bundle that has already expired throws. The catch below
                                    // logs it, ok stays false, and the cached fallback runs.
                                    if (streamingAd.BestBefore <= DateTime.Now) throw new Exception("Received expired streaming ad. Ignore it");

                                    await ensureAdViewLoaded();

                                    // The remaining buffer budget: with a 5000 ms buffer wait and
                                    // a reply that took 1200 ms, the player gets 3800 ms to
                                    // buffer.
                                    TimeSpan bufferTimeout = InstanceManager.Environment[ns].Config.StreamingBufferWait - (DateTime.Now - now0);

                                    ok = await player.LoadAdAsync(streamingAd, session, bufferTimeout);
                                }
                                else Log.Trace("shouldStream is not present, null or false, continue cached");
                            }
                            else Log.Trace("requestStreamingAd timeout or error, continue cached");
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Request streaming ad", ex);
                        }
                        finally
                        {
                            netManager.RequestComplete -= handler;
                        }
                    }

                    // Reached when streaming was skipped, failed or didn't load; the cached bundle
                    // is tried with no buffer timeout.
                    if (!ok)
                    {
                        if (ad0 != null)
                        {
                            Log.Trace("Playing cached ad");

                            await ensureAdViewLoaded();
                            ok = await player.LoadAdAsync(ad0, session, null);
                        }

                        if (!ok)
                        {
                            Log.Trace("No valid ads are available, can't play");
                            // Failure cleanup on the UI thread: put back the window content if the
                            // view was loaded, dispose the player, mark the cached ad bad so it is
                            // not picked again, then recompute AdPlayable.
                            await MiscUtils.ExecuteTaskInUIThreadAsync(async delegate
                            { 
                                // The window's content is put back only if the player replaced it.
                                if (isAdViewLoaded)
                                    MiscUtils.CurrentContent = prevView;
                                await disposePlayer();

                                if (ad0 != null)
                                    await adManager.NotifyAdIsBad(ad0.Id);
                                AdPlayable = await adManager.isAdAvailableAsync();
                            });

                            return null;
                        }
                    }
                    else Log.Trace("Playing streaming ad");

                    // Records the session link, then asks the player to start; the result comes
                    // back through OnStartEnd.
                    await onBeforePlay();

                    AdBundle nextad = await beginShowAd.Task;

                    // The player ended before starting; the end handler has already disposed it
                    // and restored the content.
                    if (nextad == null) return null;

                    // Copies the ad's request data and config details into the session before it
                    // is first saved.
                    session.AdData = nextad.RequestAd;
                    session.ReadyIn = nextad.ReadyIn;

                    // ExtraInfo uses the slot number as its key, "1" to "8", and only for
                    // non-empty slots.
                    for (int i = 1; i <= 8; ++i)
                        if (!string.IsNullOrEmpty(config.Extra[i - 1]))
                            session.ExtraInfo.Add(i.ToString(), config.Extra[i - 1]);
                    session.Placement = config.Placement;
                    session.User = config.UserId;
                    session.Incentivized = config.Incentivized;

                    // The session is saved first and its entry's ready completed afterwards, so an
                    // end handler waiting on ready can load the row.
                    await db.BulkWriteAsync(delegate
                    {
                        sessions.Save(session);
                    });

                    lock (SessionToAd)
                    {
                        // nextad is player.Ad, whose Id is the key onBeforePlay added, so the
                        // entry is present unless an end has already removed it.
                        SessionToAd[nextad.Id].ready.SetResult(true);
                    }

                    return nextad;
                }))();

                if (ad != null)
                {
                    // A started ad is no longer available to play; isPlaying stays true until the
                    // end handler disposes the player.
                    AdPlayable = false;

                    return ad.Id;
                } else
                {
                    // Covers the null results from the inner flow, including not starting at all.
                    isPlaying = false;
                    return null;
                }
            } catch(Exception ex)
            {
                // Any exception ends the play attempt with null and frees the play claim.
                Log.Error("PlayAd", ex);
                isPlaying = false;
                return null;
            }
        }

        /// <summary>
        /// On end, it waits for the session row, stamps EndTime, applies the ad's delay to
        /// nextPlayTime, drops the SessionToAd entry, raises OnVideoView and OnAdEnd on a pool
        /// thread, then queues the report and asks the ad manager to re-fire availability. On
        /// start, it raises OnAdStart, clears AdPlayable and marks a cached ad as seen.
        /// </summary>
        async Task OnStateChanged(object sender, global::DraleRel.adplay.StartEndEvent e)
        {
            IAdViewPlay player = (IAdViewPlay)sender;

            string adid = player.Ad.Id;

            if (e.IsEnd)
            {
                adSessionInfo sessionInfo = null;
                string adseen = null;

                lock (SessionToAd)
                {
                    // There is no entry when the end came with no start, because the OnStartEnd
                    // handler removed it; that case only logs a warning.
                    if (SessionToAd.ContainsKey(adid))
                        sessionInfo = SessionToAd[adid];
                }
                if (sessionInfo != null)
                {
                    try
                    {
                        // Blocks until playAdAsync has saved the session, so LoadByKey below finds
                        // the row.
                        await sessionInfo.ready.Task;
                        AdSession session = null;
                        await db.BulkWriteAsync(delegate
                        {
                            session = sessions.LoadByKey(sessionInfo.Id);
                            adseen = player.Ad.Id;
                            session.EndTime = DateTime.Now;
                            sessions.Save(session);

                            try
                            {
                                double delay;
                                // The ad's "delay" in seconds is clamped to between 0 and 24
                                // hours: 90 waits 90 s, -5 becomes 0, and 100000 (about 27.8 h)
                                // becomes 24 h.
                                if (JsonValue.Parse(player.Ad.RequestAd).GetObject().TryGetNamedValue("delay", out delay, 0.0))
                                {
                                    TimeSpan td = TimeSpan.FromSeconds(delay);
                                    if (td.TotalMilliseconds < 0)
                                    {
                                        Log.Warn("Sleep before next play is lower than 0. Replaced to 0s");
                                        td = TimeSpan.FromSeconds(0);
                                    } else if (td.TotalHours > 24)
                                    {
                                        Log.Warn("Sleep before next play is greater than 24h. Replaced to 24h");
                                        td = TimeSpan.FromHours(24);
                                    }
                                    nextPlayTime = DateTime.Now + td;
                                }
                            } catch (Exception ex2)
                            {
                                // A bad delay value is only logged; the session is still saved and
                                // the events still raised.
                                Log.Error("Error fetching play delay", ex2);
                            }

                            lock (SessionToAd)
                            {
                                SessionToAd.Remove(player.Ad.Id);
                            }

                            // The events run on a pool thread so subscriber code does not hold up
                            // the database write.
                            Task.Run(delegate
                            {
                                if (EventRegistrationTokenTable<EventHandler<AdViewEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref videoViewTable).InvocationList != null)
                                {
                                    // Watched duration is the longest recorded play, or
                                    // TimeSpan.MinValue when no play duration was recorded.
                                    TimeSpan watchedDuration = session.PlaysDuration.Count > 0 ? session.PlaysDuration.Max() : TimeSpan.MinValue;
                                    Log.Trace(string.Format("Raising event OnVideoView(IsCompletedView: {0}, WatchedDuration: {1}, VideoDuration: {2}, Id: {3})", session.IsCompletedView.ToString(), watchedDuration.ToString(), session.AdDuration.ToString(), adid));
                                    EventRegistrationTokenTable<EventHandler<AdViewEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref videoViewTable).InvocationList(this, new AdViewEventArgs2(session.IsCompletedView, watchedDuration, session.AdDuration, adid));
                                }

                                if (EventRegistrationTokenTable<EventHandler<AdEndEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adEndTable).InvocationList != null)
                                {
                                    // A call to action counts as clicked when the session recorded
                                    // either a "download" or a "cta" click.
                                    bool ctaClicked = session.Clicks.Contains("download") || session.Clicks.Contains("cta");
                                    Log.Trace(string.Format("Raising event OnAdEnd(CallToActionClicked: {0}, Id: {1})", ctaClicked, adid));
                                    EventRegistrationTokenTable<EventHandler<AdEndEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adEndTable).InvocationList(this, new AdEndEventArgs2(adid, ctaClicked));
                                }
                            });
                        });

                        // adseen is set only if the bulk write body got past loading the session,
                        // so the report is skipped when that write failed early.
                        if (adseen != null)
                        {
                            await SendAdReport(session);
                            adManager.FireAdAvailabilityChanges();
                        }
                    } catch (Exception ex)
                    {
                        Log.Error("OnStateChanged", ex);
                    }
                }
                else Log.Warn("Got state check for unknown session");
            }
            else
            {
                if (EventRegistrationTokenTable<EventHandler<AdEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adStartTable).InvocationList != null)
                {
                    Log.Trace(string.Format("Raising event OnAdStart(Id: {0})", adid));
                    await Task.Run(delegate
                    {
                        EventRegistrationTokenTable<EventHandler<AdEventArgs2>>.GetOrCreateEventRegistrationTokenTable(ref adStartTable).InvocationList(this, new AdEventArgs2(adid));
                    });
                }

                AdPlayable = false;

                // Streaming ads don't come from the ad manager's store, so only cached ads are
                // reported to it as seen.
                if (!player.IsStreaming) await adManager.NotifyAdIsSeen(adid);
            }
        }

        /// <summary>
        /// Builds a reportAd request from the session plus current storage and battery state,
        /// queues it, then deletes the stored row. A failure before deletion is logged and leaves
        /// the row to be reported at the next startup.
        /// </summary>
        async Task SendAdReport(AdSession session)
        {
            try
            {
                NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
                req.Url = InstanceManager.Environment[ns].EndPoint + "/reportAd";
                req.Method = NetworkRequestMethod.POSTJSON;
                // Reports use the environment's critical retry count and soft-error delay.
                req.RetryCount = InstanceManager.Environment[ns].RetryAttemptCritical;
                req.RetryPeriod = InstanceManager.Environment[ns].DelayForSoftError;
                req.Group = nsReportAd;
                
                // Closes a play that never got a duration: with 3 starts and 2 durations, EndTime
                // minus the last start is added as the third.
                if (session.PlaysStart.Count > session.PlaysDuration.Count)
                    session.PlaysDuration.Add(session.EndTime - session.PlaysStart.Last());
                
                req.Data = MiscUtils.CreateAdReportData(session, ns, locationManager, age, gender);

                ulong bytesAvailable = await MiscUtils.GetFreeSpace(Windows.Storage.ApplicationData.Current.LocalFolder);
                req.Data.Add("bytesAvailable", bytesAvailable.ToString());
                string batteryState = MiscUtils.GetBatteryState();
                // Each battery helper returns an empty string when it has no value, and that field
                // is then left out.
                if (batteryState != "")
                    req.Data.Add("batteryState", batteryState);
                string isBatterySaverEnabled = MiscUtils.IsBatterySaverEnabled();
                if (isBatterySaverEnabled != "")
                    req.Data.Add("isBatterySaverEnabled", isBatterySaverEnabled);
                string batteryLevel = MiscUtils.GetBatteryLevel();
                if (batteryLevel != "")
                    req.Data.Add("batteryLevel", batteryLevel);

                await netManager.AddRequestAsync(req);
                sessions.DeleteByKey(session.Id);
            }
            catch (Exception ex)
            {
                Log.Error("ReportAd fails", ex);
            }
        }

        /// <summary>
        /// Routes completions by group; groups not matched here, such as streaming replies, are
        /// handled by their own subscribers.
        /// </summary>
        void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            // Failures of these fire-and-forget groups are only logged.
            if (e.Group == nsReportAd || e.Group == nsTPAT || e.Group == nsSessionEnd || e.Group == nsSessionStart)
            {
                if (e.Result == NetworkResultStatus.ERROR)
                {
                    Log.Warn("Request fails: " + e.Group + " - " + e.Data);
                }
            }


            // Only a successful "new" request ends first-start mode; failures leave it set, so the
            // next startup queues it again.
            if (e.Group == nsNewRequest && e.Result == NetworkResultStatus.DONE)
            {
                InstanceManager.Environment[ns].IsFirstStart = false;
            }

            // Every config completion queues the next fetch after ConfigUpdateDelay. The applied
            // text travels in Cid2, so a later startup can reapply it. On failure Cid2 stays
            // unset, and startup then reschedules the fetch to now.
            if (e.Group == nsConfig)
            {
                string applied = null;
                if (e.Result == NetworkResultStatus.DONE)
                {
                    try
                    {
                        ApplyConfig(e.Data);
                        applied = e.Data;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed apply remote config", ex);
                    }

                }
                else
                {
                    Log.Warn("Can't fetch config after all attempts");
                }
                // On success this reads the delay ApplyConfig has just replaced; on failure it
                // uses the current one.
                RequestConfig(InstanceManager.Environment[ns].Config.ConfigUpdateDelay, applied);
            }
        }

        /// <summary>
        /// Builds a whole new SharedConfig from the JSON and replaces the environment's config only
        /// at the end. Any parse error or missing field throws before that and leaves the old
        /// config in place.
        /// </summary>
        private void ApplyConfig(string config)
        {
            JsonObject obj = JsonValue.Parse(config).GetObject();

            SharedConfig nc = new SharedConfig();
            // Only the exact string "wifi" selects WIFI; any other value, such as "cell", means
            // ANY.
            nc.StreamingConnection = obj.GetNamedString("connection") == "wifi" ? ConfigConnectionType.WIFI : ConfigConnectionType.ANY;
            nc.StreamingReplyWait = TimeSpan.FromMilliseconds(MiscUtils.GetNamedValue<double>(obj, "threshold"));
            nc.StreamingBufferWait = TimeSpan.FromMilliseconds(MiscUtils.GetNamedValue<double>(obj, "bufferStreamingWait"));
            nc.ConfigUpdateDelay = TimeSpan.FromSeconds(MiscUtils.GetNamedValue<double>(obj, "updateDelay"));
            nc.EnableStreaming = MiscUtils.GetNamedValue<bool>(obj, "optIn");

            if (nc.StreamingReplyWait.TotalMilliseconds < 0)
            {
                Log.Warn("Config StreamingReplyWait value is lower than 0. Replaced to 1ms");
                nc.StreamingReplyWait = TimeSpan.FromMilliseconds(1);
            }
            if (nc.StreamingBufferWait.TotalMilliseconds < 0)
            {
                Log.Warn("Config StreamingBufferWait value is lower than 0. Replaced to 1ms");
                nc.StreamingBufferWait = TimeSpan.FromMilliseconds(1);
            }
            // The update delay is clamped to between 2 s and 24 h: 1 becomes 2 s and 90000 becomes
            // 24 h. Negative waits become 1 ms, which still passes the greater-than-zero streaming
            // checks.
            if (nc.ConfigUpdateDelay.TotalSeconds < 2)
            {
                Log.Warn("Config UpdateDelay value is lower than 2s. Replaced to 2s");
                nc.ConfigUpdateDelay = TimeSpan.FromSeconds(2);
            } else if (nc.ConfigUpdateDelay.TotalHours > 24)
            {
                Log.Warn("Config UpdateDelay value is greater than 24h. Replaced to 24h");
                nc.ConfigUpdateDelay = TimeSpan.FromHours(24);
            }

            InstanceManager.Environment[ns].Config = nc;
        }

        /// <summary>
        /// Queues the config fetch from a pool task and returns at once; the request runs at now
        /// plus delay, and previous rides along in Cid2.
        /// </summary>
        void RequestConfig(TimeSpan delay, string previous = null)
        {
            Task.Run(async () =>
            {
                NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
                req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());

                req.Url = InstanceManager.Environment[ns].EndPoint + "/config";
                req.Method = NetworkRequestMethod.POSTJSON;
                req.RetryCount = InstanceManager.Environment[ns].RetryAttemptsNormal;
                req.RetryPeriod = InstanceManager.Environment[ns].DelayForSoftError;
                req.Group = this.nsConfig;
                req.ExpectedContentType = NetworkResultContentType.JSON;

                if (previous != null) req.Cid2 = previous;

                req.When = DateTime.Now + delay;
                await netManager.AddRequestAsync(req);
            });
        }

        /// <summary>
        /// Queues a sessionEnd request set to run SESSION_END_DELAY_SECONDS later, with start and
        /// end timestamps. The delay gives a resume time to cancel it with CancelNewRequestByGroup.
        /// </summary>
        async Task delaySendSessionEnd()
        {
            NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
            req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());

            req.Url = InstanceManager.Environment[ns].EndPoint + "/sessionEnd";
            req.Method = NetworkRequestMethod.POSTJSON;
            req.Group = nsSessionEnd;
            req.When = DateTime.Now + TimeSpan.FromSeconds(SESSION_END_DELAY_SECONDS);

            req.Data.Add("start", MiscUtils.ConvertToTimestamp(sessionStartTime).ToString());
            req.Data.Add("end", MiscUtils.ConvertToTimestamp(DateTime.Now).ToString());

            await netManager.AddRequestAsync(req);
        }

        /// <summary>
        /// Resets sessionStartTime, so a later sessionEnd reports the span from this call.
        /// </summary>
        async Task sendSessionStart()
        {
            NetworkRequest req = InstanceManager.Environment[ns].NetworkRequest;
            req.Data.Merge(InstanceManager.Environment[ns].DeviceId.AsUrlPost());

            req.Url = InstanceManager.Environment[ns].EndPoint + "/sessionStart";
            req.Method = NetworkRequestMethod.POSTJSON;
            req.Group = nsSessionStart;

            sessionStartTime = DateTime.Now;

            req.Data.Add("start", MiscUtils.ConvertToTimestamp(sessionStartTime).ToString());

            await netManager.AddRequestAsync(req);
        }

        /// <summary>
        /// e may be null; a deferral is taken only when it is present, and it is completed on both
        /// the early-return and normal paths.
        /// </summary>
        void DraleRel_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            Suspending = true;
            Windows.ApplicationModel.SuspendingDeferral deferral = null;
            if (e != null)
            {
                Log.Trace(string.Format("Suspending sdk with deadline {0} ({1}s)", e.SuspendingOperation.Deadline.ToString(), (e.SuspendingOperation.Deadline - DateTimeOffset.Now).TotalSeconds));
                deferral = e.SuspendingOperation.GetDeferral();
            }
            Task.Run(async delegate
            {
                // If startup failed, the database is not used and the deferral is released at
                // once.
                if (!await ready.Task)
                {
                    if (deferral != null)
                        deferral.Complete();
                    return;
                }
                scheduleSessionEnd();
                Log.Trace("Suspending complete");
                // Flushes pending database writes before the deferral is completed.
                db.Flush();
                if (deferral != null)
                    deferral.Complete();
            });
        }

        /// <summary>
        /// Queues the delayed session end, then waits 5300 ms (300 + 1000 × 5), a little longer
        /// than the request delay. If still suspended, it pauses the network manager and flushes
        /// the database 300 ms later.
        /// </summary>
        async Task scheduleSessionEnd()
        {
            try
            {
                await delaySendSessionEnd();
            }
            catch (Exception ex)
            {
                Log.Error("Session end fails", ex);
            }
            await Task.Delay(TimeSpan.FromMilliseconds(300 + 1000 * SESSION_END_DELAY_SECONDS));
            if (Suspending)
            {
                InstanceManager.Environment[this.ns].NetworkManager.Pause();
                await Task.Delay(TimeSpan.FromMilliseconds(300));
                db.Flush();
            }
        }

        /// <summary>
        /// Clears Suspending so a pending scheduleSessionEnd won't pause the network, resumes
        /// traffic, and cancels any sessionEnd not yet sent. When none was cancelled, the earlier
        /// session already ended, so a new session start is sent. A resume within 5 s keeps the old
        /// session.
        /// </summary>
        async void DraleRel_Resuming(object sender, EventArgs e)
        {
            Suspending = false;
            InstanceManager.Environment[this.ns].NetworkManager.Resume();

            int removeCount = await netManager.CancelNewRequestByGroup(nsSessionEnd, DateTime.Now);
            if (removeCount == 0)
                await sendSessionStart();
            Log.Trace("Resuming sdk ...");
        }

        /// <summary>
        /// Used both for scheduling the session end and for the wait before pausing in
        /// scheduleSessionEnd.
        /// </summary>
        readonly int SESSION_END_DELAY_SECONDS = 5;
    }
}
