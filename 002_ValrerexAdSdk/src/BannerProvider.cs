/*
 * Sits between BannerManager and one ad network. The manager calls Create, Refresh, Show, Pause,
 * Resume and Close, which keep display counters and then call the matching abstract hook.
 * Subclasses call AddControl, OnLoaded, OnFailed and OnClicked to place their control and report
 * back. SetManager must run first, since those calls go through mManager.
 */
using System;
using Windows.UI.Xaml;
using TelvoVan.Banners.Core;
using TelvoVan.Banners.Models;


namespace Valrerex.AdSdk
{
    abstract class BannerProvider
    {
        private static readonly Log Log = new Log("BannerProvider");
        /// <summary>
        /// CanRefresh allows refreshes while fewer than 2 shows have been counted since Create.
        /// Create sets 0, the first load shows it (1), a refresh and load make 2, and the next tick
        /// rotates to another provider.
        /// </summary>
        private const int ShowLimit = 2;
        private BannerManager mManager;
        protected volatile int mTimesShown;
        protected DateTime mStartedShowing;
        /// <summary>
        /// Milliseconds visible, added up at each Pause. Show clears it, and Resume restarts the
        /// clock held in mStartedShowing.
        /// </summary>
        protected volatile int mTimeShown;

        internal abstract string AdServerId
        {
            get;
        }

        protected abstract void OnCreate();
        protected abstract void OnRefresh();
        protected abstract void OnShow();
        protected abstract void OnPause();
        protected abstract void OnResume();
        protected abstract void OnClose();

        internal abstract bool IsVisible();

        internal void SetManager(BannerManager manager)
        {
            mManager = manager;
            mTimeShown = 0;
            mTimesShown = 0;
            mStartedShowing = DateTime.Now;
        }

        internal void Create()
        {
            Log.Debug("({0}) Create", AdServerId);
            mTimesShown = 0;
            OnCreate();
        }

        internal void Refresh()
        {
            Log.Debug("({0}) Refresh", AdServerId);
            OnRefresh();
        }

        internal bool CanRefresh()
        {
            Log.Debug("({0}) CanRefresh {1} {2}", AdServerId, mTimesShown, (mTimesShown < ShowLimit));
            return mTimesShown < ShowLimit;
        }

        internal void Show()
        {
            Log.Debug("({0}) Show. TimesShown: {1}", AdServerId, mTimesShown);
            mTimesShown++;
            mTimeShown = 0;
            mStartedShowing = DateTime.Now;
            OnShow();
        }

        internal void Pause()
        {
            Log.Debug("({0}) Pause", AdServerId);
            mTimeShown += (int)(DateTime.Now - mStartedShowing).TotalMilliseconds;
            Log.Debug("Was visible: {0}ms", mTimeShown);
            OnPause();
        }

        /// <summary>
        /// Only Pause updates this, so it covers time up to the last pause. BannerManager subtracts
        /// it from the refresh interval when resuming.
        /// </summary>
        internal int GetTimeShown()
        {
            return mTimeShown;
        }

        internal void Resume()
        {
            Log.Debug("({0}) Resume", AdServerId);
            mStartedShowing = DateTime.Now;
            OnResume();
        }

        internal void Close()
        {
            Log.Debug("({0}) Close", AdServerId);
            OnClose();
        }

        protected void AddControl(FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Bottom;
            element.HorizontalAlignment = HorizontalAlignment.Center;
            mManager.AddBanner(element);
        }

        protected void RemoveControl(FrameworkElement element)
        {
            mManager.RemoveBanner(element);
        }

        protected void OnClicked()
        {
            mManager.OnBannerClicked(this);
        }

        protected void OnLoaded()
        {
            mManager.OnBannerLoaded(this);
        }

        protected void OnFailed() {
            mManager.OnBannerFailed(this);
        }
        
    }
}
