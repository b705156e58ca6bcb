using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SOMAW10;
using Valrerex.AdSdk;
using Windows.Storage;
using Windows.UI.Xaml;
using Xunit;
using MicrosoftBanner = Microsoft.Advertising.WinRT.UI.AdControl;
using TelvoVanBanner = TelvoVan.AdControl;

namespace Tests
{
    /// <summary>Banners: rotation, failures, hiding, statistics and ad-free.</summary>
    public class AdSdkBannerTests
    {
        /// <summary>
        /// This is where the SDK keeps its per-provider counters. The tests read them straight from
        /// local settings.
        /// </summary>
        private static ApplicationDataContainer Stored(string name) => ApplicationData.Current.LocalSettings
            .CreateContainer("Valrerex.AdSdk", ApplicationDataCreateDisposition.Always).CreateContainer(name, ApplicationDataCreateDisposition.Always);

        /// <summary>Starts the app with the banner providers of these ids first in the server's priority.</summary>
        private static async Task<AdSdkHost> StartWithBanners(string providers, bool fresh = true)
        {
            var backend = AdSdkHost.Backend();
            backend["providers"] = providers;
            // With fresh false, the settings stored by the previous app in the same test are kept.
            var app = await AdSdkHost.StartAsync(backend, fresh);
            await app.OnUI(ads =>
            {
                ads.AddTelvoVanBannerProvider("test-key", "test-banner", 50);
                ads.AddMicrosoftBannerProvider("app", "unit", MicrosoftBannerSize.MicrosoftBannerSize_320_50);
                ads.AddSmaatoBannerProvider(1, 2, SmaatoBannerSize.SmaatoBannerSize_728_90);
            });
            await app.InitializeAsync();
            return app;
        }

        /// <summary>
        /// The wait is for exactly count instances, so a count of 0 waits for the banner to go.
        /// </summary>
        private static Task Shown<T>(AdSdkHost app, int count = 1) where T : UIElement =>
            AdSdkHost.WaitFor(async () => (await app.OnScreen<T>()).Length == count);

        [Fact]
        public async Task ShowBannersShowsTheFirstProvidersBannerAtTheBottomCentre_AndCountsItsImpression()
        {
            await using var app = await StartWithBanners("telvovan,pubcenter");
            await app.OnUI(ads => ads.ShowBanners());
            await Shown<TelvoVanBanner>(app);

            var banner = (await app.OnScreen<TelvoVanBanner>()).Single();
            Assert.Equal((VerticalAlignment.Bottom, HorizontalAlignment.Center, 300.0, 50.0),
                (banner.VerticalAlignment, banner.HorizontalAlignment, banner.Width, banner.Height));
            Assert.Equal(60, banner.RefreshInterval);
            Assert.Empty(await app.OnScreen<MicrosoftBanner>());
            await AdSdkHost.WaitFor(() => Stored("BannerImpressions").Values["telvovan"] is 1);
        }

        [Fact]
        public async Task AfterItsShowLimitTheNextProviderTakesOver_AndSkipAdMovesOnToo()
        {
            await using var app = await StartWithBanners("pubcenter,smaato");
            await app.OnUI(ads => ads.ShowBanners());
            await Shown<MicrosoftBanner>(app);

            // One tick keeps pubcenter up and counts its second impression. The next tick hands
            // over to smaato.
            await app.TickBannerTimer();
            await AdSdkHost.WaitFor(() => Stored("BannerImpressions").Values["pubcenter"] is 2);
            Assert.Empty(await app.OnScreen<SomaAdViewer>());

            await app.TickBannerTimer();
            await Shown<SomaAdViewer>(app);
            Assert.Empty(await app.OnScreen<MicrosoftBanner>());
            await AdSdkHost.WaitFor(() => Stored("BannerImpressions").Values["smaato"] is 1);

            await app.OnUI(ads => ads.SkipAd(AdType.Banner));
            await Shown<SomaAdViewer>(app, 0);
            // After the skip, ShowBanners starts again from pubcenter.
            await app.OnUI(ads => ads.ShowBanners());
            await Shown<MicrosoftBanner>(app);
        }

        [Fact]
        public async Task ASmaatoExceptionIsSwallowed_AndTheNextProviderFollowsAfterThreeSeconds()
        {
            await using var app = await StartWithBanners("smaato,pubcenter");
            await app.OnUI(ads => ads.ShowBanners());
            await Shown<SomaAdViewer>(app);

            var clock = Stopwatch.StartNew();
            // Posted to the UI context with Source "SOMAW10", the exception reaches the SDK as a
            // Smaato failure instead of crashing the test.
            await app.OnUI(ads => SynchronizationContext.Current.Post(_ => throw new Exception("network down") { Source = "SOMAW10" }, null));
            await Shown<SomaAdViewer>(app, 0);
            await Shown<MicrosoftBanner>(app);
            // The range allows about three seconds plus scheduling slack.
            Assert.InRange(clock.Elapsed.TotalSeconds, 2.9, 6);
        }

