/*
 * Drives DraleRel's ad player end to end on the shared host. It covers the default ad's cached
 * video and end card, its session report and the next ad request; controls during the video (mute,
 * window deactivation, Back with its dialog, suspend and resume); end-card commands; MRAID and
 * third-party ads served to their own namespaces through AdController; the null result when no ad
 * is ready; and AdStatistics under a comma-decimal culture. The "DraleRel" collection gives every
 * test the same DraleRelHost, so xUnit runs them one at a time on one UI thread and one SDK
 * instance, and the server's request log holds earlier tests' requests. Play records the ad's
 * events in a queue, Received and Report search the server's log, and Capture tees standard output
 * until Dispose restores it.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DraleRel;
using DraleRel.adplay;
using Windows.Graphics.Display;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Tests
{
    /// <summary>DraleRel's player: a cached video ad through to its report, MRAID ads and their commands, the
    /// player's controls, one ad at a time.</summary>
    [Collection("DraleRel")]
    public class DraleRelPlayTests : IDisposable
    {
        private readonly DraleRelHost host;
        /// <summary>
        /// A concurrent queue, because the SDK raises events while the test thread reads them.
        /// </summary>
        private readonly ConcurrentQueue<string> events = new ConcurrentQueue<string>();

        public DraleRelPlayTests(DraleRelHost host) { this.host = host; }

        /// <summary>
        /// Hooks start, end and view events into events, waits up to 40 s for the ad to become
        /// playable, and plays it on the UI thread. OnUI returns a Task&lt;Task&lt;string&gt;&gt;,
        /// so the double await yields the played ad's id.
        /// </summary>
        private async Task<string> Play(ZentezaAd ad)
        {
            EventHandler<AdEventArgs> start = (s, e) => events.Enqueue("start " + e.Id);
            EventHandler<AdEndEventArgs> end = (s, e) => events.Enqueue($"end {e.Id} cta={e.CallToActionClicked}");
            EventHandler<AdViewEventArgs> view = (s, e) => events.Enqueue($"view {e.Id} completed={e.IsCompletedView} length={e.VideoDuration.TotalSeconds}");
            ad.OnAdStart += start;
            ad.OnAdEnd += end;
            ad.OnVideoView += view;
            await DraleRelHost.WaitFor(() => ad.AdPlayable, 40);
            return await await host.OnUI(() => ad.PlayAdAsync(new AdConfig()).AsTask());
        }

        /// <summary>
        /// An ad counts as over once its end event has arrived and the window shows the app's own
        /// grid again.
        /// </summary>
        private Task WaitForEnd(string id) => DraleRelHost.WaitFor(() => events.Any(e => e.StartsWith("end " + id)) && host.OnUI(() => Window.Current.Content == host.AppContent).Result);

        /// <summary>
        /// The report body holds the ad's fields as JSON inside a JSON string, so the id is
        /// searched for with escaped quotes. The last matching report wins.
        /// </summary>
        private string Report(string id) => host.Received("/api/v3/reportAd").LastOrDefault(r => r.Contains("\\\"id\\\":\\\"" + id + "\\\""));

        [Fact]
        public async Task ACachedVideoAdPlaysThenItsEndCard_BackClosesIt_AndTheSessionIsReported()
        {
            // The counts are taken first because the shared server still holds earlier tests'
            // requests, so only increases prove anything.
            var asked = host.Received("/api/v3/requestAd").Count(r => r.Contains(DraleRelHost.AppId));
            var reports = host.Received("/api/v3/reportAd").Length;
            var id = await Play(host.Ad);

            Assert.Equal("t-video", id);
            Assert.Contains("start t-video", events);
            // While the ad plays, the window shows the player instead of the app's grid.
            Assert.NotSame(host.AppContent, await host.OnUI(() => Window.Current.Content));
            await host.ShownWebView();
            Assert.Contains(host.Received("event=postroll_view"), r => r.Contains("ad=t-video"));
            Assert.Contains(host.Received("event=play_percentage_"), r => r.Contains("ad=t-video"));
            // Back at the end card closes the ad.
            await host.OnUI(SystemNavigationManager.PressBack);

            await WaitForEnd("t-video");
            // The view event reports a completed view and a 3-second video.
            Assert.Contains("view t-video completed=True length=3", events);
            Assert.Contains("end t-video cta=False", events);
            await DraleRelHost.WaitFor(() => host.Received("/api/v3/reportAd").Length > reports);
            var report = Report("t-video");
            Assert.Contains("\"AdType\":\"zenteza_local\"", report);
            Assert.Contains("\"IsCompletedView\":\"true\"", report);
            // PlaysDuration holds an escaped JSON array with a single number.
            Assert.Matches("\"PlaysDuration\":\"\\[\\\\\"\\d+\\\\\"\\]\"", report);
            // After the ad ends, the SDK asks the server for another ad for this app.
            await DraleRelHost.WaitFor(() => host.Received("/api/v3/requestAd").Count(r => r.Contains(DraleRelHost.AppId)) > asked);
        }

        [Fact]
        public async Task DuringTheVideo_MuteDeactivationBackAndTheDialogWork_AndASecondPlayGetsNull()
        {
            // The end-card count is taken here so the last assertion can show that ending through
            // the dialog skips the end card.
            var endCards = host.Received("ad=t-video&event=postroll_view").Length;
            var id = await Play(host.Ad);
            // A second play while an ad is showing returns null.
            Assert.Null(await await host.OnUI(() => host.Ad.PlayAdAsync(new AdConfig()).AsTask()));
            var media = await host.OnUI(() => DraleRelHost.Visible<MediaElement>(Window.Current.Content).Single());

            var mute = await host.OnUI(() => DraleRelHost.Visible<Button>(Window.Current.Content).Single(b => b.Name == "vg_mute"));
            // OnUI takes a function with a result, so actions return true.
            await host.OnUI(() => { mute.RaiseClick(); return true; });
            Assert.True(media.IsMuted);
            await host.OnUI(() => { mute.RaiseClick(); return true; });
            Assert.False(media.IsMuted);
            // Both clicks are tracked: one mute and one unmute.
            await DraleRelHost.WaitFor(() => host.Received("ad=t-video&event=unmute").Length > 0 && host.Received("ad=t-video&event=mute").Length > 0);

            await host.OnUI(() => { Window.Current.SetActivated(false); return true; });
            // Deactivating the window pauses the video, and reactivating it resumes playback.
            Assert.NotEqual(Windows.UI.Xaml.Media.MediaElementState.Playing, media.CurrentState);
            await host.OnUI(() => { Window.Current.SetActivated(true); return true; });
            Assert.Equal(Windows.UI.Xaml.Media.MediaElementState.Playing, media.CurrentState);

            // The close button and Back's dialog come once showClose (1 s) is reached; Yes ends the ad at once.
            var close = await host.OnUI(() => DraleRelHost.Visible<Button>(Window.Current.Content).Single(b => b.Name == "vg_close"));
            // The close button is fully opaque once it becomes active.
            await DraleRelHost.WaitFor(() => host.OnUI(() => close.Opacity).Result == 1);
            await host.OnUI(SystemNavigationManager.PressBack);
            await WaitForEnd(id);
            // No new postroll_view means the end card was never shown.
            Assert.Equal(endCards, host.Received("ad=t-video&event=postroll_view").Length);
        }

        [Fact]
        public async Task ResumingDuringADownloadedVideoPlaysItOnFromTheSavedPosition_EachTime_AndLeavesBackWorking()
        {
            var id = await Play(host.Ad);
            var media = await host.OnUI(() => DraleRelHost.Visible<MediaElement>(Window.Current.Content).Single());
            var opened = 0;
            // Each resume reopens the media, so opened equals the round number once playback has
            // resumed.
            await host.OnUI(() => { media.MediaOpened += (s, e) => opened++; return true; });
            for (int i = 1; i <= 2; i++)
            {
                // The position passes 0.4 s in round 1 and 0.8 s in round 2, so each suspend saves
                // a later position.
                await DraleRelHost.WaitFor(() => host.OnUI(() => media.Position.TotalSeconds).Result > 0.4 * i);
                await await host.OnUI(() => Application.Current.SuspendAsync());
                // Suspending stores the playback position under "videoPlayed".
                var saved = (double)Windows.Storage.ApplicationData.Current.LocalSettings.Values["videoPlayed"];
                await host.OnUI(() => { Application.Current.Resume(); return true; });
                await DraleRelHost.WaitFor(() => host.OnUI(() => opened == i && media.CurrentState == Windows.UI.Xaml.Media.MediaElementState.Playing).Result);
                // Playback resumes at or after the saved position.
                Assert.True(await host.OnUI(() => media.Position.TotalSeconds) >= saved);
            }
            var close = await host.OnUI(() => DraleRelHost.Visible<Button>(Window.Current.Content).Single(b => b.Name == "vg_close"));
            await DraleRelHost.WaitFor(() => host.OnUI(() => close.Opacity).Result == 1);
            await Task.Delay(500);
            await host.OnUI(SystemNavigationManager.PressBack);
            await WaitForEnd(id);
        }

        [Fact]
        public async Task AtTheEndCard_PrivacyReplayAndDownloadWork()
        {
            // Capture starts before the play so that the launcher's URIs are caught.
            var output = Capture();
            var id = await Play(host.Ad);
            var web = await host.ShownWebView();
            await host.OnUI(() => { web.RaiseScriptNotify("privacy"); return true; });
            await DraleRelHost.WaitFor(() => output.ToString().Contains("[launcher] https://www.adnetwork.example/privacy/"));

            // Replay shows the video again, and a new end-card web view is awaited after it.
            await host.OnUI(() => { web.RaiseScriptNotify("replay"); return true; });
            await DraleRelHost.WaitFor(() => host.OnUI(() => DraleRelHost.Visible<MediaElement>(Window.Current.Content).Any()).Result);
            web = await host.ShownWebView();
            // Download launches the call-to-action URI and ends the ad.
            await host.OnUI(() => { web.RaiseScriptNotify("download"); return true; });

            await WaitForEnd(id);
            Assert.Contains("[launcher] http://cta.adserver.example/t-video", output.ToString());
            // The replay is a second play of the video in the same session.
            await DraleRelHost.WaitFor(() => Report(id) != null && System.Text.RegularExpressions.Regex.IsMatch(Report(id), "\"PlaysStart\":\"\\[\\\\\"\\d+\\\\\",\\\\\"\\d+\\\\\"\\]\""));
        }

        [Fact]
        public async Task MraidAdsLoadInTheWebView_AndTheirCommandsTakeEffect()
        {
            // A separate namespace gives this controller its own data and queue, apart from the
            // host's default ad.
            const string ns = "drale-mraid";
            DraleRelHost.Register(ns, "drale-mraid-app");
            var controller = new AdController(ns, 0, UserGender.Unknown);
            var output = Capture();
            var ended = new ConcurrentQueue<string>();
            controller.OnVideoView += (s, e) => ended.Enqueue($"view {e.Id} completed={e.IsCompletedView}");
            controller.OnAdEnd += (s, e) => ended.Enqueue("end " + e.Id);

            await DraleRelHost.WaitFor(() => controller.AdPlayable, 40);
            Assert.Equal("t-mraid", await await host.OnUI(() => controller.PlayAdAsync(new AdConfig2()).AsTask()));
            var web = await host.ShownWebView();
            // A message that is not a URI is ignored, not thrown into the app.
            var unhandled = new ConcurrentQueue<Exception>();
            Windows.UI.Xaml.UnhandledExceptionEventHandler catcher = (s, e) => { unhandled.Enqueue(e.Exception); e.Handled = true; };
            // The handler marks any exception handled and is removed right after, so a throw on
            // "ready" would be recorded instead of ending the app.
            await host.OnUI(() => { Application.Current.UnhandledException += catcher; web.RaiseScriptNotify("ready"); return true; });
            await host.OnUI(() => { Application.Current.UnhandledException -= catcher; return true; });
            Assert.Empty(unhandled);
            // The reply to ready carries the ad's fields and an asset path built from the
            // namespace and ad id.
            Assert.Contains(web.InvokedScripts, s => s.Value.Any(v => v.Contains("notifyReadyEvent({") && v.Contains("\"TITLE\":\"Summer\"") && v.Contains("/relativePath/drale-mraid/t-mraid/LOGO.png")));
            // Send waits for each command's completion script before the next command is sent.
            foreach (var command in new[] { "setorientationproperties?allowOrientationChange=true&forceOrientation=landscape", "tpat?event=engaged",
                "open?url=" + Uri.EscapeDataString("http://cta.adserver.example/m?ref=a%2Fb"), "openprivacy", "action?event=play", "actionwithvalue?event=rate&value=5",
                "usecustomclose?sdkCloseButton=invisible", "successfulView" })
                await Send(web, "mraid://" + command);
            // forceOrientation=landscape allows both landscape orientations.
            Assert.Equal(Windows.Graphics.Display.DisplayOrientations.Landscape | Windows.Graphics.Display.DisplayOrientations.LandscapeFlipped, DisplayInformation.AutoRotationPreferences);
            Assert.Single(host.Received("ad=t-mraid&event=engaged"));
            // The url parameter is unescaped once, so the %2F that was escaped for sending reaches
            // the launcher intact.
            Assert.Contains("[launcher] http://cta.adserver.example/m?ref=a%2Fb", output.ToString());
            Assert.Contains("[launcher] https://www.adprovider.example/privacy/", output.ToString());
            await host.OnUI(() => { web.RaiseScriptNotify("mraid://close"); return true; });
            await DraleRelHost.WaitFor(() => ended.Contains("end t-mraid") && Report("t-mraid") != null);
            Assert.Contains("view t-mraid completed=True", ended);
            // The play action appears in Clicks, and the rate action is stored with its value.
            Assert.Contains("\"Clicks\":\"[\\\"play\\\"]\"", Report("t-mraid"));
            Assert.Contains("\\\"event\\\":\\\"rate\\\",\\\"value\\\":\\\"5\\\"", Report("t-mraid"));

            // The third-party ad is served next; its script reports an error, which ends it.
            await DraleRelHost.WaitFor(() => controller.AdPlayable && host.OnUI(() => Window.Current.Content == host.AppContent).Result, 40);
            // The next ad served to this namespace is the third-party one.
            Assert.Equal("t-third", await await host.OnUI(() => controller.PlayAdAsync(new AdConfig2()).AsTask()));
            web = await host.ShownWebView();
            await host.OnUI(() => { web.RaiseScriptNotify("mraid://error?code=broken"); return true; });
            await DraleRelHost.WaitFor(() => ended.Contains("end t-third") && Report("t-third") != null);
            // The error's code is added to the report's ErrorList.
            Assert.Contains("\"ErrorList\":\"[\\\"broken\\\"]\"", Report("t-third"));
        }

        [Fact]
        public async Task WithNoReadyAdPlayReturnsNullAndNothingStarts()
        {
            DraleRelHost.Register("drale-none", "drale-unknown-app");
            var controller = new AdController("drale-none", 0, UserGender.Unknown);
            controller.OnAdStart += (s, e) => events.Enqueue("start " + e.Id);
            // With no ad ready, PlayAdAsync returns null, no start event fires, and the window
            // keeps the app's content.
            Assert.Null(await await host.OnUI(() => controller.PlayAdAsync(new AdConfig2()).AsTask()));
            Assert.Empty(events);
            Assert.Same(host.AppContent, await host.OnUI(() => Window.Current.Content));
        }

        [Fact]
        public async Task Statistics_AnErrorReportedFirstIsStored_AndCheckpointsAreReadUnderACommaLocale()
        {
            const string ns = "drale-stats";
            DraleRelHost.Register(ns, "drale-stats-app");
            // The play_percentage checkpoint 0.25 is written with a decimal point.
            var ad = new AdBundle { Id = "t-stats", AdType = "zenteza_local", RequestAd = "{\"tpat\":{\"play_percentage\":[{\"checkpoint\":0.25,\"urls\":[]}]}}" };
            var culture = CultureInfo.CurrentCulture;
            // Under de-DE, whose decimal separator is a comma, the checkpoint must still read as
            // 0.25. The culture is restored in finally even if construction throws.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            AdStatistics stats;
            try { stats = new AdStatistics(ad, ns); }
            finally { CultureInfo.CurrentCulture = culture; }
            var session = new AdSession();
            stats.SetSession(session);

            // An error reported before any other statistic is saved into the session row.
            await stats.ReportError("broken");
            Assert.Equal(new[] { "broken" }, (await InstanceManager.Environment[ns].GetTableSafe<AdSession>().LoadByKeyAsync(session.Id)).ErrorList);
            // Reading 0.25 correctly gives the event name play_percentage_25, which ReportTPAT
            // accepts.
            Assert.True(await stats.ReportTPAT("play_percentage_25"));
        }

        /// <summary>
        /// Counts the scripts that carry notifyCommandComplete, sends the message, and waits until
        /// one more appears.
        /// </summary>
        private async Task Send(WebView web, string message)
        {
            Func<int> done = () => host.OnUI(() => web.InvokedScripts.Count(s => s.Value.Any(v => v.Contains("notifyCommandComplete")))).Result;
            var before = done();
            await host.OnUI(() => { web.RaiseScriptNotify(message); return true; });
            await DraleRelHost.WaitFor(() => done() > before);
        }

        /// <summary>What the process writes to standard output from now on (the launcher writes each URI there).</summary>
        private static StringBuilder Capture()
        {
            var text = new StringBuilder();
            // Every write goes to the original output and to the returned text.
            Console.SetOut(new Tee(original, new StringWriter(text)));
            return text;
        }

        /// <summary>
        /// Kept so Dispose can restore it and Tee can keep writing to it.
        /// </summary>
        private static readonly TextWriter original = Console.Out;

        public void Dispose() => Console.SetOut(original);

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter a, b;
            public Tee(TextWriter a, TextWriter b) { this.a = a; this.b = b; }
            public override Encoding Encoding => a.Encoding;
            /// <summary>
            /// TextWriter's other Write overloads fall back to Write(char), so both targets get all
            /// the text. The lock keeps concurrent writes from interleaving in the StringWriter.
            /// </summary>
            public override void Write(char value) { lock (b) { a.Write(value); b.Write(value); } }
            public override void WriteLine(string value) { lock (b) { a.WriteLine(value); b.WriteLine(value); } }
        }
    }
}
