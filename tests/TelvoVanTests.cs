/*
 * Tests for the client's start-up and for the AdControl banner, each run against a local ad
 * server. The start test loads the SDK twice in separate load contexts to check that the
 * installation is reported only once. The banner tests put a control in the window and wait for
 * its events. They check the ad request fields, text and image display, refresh timing, the
 * impression log and its hash, detection of covering elements, and click and logo launches.
 */
using System;
using System.Linq;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Web;
using TelvoVan;
using TelvoVan.Banners.Models;
using Windows.Storage;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;
using Xunit;
using static Tests.TelvoVanHost;

namespace Tests
{
    /// <summary>003 TelvoVan: the client's start and the banner control.</summary>
    public class TelvoVanTests
    {
        /// <summary>
        /// Names of the four TextBlocks that hold the lines of a text ad.
        /// </summary>
        private static readonly string[] Lines = { "Line1", "Line2", "Line3", "Line4" };

        /// <summary>
        /// Builds a 300 by 50 banner for the given ad unit and passes each newly loaded ad to the
        /// callback.
        /// </summary>
        private static AdControl Banner(string adUnitId, Action<BannerAdInfo> loaded)
        {
            var banner = new AdControl { AppKey = AppKey, AdUnitId = adUnitId, Width = 300, Height = 50 };
            banner.AdLoaded += (s, e) => loaded(e.NewAd);
            return banner;
        }

        [Fact]
        public async Task InitializeReportsTheInstallationOnceWithTheAppKeyAndTheInstallationId()
        {
            await using var server = await StartServer();
            // Removes earlier settings so that the first start below is a first installation.
            ApplicationData.Current.LocalSettings.DeleteContainer("_TelvoVan");
            Run(async () =>
            {
                // Two starts of the app: each loads the SDK afresh; only the local settings remain.
                for (var start = 0; start < 2; start++)
                {
                    // A new AssemblyLoadContext gives a separate copy of the SDK whose static
                    // state starts over, like a restart of the app; its types differ from the ones
                    // referenced here, so reflection is used.
                    var client = new AssemblyLoadContext(null).LoadFromAssemblyPath(typeof(TelvoVanClient).Assembly.Location).GetType("TelvoVan.TelvoVanClient");
                    string Status() => client.GetProperty("Status").GetValue(null).ToString();
                    Assert.Equal("NOT_INITIALIZED", Status());
                    // Initialize returns at once while the start continues, which is why the
                    // status reads IN_PROGRESS right afterwards.
                    client.GetMethod("Initialize", new[] { typeof(string) }).Invoke(null, new object[] { AppKey });
                    Assert.Equal("IN_PROGRESS", Status());
                    await Until(() => Status() == "INITIALIZED");
                }
            });
            var settings = (ApplicationDataCompositeValue)ApplicationData.Current.LocalSettings.Containers["_TelvoVan"].Values["controlSettings"];
            // Single proves that only one of the two starts reported the installation, because the
            // second start read the stored flag.
            var report = Form(server.Requests.Single(r => r.Contains("/SW10/LogInstallation")));
            Assert.Equal(AppKey, report["appKey"]);
            // Format "N" writes the Guid as 32 hex digits without hyphens, which is the form the
            // report sends.
            Assert.Equal(((Guid)settings["InstallationId"]).ToString("N"), report["InstallationId"]);
            Assert.True((bool)settings["IsInstallationReported"]);
        }

        [Fact]
        public async Task ABannerShowsTheTextAdTheServerChoseForItsAdUnit()
        {
            await using var server = await StartServer();
            Run(async () =>
            {
                BannerAdInfo ad = null;
                var banner = Banner("text", a => ad = a);
                Window.Current.Content = new Grid { Children = { banner } };
                await Until(() => ad != null);
                Assert.Equal(11, ad.SizedAdId);
                Assert.Equal(new[] { "One", "Two", "Three", "Four" }, Lines.Select(n => ((TextBlock)Find(banner, n)).Text));
                Assert.Equal(Visibility.Visible, Find(banner, "TextAd").Visibility);
                Assert.Equal(Visibility.Visible, Find(banner, "TelvoVanLogo").Visibility);
            });
            var request = Form(server.Requests.Single(r => r.Contains("/SW10/GetAd")));
            Assert.Equal(AppKey, request["appKey"]);
            Assert.Equal("text", request["hostappid"]);
            // Banners send "1" here, while interstitials send "2".
            Assert.Equal("1", request["aut"]);
            Assert.Equal("W10XAML", request["DevPlatform"]);
            Assert.False(string.IsNullOrEmpty(request["InstallationId"]));
            Assert.False(string.IsNullOrEmpty(request["viewmode"]));
        }

        [Fact]
        public async Task NoAdWhenTheServerHasNoneAndAnErrorOnAReplyTheControlCannotRead()
        {
            var inventory = Inventory();
            // A SizedAdId that is not a number makes the reply unreadable, which raises
            // AdLoadingError instead of NoAd.
            inventory["telvovan"]["banners"].AsArray().Add(new JsonObject { ["SizedAdId"] = "not a number", ["AdUnitId"] = "broken" });
            await using var server = await StartServer(inventory);
            Run(async () =>
            {
                string noAd = null;
                Exception error = null;
                var loaded = false;
                var empty = Banner("none", _ => loaded = true);
                empty.NoAd += (s, e) => noAd = e.Message;
                var broken = Banner("broken", _ => loaded = true);
                broken.AdLoadingError += (s, e) => error = e.Error;
                Window.Current.Content = new StackPanel { Children = { empty, broken } };
                await Until(() => noAd != null && error != null);
                Assert.Equal("No ad is currently available", noAd);
                // Neither banner raised AdLoaded, whether the server had no ad or sent an
                // unreadable one.
                Assert.False(loaded);
            });
        }