        [Fact]
        public async Task WhenEveryProviderHasFailedTheNextTimerTickTriesAgain()
        {
            await using var app = await StartWithBanners("smaato");
            Action<AdManager> fail = _ => SynchronizationContext.Current.Post(_ => throw new Exception("network down") { Source = "SOMAW10" }, null);
            await app.OnUI(ads => { ads.ShowBanners(); fail(ads); });
            await Task.Delay(300);
            // This tick fails again, so nothing is shown. Only the following tick succeeds.
            await app.TickBannerTimer(fail);
            await Task.Delay(300);
            Assert.Empty(await app.OnScreen<SomaAdViewer>());
            await app.TickBannerTimer();
            await Shown<SomaAdViewer>(app);
        }

        [Fact]
        public async Task HidingBlockingAndTheNetworkTurnBannersOffAndOn()
        {
            await using var app = await StartWithBanners("pubcenter");
            await app.OnUI(ads => ads.ShowBanners());
            await Shown<MicrosoftBanner>(app);

            await app.OnUI(ads => ads.HideBanners());
            await Shown<MicrosoftBanner>(app, 0);
            await app.OnUI(ads => ads.ShowBanners());
            await Shown<MicrosoftBanner>(app);

            await app.OnUI(ads => ads.SetBannerBlock(true));
            await Shown<MicrosoftBanner>(app, 0);
            await app.OnUI(ads => ads.ShowBanners());
            await Task.Delay(300);
            Assert.Empty(await app.OnScreen<MicrosoftBanner>());
            await app.OnUI(ads => ads.SetBannerBlock(false));
            await Shown<MicrosoftBanner>(app);

            await app.OnUI(ads => ads.SimulateNetwork(false));
            await Shown<MicrosoftBanner>(app, 0);
            await app.OnUI(ads => ads.SimulateNetwork(true));
            await Shown<MicrosoftBanner>(app);

            // The network drops and comes back during a block: the block holds until it is lifted.
            await app.OnUI(ads => ads.SetBannerBlock(true));
            await Shown<MicrosoftBanner>(app, 0);
            // The network returning does not lift the block, and ShowBanners is ignored while it
            // holds.
            await app.OnUI(ads => { ads.SimulateNetwork(false); ads.SimulateNetwork(true); ads.ShowBanners(); });
            await Task.Delay(300);
            Assert.Empty(await app.OnScreen<MicrosoftBanner>());
            await app.OnUI(ads => ads.SetBannerBlock(false));
            await Shown<MicrosoftBanner>(app);
        }

        [Fact]
        public async Task RequestsImpressionsAndClicksAreSentAtTheNextStart_ThenCleared()
        {
            await using (var app = await StartWithBanners("smaato"))
            {
                await app.OnUI(ads => ads.ShowBanners());
                await Shown<SomaAdViewer>(app);
                // The point falls on the bottom-centre Smaato banner, so the tap counts as a
                // click.
                await app.OnUI(_ => Window.Current.TapAt(640, 700));
                await AdSdkHost.WaitFor(() => Stored("BannerClicks").Values["smaato"] is 1);
            }
            await using (var app = await StartWithBanners("smaato", fresh: false))
            {
                await AdSdkHost.WaitFor(() => app.Received("api/stats").Length == 1);
                var stats = app.Received("api/stats").Single();
                Assert.Equal("{\"smaato\":1}", stats["impressions"].ToJsonString());
                Assert.Equal("{\"smaato\":1}", stats["clicks"].ToJsonString());
                Assert.Equal("{\"smaato\":1}", stats["requests"].ToJsonString());
                // After they are sent, the stored counters are cleared. That is why the third
                // start sends nothing.
                Assert.Empty(Stored("BannerImpressions").Values);
            }
            await using (var app = await StartWithBanners("smaato", fresh: false))
            {
                Assert.Empty(app.Received("api/stats"));
            }
        }

        [Fact]
        public async Task AdFreeStopsTheBanners_AndHoldsOnTheNextStart()
        {
            await using (var app = await StartWithBanners("pubcenter"))
            {
                await app.OnUI(ads => ads.ShowBanners());
                await Shown<MicrosoftBanner>(app);
                // Ad-free is stored, so banners stay off in the next app too.
                await app.OnUI(ads => ads.SetAdFree());
                await Shown<MicrosoftBanner>(app, 0);
            }
            await using (var app = await StartWithBanners("pubcenter", fresh: false))
            {
                await app.OnUI(ads => ads.ShowBanners());
                await Task.Delay(500);
                Assert.Empty(await app.OnScreen<MicrosoftBanner>());
            }
        }
    }
}
