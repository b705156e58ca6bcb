/*
 * Rotates banner ads from an ordered provider list inside a window-sized popup grid, driven by one
 * DispatcherTimer and a small state machine. Callers pass in network changes
 * (NetworkOff/NetworkOn), show and hide requests, temporary blocks (ToggleBannerBlock) and ad-free
 * mode, and each call moves mState. Only in ShowAds do the timer and provider callbacks create,
 * refresh or show banners. Providers report back through OnBannerLoaded, OnBannerFailed and
 * OnBannerClicked, which schedule the next tick, and requests, impressions and clicks are recorded
 * on the AdManager. Work on providers, the timer or the container is queued on the UI dispatcher
 * at idle priority, so it runs after the calling method's remaining lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Valrerex.AdSdk
{
    class BannerManager 
    {
        private static readonly Log Log = new Log(nameof(BannerManager));

        /// <summary>
        /// ShowAds is the only state in which banners rotate. The WithAds/NoAds pairs remember
        /// whether ads were wanted while the network is off or a block is on, so NetworkOn and an
        /// unblock know whether to restart them.
        /// </summary>
        enum State
        {
            ShowAds,
            HideAds,
            NetworkOffWithAds,
            NetworkOff,
            ToggleWithAds,
            ToggleNoAds,
        }
        
        private State mState;
        private AdManager mManager;
        private List<BannerProvider> mConfiguredProviders;
        private List<BannerProvider> mSortedProviders;
        private BannerProvider mCurrentProvider;
        /// <summary>
        /// Position in mSortedProviders. It can run past the end because MoveNext increments it
        /// freely, and ShowNextBanner and CreateBanner wrap it back to 0.
        /// </summary>
        private int mCurrentIndex;
        /// <summary>
        /// Failures since the last successful load. OnBannerFailed compares it with the provider
        /// count to choose between a short retry and the long error wait.
        /// </summary>
        private int mFailedProviders;
        /// <summary>
        /// Both intervals are in milliseconds, so 60 * 1000 is one minute.
        /// </summary>
        private const int BannerRefreshInterval = 60 * 1000;
        private const int BannerErrorInterval = 60 * 1000;
        private Grid mBannerContainer;
        private DispatcherTimer mBannerTimer;
        /// <summary>
        /// Only SetAdFree sets this, and nothing here clears it, so once it is set ShowBanners and
        /// StartBanners stop showing ads.
        /// </summary>
        private bool mAdFree;
        /// <summary>
        /// Captured at construction so that calls from other threads can still queue UI work
        /// through RunInUiThread.
        /// </summary>
        private CoreDispatcher mDispatcher;

        public BannerManager(AdManager manager)
        {
            mConfiguredProviders = new List<BannerProvider>();
            mSortedProviders = new List<BannerProvider>();
            mState = State.HideAds;
            mManager = manager;
            var window = Window.Current;
            // Window.Current is null off the UI thread, so construction must happen there. The
            // dispatcher and window size are read from it.
            if (window == null)
            {
                throw new InvalidOperationException("Initialize must be called from the UI thread.");
            }
            // The container matches the window size and is handed to Utils.CreatePopup. Providers
            // put their controls in it through AddBanner, aligned bottom-centre by
            // BannerProvider.AddControl.
            mBannerContainer = new Grid();
            mBannerContainer.Width = Window.Current.Bounds.Width;
            mBannerContainer.Height = Window.Current.Bounds.Height;
            Utils.CreatePopup(mBannerContainer);
            mBannerTimer = new DispatcherTimer();
            // One timer drives all rotation. BannerTimer_Tick stops it each time, so it fires once
            // per TimerScheduleNext.
            mBannerTimer.Tick += BannerTimer_Tick;
            mDispatcher = Window.Current.Dispatcher;
        }

        internal void AddProvider(BannerProvider provider)
        {
            if (mConfiguredProviders.Any(p => p.AdServerId == provider.AdServerId))
            {
                Log.Error("Banner provider has already been added to manager");
            }
            // The provider needs its manager before it can add controls or report load, failure
            // and click events.
            provider.SetManager(this);
            mConfiguredProviders.Add(provider);
        }

        /// <summary>
        /// Rotation order follows providerIds. Ids with no configured provider are skipped, and an
        /// id listed twice puts its provider in the list twice. Configured providers that are not
        /// named are never shown.
        /// </summary>
        internal void SortProviders(string[] providerIds)
        {
            mSortedProviders.Clear();
            foreach(string pid in providerIds) {
                foreach (BannerProvider provider in mConfiguredProviders)
                {
                    if (pid == provider.AdServerId)
                    {
                        mSortedProviders.Add(provider);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the sorted list, so providers that were added but not named in SortProviders
        /// don't count.
        /// </summary>
        internal bool HasProviders {
            get { return mSortedProviders.Count > 0; }
        }

        internal void SetAdFree()
        {
            mAdFree = true;
            StopBanners();
            Reset();
        }

        /// <summary>
        /// Closing the provider and stopping the timer are queued on the dispatcher, while the
        /// counters and state change at once. Network-off and toggle states keep their family but
        /// lose the WithAds flag, and every other state becomes HideAds: for example, ShowAds
        /// becomes HideAds and ToggleWithAds becomes ToggleNoAds.
        /// </summary>
        internal void Reset()
        {
            RunInUiThread(v =>
            {
                if (mCurrentProvider != null)
                {
                    mCurrentProvider.Close();
                    mCurrentProvider = null;
                }
                TimerStop();
            });
            mFailedProviders = 0;
            mCurrentIndex = 0;

            if (mState == State.NetworkOff || mState == State.NetworkOffWithAds)
            {
                mState = State.NetworkOff;
            }
            else if (mState == State.ToggleNoAds || mState == State.ToggleWithAds)
            {
                mState = State.ToggleNoAds;
            }
            else
            {
                mState = State.HideAds;
            }
        }

        internal void ShowBanners()
        {
            // A block takes precedence even over ad-free mode. The wish to show is stored for
            // ToggleBannerBlock(false), which calls this method again.
            if (mState == State.ToggleNoAds || mState == State.ToggleWithAds)
            {
                mState = State.ToggleWithAds;
            }
            else if (mAdFree)
            {
                Log.Info("AdFree mode is on. Do not show banners");
            }
            else if (mState == State.NetworkOff || mState == State.NetworkOffWithAds)
            {
                // StopBanners runs Reset, which sets NetworkOff, so the WithAds state must be
                // assigned afterwards.
                StopBanners();
                mState = State.NetworkOffWithAds;
            }
            else if (mState == State.HideAds)
            {
                mState = State.ShowAds;
                StartBanners();
            }
        }

        internal void HideBanners()
        {
            if (mState == State.ToggleNoAds || mState == State.ToggleWithAds)
            {
                mState = State.ToggleNoAds;
            }
            else if (mState == State.NetworkOffWithAds || mState == State.NetworkOff) {
                mState = State.NetworkOff;
                StopBanners();
            }
            else
            {
                // Pausing keeps the current provider and its shown time, so a later StartBanners
                // resumes it instead of creating a new one.
                PauseBanners();
                mState = State.HideAds;
            }
        }

        internal void NetworkOff()
        {
            // The state is saved first because StopBanners calls Reset, which overwrites mState.
            State previous = mState;
            StopBanners();
            if (previous == State.ShowAds)
            {
                mState = State.NetworkOffWithAds;
            }
            else if (previous == State.ToggleNoAds || previous == State.ToggleWithAds)
            {
                // A block outlasts the network loss, so the unblock still decides.
                mState = previous;
            }
            else
            {
                mState = State.NetworkOff;
            }
        }

        /// <summary>
        /// Only NetworkOffWithAds brings ads back; a Toggle state is kept for the unblock, and any
        /// other state ends hidden and stopped.
        /// </summary>
        internal void NetworkOn()
        {
            if (mState == State.NetworkOffWithAds)
            {
                mState = State.ShowAds;
                StartBanners();
            }
            else if (mState != State.ToggleNoAds && mState != State.ToggleWithAds)
            {
                mState = State.HideAds;
                StopBanners();
            }
        }
        
        /// <summary>
        /// Does nothing unless mState is already ShowAds, so callers set the state first, as
        /// ShowBanners and NetworkOn do.
        /// </summary>
        internal void StartBanners()
        {
            Log.Info("StartBanners");

            if (mSortedProviders.Count == 0)
            {
                Log.Info("No configured banners. Nothing to show");
                mState = State.HideAds;
            }
            else if (mAdFree)
            {
                Log.Info("AdFree mode is on. Do not show banners");
                StopBanners();
            }
            else if (mState == State.ShowAds)
            {
                if (mCurrentProvider == null)
                {
                    CreateBanner();
                }
                else
                {
                    Log.Info("Resuming banner {0}.", mCurrentProvider.AdServerId);
                    RunInUiThread( v =>
                        {
                            mCurrentProvider.Resume();
                            // Only the rest of the minute is waited out. A banner seen for 45 000
                            // ms before the pause rotates 15 000 ms after resuming, and a time
                            // over 60 000 gives a negative delay that TimerScheduleNext clamps to
                            // 0.
                            int timeDelay = BannerRefreshInterval - mCurrentProvider.GetTimeShown();
                            TimerScheduleNext(timeDelay);
                        });
                }
            }
        }

        /// <summary>
        /// Closes the provider and, through Reset, sends the rotation back to the first provider in
        /// the list.
        /// </summary>
        public void StopBanners()
        {
            RunInUiThread(v =>
                {
                    if (mCurrentProvider != null)
                    {
                        mCurrentProvider.Close();
                        mCurrentProvider = null;
                    }
                    TimerStop();
                });
            Reset();
        }

        /// <summary>
        /// Unlike StopBanners, this keeps the provider current and leaves the index and state
        /// alone.
        /// </summary>
        internal void PauseBanners()
        {
            Log.Info("Pausing banners."); 
            RunInUiThread(v =>
            {
                if (mCurrentProvider != null)
                {
                    mCurrentProvider.Pause();
                }
            });
            TimerStop();
        }

        internal void ToggleBannerBlock(bool block)
        {
            if (block)
            {
                // Read before HideBanners, which moves ShowAds to HideAds.
                bool wasOn = false;
                if (mState == State.ShowAds || mState == State.NetworkOffWithAds) {
                    wasOn = true;
                }
                HideBanners();
                if (wasOn)
                {
                    mState = State.ToggleWithAds;
                }
                else
                {
                    mState = State.ToggleNoAds;
                }
            }
            else
            {
                // Unblocking outside a Toggle state changes nothing.
                if (mState == State.ToggleNoAds)
                {
                    mState = State.HideAds;
                }
                else if (mState == State.ToggleWithAds)
                {
                    // HideAds is set first because ShowBanners only starts banners from HideAds.
                    mState = State.HideAds;
                    ShowBanners();
                }
            }
        }

        /// <summary>
        /// Runs on each timer tick. While the state is ShowAds, the current provider is refreshed
        /// until CanRefresh reports it has reached its show limit, then it is closed and replaced
        /// by the next one. With no current provider, as after a failure or MoveNext, it goes
        /// straight to the next. For example, with 3 providers at index 2, the increment gives 3,
        /// which wraps to 0.
        /// </summary>
        private void ShowNextBanner()
        {
            if (mSortedProviders.Count == 0)
            {
                Log.Info("No configured banners. Nothing to show");
                mState = State.HideAds;
            }
            else if (mState == State.ShowAds)
            {
                if (mCurrentProvider != null)
                {
                    RunInUiThread(v =>
                        {
                            if (mCurrentProvider.CanRefresh())
                            {
                                Log.Info("Refreshing banner ({0}).", mCurrentProvider.AdServerId);
                                mCurrentProvider.Refresh();
                                mManager.RecordRequest(AdType.Banner, mCurrentProvider.AdServerId);
                                // Re-arms the timer at once; a load that follows the refresh
                                // re-arms it again through OnBannerLoaded.
                                TimerScheduleNext(BannerRefreshInterval);
                            }
                            else
                            {
                                mCurrentProvider.Close();
                                if (++mCurrentIndex >= mSortedProviders.Count)
                                {
                                    mCurrentIndex = 0;
                                }
                                CreateBanner();
                            }
                        });
                }
                else
                {
                    if (++mCurrentIndex >= mSortedProviders.Count)
                    {
                        mCurrentIndex = 0;
                    }
                    CreateBanner();
                }
            }
            
        }

        /// <summary>
        /// Creation is queued on the UI thread, yet the request is recorded and the timer armed
        /// straight away. If no load arrives within the interval, the next tick refreshes or
        /// rotates.
        /// </summary>
        private void CreateBanner()
        {
            if (mSortedProviders.Count == 0)
            {
                Log.Info("No configured banners. Nothing to show");
                mState = State.HideAds;
            }
            else
            {
                // Wraps an index that MoveNext left past the end.
                if (mCurrentIndex >= mSortedProviders.Count)
                {
                    mCurrentIndex = 0;
                }
                mCurrentProvider = mSortedProviders[mCurrentIndex];
                RunInUiThread( v => mCurrentProvider.Create());
                mManager.RecordRequest(AdType.Banner, mCurrentProvider.AdServerId);
                Log.Info("Created banner {0}.", mCurrentProvider.AdServerId);
                TimerScheduleNext(BannerRefreshInterval);
            }
        }

        /// <summary>
        /// Restarts the timer with a fresh interval, replacing any pending tick. A negative delay
        /// is treated as 0, so the tick comes as soon as possible.
        /// </summary>
        private void TimerScheduleNext(int timeDelay = BannerRefreshInterval)
        {
            if (timeDelay < 0)
            {
                timeDelay = 0;
            }
            Log.Info("Next banner in {0}ms.", timeDelay);
            RunInUiThread(v =>
            {
                mBannerTimer.Stop();
                mBannerTimer.Interval = TimeSpan.FromMilliseconds(timeDelay);
                mBannerTimer.Start();
            });
        }

        private void TimerStop()
        {
            RunInUiThread(v => { mBannerTimer.Stop(); });
        }

        private void TimerStart()
        {
            RunInUiThread(v => { mBannerTimer.Start(); });
        }

        internal void AddBanner(FrameworkElement element)
        {
            RunInUiThread(v =>
            {
                // Only one banner is shown at a time, so the container is emptied before the new
                // element goes in.
                mBannerContainer.Children.Clear();
                mBannerContainer.Children.Add(element);
            });
        }

        internal void RemoveBanner(FrameworkElement element)
        {
            RunInUiThread(v =>
                {
                    mBannerContainer.Children.Remove(element);
                    mBannerContainer.Children.Clear();
                });
        }

        /// <summary>
        /// Closes the current provider and drops ShowAds to HideAds, so rotation stays idle until
        /// ShowBanners restarts it. CreateBanner then picks the provider at the incremented index.
        /// </summary>
        internal void MoveNext()
        {
            if (mCurrentProvider != null)
            {
                RunInUiThread(v => 
                    {
                        mCurrentProvider.Close();
                        mCurrentProvider = null;
                    });
                TimerStop();
                if (mState == State.ShowAds)
                {
                    mState = State.HideAds;
                }
            }
            mCurrentIndex++;
        }

        internal void OnBannerClicked(BannerProvider provider)
        {
            mManager.RecordClick(AdType.Banner, provider.AdServerId);
        }

        internal void OnBannerLoaded(BannerProvider provider)
        {
            Log.Info("Banners loaded");
            // Only the current provider in ShowAds is shown, and a load from a provider that has
            // since been replaced is ignored. A success clears the failure count, counts the show
            // and gives the banner a full interval.
            if (mState == State.ShowAds)
            {
                if (mCurrentProvider == provider)
                {
                    Log.Info("Banner loaded: {0}", provider.AdServerId);
                    mFailedProviders = 0;
                    provider.Show();
                    mManager.RecordImpression(AdType.Banner, provider.AdServerId);
                    TimerScheduleNext(BannerRefreshInterval);
                }
                else
                {
                    Log.Info("Banner loaded but it is not current active banner. discard");
                }
            }
            else
            {
                Log.Error("Banner has been loaded while state is HideAds.");
            }
        }

        internal void OnBannerFailed(BannerProvider provider)
        {
            if (mState == State.ShowAds)
            {
                // Clearing mCurrentProvider makes the next tick move on to the following provider
                // instead of refreshing this one.
                if (mCurrentProvider == provider)
                {
                    Log.Debug("Banner failed.");
                    RunInUiThread( v =>
                    {
                        provider.Close();
                        mCurrentProvider = null;
                        // With 2 providers, the first and second consecutive failures retry after
                        // 3 000 ms. The third raises the count to 3, which is more than 2, so the
                        // wait becomes BannerErrorInterval.
                        if (++mFailedProviders > mSortedProviders.Count)
                        {
                            // The count starts over and the state stays ShowAds, so when the timer
                            // fires, ShowNextBanner tries the next provider.
                            mFailedProviders = 0;
                            Log.Info("All banners failed; waiting for a bit.");
                            TimerScheduleNext(BannerErrorInterval);
                        }
                        else
                        {
                            TimerScheduleNext(3000);
                        }
                    });
                }
                else
                {
                    Log.Error("Banner failed while not active.");
                }
            }
            else
            {
                Log.Error("Banner failed while banners disabled.");
            }
        }

        void BannerTimer_Tick(object sender, object e)
        {
            TimerStop();
            ShowNextBanner();
        }

        internal void SetLogLevel(LogLevel level)
        {
            Log.LogLevel = level;
        }

        /// <summary>
        /// Keeps the container matching the window when the host reports a new size.
        /// </summary>
        public void SizeChanged(double width, double height)
        {
            if (mBannerContainer != null)
            {
                mBannerContainer.Width = width;
                mBannerContainer.Height = height;
            }
        }

        /// <summary>
        /// Finds the first configured provider with this id and treats it as failed. OnBannerFailed
        /// ignores it unless it is the current provider during ShowAds.
        /// </summary>
        internal void BannerException(string bannerId)
        {
            foreach (BannerProvider provider in mConfiguredProviders)
            {
                if (provider.AdServerId == bannerId)
                {
                    this.OnBannerFailed(provider);
                    break;
                }
            }
        }

        /// <summary>
        /// RunIdleAsync queues the handler at idle priority and is not awaited, so the handler runs
        /// after the caller's following lines. The catch only sees errors from queuing, not from
        /// the handler itself, and without a dispatcher nothing runs.
        /// </summary>
        private void RunInUiThread(IdleDispatchedHandler handler)
        {
            if (mDispatcher != null)
            {
                try
                {
                    mDispatcher.RunIdleAsync(handler);
                }
                catch (Exception e)
                {
                    Log.Error(e.ToString());
                }
            }
        }
    }
}