        [Fact]
        public async Task EveryRefreshIntervalOfAtLeastTwentySecondsTheNextAdIsShown()
        {
            var inventory = Inventory();
            // Both inventory banners are moved to one unit, so refreshes move from the text ad to
            // the image ad.
            foreach (var ad in inventory["telvovan"]["banners"].AsArray()) ad["AdUnitId"] = "both";
            await using var server = await StartServer(inventory);
            Run(async () =>
            {
                var ads = new System.Collections.Generic.List<(BannerAdInfo ad, DateTime at)>();
                var banner = Banner("both", a => ads.Add((a, DateTime.UtcNow)));
                Window.Current.Content = new Grid { Children = { banner } };
                await Until(() => ads.Count == 1);
                var changed = DateTime.UtcNow;
                banner.RefreshInterval = 5;
                // Values below 20 are raised to 20; here a setting of 5 reads back as 20.
                Assert.Equal(20, banner.RefreshInterval);
                await Until(() => ads.Count == 2, 30);
                Assert.Equal(new[] { "Text", "Image" }, ads.Select(a => a.ad.AdType));
                // The second ad must arrive between 19 and 25 seconds after the change, which fits
                // the 20-second minimum.
                Assert.InRange((ads[1].at - changed).TotalSeconds, 19, 25);
                var image = (Image)Find(banner, "ImageAd");
                Assert.Equal(Visibility.Visible, image.Visibility);
                Assert.IsType<BitmapImage>(image.Source);
                Assert.Equal(Visibility.Collapsed, Find(banner, "TextAd").Visibility);
            });
            // The image is fetched exactly once, when the image ad is shown.
            Assert.Single(server.Requests, r => r == "GET http://s10.adserver.example/img/12.png");
        }

        [Fact]
        public async Task TheImpressionIsLoggedOnceTheShownAdIsVisibleInTheActiveWindow()
        {
            await using var server = await StartServer();
            BannerAdInfo ad = null;
            Run(async () =>
            {
                var banner = Banner("text", a => ad = a);
                Window.Current.Content = new Grid { Children = { banner } };
                // Activate makes the window active, because an impression is logged only when the
                // ad shows in the active window.
                Window.Current.Activate();
                await Until(() => server.Requests.Any(r => r.Contains("/SW10/LogAd")));
            });
            var installationId = Form(server.Requests.Single(r => r.Contains("/SW10/GetAd")))["InstallationId"];
            var log = Form(server.Requests.Single(r => r.Contains("/SW10/LogAd")));
            Assert.Equal("11", log["SizedAdId"]);
            Assert.Equal(ad.Time.ToString(), log["time"]);
            // The Hash field is the lowercase hex SHA-1 of the UTF-8 bytes of ad.Hash followed by
            // the installation id; for example, Hash "ab" and id "cd" hash the text "abcd".
            Assert.Equal(Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(ad.Hash + installationId))), log["Hash"]);
        }

        [Fact]
        public async Task ABannerThatAnotherElementCoversRaisesAdCoveredAndLogsNoImpression()
        {
            await using var server = await StartServer();
            Run(async () =>
            {
                FrameworkElement culprit = null;
                var banner = Banner("text", _ => { });
                banner.AdCovered += (s, e) => culprit = e.CulpritElement;
                var cover = new Border { Background = new SolidColorBrush(Windows.UI.Colors.White) };
                // The white Border comes after the banner in the same Grid cell, so it is drawn
                // over the banner and is reported as the culprit.
                Window.Current.Content = new Grid { Background = new SolidColorBrush(Windows.UI.Colors.Black), Children = { banner, cover } };
                Window.Current.Activate();
                await Until(() => culprit != null);
                Assert.Same(cover, culprit);
                // Waits past the time an impression would take, so the check below is meaningful.
                await Task.Delay(1200);
            });
            Assert.DoesNotContain(server.Requests, r => r.Contains("/SW10/LogAd"));
        }

        [Fact]
        public async Task ATapOnTheAdRaisesAdClickAndOpensItsClickLogOnceATapOnTheLogoOpensTheSite()
        {
            await using var server = await StartServer();
            BannerAdInfo clicked = null;
            var launched = Run(async () =>
            {
                BannerAdInfo ad = null;
                var banner = Banner("text", a => ad = a);
                banner.AdClick += (s, e) => clicked = e.Ad;
                Window.Current.Content = new Grid { Children = { banner } };
                await Until(() => ad != null);
                Find(banner, "MainAdPanel").RaiseTapped();
                // Two taps but, as the launch count of 2 below shows, only one click launch; the
                // other launch comes from the logo.
                Find(banner, "MainAdPanel").RaiseTapped();
                await Task.Delay(1100);
                Find(banner, "TelvoVanLogo").RaiseTapped();
                await Task.Delay(100);
            });
            Assert.Equal(11, clicked.SizedAdId);
            Assert.Equal(2, launched.Length);
            var click = new Uri(launched[0]);
            Assert.Equal("http://s10.adserver.example/SW10/LogClick", click.GetLeftPart(UriPartial.Path));
            Assert.Equal("11", HttpUtility.ParseQueryString(click.Query)["SizedAdId"]);
            Assert.Equal("Text", HttpUtility.ParseQueryString(click.Query)["adType"]);
            // The logo opens the site with fixed tracking parameters, and it does not raise
            // AdClick.
            Assert.Equal("http://www.telvovan.com/?utm_source=win10sdk&utm_medium=logo&utm_campaign=win10sdk", launched[1]);
        }
    }
}
