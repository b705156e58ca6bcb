/*
 * Exercises the ad manager's startup. It covers configuration calls that are accepted before
 * Initialize and refused after it, the start counters sent in the startup request, the provider
 * priority and settings the server returns and their reuse on an offline start, Initialize's
 * thread and once-only rules, setting lookups with their log lines, and news timestamps. Each test
 * starts an app through AdSdkHost, often after adjusting a backend dictionary, runs SDK calls on
 * the UI thread through OnUI, and then inspects what the server received. Stored values live in a
 * local-settings container, so a start with fresh: false sees what an earlier start in the same
 * test wrote.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SOMAW10;
using Valrerex.AdSdk;
using Windows.Networking.Connectivity;
using Windows.Storage;
using Xunit;

namespace Tests
{
    /// <summary>Configuration, Initialize and its startup request, server settings and news.</summary>
    public class AdSdkStartTests
    {
        /// <summary>
        /// Opens the SDK's settings container, creating it if needed, so tests can read
        /// ProviderPriority_BAN or plant an older CurrentVersion between starts.
        /// </summary>
        private static ApplicationDataContainer Stored =>
            ApplicationData.Current.LocalSettings.CreateContainer("Valrerex.AdSdk", ApplicationDataCreateDisposition.Always);

        [Fact]
        public async Task ConfigurationBeforeInitializeTakesEffect_AndIsRefusedAfterIt()
        {
            var backend = AdSdkHost.Backend();
            // With "providers" removed, the reply carries no server priority to compete with the
            // default order set below.
            backend.Remove("providers");
            await using var app = await AdSdkHost.StartAsync(backend);
            // Every configuration call here runs before InitializeAsync, and the loop at the end
            // checks that the same kind of calls throw once Initialize has run.
            await app.OnUI(ads =>
            {
                ads.AddMicrosoftBannerProvider("app", "unit", MicrosoftBannerSize.MicrosoftBannerSize_300_50);
                ads.AddSmaatoBannerProvider(1, 2, SmaatoBannerSize.SmaatoBannerSize_300_250);
                ads.SetDefaultPriority(AdType.Banner, "smaato", "pubcenter");
                ads.UseStaging(true);
                ads.OverridePackageName("com.example.game");
            });
            await app.InitializeAsync();

            // UseStaging(true) moves the startup request to the staging host on port 3000. The
            // trailing space in the prefix makes the path match exactly rather than as the start
            // of a longer path.
            Assert.Contains(app.Server.Requests, r => r.StartsWith("POST http://staging.ads-backend.example:3000/api/startup_request "));
            // Single also asserts that exactly one startup request was sent.
            Assert.Equal("com.example.game", (string)app.Received("api/startup_request").Single()["package_name"]);
            await app.OnUI(ads => ads.ShowBanners());
            await AdSdkHost.WaitFor(async () => (await app.OnScreen<SomaAdViewer>()).Length == 1);
            foreach (var call in new Action<AdManager>[]
            {
                ads => ads.AddTelvoVanBannerProvider("key", "unit", 50),
                ads => ads.AddMicrosoftVideoProvider("app", "unit"),
                ads => ads.UseStaging(false),
                ads => ads.ClearData(),
            })
            {
                // Record.Exception runs each call on the UI thread and returns what it threw, so
                // the exception is asserted here instead of escaping into the dispatcher. A call
                // that throws nothing yields null, which fails IsType.
                Assert.IsType<InvalidOperationException>(await app.OnUI(ads => Record.Exception(() => call(ads))));
            }
        }

        [Fact]
        public async Task EachStartIsCountedAndSent_ANewVersionRestartsItsCount_ClearDataStartsOver()
        {
            // One full app start. The optional before action runs on the UI thread ahead of
            // Initialize, and the result is the pair of counts from the single startup request.
            async Task<(int, int)> Start(bool fresh, Action<AdManager> before = null)
            {
                await using var app = await AdSdkHost.StartAsync(fresh: fresh);
                if (before != null) await app.OnUI(before);
                await app.InitializeAsync();
                var request = app.Received("api/startup_request").Single();
                return ((int)request["start_count"], (int)request["current_version_start_count"]);
            }

            // A fresh start gives (1, 1), and a second start on the kept data gives (2, 2).
            Assert.Equal((1, 1), await Start(true));
            Assert.Equal((2, 2), await Start(false));
            // An older stored CurrentVersion makes the next start count as a new version: the
            // total goes on to 3 while the version count restarts at 1.
            Stored.Values["CurrentVersion"] = "0.9.0.0";
            Assert.Equal((3, 1), await Start(false));
            // ClearData before Initialize wipes the stored counts, so counting begins again at (1,
            // 1).
            Assert.Equal((1, 1), await Start(false, ads => ads.ClearData()));
        }

        [Fact]
        public async Task TheServersPrioritiesSortTheProviders_AndItsSettingsHoldOnAnOfflineStart()
        {
            var backend = AdSdkHost.Backend();
            backend["providers"] = "smaato,pubcenter";
            await using (var app = await AdSdkHost.StartAsync(backend))
            {
                await app.OnUI(ads =>
                {
                    ads.AddMicrosoftBannerProvider("app", "unit", MicrosoftBannerSize.MicrosoftBannerSize_300_50);
                    ads.AddSmaatoBannerProvider(1, 2, SmaatoBannerSize.SmaatoBannerSize_300_250);
                });
                await app.InitializeAsync();
                // The server's order is stored as received, which is the reverse of the
                // registration order above.
                Assert.Equal("smaato,pubcenter", Stored.Values["ProviderPriority_BAN"]);
                await app.OnUI(ads => ads.ShowBanners());
                await AdSdkHost.WaitFor(async () => (await app.OnScreen<SomaAdViewer>()).Length == 1);
            }

            // The try/finally turns the simulated network back on even when an assertion fails, so
            // later tests are not left offline.
            await NetworkInformation.SimulateNetwork(false);
            try
            {
                await using var offline = await AdSdkHost.StartAsync(fresh: false);
                await offline.OnUI(ads => ads.Initialize(1));
                // Offline, level_count still reads 12 from the settings stored by the online start
                // rather than the default 0, and no request reaches the server.
                Assert.Equal(12, await offline.OnUI(ads => ads.GetIntSetting("level_count", 0)));
                Assert.Empty(offline.Server.Requests);
            }
            finally
            {
                await NetworkInformation.SimulateNetwork(true);
            }
        }

        [Fact]
        public async Task InitializeOffTheUiThreadOrTwiceThrows()
        {
            await using var app = await AdSdkHost.StartAsync();
            // Calling Initialize directly from the test thread, not through OnUI, throws.
            Assert.Throws<InvalidOperationException>(() => app.Ads.Initialize(1));
            await app.InitializeAsync();
            Assert.IsType<InvalidOperationException>(await app.OnUI(ads => Record.Exception(() => ads.Initialize(1))));
            // The refused second Initialize sends no second startup request.
            Assert.Single(app.Received("api/startup_request"));
        }

        [Fact]
        public async Task SettingsGiveTheServersValue_ElseTheDefault_AndTheLogShowsWhatIsMissing()
        {
            await using var app = await AdSdkHost.StartAsync();
            await app.InitializeAsync();
            var output = Console.Out;
            var log = new StringWriter();
            // Console output is redirected so the SDK's log lines can be searched after the block.
            Console.SetOut(log);
            try
            {
                Assert.Equal(12, await app.OnUI(ads => ads.GetIntSetting("level_count", 0)));
                Assert.Equal("hello", await app.OnUI(ads => ads.GetStringSetting("greeting", "")));
                // At Error level, a value that fails to parse is still logged and the default 5 is
                // returned, while a missing key returns 6 silently. Only at Info level is a
                // missing setting reported.
                await app.OnUI(ads => ads.SetLogLevel(LogLevel.Error));
                Assert.Equal(5, await app.OnUI(ads => ads.GetIntSetting("broken_int", 5)));
                Assert.Equal(6, await app.OnUI(ads => ads.GetIntSetting("absent", 6)));
                await app.OnUI(ads => ads.SetLogLevel(LogLevel.Info));
                Assert.Equal("none", await app.OnUI(ads => ads.GetStringSetting("missing", "none")));
            }
            finally
            {
                Console.SetOut(output);
                // Restores the console and turns logging off, even if an assertion failed, so
                // later tests neither write into this StringWriter nor log.
                await app.OnUI(ads => ads.SetLogLevel(LogLevel.Disabled));
            }
            var lines = log.ToString();
            Assert.Contains("AdManager: Couldn't parse setting \"broken_int\"=\"twelve\" as integer", lines);
            Assert.DoesNotContain("\"absent\"", lines);
            Assert.Contains("AdManager: Setting \"missing\" was not received", lines);
        }

        [Fact]
        public async Task NewsTimestampsGoOutWithTheStartupRequest_AndTheReplysNewsIsRaised()
        {
            // Unix seconds, the unit the news times and the request's timestamps use.
            var now = (int)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var backend = AdSdkHost.Backend();
            // One news item lies in the past and one lies far in the future.
            backend["news"] = new System.Text.Json.Nodes.JsonArray(
                new System.Text.Json.Nodes.JsonObject { ["id"] = "old", ["time"] = now - 100, ["popup"] = true },
                new System.Text.Json.Nodes.JsonObject { ["id"] = "next", ["time"] = now + 100000, ["popup"] = true });
            await using (var app = await AdSdkHost.StartAsync(backend))
            {
                await app.InitializeAsync();
                Assert.Contains("NewsDataAvailable old 2", app.Events);
                // Marking the news read and the popup shown stores timestamps that the next start
                // sends.
                await app.OnUI(ads => { ads.NewsRead(); ads.NewsPopupShown(); });
            }
            await using (var app = await AdSdkHost.StartAsync(backend, fresh: false))
            {
                await app.InitializeAsync();
                var request = app.Received("api/startup_request").Single();
                // The 60-second window allows for the time between capturing now and these calls.
                Assert.InRange((int)request["news_last_read"], now, now + 60);
                Assert.Equal((int)request["news_last_read"], await app.OnUI(ads => ads.GetNewsReadTimestamp()));
                Assert.InRange((int)request["news_last_shown"], now, now + 60);
                Assert.Contains("NewsDataAvailable next 1", app.Events);
            }
        }
    }
}
