// The host's part for 004 DraleRel: an app that starts the SDK with its app id, waits until an ad is playable and
// prints the SDK's state; the server stand-in prints each request it receives.
using System;
using System.IO;
using System.Threading.Tasks;
using AdServers;
using DraleRel;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Example
{
    public static class DraleRelExample
    {
        public const string AppId = "drale-example-app";

        public static int Run()
        {
            var server = AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "inventory.json")).GetAwaiter().GetResult();
            var app = (DraleApp)null;
            Application.Start(_ => app = new DraleApp());
            server.DisposeAsync().AsTask().GetAwaiter().GetResult();
            return app.Result;
        }

        private sealed class DraleApp : Application
        {
            public int Result = 1;

            protected override async void OnLaunched(LaunchActivatedEventArgs args)
            {
                Window.Current.Content = new Grid();
                var ad = AdFactory.GetInstance(AppId, new DraleRelConfig());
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
                }
                Exit();
            }
        }
    }
}
