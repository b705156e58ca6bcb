// Stand-in for the Microsoft Advertising SDK (Microsoft.Advertising.WinRT.UI): a banner control and a fullscreen ad that
// are always answered with a plain ready ad; events come back on the UI thread as the SDK's do.
using System;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using AdNetworks;

namespace AdNetworks
{
    /// <summary>Shared by the ad network stand-ins.</summary>
    internal static class Ui
    {
        /// <summary>Runs the action on the UI thread after the given time (the SDK's network round trip).</summary>
        internal static void Later(Action action, int milliseconds = 50)
        {
            var dispatcher = CoreApplication.MainView.Dispatcher;
            Task.Delay(milliseconds).ContinueWith(_ => dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => action()));
        }
    }
}

namespace Microsoft.Advertising
{
    public enum ErrorCode { RefreshNotAllowed }
}

namespace Microsoft.Advertising.WinRT.UI
{
    public enum AdType { Video }

    public enum InterstitialAdState { NotReady, Ready, Showing, Closed }

    public sealed partial class AdErrorEventArgs
    {
        public string ErrorMessage { get; internal set; }
        public Microsoft.Advertising.ErrorCode ErrorCode { get; internal set; }
    }

    public sealed partial class AdControl : Control
    {
        public string AdUnitId { get; set; }
        public string ApplicationId { get; set; }
        public string CountryOrRegion { get; set; }
        public bool IsAutoRefreshEnabled { get; set; } = true;

        public event EventHandler<RoutedEventArgs> AdRefreshed;
        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        /// <summary>Fetches a new banner; the control shows it and raises AdRefreshed.</summary>
        public void Refresh() => Ui.Later(() => AdRefreshed?.Invoke(this, new RoutedEventArgs()));
    }

    public sealed partial class InterstitialAd
    {
        /// <summary>How long the stand-in's video ad plays before it completes.</summary>
        public static int PlayMilliseconds { get; set; } = 2000;

        private static InterstitialAd showing;
        private int shows;

        public InterstitialAdState State { get; private set; } = InterstitialAdState.NotReady;
        public string CountryOrRegion { get; set; }

        public event EventHandler<object> AdReady;
        public event EventHandler<object> Completed;
        public event EventHandler<object> Cancelled;
        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public void RequestAd(AdType adType, string applicationId, string adUnitId)
        {
            if (State == InterstitialAdState.Showing) return;
            State = InterstitialAdState.NotReady;
            Ui.Later(() =>
            {
                if (State != InterstitialAdState.NotReady) return;
                State = InterstitialAdState.Ready;
                AdReady?.Invoke(this, null);
            });
        }

        public void Show()
        {
            if (State != InterstitialAdState.Ready) return;
            State = InterstitialAdState.Showing;
            showing = this;
            Console.WriteLine("[Microsoft Advertising] fullscreen video ad showing");
            var show = ++shows;
            Ui.Later(() =>
            {
                if (show == shows) End(Completed);
            }, PlayMilliseconds);
        }

        public void Close()
        {
            State = InterstitialAdState.Closed;
            if (showing == this) showing = null;
        }

        /// <summary>The host's part: the user closes the fullscreen ad on screen before its end.</summary>
        public static void CloseShowingAd() => showing?.End(showing.Cancelled);

        private void End(EventHandler<object> handler)
        {
            if (State != InterstitialAdState.Showing || showing != this) return;
            Close();
            handler?.Invoke(this, null);
        }
    }
}
