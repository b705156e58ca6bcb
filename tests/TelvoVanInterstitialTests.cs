/*
 * Tests for the full-window interstitial ad, run against a local ad server that each test starts
 * and disposes. Each test drives the ad inside Run and awaits Until to poll for asynchronous
 * events. Request checks placed after Run inspect the server's log of request lines, which Form
 * parses into fields. The client's static Status and the window's popups are shared across tests,
 * so each test leaves no popup open. Tests run one at a time because the assembly turns off
 * parallel test runs.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using TelvoVan;
using TelvoVan.Interstitials.Models;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Xunit;
using static Tests.TelvoVanHost;

namespace Tests
{
    /// <summary>003 TelvoVan: the interstitial.</summary>
    public class TelvoVanInterstitialTests
    {
        /// <summary>
        /// Single throws when no popup or several popups are open, so every call also asserts that
        /// the interstitial opened exactly one popup.
        /// </summary>
        private static UserControl OpenView() => (UserControl)VisualTreeHelper.GetOpenPopups(Window.Current).Single().Child;

        /// <summary>
        /// Counts each logged impression request; a second LogAd request for the same show would
        /// make the count 2.
        /// </summary>
        private static int Impressions(AdServers.AdServer server) => server.Requests.Count(r => r.Contains("/SW10/LogAd"));

        [Fact]
        public async Task LoadAdAsyncRaisesAdLoadedWithTheAdAndCachesIt()
        {
            await using var server = await StartServer();
            Run(async () =>
            {
                await Initialize();
                var interstitial = new InterstitialAd("inter");
                InterstitialAdInfo loaded = null;
                interstitial.AdLoaded += (s, e) => loaded = e.NewAd;
                Assert.False(interstitial.IsFreshInterstitialAvailable);
                var ad = await interstitial.LoadAdAsync();
                Assert.Same(ad, loaded);
                // 21 is the SizedAdId that the server's inventory holds for ad unit "inter", so
                // the same number appears in every interstitial test.
                Assert.Equal(21, ad.SizedAdId);
                Assert.True(interstitial.IsFreshInterstitialAvailable);
            });
            // Checked after Run has returned, so the load has finished; Single also proves the
            // load made exactly one ad request.
            var request = Form(server.Requests.Single(r => r.Contains("/SW10/GetAd")));
            // Interstitials send "2" here, while banners in the banner tests send "1".
            Assert.Equal("2", request["aut"]);
            Assert.Equal("inter", request["hostappid"]);
            Assert.Equal(AppKey, request["appKey"]);
            // The image is fetched during the load, so a later show can use the cached ad without
            // another fetch.
            Assert.Contains("GET http://s10.adserver.example/img/21.png", server.Requests);
        }

        [Fact]
        public async Task NoAdWhenTheServerHasNoneAndAnErrorWhenTheAdHasNoImage()
        {
            var inventory = Inventory();
            // Unit "imageless" has an inventory entry without ImageURL, while unit "none" has no
            // entry at all, so the two loads fail in different ways.
            inventory["telvovan"]["interstitials"].AsArray().Add(new JsonObject { ["SizedAdId"] = 22, ["AdUnitId"] = "imageless" });
            await using var server = await StartServer(inventory);
            Run(async () =>
            {
                await Initialize();
                var empty = new InterstitialAd("none");
                string noAd = null;
                empty.NoAd += (s, e) => noAd = e.Message;
                Assert.Null(await empty.LoadAdAsync());
                Assert.Equal("No ad is currently available", noAd);

                var imageless = new InterstitialAd("imageless");
                Exception error = null;
                imageless.AdLoadingError += (s, e) => error = e.Error;
                Assert.Null(await imageless.LoadAdAsync());
                Assert.NotNull(error);
                Assert.False(imageless.IsFreshInterstitialAvailable);
            });
        }

        [Fact]
        public async Task AnAdWithAnEmptyImageUrlIsAnErrorAndOpensNoPopup()
        {
            var inventory = Inventory();
            inventory["telvovan"]["interstitials"].AsArray().Add(new JsonObject { ["SizedAdId"] = 23, ["AdUnitId"] = "blank", ["ImageURL"] = "" });
            await using var server = await StartServer(inventory);
            Run(async () =>
            {
                await Initialize();
                var blank = new InterstitialAd("blank");
                var errors = 0;
                blank.AdLoadingError += (s, e) => errors++;
                Assert.Null(await blank.LoadAdAsync());
                Assert.False(blank.IsFreshInterstitialAvailable);
                Assert.Null(await blank.ShowAdAsync());
                // Two errors: one from LoadAdAsync and one from ShowAdAsync, which tries to load
                // again because nothing was cached.
                Assert.Equal(2, errors);
                Assert.False(blank.IsOpen);
                // A working unit still opens after the failed one, which shows the failed show
                // left no popup behind.
                Assert.Equal(21, (await new InterstitialAd("inter").ShowAdAsync()).SizedAdId);
                // Closes that popup so it does not stay open into later tests.
                OpenView().RaiseKeyDown(VirtualKey.Escape);
            });
        }

        [Fact]
        public async Task ALoadAskedForBeforeTheClientIsInitializedRunsOnceItIs()
        {
            await using var server = await StartServer();
            Run(async () =>
            {
                // Resets the shared static status, which an earlier test may already have moved to
                // initialized.
                TelvoVanClient.Status = TelvoVanInitializationStatus.NOT_INITIALIZED;
                var interstitial = new InterstitialAd("inter");
                InterstitialAdInfo loaded = null;
                interstitial.AdLoaded += (s, e) => loaded = e.NewAd;
                // The call throws while the client is not initialized, but the load is kept and
                // sends no ad request until Initialize runs.
                await Assert.ThrowsAnyAsync<Exception>(async () => await interstitial.LoadAdAsync());
                Assert.DoesNotContain(server.Requests, r => r.Contains("/SW10/GetAd"));
                await Initialize();
                await Until(() => loaded != null);
                Assert.Equal(21, loaded.SizedAdId);
            });
        }

        [Fact]
        public async Task ShowAdAsyncOpensTheCachedAdFullWindowAndLogsOneImpressionASecondLater()
        {
            await using var server = await StartServer();
            Run(async () =>
            {
                await Initialize();
                var interstitial = new InterstitialAd("inter");
                await interstitial.LoadAdAsync();
                var shown = await interstitial.ShowAdAsync();
                Assert.Equal(21, shown.SizedAdId);
                Assert.True(interstitial.IsOpen);
                Assert.False(interstitial.IsFreshInterstitialAvailable);
                var view = OpenView();
                Assert.Equal(new Uri(shown.ImageURL), ((BitmapImage)((Image)Find(view, "AdImage")).Source).UriSource);
                // A second show while the popup is open returns null and adds no popup.
                Assert.Null(await interstitial.ShowAdAsync());
                Assert.Single(VisualTreeHelper.GetOpenPopups(Window.Current));
                // The impression must wait about a second: none at 0.5 s, exactly one once it
                // arrives, and still one at about 2 s.
                await Task.Delay(500);
                Assert.Equal(0, Impressions(server));
                await Until(() => Impressions(server) == 1);
                await Task.Delay(1500);
                Assert.Equal(1, Impressions(server));
                interstitial.Close();
            });
            var log = Form(server.Requests.Single(r => r.Contains("/SW10/LogAd")));
            Assert.Equal("21", log["SizedAdId"]);
        }

        [Fact]
        public async Task ATapAfterTheFirstSecondRaisesAdClickedAndOpensTheClickLog()
        {
            await using var server = await StartServer();
            InterstitialAdInfo clicked = null;
            var launched = Run(async () =>
            {
                await Initialize();
                var interstitial = new InterstitialAd("inter");
                interstitial.AdClicked += (s, e) => clicked = e.Ad;
                await interstitial.ShowAdAsync();
                var image = Find(OpenView(), "AdImage");
                // This tap falls within the first second after the show and raises no AdClicked.
                image.RaiseTapped();
                Assert.Null(clicked);
                await Task.Delay(2000);
                image.RaiseTapped();
                await Task.Delay(300);
                interstitial.Close();
            });
            // launched.Single() proves that only the later tap launched a URI.
            Assert.Equal(21, clicked.SizedAdId);
            var click = new Uri(launched.Single());
            Assert.Equal("http://s10.adserver.example/SW10/LogClick", click.GetLeftPart(UriPartial.Path));
            Assert.Equal("21", HttpUtility.ParseQueryString(click.Query)["SizedAdId"]);
        }

        [Fact]
        public async Task TheCloseButtonEscapeGamepadBOrCloseClosesThePopupAndRaisesAdClosed()
        {
            await using var server = await StartServer();
            Run(async () =>
            {
                await Initialize();
                var interstitial = new InterstitialAd("inter");
                var closed = 0;
                interstitial.AdClosed += (s, e) => closed++;
                // Four ways to close the popup, each tried on a fresh show in turn.
                var ways = new Action<UserControl>[]
                {
                    view => Find(view, "CloseButton").RaiseTapped(),
                    view => view.RaiseKeyDown(VirtualKey.Escape),
                    view => view.RaiseKeyDown(VirtualKey.GamepadB),
                    _ => interstitial.Close(),
                };
                foreach (var close in ways)
                {
                    // No LoadAdAsync comes first, so each ShowAdAsync loads the ad itself.
                    await interstitial.ShowAdAsync();
                    Assert.True(interstitial.IsOpen);
                    close(OpenView());
                    await Until(() => !interstitial.IsOpen);
                    Assert.Empty(VisualTreeHelper.GetOpenPopups(Window.Current));
                }
                // AdClosed can arrive after IsOpen turns false, so the test waits for all four
                // instead of checking at once.
                await Until(() => closed == ways.Length);
            });
        }
    }
}
