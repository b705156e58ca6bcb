/*
 * Hosts ad playback on a single XAML page whose root grid stacks three view controllers: video,
 * web (end card) and a widget overlay. Only one of the video and web controllers is active at a
 * time. Initialize creates the controllers. LoadAdAsync waits for that, then loads the controllers
 * for an ad and picks the first one to show; PlayAd shows the widget and that first controller.
 * Every later switch goes through activeViewController, which raises OnStartEnd when playback
 * starts and ends. Commands from the ad side (close, open, error, orientation, video, statistics)
 * arrive through the ISDKCommandInterface methods. Back presses, key input, window activation and
 * suspend/resume are routed to the active controller, with close, back and post-resume reload
 * serialized on closeMutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using DraleRel.utils;
using DraleRelProxy;

namespace DraleRel.adplay
{
    internal sealed partial class AdViewContainer : ISDKCommandInterface, IAdViewPlay, IDisposable
    {
        /// <summary>
        /// Logger taken from the environment registered under this container's namespace.
        /// </summary>
        private IDiagnosticLog Log;

        /// <summary>
        /// Host for every controller's view; createViewController inserts each new view at index 0,
        /// ahead of the views already present.
        /// </summary>
        private Grid rootGrid;
        /// <summary>
        /// Controllers keyed by tag. removeViewController leaves the key in place with a null
        /// value, so indexing by a known tag does not throw a missing-key error.
        /// </summary>
        private Dictionary<string, AdViewController> viewControllers;
        /// <summary>
        /// Whether each controller's last Load succeeded. It is reset to false on creation, and
        /// activeViewController refuses to switch to a tag whose entry is false.
        /// </summary>
        private Dictionary<string, bool> viewControllerState;
        private List<IKeyInput> keyInputs;
        /// <summary>
        /// Network manager used to send the CTA request; its RequestComplete event is watched for
        /// failures in this container's CTA group.
        /// </summary>
        private NetworkManager netManager;

        public Page Page { get; private set; }
        /// <summary>
        /// Set in setAd from whether the new ad's video part streams.
        /// </summary>
        public bool IsStreaming { get; private set; }
        /// <summary>
        /// Set only when the page unloads, which also ends any active playback.
        /// </summary>
        public bool EndUnexpectedly { get; private set; }

        private AdBundle currentAd;
        private AdStatistics adStatistics;
        private AdContext adContext;
        private UIElement publisherView;
        /// <summary>
        /// Parsed from the ad's callToActionUrl field; it stays null when the field is missing or
        /// is not an absolute URI.
        /// </summary>
        private Uri ctaURL;
        /// <summary>
        /// Parsed from callToActionDest; actionAsync opens this in preference to ctaURL when both
        /// are present.
        /// </summary>
        private Uri ctaURLResolved;

        public AdBundle Ad
        {
            get { return currentAd; }
        }

        /// <summary>
        /// Tag of the controller currently shown; the empty string means nothing is active.
        /// </summary>
        private string activeControllerTag;
        /// <summary>
        /// First controller to show for the loaded ad, chosen by doLoadAdAsync and used by PlayAd
        /// and adViewController_StateChanged.
        /// </summary>
        private string initControllerTag;
        /// <summary>
        /// Network group name for CTA requests, so NetManager_RequestComplete can recognize results
        /// of this container's own requests.
        /// </summary>
        private string nsCTA;
        private string ns;

        private double videoPlayedSeconds;
        /// <summary>
        /// Ensures OnStartEnd(false) fires only on the first activation of the initial controller;
        /// setAd re-arms it whenever a different ad is set.
        /// </summary>
        private bool AdPlayFirstTime;
        /// <summary>
        /// True while a post-resume reload is pending; it blocks back presses and stops a second
        /// reload being scheduled. reloadAfterResume clears it.
        /// </summary>
        private bool resuming;
        /// <summary>
        /// Single-slot semaphore that serializes closing, back-button closing and the post-resume
        /// media reload.
        /// </summary>
        private SemaphoreSlim closeMutex;
        /// <summary>
        /// Completed once all three controllers exist, so LoadAdAsync cannot load before Initialize
        /// has finished creating them.
        /// </summary>
        private TaskCompletionSource<bool> initialized;
        /// <summary>
        /// Set by handleKeyForDialog: 1 when back is pressed and 2 when enter is pressed while a
        /// dialog is open.
        /// </summary>
        public int DialogResult { get; set; }
        /// <summary>
        /// Non-null while a dialog is waiting for key input; handleKeyForDialog cancels it to close
        /// the dialog.
        /// </summary>
        public CancellationTokenSource CancelDialogSource { get; set; }

        /// <summary>
        /// Raised with false when the initial controller first becomes active, and with true when
        /// playback ends or a switch fails.
        /// </summary>
        public event EventHandler<StartEndEvent> OnStartEnd;

        /// <summary>
        /// Gives the root grid one star-sized row, so every inserted view fills the whole page.
        /// </summary>
        private void constructPage()
        {
            rootGrid = new Grid { Name = "rootGrid" };

            rootGrid.RowDefinitions.Add(new RowDefinition
            {
                Height = new GridLength(1, GridUnitType.Star)
            });
        }

        /// <summary>
        /// Subscribes to page unload, taps, network results, the system back button, suspend/resume
        /// and window activation. On non-mobile devices it also adds a controller key source. Log
        /// is assigned first because the trace below uses it.
        /// </summary>
        public AdViewContainer(string ns)
        {
            viewControllers = new Dictionary<string, AdViewController>();
            viewControllerState = new Dictionary<string, bool>();
            keyInputs = new List<IKeyInput>();
            activeControllerTag = string.Empty;
            initControllerTag = string.Empty;
            AdPlayFirstTime = true;
            this.ns = ns;

            Log = InstanceManager.Environment[ns].GetLogger<AdViewContainer>();
        
            Log.Trace("Constructing ad view container");
            
            Page = new Page();
            constructPage();
            Page.Content = rootGrid;

            Page.Unloaded += MainView_Unloaded;
            rootGrid.Tapped += RootGrid_Tapped;

            // Derived from the namespace; for example, ns "abc" gives the group "abc_sdk_cta".
            nsCTA = ns + "_sdk_cta";

            // register event with network manager to catch result of CTA requesting
            netManager = InstanceManager.Environment[ns].NetworkManager;

            netManager.RequestComplete += NetManager_RequestComplete;
            closeMutex = new SemaphoreSlim(1);

            SystemNavigationManager.GetForCurrentView().BackRequested += Uwp_BackPressed;

            // Key input from XboxInput is added only when the environment is not a mobile device.
            if (!InstanceManager.Environment[ns].IsMobileDevice)
            {
                this.addKeyInput(new XboxInput(ns));
            }

            InstanceManager.Environment[ns].Resuming += AdViewContainer_Resuming;
            InstanceManager.Environment[ns].Suspending += AdViewContainer_Suspending;
            Window.Current.CoreWindow.Activated += CoreWindow_Activated;
            // Created last; initializeViewControllers completes it.
            initialized = new TaskCompletionSource<bool>();
        }

        /// <summary>
        /// Subscribes the handler before calling start, so events raised as soon as the source
        /// starts reach Handle_KeyInput; the source is kept in keyInputs.
        /// </summary>
        private void addKeyInput(IKeyInput input)
        {
            input.onKeyEvent += Handle_KeyInput;
            input.start();
            keyInputs.Add(input);
        }

        /// <summary>
        /// Pauses the active controller when the window loses activation and resumes it for any
        /// other activation state. Nothing happens while no controller is active.
        /// </summary>
        private void CoreWindow_Activated(CoreWindow sender, WindowActivatedEventArgs args)
        {
            Log.Trace("CoreWindow_Activated called! deactive={0}", args.WindowActivationState == CoreWindowActivationState.Deactivated);

            if (this.activeControllerTag != string.Empty)
            {
                AdViewController controller = viewControllers[activeControllerTag];
                // The entry is null after removeViewController, in which case there is nothing to
                // pause or resume.
                if (controller == null)
                {
                    return;
                }

                if (args.WindowActivationState == CoreWindowActivationState.Deactivated)
                {
                    controller.Pause();
                }
                else
                {
                    controller.ContinuePlay();
                }
            }
        }

        private void AdViewContainer_Resuming(object sender, EventArgs e)
        {
            Log.Trace("AdViewContainer_Resuming called!");

            // The flag lets only one reload be scheduled per resume burst. The reload runs under
            // closeMutex on a background task, so it does not overlap a close.
            if (!resuming)
            {
                resuming = true;
                Task.Run(async () =>
                {
                    await MiscUtils.ExclusiveTaskExecutionGuard<bool>(closeMutex, reloadAfterResume);
                });
            }
        }

        private void AdViewContainer_Suspending(object sender, Windows.ApplicationModel.SuspendingEventArgs e)
        {
            Log.Trace("AdViewContainer_Suspending called!");

            // Only the video controller keeps playback state across suspension; the other
            // controllers need nothing saved.
            if (activeControllerTag == VideoViewController.VideoViewControllerTag)
            {
                (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).SaveSuspendingState();
            }
        }

        /// <summary>
        /// Any tap on the page is passed to the widget overlay, which decides whether to show the
        /// call to action.
        /// </summary>
        void RootGrid_Tapped(object sender, TappedRoutedEventArgs e)
        {
            clickToShowCTA();
        }

        private void clickToShowCTA()
        {
            (viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController).RootGridTapped();
        }

        /// <summary>
        /// When the page unloads, playback is ended on a background task. If nothing is active,
        /// activeViewController returns false and OnStartEnd is not raised again.
        /// </summary>
        private void MainView_Unloaded(object sender, RoutedEventArgs e)
        {
            EndUnexpectedly = true;
            Task.Run(() =>
            {
                return activeViewController(string.Empty);
            });
        }

        /// <summary>
        /// Builds a fresh AdContext and registers this container as the mediator's SDK interface
        /// before creating the controllers, which receive that context.
        /// </summary>
        public async Task Initialize(AdConfig2 config, UIElement publisherView)
        {
            adContext = new AdContext(ns);
            adContext.APIMediator.SDKInterface = this;
            adContext.AdConfig = config;
            adContext.PublisherView = publisherView;

            await this.initializeViewControllers();
        }

        /// <summary>
        /// Creates video, web and widget in that order, each inserted at index 0. SetResult throws
        /// if called a second time, so this runs once per container.
        /// </summary>
        private async Task initializeViewControllers()
        {
            await createViewController(VideoViewController.VideoViewControllerTag);
            await createViewController(WebViewController.WebViewControllerTag);
            await createViewController(WidgetViewController.WidgetViewControllerTag);

            initialized.SetResult(true);
        }

        /// <summary>
        /// Handles ActiveStateChanged from every controller. Activation of the initial controller
        /// starts statistics playback and, for the first time per ad, raises OnStartEnd(false). The
        /// video controller going inactive records its length and the position reached. The web
        /// controller becoming active reports the "postroll_view" event. The method always returns
        /// true.
        /// </summary>
        public async Task<bool> adViewController_StateChanged(object sender, ActiveState e)
        {
            AdViewController controller = (AdViewController)sender;

            if (controller != null)
            {
                if (controller.Tag() == initControllerTag && e.IsActive() == true)
                {
                    await adStatistics.StartPlay();

                    if (AdPlayFirstTime)
                    {
                        AdPlayFirstTime = false;

                        if (OnStartEnd != null)
                        {
                            OnStartEnd(this, new StartEndEvent(false));
                        }
                    }
                }

                if (controller.Tag() == VideoViewController.VideoViewControllerTag)
                {
                    VideoViewController vc = controller as VideoViewController;
                    if (e.IsActive() == false)
                    {
                        adStatistics.SetAdDuration(vc.VideoLength);
                        await adStatistics.EndPlay(vc.PlayPosition);
                    }
                }
                else
                {
                    if (controller.Tag() == WebViewController.WebViewControllerTag && e.IsActive() == true)
                    {
                        await tpatAsync("postroll_view");
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Waits for controller creation, then runs the load on the UI thread. A null timeout
        /// becomes 30 seconds; the result comes from doLoadAdAsync.
        /// </summary>
        public async Task<bool> LoadAdAsync(AdBundle ad, AdSession session, TimeSpan ?timeout = default(TimeSpan?))
        {
            bool result = false;

            await initialized.Task;
            result = true;

            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                result = await doLoadAdAsync(ad, session, timeout ?? TimeSpan.FromSeconds(30));
            });

            return result;
        }

        /// <summary>
        /// Returns false for a null ad or a timeout of zero or less. The widget loads first. With a
        /// video part, the video is tried; on failure the web part becomes the start. Without a
        /// video part, only the web part is loaded. Example: video fails and web succeeds gives
        /// true with initControllerTag set to web. With neither part present, the result is the
        /// widget's load result and initControllerTag keeps its previous value.
        /// </summary>
        private async Task<bool> doLoadAdAsync(AdBundle ad, AdSession session, TimeSpan timeout)
        {
            if (ad == null || timeout.TotalMilliseconds <= 0)
            {
                return false;
            }

            Log.Trace("Starting loading Ad {0}", ad.Id);

            setAd(ad);

            // Each load gets new statistics tied to this ad and session, replacing those of any
            // earlier ad.
            adStatistics = new AdStatistics(ad, ns);
            adStatistics.SetSession(session);
            adStatistics.SetAdType(ad.AdType);

            bool resultcontroller = await loadViewController(WidgetViewController.WidgetViewControllerTag, timeout);

            if (ad.IsVideoPartExist())
            {
                resultcontroller = await loadViewController(VideoViewController.VideoViewControllerTag, timeout);
                if (resultcontroller)
                {
                    // This web load is started without awaiting, so the method returns after the
                    // video loads. The web entry in viewControllerState is updated when the load
                    // completes, and stopVideoOrEndAd and reportVideoPlayFinished read that entry
                    // later.
                    loadViewController(WebViewController.WebViewControllerTag, timeout);
                    this.initControllerTag = VideoViewController.VideoViewControllerTag;
                }
                else
                {
                    resultcontroller = await loadViewController(WebViewController.WebViewControllerTag, timeout);
                    this.initControllerTag = WebViewController.WebViewControllerTag;
                }
            }
            else
            {
                if (ad.IsWebPartExist())
                {
                    resultcontroller = await loadViewController(WebViewController.WebViewControllerTag, timeout);
                    this.initControllerTag = WebViewController.WebViewControllerTag;
                }
            }

            return resultcontroller;
        }

        /// <summary>
        /// Rebuilds the controller first when it reports it needs a reload. It then loads currentAd
        /// and records the outcome in viewControllerState, which gates later activation.
        /// </summary>
        private async Task<bool> loadViewController(string viewControllerTag, TimeSpan timeout)
        {
            if (viewControllers[viewControllerTag].IsNeedReload())
            {
                await removeViewController(viewControllerTag);
                await createViewController(viewControllerTag);
            }

            bool result = await viewControllers[viewControllerTag].Load(currentAd, timeout);

            viewControllerState[viewControllerTag] = result;

            return viewControllerState[viewControllerTag];
        }


        /// <summary>
        /// On the UI thread, removes the view from the grid, unsubscribes, disposes the controller
        /// and sets its entry to null. The key is kept so later lookups do not throw.
        /// </summary>
        private async Task removeViewController(string tag)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                AdViewController vc = viewControllers[tag];
                rootGrid.Children.Remove(vc.GetView());
                vc.ActiveStateChanged -= this.adViewController_StateChanged;
                vc.Dispose();
                viewControllers[tag] = null;
            });
        }

        /// <summary>
        /// Only the widget, video and web tags produce a controller. The new controller starts with
        /// a false load state and its view is inserted at the front of the grid's children.
        /// </summary>
        private async Task createViewController(string tag)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                AdViewController vc = null;
                if (tag == WidgetViewController.WidgetViewControllerTag)
                {
                    vc = new WidgetViewController(adContext);
                }
                else
                if (tag == VideoViewController.VideoViewControllerTag)
                {
                    vc = new VideoViewController(adContext);
                }
                else
                if (tag == WebViewController.WebViewControllerTag)
                {
                    vc = new WebViewController(adContext);
                }

                viewControllers[tag] = vc;
                viewControllerState[tag] = false;

                vc.ActiveStateChanged += this.adViewController_StateChanged;

                rootGrid.Children.Insert(0, viewControllers[tag].GetView());

            });
        }

        /// <summary>
        /// Central switch between controllers; an empty tag ends the ad. It returns false without
        /// acting when the tag is already active or a non-empty tag has not loaded. Otherwise it
        /// deactivates the old controller, records the new tag, sets the widget mode, waits for the
        /// new controller's completion task and activates it. Example: video active and tag ""
        /// gives video.Deactive, isEnding true, the widget hidden and OnStartEnd(true).
        /// </summary>
        private async Task<bool> activeViewController(string tag)
        {
            Log.Trace("Active view with tag: {0}", tag);

            bool result = true;

            if (activeControllerTag != tag && (tag == string.Empty || viewControllerState[tag]))
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    //let's deactive current view if need
                    if (tag != activeControllerTag && activeControllerTag != string.Empty)
                    {
                        result &= await viewControllers[activeControllerTag].Deactive();
                    }

                    // Computed before activeControllerTag is overwritten, because afterwards the
                    // two tags are equal and an ending could no longer be detected.
                    bool isEnding = activeControllerTag != tag && tag == string.Empty;

                    //set the new active view controller
                    activeControllerTag = tag;
                    // An empty tag puts a non-MRAID widget into end-card mode.
                    setWidgetControllerMode(tag, currentAd.AdType);

                    // And then show the new one
                    if (activeControllerTag != string.Empty)
                    {
                        // A controller whose completion task yields false is never activated, and
                        // the ad ends below.
                        result &= await viewControllers[activeControllerTag].GetCompletionTask();

                        if (result == true)
                        {
                            result = await viewControllers[activeControllerTag].Active();
                        }
                    }

                    // The hide-and-end step runs only when OnStartEnd has a subscriber.
                    if ((!result || isEnding) && OnStartEnd != null)
                    {
                        //let's hide the widget overlay
                        await viewControllers[WidgetViewController.WidgetViewControllerTag].Deactive();
                        OnStartEnd(this, new StartEndEvent(true));

                        // Detaches the container from the mediator once the ad ends; setAd
                        // reattaches it for the next ad.
                        adContext.APIMediator.SDKInterface = null;
                    }
                });
            }
            else
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Both MRAID ad types put the widget into MRAID mode whatever the tag. Other ads get video
        /// mode for the video tag and end-card mode for anything else.
        /// </summary>
        private void setWidgetControllerMode(string tag, string adType)
        {
            WidgetViewController wvc = (viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController);
            if (adType == "third_party_mraid" || adType == "zenteza_mraid")
            {
                wvc.setMraidMode();
            }
            else
            {
                if (tag == VideoViewController.VideoViewControllerTag)
                {
                    wvc.setVideoMode();
                }
                else
                {
                    wvc.setEndCardMode();
                }
            }
        }

        /// <summary>
        /// Shows the widget overlay, then the initial controller. If no ad loaded a start
        /// controller, initControllerTag and activeControllerTag are both empty and the result is
        /// false.
        /// </summary>
        public async Task<bool> PlayAd()
        {
            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                await this.activateWidget();
            });

            return await activeViewController(initControllerTag);
        }

        /// <summary>
        /// Acts only when the ad changes: it re-arms the first-play flag, reattaches the SDK
        /// interface and parses the CTA URLs from the ad's request JSON. Non-MRAID ads get the
        /// configured forced orientation through the mediator's interface, which is this container,
        /// so setOrientationPropertiesAsync runs here without being awaited.
        /// </summary>
        private void setAd(AdBundle ad)
        {
            if (currentAd != ad)
            {
                AdPlayFirstTime = true;
                // The end of a previous ad detached this container from the mediator; a new ad
                // attaches it again.
                adContext.APIMediator.SDKInterface = this;

                currentAd = ad;
                IsStreaming = ad.IsVideoPartStreaming();

                if (ad == null)
                {
                    this.ctaURL = null;
                    this.ctaURLResolved = null;

                    return;
                }
                JsonObject jsonAdObj = JsonValue.Parse(currentAd.RequestAd).GetObject();
                string temp = null;
                // A new ad without CTA fields keeps none of the previous ad's URLs.
                this.ctaURL = null;
                this.ctaURLResolved = null;

                if (MiscUtils.TryGetNamedValue<string>(jsonAdObj, "callToActionUrl", out temp) == true)
                {
                    System.Uri.TryCreate(temp, UriKind.Absolute, out this.ctaURL);
                }

                if (MiscUtils.TryGetNamedValue<string>(jsonAdObj, "callToActionDest", out temp) == true)
                {
                    System.Uri.TryCreate(temp, UriKind.Absolute, out this.ctaURLResolved);
                }

                temp = null;

                if (!currentAd.IsMraidAd())
                {
                    OrientationProperties op = new OrientationProperties();
                    op.forceOrientation = adContext.AdConfig.Orientation;

                    adContext.APIMediator.SDKInterface.setOrientationPropertiesAsync(op);
                }
            }
        }

        /// <summary>
        /// Marks the request handled so the system does not navigate away; this is an async void
        /// event handler.
        /// </summary>
        private async void Uwp_BackPressed(object sender, BackRequestedEventArgs e)
        {
            e.Handled = true;

            await processBackPressed();
        }

        /// <summary>
        /// Ignored while a resume reload is pending. It uses the try-or-give-up guard on
        /// closeMutex, not the waiting guard used by close and resume.
        /// </summary>
        private async Task processBackPressed()
        {
            if (!resuming)
            {
                await MiscUtils.TryExclusiveTaskExecutionOrGiveUp<bool>(closeMutex, closeWithBack);
            }
        }

        /// <summary>
        /// Only failures of this container's CTA group are logged; other results are ignored.
        /// </summary>
        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            if (e.Group == this.nsCTA && e.Result == NetworkResultStatus.ERROR)
            {
                Log.Warn("Request fails: " + e.Group + " - " + (e.Data != null ? e.Data.ToString() : string.Empty));
            }
        }

        public async Task<bool> actionAsync(ClickEvent.Action action)
        {
            Log.Trace("button click handled: " + action.ToString());

            bool result = true;

            if (action == ClickEvent.Action.CTA || action == ClickEvent.Action.Download)
            {
                System.Uri leavingCallback = ctaURLResolved ?? ctaURL;

                // True when no resolved destination exists, because the fallback then is ctaURL
                // itself; in that case no separate CTA request is sent.
                bool leavingByClickout = leavingCallback == ctaURL;

                string productid;
                if (MiscUtils.GetWindowsProductID(ns, leavingCallback, out productid))
                {
                    leavingCallback = new System.Uri(@"ms-windows-store://pdp/?ProductId=" + productid);
                }

                if (leavingCallback != null)
                {
                    Task.Run(async () =>
                    {
                        await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                        {
                            try
                            {
                                await Launcher.LaunchUriAsync(leavingCallback);

                            }
                            catch (Exception e)
                            {
                                Log.Error("Meet Error when open URI : {0}", e.ToString());
                            }
                        });
                    });

                    // The original ctaURL is requested in the background only when it is http or
                    // https and a different destination was opened.
                    if (ctaURL != null && !leavingByClickout && (ctaURL.Scheme == "http" || ctaURL.Scheme == "https"))
                    {
                        Task.Run(() =>
                        {
                            return sendCtaRequest();
                        });
                    }
                }
            }
            else
            {
                if (action == ClickEvent.Action.Replay)
                {
                    await activeViewController(VideoViewController.VideoViewControllerTag);
                }
                else
                {
                    if (action == ClickEvent.Action.Mute)
                    {
                        InstanceManager.Environment[ns].DeviceInfo.Volume = 0;
                        adContext.AdConfig.SoundEnabled = false;
                        if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                        {
                            (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).Muted = true;
                        }
                    }
                    else if (action == ClickEvent.Action.UnMute)
                    {
                        InstanceManager.Environment[ns].DeviceInfo.Volume = 1;
                        adContext.AdConfig.SoundEnabled = true;
                        if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                        {
                            (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).Muted = false;
                        }
                    }
                }
            }

            await adStatistics.ReportAction(action);

            return result;
        }

        /// <summary>
        /// From the video, it moves to the web end card if that loaded, and otherwise ends. From
        /// any other state, it ends.
        /// </summary>
        private async Task stopVideoOrEndAd()
        {
            string viewtag = string.Empty;
            if (activeControllerTag == VideoViewController.VideoViewControllerTag)
            {
                viewtag = viewControllerState[WebViewController.WebViewControllerTag] == true ? WebViewController.WebViewControllerTag : string.Empty;
            }

            await activeViewController(viewtag);
        }

        /// <summary>
        /// Runs under closeMutex. forceClose ends the ad at once; otherwise a playing video gives
        /// way to the end card first. The method always returns true.
        /// </summary>
        public async Task<bool> closeAsync(bool forceClose)
        {
            await MiscUtils.ExclusiveTaskExecutionGuard<bool>(closeMutex, async () =>
            {
                if (forceClose)
                {
                    await activeViewController(string.Empty);
                }
                else
                {
                    await stopVideoOrEndAd();
                }

                return true;
            });

            return true;
        }

        /// <summary>
        /// Reports the error when statistics exist (an ad was loaded), then ends playback.
        /// </summary>
        public async Task<bool> errorAsync(string errorMessage)
        {
            Log.Error("Receive MRAID Error Message: {0}", errorMessage);

            if (adStatistics != null)
            {
                await adStatistics.ReportError(errorMessage);
            }

            await activeViewController(string.Empty);

            return true;
        }

        /// <summary>
        /// A relative or malformed url makes the Uri constructor throw before anything is launched.
        /// </summary>
        public async Task<bool> openAsync(string url)
        {
                // The URL arrives unescaped by the command; a store product link is rewritten to
                // the store's product page.
                System.Uri openUri = new System.Uri(url);
                string pid;
                if (MiscUtils.GetWindowsProductID(ns, openUri, out pid))
                {
                    openUri = new System.Uri("ms-windows-store://pdp/?ProductId=" + pid);
                }

                return await doOpenUriAsync(openUri, Log);
        }

        /// <summary>
        /// A null url falls back to a fixed default privacy page.
        /// </summary>
        public async Task<bool> openPrivacyAsync(string url)
        {
            if (url == null)
            {
                url = @"https://www.adprovider.example/privacy/";
            }
            return await doOpenUriAsync(new System.Uri(url), Log);
        }

        /// <summary>
        /// Accepts only absolute URIs with the http, https or ms-windows-store scheme, compared
        /// case-insensitively; for example, a tel: URI returns false.
        /// </summary>
        private static bool isLaunchableUri(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return false;
            }

            string scheme = uri.Scheme;
            return string.Equals(scheme, "http", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scheme, "https", StringComparison.OrdinalIgnoreCase)
                || string.Equals(scheme, "ms-windows-store", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true even when the scheme is rejected or the launch throws. Both cases are only
        /// logged, so callers cannot tell a failed open from a successful one.
        /// </summary>
        static async Task<bool> doOpenUriAsync(Uri openUri, IDiagnosticLog log)
        {
            if (!isLaunchableUri(openUri))
            {
                log.Error("Meet Error when open URI : unsupported scheme {0}", openUri != null && openUri.IsAbsoluteUri ? openUri.Scheme : string.Empty);
                return true;
            }

            await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                try
                {
                    await Launcher.LaunchUriAsync(openUri);
                }
                catch (Exception e)
                {
                    log.Error("Meet Error when open URI : {0}", e.ToString());
                }
            });

            return true;
        }

        /// <summary>
        /// Reported with an empty value and a final argument of true, unlike actionWithValue.
        /// </summary>
        public async Task<bool> userInteraction(string actionString)
        {
            return await adStatistics.ReportUserInteraction(actionString, string.Empty, true);
        }

        /// <summary>
        /// Same report as userInteraction but carrying the value, with a final argument of false.
        /// </summary>
        public async Task<bool> actionWithValue(string actionString, string valueString)
        {
            return await adStatistics.ReportUserInteraction(actionString, valueString, false);
        }

        /// <summary>
        /// Forwards the named event to statistics; adViewController_StateChanged uses it for
        /// "postroll_view".
        /// </summary>
        public async Task<bool> tpatAsync(string name)
        {
            return await adStatistics.ReportTPAT(name);
        }

        /// <summary>
        /// "invisible" and "gone" hide the widget's close button; any other value, including
        /// unknown ones, shows it. The controller is looked up before the UI-thread dispatch.
        /// </summary>
        public async Task<bool> useCustomCloseAsync(string value)
        {
            WidgetViewController wvc = ((WidgetViewController)viewControllers[WidgetViewController.WidgetViewControllerTag]);
            await MiscUtils.ExecuteActionInUIThreadAsync(() => 
            {
                switch (value)
                {
                    case "invisible":
                    case "gone":
                        wvc.ChangeCloseButtonStatus(false);
                        break;
                    case "visible":
                    default:
                        wvc.ChangeCloseButtonStatus(true);
                        break;
                }
            });


            return true;
        }

        /// <summary>
        /// "true" hides the widget's privacy button; every other value shows it.
        /// </summary>
        public async Task<bool> useCustomPrivacyAsync(string value)
        {
            WidgetViewController wvc = ((WidgetViewController)viewControllers[WidgetViewController.WidgetViewControllerTag]);
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                switch (value)
                {
                    case "true":
                        wvc.ChangePrivacyButtonStatus(false);
                        break;

                    case "false":
                    case "undefined":
                    default:
                        wvc.ChangePrivacyButtonStatus(true);
                        break;
                }
            });

            return true;
        }

        /// <summary>
        /// For MRAID ads, the JavaScript side is told first and a false answer stops the
        /// transition. Otherwise playback moves to the web end card if it loaded, and ends if it
        /// did not.
        /// </summary>
        public async Task<bool> reportVideoPlayFinished()
        {
            bool result = true;
            Log.Info("Get video play finished event.");

            if (currentAd.IsMraidAd())
            {
                result = await adContext.APIMediator.JSInterface.fireVideoCompleteEvent();
            }

            if (result)
            {
                await MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
                {
                    result = await this.activeViewController(viewControllerState[WebViewController.WebViewControllerTag] ? WebViewController.WebViewControllerTag : string.Empty);
                });
            }

            return result;
        }

        /// <summary>
        /// Stores the position and passes it to the widget on the UI thread; the null check covers
        /// a removed widget entry.
        /// </summary>
        public async Task<bool> reportVideoPlayProgress(double progress)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() => 
            {
                videoPlayedSeconds = progress;

                WidgetViewController wvc = viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController;
                if (wvc != null)
                {
                    wvc.UpdateVideoProgress(progress);
                }
            });

            return true;
        }

        /// <summary>
        /// Does nothing while no controller is active. Any action other than None is processed
        /// first through actionAsync; the active controller's RequestClose then handles the close.
        /// </summary>
        public async Task<bool> RequestCloseWithAction(ClickEvent.Action action)
        {
            if (this.activeControllerTag != string.Empty)
            {
                if (action != ClickEvent.Action.None)
                {
                    await actionAsync(action);
                }
                await this.viewControllers[this.activeControllerTag].RequestClose();
            }

            return true;
        }

        /// <summary>
        /// Portrait locks to portrait, Landscape allows both landscape orientations, and AutoRotate
        /// clears the preference; other values leave it unchanged.
        /// </summary>
        public async Task<bool> setOrientationPropertiesAsync(OrientationProperties properties)
        {
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                switch (properties.forceOrientation)
                {
                    case OrientationMode.Portrait:
                        DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Portrait;
                        break;
                    case OrientationMode.Landscape:
                        DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Landscape | Windows.Graphics.Display.DisplayOrientations.LandscapeFlipped;
                        break;
                    case OrientationMode.AutoRotate:
                        DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.None;
                        break;
                    default:
                        break;
                }
            });

            return true;
        }

        /// <summary>
        /// Reads the widget's close state on the UI thread and returns it after the dispatch
        /// completes.
        /// </summary>
        public async Task<bool> isCloseBtnEnabledInWidgetView()
        {
            bool isCloseEnabled = false;
            await MiscUtils.ExecuteActionInUIThreadAsync(() =>
            {
                WidgetViewController wvc = (viewControllers[WidgetViewController.WidgetViewControllerTag] as WidgetViewController);
                isCloseEnabled = wvc.isCloseEnabled();
            });

            return isCloseEnabled;
        }

        /// <summary>
        /// Keys go to video handling while the video is active, and to end-card handling at all
        /// other times, including when nothing is active.
        /// </summary>
        private void Handle_KeyInput(object sender, KeyInputEvent e)
        {
            if (activeControllerTag == VideoViewController.VideoViewControllerTag)
            {
                handleVideoKeyinput(e.Key);
            }
            else
            {
                handleEndcardKeyinput(e.Key);
            }
        }

        /// <summary>
        /// Back starts the close path without awaiting it; every other key is forwarded to the web
        /// controller.
        /// </summary>
        private void handleEndcardKeyinput(int key)
        {
            if (key == KeyInputEvent.BACK)
            {
                processBackPressed();
            }
            else
            {
                (viewControllers[WebViewController.WebViewControllerTag] as WebViewController).HandleKeyEvent(key);
            }
        }

        /// <summary>
        /// An open dialog gets every key first. Otherwise back starts closing and any other key
        /// acts like a tap on the page.
        /// </summary>
        private void handleVideoKeyinput(int key)
        {
            if (!handleKeyForDialog(key))
            {
                if (key == KeyInputEvent.BACK)
                {
                    processBackPressed();
                }
                else
                {
                    clickToShowCTA();
                }
            }
        }

        /// <summary>
        /// While a dialog source is set, every key is consumed: back sets DialogResult to 1, enter
        /// sets it to 2, and either cancels the source. Other keys are swallowed without a result.
        /// </summary>
        private bool handleKeyForDialog(int key)
        {
            if (this.CancelDialogSource != null)
            {
                if (key == KeyInputEvent.BACK)
                {
                    this.DialogResult = 1;
                    this.CancelDialogSource.Cancel();
                }
                else if (key == KeyInputEvent.ENTER)
                {
                    this.DialogResult = 2;
                    this.CancelDialogSource.Cancel();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Marks the view as completed in statistics; it always returns true.
        /// </summary>
        public async Task<bool> mraidSuccessfulView()
        {
            await adStatistics.MarkAdViewCompleted();

            return true;
        }

        /// <summary>
        /// A null or empty url leaves everything unchanged and returns true. Otherwise the URL
        /// replaces the ad's video part, the video controller reloads with a 5-second timeout and
        /// is activated only if the load succeeded.
        /// </summary>
        public async Task<bool> playVideoAsync(string url, string captionUrl)
        {
            bool result = true;

            if (url != null && url != string.Empty)
            {
                currentAd.PartsReady["video"] = url;

                result = await loadViewController(VideoViewController.VideoViewControllerTag, TimeSpan.FromSeconds(5));
                if (result)
                {
                    result = await activeViewController(VideoViewController.VideoViewControllerTag);
                }
            }

            return result;
        }

        /// <summary>
        /// The finally block clears resuming even if the reload throws, so back presses are
        /// accepted again afterwards.
        /// </summary>
        private async Task<bool> reloadAfterResume()
        {
            try
            {
                if (activeControllerTag == VideoViewController.VideoViewControllerTag)
                {
                    await (viewControllers[VideoViewController.VideoViewControllerTag] as VideoViewController).ReloadMediaElement();
                }
            }
            finally
            {
                resuming = false;
            }
            return true;
        }

        /// <summary>
        /// Activates the widget overlay; PlayAd calls this before showing the initial controller.
        /// </summary>
        private async Task activateWidget()
        {
            await viewControllers[WidgetViewController.WidgetViewControllerTag].Active();
        }

        /// <summary>
        /// Runs under closeMutex from processBackPressed: it processes the Back action, then asks
        /// the active controller to close.
        /// </summary>
        private async Task<bool> closeWithBack()
        {
            await RequestCloseWithAction(ClickEvent.Action.Back);

            return true;
        }

        /// <summary>
        /// Builds a request with the platform user agent for ctaURL, with 5 retries and the nsCTA
        /// group, so a failure is logged by NetManager_RequestComplete.
        /// </summary>
        private async Task sendCtaRequest()
        {
            IEnvironment env = InstanceManager.Environment[ns];
            NetworkRequest request = env.SetPlatformUserAgent(env.NetworkRequest);
            request.Url = ctaURL.ToString();
            request.RetryCount = 5;
            request.Group = nsCTA;

            await netManager.AddRequestAsync(request);
        }

        /// <summary>
        /// Iterates over a snapshot of the keys, so the assignments removeViewController makes into
        /// the dictionary do not affect the loop.
        /// </summary>
        private async Task removeAdViewsAndWidgetTask()
        {
            foreach (string key in viewControllers.Keys.ToList<string>())
            {
                await removeViewController(key);
            }
         }

        private enum PlayState
        {
            Inited = 0,
            VideoLoaded = 1,
            VideoPlaying = 2,
            PostBundleLoaded = 3,
            ShowPostBundle = 4,
            Ended = 5,
        }
    }
}
