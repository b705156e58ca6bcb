/*
 * Tests of interstitial and rewarded-video loading, showing, skipping and falling back. Each test
 * starts a fresh app through AdSdkHost with the backend's "providers_int" and "providers_vid"
 * lists, registers providers on the UI thread, and initializes the SDK. It then makes each SDK
 * call on the UI thread and checks the names of the events the SDK raises, in order.
 * InterstitialAd.PlayMilliseconds is static and shared with later tests, so every test that raises
 * it sets it back to 2000 in a finally block.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Advertising.WinRT.UI;
using Valrerex.AdSdk;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Xunit;
using AdDealsPopupAd = AdDealsUniversalSDKW81.Views.UserControls.AdDealsPopupAd;
using AdType = Valrerex.AdSdk.AdType;

namespace Tests
{
    /// <summary>Interstitials, rewarded video and skipping to the next provider.</summary>
    public class AdSdkAdTests
    {
        /// <summary>
        /// The comma-separated lists choose which registered providers are used for interstitials
        /// and videos, and in what order. Passing "no-such-unit" as the TelvoVan unit makes that
        /// provider's loads fail.
        /// </summary>
        private static async Task<AdSdkHost> Start(string interstitials, string videos, string telvovanUnit = "test-interstitial")
        {
            // Backend() parses the inventory file again on each call, and StartAsync deep-clones
            // it, so changes made here never reach another test's server.
            var backend = AdSdkHost.Backend();
            backend["providers_int"] = interstitials;
            backend["providers_vid"] = videos;
            var app = await AdSdkHost.StartAsync(backend);
            await app.OnUI(ads =>
            {
                // All six providers are registered in every test; only those named in the backend
                // lists take part.
                ads.AddTelvoVanInterstitialProvider("test-key", telvovanUnit);
                ads.AddMicrosoftInterstitialProvider("app", "interstitial");
                ads.AddSmaatoInterstitialProvider(1, 3);
                ads.AddAdDealsInterstitialProvider(app.Page, "app", "key");
                ads.AddMicrosoftVideoProvider("app", "video");
                ads.AddAdDealsVideoProvider(app.Page, "app", "key");
            });
            // Returns only after SettingsReceived has been raised, so the provider lists from the
            // backend are in force before any load.
            await app.InitializeAsync();
            // TelvoVan keeps one loaded interstitial for the whole process: one left by an earlier test is shown away.
            await await app.OnUI(async _ =>
            {
                // OnUI yields a Task<Task> here. The outer await only waits for the lambda to
                // start on the UI thread; the inner one waits until the cached ad has been shown
                // and closed.
                var cached = new TelvoVan.InterstitialAd("cached");
                if (!cached.IsFreshInterstitialAvailable) return;
                await cached.ShowAdAsync();
                cached.Close();
            });
            return app;
        }

        /// <summary>Waits for the next event the SDK raises after the given count and returns it.</summary>
        private static async Task<string> Next(AdSdkHost app, int seen)
        {
            // WaitFor polls every 50 ms and fails the test with "timed out" after 20 seconds.
            // Events returns a copy, so reading index seen after the wait is stable.
            await AdSdkHost.WaitFor(() => app.Events.Length > seen);
            return app.Events[seen];
        }

        /// <summary>
        /// The count is taken before the call runs, so the returned event is the first one raised
        /// by or after this call. Events from earlier calls are never picked up.
        /// </summary>
        private static async Task<string> After(AdSdkHost app, Action<AdManager> call)
        {
            var seen = app.Events.Length;
            await app.OnUI(call);
            return await Next(app, seen);
        }

        [Fact]
        public async Task ATelvoVanInterstitialLoads_Shows_AndFinishesWhenTheUserClosesIt()
        {
            await using var app = await Start("telvovanInt,pubcenterInt", "pubcenterVid");
            Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
            var seen = app.Events.Length;
            await app.OnUI(ads => ads.ShowInterstitial());
            UIElement close = null;
            // Each poll hops to the UI thread, searches the open popups for an element named
            // CloseButton, and stores it in close as a side effect.
            await AdSdkHost.WaitFor(async () => (close = await app.OnUI(_ => VisualTreeHelper.GetOpenPopups(Window.Current)
                .Select(p => (p.Child as FrameworkElement)?.FindName("CloseButton") as UIElement).FirstOrDefault(e => e != null))) != null);
            await Task.Delay(1200);
            await app.OnUI(_ => close.RaiseTapped());
            // seen was counted before ShowInterstitial. InterstitialFinished must therefore be the
            // very first event after the show, with nothing raised in between.
            Assert.Equal("InterstitialFinished", await Next(app, seen));
        }

        [Fact]
        public async Task AFailingInterstitialFallsBackToTheNextProvider_AndWhenAllFailInterstitialFailedIsRaised()
        {
            // The first TelvoVan request for the unknown unit fails and Smaato serves the ad, so
            // exactly one GetAd request names that unit.
            await using (var app = await Start("telvovanInt,smaatoInt", "pubcenterVid", "no-such-unit"))
            {
                Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
                Assert.Single(app.Server.Requests, r => r.Contains("/SW10/GetAd") && r.Contains("hostappid=no-such-unit"));
            }
            await using (var app = await Start("telvovanInt", "pubcenterVid", "no-such-unit"))
            {
                // With TelvoVan as the only interstitial provider, the SDK gives up with
                // InterstitialFailed. The server has received two GetAd requests for the unit by
                // then.
                Assert.Equal("InterstitialFailed", await After(app, ads => ads.LoadInterstitial()));
                Assert.Equal(2, app.Server.Requests.Count(r => r.Contains("/SW10/GetAd") && r.Contains("hostappid=no-such-unit")));
            }
        }

        [Fact]
        public async Task StandInInterstitialsFinishOrAreCancelled_AndSkipAdMovesToTheNextProvider()
        {
            // Order is pubcenter, then AdDeals, then Smaato. At the default PlayMilliseconds of
            // 2000, the first ad ends on its own and raises InterstitialFinished.
            await using var app = await Start("pubcenterInt,addealsInt,smaatoInt", "pubcenterVid");
            Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
            Assert.Equal("InterstitialFinished", await After(app, ads => ads.ShowInterstitial()));
            Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
            await app.OnUI(ads => ads.ShowInterstitial());
            await Task.Delay(300);
            Assert.Equal("InterstitialCancelled", await After(app, _ => InterstitialAd.CloseShowingAd()));

            // The game skips the ad on screen: the next load is the next provider's.
            InterstitialAd.PlayMilliseconds = 60000;
            try
            {
                // This load still comes from pubcenter; the 60000 ms play time keeps the ad on
                // screen while SkipAd runs.
                Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
                await app.OnUI(ads => ads.ShowInterstitial());
                await Task.Delay(300);
                await app.OnUI(ads => ads.SkipAd(AdType.Interstitial));
                Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
                await app.OnUI(ads => ads.ShowInterstitial());
                await Task.Delay(300);
                // After the skip, the load came from AdDeals. Closing its popup early counts as
                // finished here, unlike the AdDeals video case further down.
                Assert.Equal("InterstitialFinished", await After(app, _ => AdDealsPopupAd.CloseShowingAd()));
            }
            finally
            {
                InterstitialAd.PlayMilliseconds = 2000;
            }
        }

        [Fact]
        public async Task ALoadRightAfterASkipOrAResumeResetLoadsAnInterstitial()
        {
            await using var app = await Start("pubcenterInt,addealsInt", "pubcenterVid");
            InterstitialAd.PlayMilliseconds = 60000;
            try
            {
                Assert.Equal("InterstitialLoaded", await After(app, ads => ads.LoadInterstitial()));
                await app.OnUI(ads => ads.ShowInterstitial());
                await Task.Delay(300);
                // SkipAd and LoadInterstitial run in the same UI-thread turn, and the load still
                // succeeds.
                Assert.Equal("InterstitialLoaded", await After(app, ads => { ads.SkipAd(AdType.Interstitial); ads.LoadInterstitial(); }));

                // Back over five minutes after the startup reply: the providers are reset, and the game loads at once.
                await await app.OnUI(_ => Application.Current.SuspendAsync());
                Assert.Equal("InterstitialLoaded", await After(app, ads =>
                {
                    // Moving the private mStartupTime an hour back makes the startup reply look
                    // older than five minutes. Resume then resets the providers, and the load in
                    // the same turn must still raise InterstitialLoaded.
                    typeof(AdManager).GetField("mStartupTime", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ads, DateTime.Now.AddHours(-1));
                    Application.Current.Resume();
                    ads.LoadInterstitial();
                }));
            }
            finally
            {
                InterstitialAd.PlayMilliseconds = 2000;
            }
        }

        [Fact]
        public async Task ShowVideoBeforeALoadDoesNothing_AndSkipAdClosesTheVideoOnScreen()
        {
            await using var app = await Start("pubcenterInt", "pubcenterVid,addealsVid");
            // Record.Exception returns null when the call throws nothing. Running it on the UI
            // thread matches how the game calls ShowVideo.
            Assert.Null(await app.OnUI(ads => Record.Exception(() => ads.ShowVideo())));
            InterstitialAd.PlayMilliseconds = 60000;
            try
            {
                Assert.Equal("VideoLoaded", await After(app, ads => ads.LoadAndPlayVideo()));
                await AdSdkHost.WaitFor(() => app.OnUI(ads => ads.IsDisplayingVideoAds()));
                // The pubcenter video stays on screen because of the 60000 ms play time; SkipAd
                // closes it.
                await app.OnUI(ads => ads.SkipAd(AdType.Video));
                await Task.Delay(300);
                var seen = app.Events.Length;
                await app.OnUI(_ => InterstitialAd.CloseShowingAd());
                await Task.Delay(300);
                // No new event after CloseShowingAd shows that no Microsoft ad was left on screen
                // to close.
                Assert.Equal(seen, app.Events.Length);
            }
            finally
            {
                InterstitialAd.PlayMilliseconds = 2000;
            }
        }

        [Fact]
        public async Task AVideoLoadsOnce_PlaysToItsEnd_AndIsDisplayedMeanwhile()
        {
            await using var app = await Start("pubcenterInt", "pubcenterVid,addealsVid");
            Assert.Equal("VideoLoaded", await After(app, ads => ads.LoadVideo()));
            Assert.True(await app.OnUI(ads => ads.CanDisplayVideoAds()));
            Assert.Equal("VideoLoaded", await After(app, ads => ads.LoadVideo()));
            await Task.Delay(500);
            // Each LoadVideo call raises exactly one VideoLoaded. The 500 ms wait catches any
            // extra event from the second call.
            Assert.Equal(2, app.Events.Count(e => e == "VideoLoaded"));

            var seen = app.Events.Length;
            await app.OnUI(ads => ads.ShowVideo());
            await AdSdkHost.WaitFor(() => app.OnUI(ads => ads.IsDisplayingVideoAds()));
            // The first event after ShowVideo is VideoFinished, and IsDisplayingVideoAds is false
            // again once it has been raised.
            Assert.Equal("VideoFinished", await Next(app, seen));
            Assert.False(await app.OnUI(ads => ads.IsDisplayingVideoAds()));
        }

        [Fact]
        public async Task SkipAdMovesVideoToTheNextProvider_WhoseEarlyCloseIsACancel_AndWithoutProvidersPlayingFails()
        {
            await using (var app = await Start("pubcenterInt", "pubcenterVid,addealsVid"))
            {
                // Skipping before any load moves video to AdDeals, the second entry in
                // "pubcenterVid,addealsVid".
                await app.OnUI(ads => ads.SkipAd(AdType.Video));
                Assert.Equal("VideoLoaded", await After(app, ads => ads.LoadAndPlayVideo()));
                await AdSdkHost.WaitFor(() => app.OnUI(ads => ads.IsDisplayingVideoAds()));
                // Closing the AdDeals video popup early gives VideoCancelled.
                Assert.Equal("VideoCancelled", await After(app, _ => AdDealsPopupAd.CloseShowingAd()));
                Assert.Equal("VideoLoaded", await After(app, ads => ads.LoadAndPlayVideo()));
                // The count is taken after VideoLoaded, so this waits for the event that follows
                // it, once the video plays to its end.
                Assert.Equal("VideoFinished", await Next(app, app.Events.Length));
            }
            await using (var app = await Start("pubcenterInt", "zentezaVid"))
            {
                // No provider is registered under "zentezaVid", so there is nothing to play and
                // the SDK raises VideoPlaybackFailed.
                Assert.Equal("VideoPlaybackFailed", await After(app, ads => ads.LoadAndPlayVideo()));
            }
        }
    }
}
