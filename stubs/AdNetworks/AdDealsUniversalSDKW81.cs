// Stand-in for the AdDeals SDK (AdDealsUniversalSDKW81): initialisation and popup ads (interstitial and rewarded video),
// always answered with a plain ready ad; events come back on the UI thread as the SDK's do.
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using AdNetworks;
using AdDealsUniversalSDKW81.Views.UserControls;

namespace AdDealsUniversalSDKW81
{
    public static partial class AdManager
    {
        public enum AdKind { Interstitial, Video }

        public static event EventHandler InitSDKSuccess;
        public static event EventHandler InitSDKFailed;

        public static void InitSDK(Panel panel, string appId, string appKey) => Ui.Later(() => InitSDKSuccess?.Invoke(null, EventArgs.Empty));

        public static Task<AdDealsPopupAd> GetPopupAd(Panel panel, AdKind kind) => Task.FromResult(new AdDealsPopupAd(kind));
    }
}

namespace AdDealsUniversalSDKW81.Views.UserControls
{
    /// <summary>A popup ad: a video plays to its end, grants the reward and closes; an interstitial waits for the user.</summary>
    public sealed partial class AdDealsPopupAd
    {
        /// <summary>How long the stand-in's video ad plays.</summary>
        private const int PlayMilliseconds = 2000;

        private static AdDealsPopupAd showing;
        private readonly AdManager.AdKind kind;
        private bool cached;
        private int shows;

        internal AdDealsPopupAd(AdManager.AdKind kind) { this.kind = kind; }

        public event EventHandler CacheAdSuccess;
        public event EventHandler CacheAdFailed;
        public event EventHandler AdClosed;
        public event EventHandler ShowAdFailed;
        public event EventHandler VideoRewardGranted;

        public bool IsCachedAdAvailable() => cached;

        public void CacheAd() => Ui.Later(() =>
        {
            cached = true;
            CacheAdSuccess?.Invoke(this, EventArgs.Empty);
        });

        public void ShowAd()
        {
            if (!cached)
            {
                ShowAdFailed?.Invoke(this, EventArgs.Empty);
                return;
            }
            cached = false;
            showing = this;
            Console.WriteLine($"[AdDeals] {kind} ad showing");
            if (kind == AdManager.AdKind.Video)
            {
                var show = ++shows;
                Ui.Later(() =>
                {
                    if (showing != this || show != shows) return;
                    VideoRewardGranted?.Invoke(this, EventArgs.Empty);
                    CloseShowingAd();
                }, PlayMilliseconds);
            }
        }

        /// <summary>The host's part: the user closes the popup ad on screen.</summary>
        public static void CloseShowingAd()
        {
            var ad = showing;
            if (ad == null) return;
            showing = null;
            ad.AdClosed?.Invoke(ad, EventArgs.Empty);
        }
    }
}
