/*
 * Tests of cross promotion and of suspend, resume, network and resize handling. Each start puts
 * the test's promotions into the backend with pubcenter as the only banner provider, then
 * initializes; the startup promotion opens without further calls. A promotion is identified by the
 * guid posted to api/incr_promo_impressions. The user answers by raising ScriptNotify on the
 * popup's mWebView. The "Valrerex.AdSdk" local settings container survives starts made with fresh
 * false, which is how answers, timestamps and counters carry over. Some tests shift private
 * AdManager timestamps by reflection to simulate elapsed time.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Valrerex.AdSdk;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;
using MicrosoftBanner = Microsoft.Advertising.WinRT.UI.AdControl;

namespace Tests
{
    /// <summary>Cross promotion and the app's lifecycle.</summary>
    public class AdSdkPromotionTests
    {
        /// <summary>
        /// Each guid is also the body of its page and the end of its click URL.
        /// </summary>
        private const string A = "0000000a-0000-0000-0000-000000000000", B = "0000000b-0000-0000-0000-000000000000", C = "0000000c-0000-0000-0000-000000000000";

        /// <summary>
        /// Lower positions win. Placement 0 is the one that opens at startup; the first test shows
        /// that a placement 1 entry is passed over even with the lowest position.
        /// </summary>
        private static JsonObject Promotion(string guid, int position, int reshow = 0, int placement = 0) => new JsonObject
        {
            ["guid"] = guid, ["promo_placement"] = placement, ["position"] = position, ["reshow"] = reshow,
            ["html"] = $"<html><body>{guid}</body></html>", ["click_url"] = $"https://store.example/apps/{guid}",
        };

        /// <summary>
        /// fresh true deletes the stored settings container first; fresh false keeps what earlier
        /// starts stored.
        /// </summary>
        private static async Task<AdSdkHost> Start(bool fresh, params JsonObject[] promotions)
        {
            var backend = AdSdkHost.Backend();
            backend["providers"] = "pubcenter";
            backend["promotions"] = new JsonArray(promotions);
            var app = await AdSdkHost.StartAsync(backend, fresh);
            // The banner provider must be added before InitializeAsync, like the providers in the
            // ad tests.
            await app.OnUI(ads => ads.AddMicrosoftBannerProvider("app", "unit", MicrosoftBannerSize.MicrosoftBannerSize_320_50));
            await app.InitializeAsync();
            return app;
        }

        /// <summary>
        /// Lists guids in the order the server received the posts. The list is cumulative over the
        /// current start.
        /// </summary>
        private static string[] Impressions(AdSdkHost app) => app.Received("api/incr_promo_impressions").Select(r => (string)r["guid"]).ToArray();

        private static async Task Opened(AdSdkHost app, params string[] guids)
        {
            // Opened(app, A, B) therefore means B is the second impression of this start, not the
            // only one.
            await AdSdkHost.WaitFor(() => Impressions(app).Length == guids.Length);
            Assert.Equal(guids, Impressions(app));
            Assert.True(await app.OnUI(ads => ads.IsCrossPromotionOpen()));
        }

        /// <summary>The user answers the promotion on screen (its page calls window.external.notify).</summary>
        private static async Task Answer(AdSdkHost app, string answer)
        {
            // Single requires exactly one open promotion web view. The wait afterwards holds until
            // the SDK has closed the promotion.
            await app.OnUI(_ => VisualTreeHelper.GetOpenPopups(Window.Current)
                .Select(p => (p.Child as FrameworkElement)?.FindName("mWebView") as WebView).Single(w => w != null).RaiseScriptNotify(answer));
            await AdSdkHost.WaitFor(() => app.OnUI(ads => !ads.IsCrossPromotionOpen()));
        }

        [Fact]
        public async Task TheEligibleStartupPromotionWithTheLowestPositionOpens_AndItsImpressionIsPosted()
        {
            // C has position 0 but placement 1, so it is skipped; B at position 1 beats A at 2.
            await using var app = await Start(true, Promotion(A, 2), Promotion(B, 1), Promotion(C, 0, placement: 1));
            await Opened(app, B);
            var web = await app.OnUI(_ => VisualTreeHelper.GetOpenPopups(Window.Current)
                .Select(p => (p.Child as FrameworkElement)?.FindName("mWebView") as WebView).Single(w => w != null));
            // The page is given an eval script that sets overflow to hidden.
            Assert.Contains(web.InvokedScripts, s => s.Key == "eval" && s.Value.Single().Contains("overflow = 'hidden'"));
        }

        [Fact]
        public async Task NoHidesThePromotionForTheSession_NeverForGood_YesOpensItsClickUrlAndPostsTheClick()
        {
            await using (var app = await Start(true, Promotion(A, 1), Promotion(B, 2)))
            {
                await Opened(app, A);
                // "no" hides A for this session only, so the next startup show picks B.
                await Answer(app, "no");
                await app.OnUI(ads => ads.ShowCrosspromotion((int)PromotionType.ON_STARTUP));
                await Opened(app, A, B);
                await Answer(app, "never");
                // A was answered no and B never, so showing again posts no impression; the 500 ms
                // wait gives one time to arrive.
                await app.OnUI(ads => ads.ShowCrosspromotion((int)PromotionType.ON_STARTUP));
                await Task.Delay(500);
                Assert.Equal(new[] { A, B }, Impressions(app));
            }
            await using (var app = await Start(false, Promotion(A, 1), Promotion(B, 2)))
            {
                // The restart keeps stored settings, yet A opens again because "no" did not
                // outlive the session.
                await Opened(app, A);
                await Answer(app, "yes");
                // "yes" posts a click carrying the promotion's guid.
                await AdSdkHost.WaitFor(() => app.Received("api/incr_promo_clicks").Length == 1);
                Assert.Equal(A, (string)app.Received("api/incr_promo_clicks").Single()["guid"]);
            }
            await using (var app = await Start(false, Promotion(A, 1), Promotion(B, 2)))
            {
                await Task.Delay(500);
                // On the third start nothing opens: A was answered yes and B never.
                Assert.Empty(Impressions(app));
            }
        }

        [Fact]
        public async Task BackAnswersThePromotionWithNo()
        {
            await using var app = await Start(true, Promotion(A, 1), Promotion(B, 2));
            await Opened(app, A);
            // PressBack returns true when the press was handled. It closes the promotion as a
            // "no", so the next show opens B.
            Assert.True(await app.OnUI(_ => SystemNavigationManager.PressBack()));
            Assert.False(await app.OnUI(ads => ads.IsCrossPromotionOpen()));
            await app.OnUI(ads => ads.ShowCrosspromotion((int)PromotionType.ON_STARTUP));
            await Opened(app, A, B);
        }

        [Fact]
        public async Task APromotionIsShownAgainOnlyAfterItsReshowHours()
        {
            await using (var app = await Start(true, Promotion(A, 1, reshow: 24)))
                await Opened(app, A);
            await using (var app = await Start(false, Promotion(A, 1, reshow: 24)))
            {
                await Task.Delay(500);
                // Within the 24 reshow hours, a restart shows nothing.
                Assert.Empty(Impressions(app));
            }
            var stored = ApplicationData.Current.LocalSettings.CreateContainer("Valrerex.AdSdk", ApplicationDataCreateDisposition.Always);
            // The timestamp is stored per guid as DateTime.ToBinary. Setting it 25 hours back puts
            // A past its 24 hours.
            stored.Values["PromotionTimestampKey"] = new ApplicationDataCompositeValue { [A] = DateTime.Now.AddHours(-25).ToBinary() };
            await using (var app = await Start(false, Promotion(A, 1, reshow: 24)))
                await Opened(app, A);
        }

        [Fact]
        public async Task SuspendingClosesThePromotionAndPausesBanners_ResumingCountsAStartSendsStatisticsAndShowsThemAgain()
        {
            await using var app = await Start(true, Promotion(A, 1));
            await Opened(app, A);
            await app.OnUI(ads => ads.ShowBanners());
            await AdSdkHost.WaitFor(async () => (await app.OnScreen<MicrosoftBanner>()).Length == 1);
            var stored = ApplicationData.Current.LocalSettings.CreateContainer("Valrerex.AdSdk", ApplicationDataCreateDisposition.Always);
            // The impression is counted in the BannerImpressions container before the suspend, so
            // the stats post can report it.
            await AdSdkHost.WaitFor(() => stored.Containers["BannerImpressions"].Values.ContainsKey("pubcenter"));

            await await app.OnUI(_ => Application.Current.SuspendAsync());
            Assert.False(await app.OnUI(ads => ads.IsCrossPromotionOpen()));
            await AdSdkHost.WaitFor(async () => (await app.OnScreen<MicrosoftBanner>()).Length == 0);
            await app.OnUI(_ => Application.Current.Resume());
            // The fresh start counted 1, so the resume makes StartCount 2.
            Assert.Equal(2, stored.Values["StartCount"]);
            await Opened(app, A, A);
            await AdSdkHost.WaitFor(async () => (await app.OnScreen<MicrosoftBanner>()).Length == 1);
            await AdSdkHost.WaitFor(() => app.Received("api/stats").Length == 1);
            // The single stats post reports the one pubcenter banner impression counted above.
            Assert.Equal("{\"pubcenter\":1}", app.Received("api/stats").Single()["impressions"].ToJsonString());

            // Away for over an hour, over five minutes after the startup reply: the providers are reset and the
            // startup request goes out again.
            await await app.OnUI(_ => Application.Current.SuspendAsync());
            // The suspend time is moved 2 hours back and the startup time 3 hours back. Resume
            // then sees over an hour away and over five minutes since the startup reply, and sends
            // the startup request again.
            await app.OnUI(ads =>
            {
                foreach (var (field, hours) in new[] { ("mSuspendTime", 2), ("mStartupTime", 3) })
                    typeof(AdManager).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(ads, DateTime.Now.AddHours(-hours));
                Application.Current.Resume();
            });
            await AdSdkHost.WaitFor(() => app.Received("api/startup_request").Length == 2);
            // Start count 3: one for the fresh start and one for each resume.
            Assert.Equal(3, (int)app.Received("api/startup_request").Last()["start_count"]);
            await Task.Delay(300);
            // After the reset, no banner is back within 300 ms.
            Assert.Empty(await app.OnScreen<MicrosoftBanner>());
        }

        [Fact]
        public async Task ANetworkChangeTurnsBannersOffAndOn_AndAWindowResizeResizesTheOverlays()
        {
            await using var app = await Start(true, Promotion(A, 1));
            await Opened(app, A);
            await app.OnUI(ads => ads.ShowBanners());
            await AdSdkHost.WaitFor(async () => (await app.OnScreen<MicrosoftBanner>()).Length == 1);

            try
            {
                // The network is restored in finally so later tests do not run offline.
                await NetworkInformation.SimulateNetwork(false);
                await AdSdkHost.WaitFor(async () => (await app.OnScreen<MicrosoftBanner>()).Length == 0);
            }
            finally
            {
                await NetworkInformation.SimulateNetwork(true);
            }
            await AdSdkHost.WaitFor(async () => (await app.OnScreen<MicrosoftBanner>()).Length == 1);

            await app.OnUI(_ => Window.Current.Resize(800, 600));
            var overlays = await app.OnUI(_ => VisualTreeHelper.GetOpenPopups(Window.Current).Select(p => (FrameworkElement)p.Child).ToArray());
            // The two popups open here are the promotion and the banner overlay; each is resized
            // to the new 800x600 window.
            Assert.Equal(2, overlays.Length);
            Assert.All(overlays, o => Assert.Equal((800.0, 600.0), (o.Width, o.Height)));
        }
    }
}
