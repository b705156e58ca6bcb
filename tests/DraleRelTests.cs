/*
 * Tests the DraleRel ad SDK end to end against the server run by the shared DraleRelHost fixture.
 * They check what the server recorded with host.Received, poll for asynchronous outcomes with
 * DraleRelHost.WaitFor, and read internal state from the JSON that DumpContent returns and from
 * the SDK's database. Some tests use the "DraleRel" environment the fixture already started.
 * Others call Register with their own namespace and app id, so their queue, files and database
 * stay apart from the rest. Battery and position come from the PowerManager and Geolocator
 * simulations.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DraleRel;
using DraleRel.adplay;
using Windows.Data.Json;
using Windows.Devices.Geolocation;
using Windows.Storage;
using Windows.System.Power;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Tests
{
    /// <summary>DraleRel's jobs: start-up, prefetch and cache, the request queue, sessions and state.</summary>
    [Collection("DraleRel")]
    public class DraleRelTests
    {
        /// <summary>
        /// Because the class is in an xUnit collection and takes the fixture in its constructor,
        /// one DraleRelHost is shared by every test in the collection, so requests, subscriptions
        /// and simulations left by one test are seen by the next.
        /// </summary>
        private readonly DraleRelHost host;

        public DraleRelTests(DraleRelHost host) { this.host = host; }

        [Fact]
        public async Task StartUpSendsNewSessionStartAndConfig_AndRefusesAnotherAppId()
        {
            // Start-up runs in the background, so config and sessionStart may reach the server
            // after the fixture is ready.
            await DraleRelHost.WaitFor(() => host.Received("/api/v3/config").Length > 0 && host.Received("/api/v3/sessionStart").Length > 0);
            // Exactly one "new" call, even though every test shares the same started SDK.
            var created = Assert.Single(host.Received("/api/v3/new"));
            Assert.Contains("app_id=" + DraleRelHost.AppId, created);
            Assert.Contains("\"pubAppId\":\"" + DraleRelHost.AppId + "\"", host.Received("/api/v3/sessionStart")[0]);
            // IsFirstStart is cleared only after the first start's work has been done, so it is
            // polled rather than read once.
            await DraleRelHost.WaitFor(() => !InstanceManager.Environment["DraleRel"].IsFirstStart);
            // The config the server returns sets the update delay, and an hour here shows its
            // value was applied to Config.
            await DraleRelHost.WaitFor(() => InstanceManager.Environment["DraleRel"].Config.ConfigUpdateDelay == TimeSpan.FromHours(1));

            // AdFactory returns the instance made for the fixture's app id and refuses to make one
            // for a second id in the same process.
            Assert.Same(host.Ad, AdFactory.GetInstance(DraleRelHost.AppId));
            Assert.Throws<InvalidOperationException>(() => AdFactory.GetInstance("another-app"));
        }

        [Fact]
        public async Task AnAdIsRequestedDownloadedCheckedAndPlayable()
        {
            // A larger limit is passed because the ad request, both downloads and the MD5 checks
            // all run before AdPlayable turns true.
            await DraleRelHost.WaitFor(() => host.Ad.AdPlayable, 40);
            // Other namespaces registered by other tests also send requestAd, so the fixture app's
            // request is picked out by its pubAppId.
            var requestAd = host.Received("/api/v3/requestAd").First(r => r.Contains("\"pubAppId\":\"" + DraleRelHost.AppId + "\""));
            Assert.Contains("\"deviceInfo[platform]\":\"windows\"", requestAd);
            // These values are the ones the fixture's battery simulation reports: charging, saver
            // off, 57 percent.
            Assert.Contains("\"batteryState\":\"charging\",\"isBatterySaverEnabled\":\"false\",\"batteryLevel\":\"57\"", requestAd);
            Assert.Contains("\"demo[location][lat]\":\"52.5\",\"demo[location][long]\":\"-13.25\"", requestAd);
            // The position timestamp is sent as Unix milliseconds and must fall within the last
            // hour.
            var located = long.Parse(Regex.Match(requestAd, "\"demo\\[location\\]\\[timestampMillis\\]\":\"(\\d+)\"").Groups[1].Value);
            Assert.InRange(located, DateTimeOffset.Now.AddHours(-1).ToUnixTimeMilliseconds(), DateTimeOffset.Now.ToUnixTimeMilliseconds());

            var dump = JsonObject.Parse(host.Ad.DumpContent());
            // Exactly one bundle is expected in the ad manager's dump, and it must have reached
            // READY.
            var bundle = dump.GetNamedObject("adManager").GetNamedArray("adBundles").Select(b => b.GetObject()).Single();
            Assert.Equal("READY", bundle.GetNamedString("Status"));
            var md5 = bundle.GetNamedObject("PartsMD5");
            // The bundle's files sit under the namespace folder, in a folder named after the file
            // URL's path segment, here "t-video".
            var folder = Path.Combine(ApplicationData.Current.LocalFolder.Path, "DraleRel", "t-video");
            var video = File.ReadAllBytes(Path.Combine(folder, "video.mp4"));
            Assert.Equal(30000, video.Length);
            // PartsMD5 holds lowercase hex digests, so the computed hash is lowered before
            // comparing.
            Assert.Equal(Convert.ToHexString(MD5.HashData(video)).ToLowerInvariant(), md5.GetNamedString("video"));
            Assert.Equal(Convert.ToHexString(MD5.HashData(File.ReadAllBytes(Path.Combine(folder, "postBundle.zip")))).ToLowerInvariant(), md5.GetNamedString("postBundle"));
            // A READY bundle leaves a queued request in the "<namespace>_ad_expire" group that
            // later removes it.
            Assert.Contains(dump.GetNamedObject("networkManager").GetNamedArray("Requests"), r => r.GetObject().GetNamedString("Group") == "DraleRel_ad_expire");
        }

        [Fact]
        public async Task AnUnknownAppIsToldToSleep_AndTheNextRequestWaitsForIt_NoBatteryOrPositionIsSent()
        {
            // Waits until the fixture app has sent its request, so that its battery and position
            // values were read before the simulations below change them.
            await DraleRelHost.WaitFor(() => host.Received("/api/v3/requestAd").Any(r => r.Contains(DraleRelHost.AppId)));
            // From here on there is no battery and no position, so neither may appear in the
            // unknown app's request.
            PowerManager.SimulateBattery(BatteryStatus.NotPresent, EnergySaverStatus.Disabled, 100);
            Geolocator.SimulatePosition(null);
            var env = DraleRelHost.Register("drale-sleep", "drale-unknown-app");
            var errors = new ConcurrentQueue<string>();
            env.Diagnostic += (s, e) => { if (e.Level == LogLevel.Error) errors.Enqueue(e.Message); };
            var ads = env.AdManager;
            await DraleRelHost.WaitFor(() => errors.Any(m => m.Contains("publisher app id not found")));
            // The follow-up ad request sits in the queue as NEW in the "<namespace>_ad_request"
            // group.
            await DraleRelHost.WaitFor(() => Requests(env).Any(r => r.GetNamedString("Group") == "drale-sleep_ad_request" && r.GetNamedString("State") == "NEW"));
            var next = Requests(env).Single(r => r.GetNamedString("Group") == "drale-sleep_ad_request" && r.GetNamedString("State") == "NEW");
            // The server's answer for an unknown app delays the next request, here by more than 15
            // seconds.
            Assert.True(DateTime.Parse(next.GetNamedString("When")) > DateTime.Now.AddSeconds(15));
            // Only one request from this app reached the server, because the next one is held back
            // by the delay.
            var requestAd = Assert.Single(host.Received("\"pubAppId\":\"drale-unknown-app\""));
            Assert.DoesNotContain("battery", requestAd);
            Assert.DoesNotContain("demo[location]", requestAd);
        }

        [Fact]
        public async Task AnExpiredBundleIsDeleted()
        {
            var env = DraleRelHost.Register("drale-expiry", "drale-expiry-app");
            var counts = new ConcurrentQueue<int>();
            env.AdManager.AdAvailability += (s, e) => counts.Enqueue(e.Count);
            // The handler records every AdAvailability count, so 1 shows the first bundle became
            // available.
            await DraleRelHost.WaitFor(() => counts.Contains(1));
            var bundles = (await env.GetDbSafeAsync()).Table<AdBundle>();
            // The READY bundle is kept so its folder and BestBefore can be checked after it
            // expires.
            var expired = bundles.LoadAll().Single(b => b.Status == AdBundleState.READY);
            // The bundle's folder gets a file of the test's: a new download of the same ad does not make it again.
            var marker = Path.Combine(ApplicationData.Current.LocalFolder.Path, "drale-expiry", expired.LocalCacheFolderName, "marker");
            File.WriteAllText(marker, "");
            // SkipWhile drops the zeros raised before the ad was ready, so only a drop back to
            // zero counts; for counts 0, 1, 0 it leaves 1, 0, which contains 0.
            await DraleRelHost.WaitFor(() => counts.SkipWhile(c => c == 0).Contains(0));
            // Matched by BestBefore because a later download of the same ad gets a new row with
            // its own BestBefore.
            Assert.DoesNotContain(bundles.LoadAll(), b => b.BestBefore == expired.BestBefore);
            // The whole bundle folder is deleted, including files the SDK did not write there.
            Assert.False(File.Exists(marker));
            // After the expiry a second ad request is sent for this app.
            await DraleRelHost.WaitFor(() => host.Received("\"pubAppId\":\"drale-expiry-app\"").Length >= 2);
        }

        [Fact]
        public async Task OnceSpaceIsBackAfterALowSpaceCheck_ASeenAdIsReplaced()
        {
            var env = DraleRelHost.Register("drale-space", "drale-space-app");
            // The predicate blocks on the task's Result because WaitFor polls a synchronous
            // condition.
            await DraleRelHost.WaitFor(() => env.AdManager.isAdAvailableAsync().Result, 40);
            // A check that found under 3 MB free left room for one bundle; the disk has room again.
            env.AdManager.MaxBundles = 1;
            // Marking the only playable bundle as seen frees the single slot.
            var bundle = await env.AdManager.GetBundleToPlayAsync();
            await env.AdManager.NotifyAdIsSeen(bundle.Id);
            // A second request for this app shows the seen bundle is being replaced once space
            // allows.
            await DraleRelHost.WaitFor(() => host.Received("/api/v3/requestAd").Count(r => r.Contains("\"pubAppId\":\"drale-space-app\"")) >= 2);
        }

        [Fact]
        public async Task ARestartKeepsReadyBundlesAndSendsQueuedRequests()
        {
            const string ns = "drale-restart", app = "drale-restart-app";
            var env = DraleRelHost.Register(ns, app);
            await DraleRelHost.WaitFor(() => env.AdManager.isAdAvailableAsync().Result, 40);
            // A new request is taken from the environment and queued with a When two seconds
            // ahead, so it is still pending when the process restarts.
            var queued = env.NetworkRequest;
            queued.Url = "http://track.adserver.example/tpat?ad=queued&event=after-restart";
            queued.When = DateTime.Now.AddSeconds(2);
            await env.NetworkManager.AddRequestAsync(queued);
            // Counts this app's requests so far, to show the restart does not ask for another ad.
            var asked = host.Received("\"pubAppId\":\"" + app + "\"").Length;

            // Restart gives back a new environment for the same namespace, which reloads the queue
            // and bundles from storage.
            env = await DraleRelHost.Restart(ns);
            // The queued request was not sent before the restart, so any later send comes from the
            // reloaded queue.
            Assert.Empty(host.Received("event=after-restart"));
            // The ready bundle survives the restart and is available at once, without a new
            // download.
            Assert.True(await env.AdManager.isAdAvailableAsync());
            await DraleRelHost.WaitFor(() => host.Received("event=after-restart").Length == 1);
            // No new ad request was needed, since the stored bundle was kept.
            Assert.Equal(asked, host.Received("\"pubAppId\":\"" + app + "\"").Length);
        }

        [Fact]
        public async Task SuspendingQueuesSessionEnd_ResumingLaterStartsANewSession_ResumingSoonKeepsTheSession()
        {
            // Counts only requests of the fixture app, since other namespaces send sessions too.
            Func<string, int> count = path => host.Received(path).Count(r => r.Contains("\"pubAppId\":\"" + DraleRelHost.AppId + "\""));
            await DraleRelHost.WaitFor(() => count("/api/v3/sessionStart") > 0);
            var starts = count("/api/v3/sessionStart");
            var ends = count("/api/v3/sessionEnd");

            // OnUI returns a task of the task SuspendAsync returns, so both are awaited to let the
            // suspend finish.
            await await host.OnUI(() => Application.Current.SuspendAsync());
            await DraleRelHost.WaitFor(() => count("/api/v3/sessionEnd") == ends + 1);
            // The sessionEnd body carries both the start and the end time as digit strings.
            Assert.Matches("\"start\":\"\\d+\",\"end\":\"\\d+\"", host.Received("/api/v3/sessionEnd").Last());
            // OnUI takes a function with a result, hence the dummy true.
            await host.OnUI(() => { Application.Current.Resume(); return true; });
            await DraleRelHost.WaitFor(() => count("/api/v3/sessionStart") == starts + 1);

            await await host.OnUI(() => Application.Current.SuspendAsync());
            await host.OnUI(() => { Application.Current.Resume(); return true; });
            // After the quick suspend and resume, this wait gives any extra sessionEnd or
            // sessionStart time to arrive before the counts are checked.
            await Task.Delay(TimeSpan.FromSeconds(6));
            Assert.Equal(ends + 1, count("/api/v3/sessionEnd"));
            Assert.Equal(starts + 1, count("/api/v3/sessionStart"));
        }

        [Fact]
        public async Task FailingRequestsAreRetriedUntilTheirTriesOrBestBeforeRunOut_A4xxIsReportedAtOnce()
        {
            var env = DraleRelHost.Register("drale-queue", DraleRelHost.AppId);
            var results = new ConcurrentDictionary<string, List<NetworkResultStatus>>();
            // Each group collects every RequestComplete result, so a list of one shows a request
            // is reported exactly once.
            env.NetworkManager.RequestComplete += (s, e) => results.GetOrAdd(e.Group, _ => new List<NetworkResultStatus>()).Add(e.Result);
            NetworkRequest Request(string group, string url)
            {
                var r = env.NetworkRequest;
                r.Group = group;
                r.Url = url;
                r.ExpectedContentType = NetworkResultContentType.JSON;
                r.RetryPeriod = TimeSpan.FromMilliseconds(200);
                return r;
            }
            var retried = Request("retried", "http://track.adserver.example/tpat?ad=q&event=retried");
            // Three tries in all: three sends are expected, with backoff capped at 300 ms between
            // them.
            retried.RetryCount = 3;
            retried.ProgressiveBackoffEnabled = true;
            retried.MaxBackoffPeriod = TimeSpan.FromMilliseconds(300);
            var stale = Request("stale", "http://track.adserver.example/tpat?ad=q&event=stale");
            // A hundred tries 30 seconds apart, but BestBefore runs out after one second, so the
            // retry due after the first failure is never sent.
            stale.RetryCount = 100;
            stale.RetryPeriod = TimeSpan.FromSeconds(30);
            stale.BestBefore = DateTime.Now.AddSeconds(1);
            // The server has no such path, so this fails on its first answer and its five tries
            // are not used.
            var missing = Request("missing", DraleRelHost.Api + "/missing");
            missing.RetryCount = 5;
            foreach (var r in new[] { retried, stale, missing }) await env.NetworkManager.AddRequestAsync(r);

            // Waits until each of the three requests has reported its final result.
            await DraleRelHost.WaitFor(() => results.Count == 3);
            Assert.Equal(new[] { NetworkResultStatus.ERROR }, results["retried"]);
            Assert.Equal(3, host.Received("event=retried").Length);
            Assert.Equal(new[] { NetworkResultStatus.ERROR }, results["stale"]);
            Assert.Single(host.Received("event=stale"));
            // The 4xx gives FAILED, while the requests that ran out of tries or best-before give
            // ERROR.
            Assert.Equal(new[] { NetworkResultStatus.FAILED }, results["missing"]);
            Assert.Single(host.Received("/api/v3/missing"));
        }

        [Fact]
        public async Task EveryErrorLineReachesTheAppsDiagnostic()
        {
            var errors = new ConcurrentQueue<DiagnosticLogEvent>();
            EventHandler<DiagnosticLogEvent> handler = (s, e) => errors.Enqueue(e);
            // The handler is added to the fixture's ad and taken off at the end, so later tests do
            // not keep feeding this queue.
            host.Ad.Diagnostic += handler;
            var env = InstanceManager.Environment["DraleRel"];
            var request = env.NetworkRequest;
            request.Url = DraleRelHost.Api + "/no-such-path";
            request.Group = "diagnostic";
            await env.NetworkManager.AddRequestAsync(request);
            // The error line for the failed request must reach the app's Diagnostic event,
            // carrying the failed path in its message.
            await DraleRelHost.WaitFor(() => errors.Any(e => e.Level == DiagnosticLogLevel.DIAGNOSTIC_LOG_LEVEL_ERROR && e.Message.Contains("/no-such-path")));
            host.Ad.Diagnostic -= handler;
        }

        [Fact]
        public async Task FilesAreNamedByTheirUrlsPathWithAQueryOrWithNoFolder_AGzipBodyCarriesItsEncoding()
        {
            const string ns = "drale-files";
            var env = DraleRelHost.Register(ns, "drale-files-app");
            var results = new ConcurrentDictionary<string, NetworkResult>();
            env.NetworkManager.RequestComplete += (s, e) => results[e.Group] = e;
            var file = env.NetworkRequest;
            file.Group = "no-folder";
            file.Url = "http://cdn.adserver.example/drale/t-query/video.mp4";
            // A file request that is not part of an ad bundle has no bundle folder to go in.
            file.AsFile = true;
            var gzip = env.NetworkRequest;
            gzip.Group = "gzip";
            gzip.Url = DraleRelHost.Api + "/sessionStart";
            gzip.Method = NetworkRequestMethod.POSTJSON;
            // The body is gzipped before it is sent; the server can still read it as plain JSON.
            gzip.UseGzip = true;
            gzip.Data.Add("pubAppId", "drale-gzip-app");
            foreach (var r in new[] { file, gzip }) await env.NetworkManager.AddRequestAsync(r);

            // The server gives this app's ad with file URLs that carry a query.
            await DraleRelHost.WaitFor(() => env.AdManager.isAdAvailableAsync().Result, 40);
            // The query on the ad's file URL is dropped when naming it, leaving folder "t-query"
            // and file "video.mp4".
            Assert.True(File.Exists(Path.Combine(ApplicationData.Current.LocalFolder.Path, ns, "t-query", "video.mp4")));
            await DraleRelHost.WaitFor(() => results.ContainsKey("no-folder") && results.ContainsKey("gzip"));
            // The loose file is named by the namespace and the request id with the URL's
            // extension, and is reported as an ms-appdata URI.
            Assert.Equal("ms-appdata:///local/" + ns + "\\" + ns + file.Id + ".mp4", results["no-folder"].Data);
            Assert.True(File.Exists(Path.Combine(ApplicationData.Current.LocalFolder.Path, ns, ns + file.Id + ".mp4")));
            Assert.Equal(NetworkResultStatus.DONE, results["gzip"].Result);
            // The server recorded the decoded JSON once, so the gzip body was sent with its
            // encoding named.
            Assert.Single(host.Received("{\"pubAppId\":\"drale-gzip-app\"}"));
        }

        [Fact]
        public async Task ADataFolderThatCannotBeMadeFailsEachOpenOfTheDb_NoneWaitsForever()
        {
            // A file with the namespace's name stops the data folder from being made.
            File.WriteAllText(Path.Combine(ApplicationData.Current.LocalFolder.Path, "drale-nodb"), "");
            var env = DraleRelHost.Register("drale-nodb", DraleRelHost.AppId);
            // Three opens are started together so that none can wait on another's unfinished
            // attempt.
            foreach (var open in new[] { env.GetDbSafeAsync(), env.GetDbSafeAsync(), env.GetDbSafeAsync() })
            {
                // Each open must end within five seconds, and end by throwing IOException.
                Assert.Same(open, await Task.WhenAny(open, Task.Delay(TimeSpan.FromSeconds(5))));
                await Assert.ThrowsAsync<IOException>(() => open);
            }
        }

        [Fact]
        public async Task DeviceInfoMadeOnTheUIThreadOnAFirstRunDoesNotBlockIt()
        {
            // Removing the stored user agent makes the next DeviceInfo behave as on a first run.
            ApplicationData.Current.LocalSettings.Values.Remove("zenteza_user_agent");
            var made = host.OnUI(() => new DeviceInfo());
            // The constructor runs on the UI thread and must return within ten seconds; UserAgent
            // is filled in afterwards.
            Assert.Same(made, await Task.WhenAny(made, Task.Delay(TimeSpan.FromSeconds(10))));
            var info = await made;
            await DraleRelHost.WaitFor(() => info.UserAgent != null);
        }

        [Fact]
        public async Task AnAdThatEndsBeforeItStartsEndsThePlay()
        {
            const string ns = "drale-endfirst";
            var env = new EndsFirstEnvironment();
            // The namespace is registered with this environment before the controller is made, so
            // the controller uses its player.
            InstanceManager.RegisterNameSpace(ns, env);
            env.EndPoint = DraleRelHost.Api;
            env.DeviceId.PublisherId = "drale-end-app";
            var controller = new AdController(ns, 0, UserGender.Unknown);
            await DraleRelHost.WaitFor(() => controller.AdPlayable, 40);

            var play = controller.PlayAdAsync(new AdConfig2()).AsTask();
            // Playing must end within ten seconds even though the player never reports a start.
            Assert.Same(play, await Task.WhenAny(play, Task.Delay(TimeSpan.FromSeconds(10))));
            // The play yields null, and the app's own content is back in the window.
            Assert.Null(await play);
            Assert.Same(host.AppContent, await host.OnUI(() => Window.Current.Content));
        }

        private sealed class EndsFirstEnvironment : StandardEnvironment, IEnvironment
        {
            /// <summary>
            /// Because the class implements IEnvironment again, interface calls reach this hiding
            /// member, and each read gives a new EndsFirstPlayer.
            /// </summary>
            public new IAdViewPlay AdPlayer => new EndsFirstPlayer();
        }

        /// <summary>A player whose ad ends before it starts, as the SDK's player reports an ad whose first view
        /// fails to show.</summary>
        private sealed class EndsFirstPlayer : IAdViewPlay
        {
            public event EventHandler<StartEndEvent> OnStartEnd;
            public AdBundle Ad { get; private set; }
            public Page Page { get; } = new Page();
            public bool EndUnexpectedly => false;
            public bool IsStreaming => false;
            public Task Initialize(AdConfig2 config, UIElement publisherView) => Task.CompletedTask;
            /// <summary>
            /// Loading keeps the bundle and always succeeds.
            /// </summary>
            public Task<bool> LoadAdAsync(AdBundle ad, AdSession session, TimeSpan? timeout = null) { Ad = ad; return Task.FromResult(true); }
            /// <summary>
            /// The event is raised with true at once, with no start before it, and the play reports
            /// false.
            /// </summary>
            public Task<bool> PlayAd() { OnStartEnd?.Invoke(this, new StartEndEvent(true)); return Task.FromResult(false); }
            public void Dispose() { }
        }

        /// <summary>
        /// Reads the queued requests from the network manager's dump as JSON objects.
        /// </summary>
        private static IEnumerable<JsonObject> Requests(IEnvironment env) =>
            env.NetworkManager.DumpContent().GetNamedArray("Requests").Select(r => r.GetObject());
    }
}
