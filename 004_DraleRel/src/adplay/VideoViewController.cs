/*
 * Plays a video ad in a Page whose Grid holds a MediaElement beneath a thin progress bar. Load
 * stores the video URL, sets the media source and waits on the `ready` task. Media_MediaOpened
 * completes that task with true, while a timeout or a media failure completes it with false.
 * activeView then seeks, starts a 200 ms DispatcherTimer and plays. Each tick samples the
 * position, reports progress and reports each percentage checkpoint once per activation. The
 * private State field gates Pause, ContinuePlay and activation, MediaElement events move it
 * forward, and SaveSuspendingState with ReloadMediaElement reopen the video from a stored
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.Storage;
using Windows.ApplicationModel;

namespace DraleRel.adplay
{
    /// <summary>
    /// One instance loads one video only: loadInternal refuses any State other than Inited, so each
    /// ad needs a new controller.
    /// </summary>
    internal class VideoViewController : AdViewController
    {
        public static string VideoViewControllerTag = "VideoViewController";

        /// <summary>
        /// A checkpoint is reported when the played percentage is less than 2 points away from it.
        /// For example, a tick at 24.3% reports 25 because |25 - 24.3| = 0.7. A 30 s video advances
        /// about 0.67% per 200 ms tick, so a tick normally lands inside that window.
        /// </summary>
        private static double VideoProgressReportThreshold = 2;
        private static TimeSpan DefaultTimeSpan = TimeSpan.Zero;

        private MediaElement media = null;
        private ProgressBar progress = null;
        /// <summary>
        /// Maps a percentage to whether it has already been reported. Keys come from
        /// initCheckPoints or setCheckPoints.
        /// </summary>
        private Dictionary<int, bool> checkPoints;
        private Grid videoRootView = null;
        private Windows.UI.Xaml.Controls.Page page = null;

        private IDiagnosticLog Log = null;

        private DispatcherTimer updatePositionTimer;
        /// <summary>
        /// Set from the ad in Load, and chooses how setMediaSource opens the video.
        /// </summary>
        private bool IsStreaming;
        /// <summary>
        /// Set by pauseByUser and cleared by continueByUser and deactiveView. While it is set,
        /// ContinuePlay does nothing and activeInternal starts in Paused instead of playing.
        /// </summary>
        private bool isPausedByUser;

        /// <summary>
        /// Stays zero until media first reaches Playing from StartingPlay, which is when
        /// Media_CurrentStateChanged records it.
        /// </summary>
        public TimeSpan VideoLength { get; private set; } = TimeSpan.FromMilliseconds(0);
        /// <summary>
        /// The last value sampled by the timer tick, so it can lag the live position by up to one
        /// 200 ms interval.
        /// </summary>
        internal TimeSpan PlayPosition { get { return position; } }

        private enum VideoState
        {
            Inited,     // initial state when controller is constructed
            Loading,    // between enter Load() and load complete.
            LoadComplete,   // between load complete and start play.
            StartingPlay,   // between start and playing
            Playing,        // normal play
            Ended,
            Error,
            Paused,         // paused by os event or user.
        }
        /// <summary>
        /// Moves Inited → Loading (loadInternal) → LoadComplete (MediaOpened) → StartingPlay
        /// (activeInternal) → Playing (CurrentStateChanged). From there it moves to Paused, Ended
        /// or Error.
        /// </summary>
        private VideoState State;

        /// <summary>
        /// The first result set decides what Load returns. Timeout and failure paths use
        /// TrySetResult, so once a result exists they change nothing.
        /// </summary>
        private TaskCompletionSource<bool> ready;
        private string videoURL;
        private TimeSpan timeout;

        /// <summary>
        /// Written on every tick from media.Position, whatever the State.
        /// </summary>
        private TimeSpan position;


        /// <summary>
        /// Only one close dialog runs at a time. Calls made while `stopping` is set return at once,
        /// and the flag clears after the dialog finishes or on suspend.
        /// </summary>
        private async Task tryStopPlaybackOnce()
        {
            if (stopping) return;
            stopping = true;
            await tryStopPlayback();
            stopping = false;

        }

        /// <summary>
        /// The MediaElement is not added here. initMediaElement later inserts it at index 0 so the
        /// progress bar stays above it.
        /// </summary>
        private void constructPage()
        {
            videoRootView = new Grid()
            {
                Name = "videoRootView",
            };

            progress = new ProgressBar
            {
                Name = "Progress",
                Visibility = Visibility.Visible,
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 2,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 120, 215)),
            };
            // SetZIndex with a bigger value to make sure progress bar on top of mediaelement.
            Canvas.SetZIndex(progress, 3);
            videoRootView.Children.Add(progress);
        }

        /// <summary>
        /// Order matters: initMediaElement inserts into videoRootView and checks
        /// updatePositionTimer, so both must exist first. The page starts collapsed until show is
        /// called.
        /// </summary>
        public VideoViewController(AdContext adContext) : base(adContext)
        {
            Log = InstanceManager.Environment[adContext.Namespace].GetLogger<VideoViewController>();
            page = new Windows.UI.Xaml.Controls.Page();
            constructPage();
            page.Content = videoRootView;

            // add update timer.
            updatePositionTimer = new DispatcherTimer();
            updatePositionTimer.Interval = TimeSpan.FromMilliseconds(200);
            updatePositionTimer.Tick += UpdatePositionTimer_Tick;

            // On suspend only the `stopping` flag is cleared, so after resuming a close request
            // can open the dialog again.
            InstanceManager.Environment[adContext.Namespace].Suspending += VideoViewControllerSuspending;

            ready = new TaskCompletionSource<bool>();
            initCheckPoints();
            initMediaElement();
            hide();
        }

        private void VideoViewControllerSuspending(object sender, SuspendingEventArgs e)
        {
            stopping = false;
        }

        /// <summary>
        /// Example: at 15 s of a 60 s video, the percentage is 25, so the 25 checkpoint is reported
        /// once and marked true.
        /// </summary>
        private void UpdatePositionTimer_Tick(object sender, object e)
        {
            position = media.Position;
            if (State == VideoState.Playing)
            {
                // Without an SDK interface the tick skips reporting and also leaves the progress
                // bar unchanged.
                if (getSdkInterface() == null) return;

                double percentage = position.TotalSeconds / media.NaturalDuration.TimeSpan.TotalSeconds * 100;
                // Keys are copied to a list so the loop can change values in the dictionary while
                // iterating.
                foreach (int point in checkPoints.Keys.ToList())
                {
                    if (checkPoints[point] == false && Math.Abs(point - percentage) < VideoProgressReportThreshold)
                    {
                        checkPoints[point] = true;
                        getSdkInterface().tpatAsync(String.Format("play_percentage_{0}", point));
                    }
                }
                getSdkInterface().reportVideoPlayProgress(position.TotalSeconds);
                double value = position.TotalMilliseconds;
                // Maximum is 0 when the duration was unknown at activation, so the bar then stays
                // at 0.
                if (progress.Maximum >= value)
                    progress.Value = value;
            }
        }

        /// <summary>
        /// Local settings key holding the saved position in seconds.
        /// </summary>
        const string VIDEO_POSITION = "videoPlayed";
        /// <summary>
        /// Picks the start position, then reopens the video through the UI-thread helper. It
        /// returns true whether or not a reopen actually started.
        /// </summary>
        public async Task<bool> ReloadMediaElement()
        {
            Log.Trace("ReloadMediaElement: resuming video playing!");
            var settings = ApplicationData.Current.LocalSettings;
            // With no saved position the last sampled one is used. The entry is removed right
            // after reading, so each saved position is used once.
            object saved;
            // Example: a saved value of 12.5 reopens the video and seeks to 12.5 s.
            double startPos = settings.Values.TryGetValue(VIDEO_POSITION, out saved) ? Double.Parse(saved.ToString()) : position.TotalSeconds;
            settings.Values.Remove(VIDEO_POSITION);

            await DraleRel.utils.MiscUtils.ExecuteTaskInUIThreadAsync(async () =>
            {
                // `restoring` stays true until Media_CurrentStateChanged sees Playing while in
                // StartingPlay, so calls arriving before then do nothing.
                if (restoring) return;
                restoring = true;
                await ReloadMediaElementInternal(startPos);
            });
            return true;
        }

        private bool restoring = false;
        private double restorePosition;
        /// <summary>
        /// restorePosition is read later by Media_MediaOpened. setMediaSource still honours
        /// IsStreaming, so a streamed video gets its Uri set again.
        /// </summary>
        public async Task<bool> ReloadMediaElementInternal(double startPos)
        {

            // Source is null for a video opened from a stream, so the video's URL is opened again;
            // Media_MediaOpened then plays it from startPos.
            restorePosition = startPos;
            System.Uri path = new Uri(videoURL);
            await setMediaSource(path);

            return true;
        }

        /// <summary>
        /// Stores the last sampled position, which may trail real playback by up to one tick.
        /// </summary>
        public void SaveSuspendingState()
        {
            Log.Trace("SaveSuspendingState: save video position");
            // save playback position
            var settings = ApplicationData.Current.LocalSettings;
            settings.Values[VIDEO_POSITION] = this.position.TotalSeconds;
        }

        /// <summary>
        /// Stops the timer before creating the element, because the tick reads `media`.
        /// </summary>
        private void initMediaElement()
        {
            // since MediaElement will be recreated, need to stop timer first.
            if (updatePositionTimer.IsEnabled)
            {
                updatePositionTimer.Stop();
            }

            media = new MediaElement()
            {
                Name = "media",
            };
            Grid.SetRowSpan(media, 1);
            // will not playback until Play() is called in code after loaded.
            media.AutoPlay = false;

            // Starts muted; the last line then applies the AdConfig sound setting through Muted.
            media.IsMuted = true;

            media.MediaOpened += Media_MediaOpened;
            media.CurrentStateChanged += Media_CurrentStateChanged;
            media.MediaEnded += Media_MediaEnded;
            media.MediaFailed += Media_MediaFailed;

            // Index 0 puts the video first among the children, under the progress bar, which also
            // has ZIndex 3.
            videoRootView.Children.Insert(0, media);
            Muted = !getAdContext().AdConfig.SoundEnabled;
        }

        /// <summary>
        /// The same task Load awaits. It yields true only when the media opened before the timeout.
        /// </summary>
        public override Task<bool> GetCompletionTask()
        {
            return ready.Task;
        }

        /// <summary>
        /// True once any Load got past Inited, including loads that timed out or failed. A Load
        /// with a null URL or ad leaves State at Inited.
        /// </summary>
        public override bool IsNeedReload()
        {
            if (State == VideoState.Inited)
                return false;
            else
                return true;
        }

        protected override void show()
        {
            page.Visibility = Windows.UI.Xaml.Visibility.Visible;
        }

        protected override void hide()
        {
            page.Visibility = Windows.UI.Xaml.Visibility.Collapsed;
        }

        public override string Tag()
        {
            return VideoViewControllerTag;
        }

        public override UIElement GetView()
        {
            // adpage will get view even video is loading so it will not be blocked.
            return page;
        }

        /// <summary>
        /// A non-streaming Uri is treated as an application URI and opened as a file on the thread
        /// pool. SetSource then runs back on the calling thread. Exceptions from finding or opening
        /// the file propagate to the caller through the awaited Task.Run.
        /// </summary>
        private async Task setMediaSource(Uri path)
        {
            // if it's streaming video url(http url), we just set source, 
            // so it means we did not download in background.
            if (IsStreaming)
            {
                media.Source = path;
                return;
            }

            // if url is ms-appdata:///local path, we can load use async stream.
            Windows.Storage.Streams.IRandomAccessStream stream = null;
            string mimeType = "";
            await System.Threading.Tasks.Task.Run(async () =>
            {
                var file = await Windows.Storage.StorageFile.GetFileFromApplicationUriAsync(path);
                stream = await file.OpenReadAsync();
                mimeType = file.FileType;
            });
            media.SetSource(stream, mimeType);
        }
        /// <summary>
        /// Allowed from LoadComplete, or from Ended so the video can be replayed. Checkpoints are
        /// cleared and playback starts at 0.
        /// </summary>
        protected override bool activeView()
        {
            if(State != VideoState.LoadComplete && State != VideoState.Ended)
            {
                Log.Warn("activeView: wrong state: {0} url: {1}", State.ToString(), videoURL);
                return false;
            }
            resetCheckPoints();
            return activeInternal(0);
        }

        /// <summary>
        /// StartingPlay is set before Play so that Media_CurrentStateChanged can move to Playing
        /// once the element reports it. If the user had paused, it seeks and goes straight to
        /// Paused.
        /// </summary>
        private bool activeInternal(double startPos)
        {
            State = VideoState.StartingPlay;

            media.Position = TimeSpan.FromSeconds(startPos);
            progress.Maximum = media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan.TotalMilliseconds : 0;
            progress.Value = 0;

            updatePositionTimer.Start();
            if (isPausedByUser)
            {
                State = VideoState.Paused;
                media.Pause();
            }
            else
                media.Play();
            return true;
        }

        /// <summary>
        /// Clears the user pause so the next activation plays. stop leaves State at Ended, which
        /// activeView accepts.
        /// </summary>
        protected override bool deactiveView()
        {
            // we need exit in certain case, so lead to clear state here.
            isPausedByUser = false;
            stop();
            return true;
        }

        /// <summary>
        /// Task.WaitAny blocks a pool thread and returns 0 when `ready` finishes first. Example:
        /// with a 5 s timeout and the media opening at 2 s, it returns 0; if 5 s pass first it
        /// returns 1 and `ready` becomes false. State then stays Loading, and a later MediaOpened
        /// finds `ready` completed and does not set LoadComplete.
        /// </summary>
        private async Task<bool> loadInternal(TimeSpan timeout)
        {
            if (videoURL == null)
            {
                ready.SetResult(false);
                return await ready.Task;
            }

            if (State != VideoState.Inited)
            {
                Log.Warn("Don't reuse VideoViewControll, please create another one.");
                ready.TrySetResult(false);
                return false;
            }

            State = VideoState.Loading;
            await setMediaSource(new Uri(videoURL));
            bool failedTimeout = false;
            // let's wait with a timeout
            await Task.Run(() => {
                failedTimeout = Task.WaitAny(ready.Task, Task.Delay(timeout)) != 0;
                if (failedTimeout)
                {
                    ready.TrySetResult(false);
                }
            });
            return await ready.Task;
        }


        /// <summary>
        /// A null ad or a zero timeout returns false at once. A bundle without a "video" part
        /// leaves videoURL null, which loadInternal fails.
        /// </summary>
        public override async Task<bool> Load(AdBundle ad, TimeSpan timeout)
        {
            if (ad == null || timeout == TimeSpan.Zero)
            {
                Log.Warn("Load fail nop: ad null? {0}, timeout {1}!", ad == null, timeout.TotalSeconds);
                ready.SetResult(false);
                return await ready.Task;
            }

            this.videoURL = ad.PartsReady.ContainsKey("video") ? ad.PartsReady["video"] : null;
            IsStreaming = ad.IsVideoPartStreaming();
            this.timeout = timeout;
            return await loadInternal(timeout);
        }

        /// <summary>
        /// Passes straight through to the current MediaElement.
        /// </summary>
        public bool Muted
        {
            get
            {
                return media.IsMuted;
            }

            set
            {
                media.IsMuted = value;
            }
        }

        /// <summary>
        /// The flag is set even when Pause returns false, so a later activeInternal still starts
        /// paused.
        /// </summary>
        private bool pauseByUser()
        {
            Log.Trace("pauseByUser called!");
            // if user pause, os pause，user continue，os continue. will not playback.
            isPausedByUser = true;
            return Pause();
        }

        private bool continueByUser()
        {
            Log.Trace("continueByUser called!");
            isPausedByUser = false;
            return ContinuePlay();
        }


        // only can pause when in Playing state.
        public override bool Pause()
        {
            if (State != VideoState.Playing)
            {
                Log.Warn("Can't pause when status is {0}", State.ToString());
                return false;
            }
            State = VideoState.Paused;
            media.Pause();
            return true;
        }

        // user triggered PausePlay can only be continued by ContinuePlay.
        // OS Lifecycle pause can only be continued by ContinuePlay.
        public override bool ContinuePlay()
        {
            if (isPausedByUser)
            {
                Log.Warn("ContinuePlay: return nop since it is paused by user.");
                return false;
            }
            if (State != VideoState.Paused)
            {
                Log.Warn("ContinuePlay: return nop when state is {0}", State.ToString());
                return false;
            }
            State = VideoState.Playing;
            try
            {
                media.Play();
            }
            catch (Exception e)
            {
                Log.Error("ContinuePlay Error: {0}", e.ToString());
            }
            return true;
        }

        /// <summary>
        /// Error state makes activeView refuse the controller. If `ready` was already true, setting
        /// it false has no effect.
        /// </summary>
        private void Media_MediaFailed(object sender, Windows.UI.Xaml.ExceptionRoutedEventArgs e)
        {
            if (updatePositionTimer.IsEnabled)
            {
                updatePositionTimer.Stop();
            }
            if (media.Source != null)
            {
                Log.Warn("Media_MediaFailed: {0}, reason: {1}", media.Source.ToString(), e.ErrorMessage);
            }
            
            State = VideoState.Error;
            ready.TrySetResult(false);

            // notify Zenteza to unload and close adpage.
            // if file broken, then we should direct close without showing ErrorPage to user.
            getSdkInterface().closeAsync(false);
        }

        /// <summary>
        /// Reports the finish first, then stop moves State to Ended so activeView can replay.
        /// </summary>
        private void Media_MediaEnded(object sender, RoutedEventArgs e)
        {
            Log.Trace("Media_MediaEnded: finished!");
            getSdkInterface().reportVideoPlayFinished();
            stop();
        }

        /// <summary>
        /// Setting Ended before media.Stop keeps the resulting Stopped event from calling stop
        /// again, because Media_CurrentStateChanged only does so from Playing.
        /// </summary>
        public void stop()
        {
            State = VideoState.Ended;
            if (updatePositionTimer.IsEnabled)
            {
                updatePositionTimer.Stop();
            }
            media.Stop();
        }

        /// <summary>
        /// Stopped while Playing ends the video. Playing while StartingPlay confirms playback,
        /// records VideoLength and clears `restoring`.
        /// </summary>
        private void Media_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            Log.Trace("Media_CurrentStateChanged: to {0}", media.CurrentState.ToString());
            if (media.CurrentState == Windows.UI.Xaml.Media.MediaElementState.Stopped && State == VideoState.Playing)
            {
                stop();
            }
            else if (media.CurrentState == Windows.UI.Xaml.Media.MediaElementState.Playing && State == VideoState.StartingPlay)
            {
                if (restoring)
                {
                    restoring = false;
                }
                VideoLength = media.NaturalDuration.TimeSpan;
                if (State != VideoState.Playing)
                    State = VideoState.Playing;
            }
        }

        /// <summary>
        /// The timer starts here, so position sampling begins before activation, while the tick
        /// does nothing else until State is Playing.
        /// </summary>
        private void Media_MediaOpened(object sender, RoutedEventArgs e)
        {
            Log.Trace("Media_MediaOpened called!");

            // Runs only on the first open before a timeout. A later reopen by a restore does not
            // touch ready again; it plays the video from the saved position.
            if (!ready.Task.IsCompleted)
            {
                if (!updatePositionTimer.IsEnabled)
                {
                    updatePositionTimer.Start();
                }

                State = VideoState.LoadComplete;
                ready.TrySetResult(true);
            }
            else if (restoring)
            {
                activeInternal(restorePosition);
            }
        }



        /// <summary>
        /// With these keys, 100 is reported only if a tick samples above 98% before playback stops.
        /// </summary>
        private void initCheckPoints()
        {
            checkPoints = new Dictionary<int, bool>() {
                {0, false}, {25, false}, {50, false}, {75, false}, {100, false}
            };
        }
        /// <summary>
        /// Replaces all keys. Duplicate percentages collapse into one entry, and every entry starts
        /// unreported.
        /// </summary>
        public void setCheckPoints(List<int> percents)
        {
            checkPoints.Clear();
            foreach (var percent in percents)
            {
                checkPoints[percent] = false;
            }
        }

        /// <summary>
        /// Keeps the keys and marks each as unreported.
        /// </summary>
        private void resetCheckPoints()
        {
            foreach (int point in checkPoints.Keys.ToList())
            {
                checkPoints[point] = false;
            }
        }

        /// <summary>
        /// Returns the same page as GetView.
        /// </summary>
        public FrameworkElement getView()
        {
            return page;
        }

        /***
         * backbutton enqueue close process. 
         * popup closealert for video ad only onece.
         */
        private DateTime lastBackTime;
        /// <summary>
        /// Requests within 400 ms of the previous one are dropped. The dialog is offered only when
        /// the config allows it or the widget reports its close button enabled. Every path returns
        /// true.
        /// </summary>
        public async override Task<bool> RequestClose()
        {
            if( DateTime.Now - lastBackTime < TimeSpan.FromMilliseconds(400) )
            {
                Log.Debug("Discard too near close request");
                return true;
            }
            lastBackTime = DateTime.Now;
            if ( getAdContext().AdConfig.BackButtonImmediatelyEnabled || await getSdkInterface().isCloseBtnEnabledInWidgetView())
            {
                await DraleRel.utils.MiscUtils.ExecuteTaskInUIThreadAsync(tryStopPlaybackOnce);
            }
            return true;
        }

        /// <summary>
        /// Yes stops playback and closes with true. No changes nothing, so playback keeps its
        /// current state. Any exception, including one from ShowAsync, is logged.
        /// </summary>
        private async Task tryStopPlayback()
        {
            try
            {
                // show dialog
                ContentDialog closeDialog = new ContentDialog()
                {
                    Title = "Close Ad",
                    Content = "Are you sure you want to close this ad and lose your reward?",
                    PrimaryButtonText = "Yes",
                    SecondaryButtonText = "No",
                    // set min size to ensure is is not too small.
                    MinHeight = 320,
                    MinWidth = 320,
                };

                // Below 640 px of height a top margin positions the dialog. Example: height 500
                // gives 500 / 2 - 160 = 90. From 640 up the margin returns to 0.
                SizeChangedEventHandler updateSize = (s, arg) =>
                {
                    if (videoRootView.ActualHeight < 640)
                    {
                        closeDialog.Margin = new Thickness(0.0, videoRootView.ActualHeight / 2 - closeDialog.MinHeight / 2, 0, 0);
                    }
                    else if (closeDialog.Margin.Top > 0)
                    {
                        closeDialog.Margin = new Thickness(0, 0, 0, 0);
                    }
                };
                // Caps the height at the 320 minimum, lifts the width cap and applies the margin
                // once before any resize.
                closeDialog.Loaded += (s, arg) => {
                    closeDialog.MaxHeight = closeDialog.MinHeight;
                    closeDialog.MaxWidth = double.PositiveInfinity;
                    updateSize(null, null);
                }; 
                videoRootView.SizeChanged += updateSize;


                ContentDialogResult result;
                try
                {
                    result = await closeDialog.ShowAsync();
                }
                finally
                {
                    // Detached whether or not the dialog could be shown.
                    videoRootView.SizeChanged -= updateSize;
                }
                if (result == ContentDialogResult.Primary)
                {
                    State = VideoState.Ended;
                    stop();
                    getSdkInterface().closeAsync(true);
                }
                else
                {
                    Log.Trace("Continue video playback after choosing 'continue'");
                }
            }
            catch (Exception e)
            {
                Log.Warn("tryStopPlayback error: {0}", e.ToString());
            }
        }

        bool stopping = false;

        // helper method for get task with cancellation ability.
        private static async Task<T> WithCancellation<T>(Task<T> task, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();
            using (token.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
            {
                if (task != await Task.WhenAny(task, tcs.Task)) throw new OperationCanceledException(token);
            }
            return await task;
        }
    }
}
