// The host's part for 002 Valrerex.AdSdk: what the game does with AdManager, and what the user does where an ad
// waits for one; each event the SDK raises is printed, and the server stand-in prints each request it receives.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdServers;
using Valrerex.AdSdk;
using Windows.ApplicationModel.Activation;
using Windows.Networking.Connectivity;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Example
{
    public static class Ads
    {
        public static int Run()
        {
            var server = AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "inventory.json")).GetAwaiter().GetResult();
            var app = (AdsApp)null;
            Application.Start(_ => app = new AdsApp());
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return app.Result;
        }

        private sealed class AdsApp : Application
        {
            public int Result = 1;
            private readonly AdManager ads = AdManager.Instance;
            private TaskCompletionSource<string> waiting;
            private string[] waitingFor = new string[0];

            protected override async void OnLaunched(LaunchActivatedEventArgs args)
            {
                var page = new Grid();
                Window.Current.Content = page;
                Window.Current.Activate();
                try
                {
                    await Play(page);
                    Result = 0;
                }
                catch (Exception e)
                {
                    Console.WriteLine("ads: " + e.Message);
                }
                Exit();
            }

            private async Task Play(Grid page)
            {
                ads.SetLogLevel(LogLevel.Info);
                Hook();
                ads.AddTelvoVanBannerProvider("example-app-key", "100201", 50);
                ads.AddMicrosoftBannerProvider("example-app-id", "example-banner", MicrosoftBannerSize.MicrosoftBannerSize_320_50);
                ads.AddSmaatoBannerProvider(1100001, 130000001, SmaatoBannerSize.SmaatoBannerSize_728_90);
                ads.AddTelvoVanInterstitialProvider("example-app-key", "100301");
                ads.AddMicrosoftInterstitialProvider("example-app-id", "example-interstitial");
                ads.AddSmaatoInterstitialProvider(1100001, 130000002);
                ads.AddAdDealsInterstitialProvider(page, "example-app", "example-key");
                ads.AddZentezaVideoProvider("drale-example-app");
                ads.AddMicrosoftVideoProvider("example-app-id", "example-video");
                ads.AddAdDealsVideoProvider(page, "example-app", "example-key");
                ads.SetDefaultPriority(AdType.Banner, "pubcenter", "telvovan");

                Console.WriteLine($"ads: {ads.GetPackageName()} on {ads.GetDeviceFamily()} {ads.GetDeviceArchitecture()}, backend {ads.ServerUrl}");
                var settings = Until("SettingsReceived");
                ads.SetLogLevel(LogLevel.Debug);   // the SDK's log shows the backend's reply
                ads.Initialize(3);
                await settings;
                ads.SetLogLevel(LogLevel.Info);
                Console.WriteLine($"ads: settings interstitial_interval={ads.GetIntSetting("interstitial_interval", 60)} " +
                    $"shop_banner={ads.GetStringSetting("shop_banner", "off")} missing={ads.GetIntSetting("missing", 7)}");

                // The start-up cross promotion is on screen; the user answers "yes".
                await Task.Delay(500);
                Console.WriteLine($"ads: cross promotion open: {ads.IsCrossPromotionOpen()}");
                Find<WebView>("mWebView")?.RaiseScriptNotify("yes");
                await Task.Delay(500);
                Console.WriteLine($"ads: cross promotion open: {ads.IsCrossPromotionOpen()}");

                // Banners at the bottom centre: the first provider's, then the next ones' as the game skips on; the user
                // taps the last one. Then the network drops and comes back.
                ads.ShowBanners();
                await Task.Delay(300);
                Window.Current.SetActivated(true);
                await Task.Delay(1500);
                for (var i = 0; i < 2; i++)
                {
                    ads.SkipAd(AdType.Banner);
                    await Task.Delay(100);
                    ads.ShowBanners();
                    await Task.Delay(1000);
                }
                Console.WriteLine($"ads: the user taps the banner: {Window.Current.TapAt(640, 700)}");
                await NetworkInformation.SimulateNetwork(false);
                await NetworkInformation.SimulateNetwork(true);
                await Task.Delay(1000);

                // An interstitial: loaded, shown, and closed by the user.
                var loaded = Until("InterstitialLoaded", "InterstitialFailed");
                ads.LoadInterstitial();
                if (await loaded == "InterstitialLoaded")
                {
                    var finished = Until("InterstitialFinished", "InterstitialCancelled");
                    ads.ShowInterstitial();
                    await Task.Delay(1500);
                    Find<UIElement>("CloseButton")?.RaiseTapped();
                    await finished;
                }

                // A rewarded video, watched to its end; one that does not end in time is skipped for the next provider's.
                var video = Until("VideoFinished", "VideoCancelled", "VideoPlaybackFailed", "VideoLoadingFailed");
                ads.LoadAndPlayVideo();
                if (await Task.WhenAny(video, Task.Delay(15000)) != video)
                {
                    Console.WriteLine("ads: the video did not end; the game skips to the next provider");
                    video = Until("VideoFinished", "VideoCancelled", "VideoPlaybackFailed", "VideoLoadingFailed");
                    ads.SkipAd(AdType.Video);
                    await Task.Delay(100);
                    ads.LoadAndPlayVideo();
                }
                await video;

                // The user leaves the game and comes back.
                await Current.SuspendAsync();
                Console.WriteLine("ads: suspended");
                Current.Resume();
                Console.WriteLine("ads: resumed");
                await Task.Delay(500);
                ads.SkipAd(AdType.Banner);
                await Task.Delay(100);
                ads.ShowBanners();
                await Task.Delay(1000);
            }

            private void Hook()
            {
                ads.SettingsReceived += () => Raised("SettingsReceived");
                ads.NewsDataAvailable += (popup, count) =>
                {
                    Raised($"NewsDataAvailable({popup}, {count})");
                    ads.NewsPopupShown();   // the game shows its news popup
                };
                ads.InterstitialLoaded += () => Raised("InterstitialLoaded");
                ads.InterstitialFinished += () => Raised("InterstitialFinished");
                ads.InterstitialCancelled += () => Raised("InterstitialCancelled");
                ads.InterstitialFailed += () => Raised("InterstitialFailed");
                ads.VideoLoaded += () => Raised("VideoLoaded");
                ads.VideoFinished += () => Raised("VideoFinished");
                ads.VideoCancelled += () => Raised("VideoCancelled");
                ads.VideoLoadingFailed += () => Raised("VideoLoadingFailed");
                ads.VideoPlaybackFailed += () => Raised("VideoPlaybackFailed");
            }

            private void Raised(string name)
            {
                Console.WriteLine("ads: event " + name);
                if (waitingFor.Contains(name))
                {
                    waitingFor = new string[0];
                    waiting.TrySetResult(name);
                }
            }

            /// <summary>The next of these events, once it is raised (the game waits for it).</summary>
            private Task<string> Until(params string[] names)
            {
                waitingFor = names;
                waiting = new TaskCompletionSource<string>();
                return waiting.Task.WaitAsync(TimeSpan.FromSeconds(30));
            }

            /// <summary>A named element of what a popup shows (what the user sees of an ad).</summary>
            private static T Find<T>(string name) where T : class =>
                VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => (p.Child as FrameworkElement)?.FindName(name) as T).FirstOrDefault(e => e != null);
        }
    }
}
