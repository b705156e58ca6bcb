// The host's part for 004 DraleRel: an app that starts the SDK with its app id, waits until an ad is playable, prints
// the SDK's state and plays the ads, acting as the user and as an ad's script; the server prints each request it gets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdServers;
using DraleRel;
using Windows.ApplicationModel.Activation;
using Windows.Devices.Geolocation;
using Windows.System.Power;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Example
{
    /// <summary>
    /// Starts the local ad server from inventory.json, runs an Application whose launch handler
    /// drives the DraleRel SDK, then disposes the server and returns the app's Result as the exit
    /// code. The launch handler sets up a simulated battery and position, gets the SDK instance for
    /// AppId and waits up to 60 seconds for an ad to become playable. It then plays up to two ads
    /// in turn, and after each one ActAsUserAndScript acts as the user or as the ad's script until
    /// the ad ends. The ended source is replaced before each play and completed by the OnAdEnd
    /// handler. Result stays 0 only if an ad became playable and every play succeeded.
    /// </summary>
    public static class DraleRelExample
    {
        public const string AppId = "drale-example-app";

        public static int Run()
        {
            var server = AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "inventory.json")).GetAwaiter().GetResult();
            var app = (DraleApp)null;
            // The factory keeps the created app so that its Result can be read once Start returns.
            Application.Start(_ => app = new DraleApp());
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return app.Result;
        }

        private sealed class DraleApp : Application
        {
            /// <summary>
            /// Exit code: 1 unless the launch handler reaches a playable ad and no play fails.
            /// </summary>
            public int Result = 1;
            /// <summary>
            /// Null until the first play, so the OnAdEnd handler completes it through ?.
            /// </summary>
            private TaskCompletionSource<bool> ended;
            private readonly Grid appContent = new Grid();

            /// <summary>At the end card the user closes it (its script says "close"); an MRAID ad's script sends a
            /// few commands and then closes.</summary>
            private async Task<bool> ActAsUserAndScript(string id)
            {
                WebView web = null;
                // Polls for a visible WebView that has had at least one script invoked, and takes
                // it as the ad's view; gives up with false when the poll runs out.
                if (!await WaitUntil(() => (web = Visible<WebView>(Window.Current.Content).FirstOrDefault(w => w.InvokedScripts.Count > 0)) != null)) return false;
                if (id.Contains("mraid"))
                {
                    foreach (var command in new[] { "usecustomclose?sdkCloseButton=invisible", "tpat?event=engaged", "action?event=play_game",
                        "open?url=" + Uri.EscapeDataString("http://cta.adserver.example/summer?ref=a%2Fb"), "successfulView", "close" })
                    {
                        // Acknowledgements counted before sending, so the wait below can see the
                        // count grow past it; "close" is not waited on because the ad ends
                        // instead.
                        int done = Completed(web);
                        Console.WriteLine("drale: the ad's script sends mraid://" + command);
                        web.RaiseScriptNotify("mraid://" + command);
                        if (command != "close") await WaitUntil(() => Completed(web) > done);
                    }
                }
                else
                {
                    Console.WriteLine("drale: the user closes the end card");
                    web.RaiseScriptNotify("close");
                }
                // After the last step the ad must end within 20 seconds, and then the window must
                // show appContent again.
                if (await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(20))) != ended.Task) return false;
                if (!await WaitUntil(() => Window.Current.Content == appContent)) return false;
                Console.WriteLine("drale: the window shows the app's content again");
                return true;
            }

            /// <summary>
            /// Counts the invoked-script entries where any of the values contains
            /// notifyCommandComplete, one per command the ad's view acknowledged.
            /// </summary>
            private static int Completed(WebView web) => web.InvokedScripts.Count(s => s.Value.Any(v => v.Contains("notifyCommandComplete")));

            private static async Task<bool> WaitUntil(Func<bool> condition)
            {
                // At most 600 checks 50 ms apart, about 30 seconds; the final check is returned,
                // so a condition that turns true at the very end still counts.
                for (int i = 0; i < 600 && !condition(); i++) await Task.Delay(50);
                return condition();
            }

            /// <summary>The elements of a type in the shown part of the window's tree.</summary>
            private static IEnumerable<T> Visible<T>(DependencyObject root) where T : class
            {
                // A hidden element cuts off its whole subtree; otherwise the walk is depth-first,
                // yielding an element before its descendants.
                if (root is UIElement element && element.Visibility != Visibility.Visible) yield break;
                if (root is T found) yield return found;
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                    foreach (var child in Visible<T>(VisualTreeHelper.GetChild(root, i))) yield return child;
            }

            protected override async void OnLaunched(LaunchActivatedEventArgs args)
            {
                Window.Current.Content = appContent;
                // The device: a discharging battery with the energy saver on, and a known position.
                PowerManager.SimulateBattery(BatteryStatus.Discharging, EnergySaverStatus.On, 42);
                Geolocator.SimulatePosition(new BasicGeoposition { Latitude = 48.8584, Longitude = 2.2945 }, 25);
                var ad = AdFactory.GetInstance(AppId, new DraleRelConfig());
                // Continuations run asynchronously, so TrySetResult inside an SDK event handler
                // does not resume this method inline.
                var playable = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                ad.Diagnostic += (s, e) =>
                {
                    if (e.Level >= DiagnosticLogLevel.DIAGNOSTIC_LOG_LEVEL_ERROR) Console.WriteLine($"drale: Diagnostic {e.Level}: {e.Message}");
                };
                ad.OnAdPlayableChanged += (s, e) =>
                {
                    Console.WriteLine($"drale: OnAdPlayableChanged {e.AdPlayable}");
                    if (e.AdPlayable) playable.TrySetResult(true);
                };
                ad.OnAdStart += (s, e) => Console.WriteLine($"drale: OnAdStart {e.Id}");
                ad.OnVideoView += (s, e) => Console.WriteLine($"drale: OnVideoView {e.Id} completed={e.IsCompletedView} watched={e.WatchedDuration} duration={e.VideoDuration}");
                ad.OnAdEnd += (s, e) =>
                {
                    Console.WriteLine($"drale: OnAdEnd {e.Id} callToActionClicked={e.CallToActionClicked}");
                    ended?.TrySetResult(true);
                };
                // Covers an ad that was already playable before any OnAdPlayableChanged event is
                // raised.
                if (ad.AdPlayable) playable.TrySetResult(true);
                if (await Task.WhenAny(playable.Task, Task.Delay(TimeSpan.FromSeconds(60))) != playable.Task)
                {
                    Console.WriteLine("drale: no ad became playable");
                }
                else
                {
                    await Task.Delay(TimeSpan.FromSeconds(2)); // lets the start-up requests finish
                    Console.WriteLine("drale: DumpContent " + ad.DumpContent());
                    Result = 0;
                    // Stops after the first play that fails.
                    for (int i = 0; i < 2 && Result == 0; i++)
                    {
                        // The result is ignored; if no ad is playable within about 30 seconds,
                        // PlayAdAsync is called anyway.
                        await WaitUntil(() => ad.AdPlayable);
                        ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        var id = await ad.PlayAdAsync(new AdConfig());
                        Console.WriteLine($"drale: PlayAdAsync returned {id ?? "null"}");
                        // A null id means no ad was played, which counts as a failure.
                        if (id == null || !await ActAsUserAndScript(id)) Result = 1;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(1)); // lets the report go out
                }
                Exit();
            }
        }
    }
}
