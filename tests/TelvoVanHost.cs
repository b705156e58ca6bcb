using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using AdServers;
using TelvoVan;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

namespace Tests
{
    /// <summary>What the app and the system do around 003 in the tests: the ad server with a small inventory, the UI
    /// thread, a fresh start of the SDK's process-wide caches.</summary>
    internal static class TelvoVanHost
    {
        public const string AppKey = "testkey0123456789abcdef0123456789";

        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR42mPgEpGDIwZkDgAX2gHhEd5X7QAAAABJRU5ErkJggg==";

        /// <summary>Ad unit "text" has a text banner, "image" an image banner, "inter" an interstitial.</summary>
        public static JsonObject Inventory() => new JsonObject
        {
            ["telvovan"] = new JsonObject
            {
                ["banners"] = new JsonArray(
                    new JsonObject { ["SizedAdId"] = 11, ["AdUnitId"] = "text", ["AdType"] = "Text", ["Line1"] = "One", ["Line2"] = "Two", ["Line3"] = "Three", ["Line4"] = "Four", ["Url"] = "https://store.example/one", ["ShowLogo"] = true, ["W"] = 300, ["H"] = 50 },
                    new JsonObject { ["SizedAdId"] = 12, ["AdUnitId"] = "image", ["AdType"] = "Image", ["ImageURL"] = "http://s10.adserver.example/img/12.png", ["W"] = 300, ["H"] = 50 }),
                ["interstitials"] = new JsonArray(
                    new JsonObject { ["SizedAdId"] = 21, ["AdUnitId"] = "inter", ["ImageURL"] = "http://s10.adserver.example/img/21.png", ["Url"] = "https://store.example/two" }),
                ["images"] = new JsonObject { ["img/12.png"] = Png, ["img/21.png"] = Png },
            },
        };

        public static async Task<AdServer> StartServer(JsonObject inventory = null)
        {
            var file = Path.Combine(Path.GetTempPath(), "telvovan-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, (inventory ?? Inventory()).ToJsonString());
            return await AdServer.StartAsync(file);
        }

        /// <summary>Runs the scenario on a UI thread of its own, as the app's OnLaunched, rethrows what it throws, and
        /// returns the URIs the system was asked to open meanwhile.</summary>
        public static string[] Run(Func<Task> scenario)
        {
            FreshStart();
            Exception error = null;
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                var thread = new Thread(() => Application.Start(_ => new App(scenario, e => error = e)));
                thread.Start();
                if (!thread.Join(TimeSpan.FromSeconds(60))) throw new TimeoutException("The scenario did not end.");
            }
            finally
            {
                Console.SetOut(console);
                FreshStart();
            }
            if (error != null) ExceptionDispatchInfo.Throw(error);
            return output.ToString().Split('\n').Where(l => l.StartsWith("[launcher] ")).Select(l => l.Substring(11).Trim()).ToArray();
        }

        /// <summary>The client initialised as the app does at its start.</summary>
        public static async Task Initialize()
        {
            TelvoVanClient.Initialize(AppKey);
            await Until(() => TelvoVanClient.Status == TelvoVanInitializationStatus.INITIALIZED);
        }

        public static async Task Until(Func<bool> condition, double seconds = 5)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException("The condition was not met.");
                await Task.Delay(20);
            }
        }

        /// <summary>The form a request line of the server ("METHOD URL body") carried.</summary>
        public static NameValueCollection Form(string request) => HttpUtility.ParseQueryString(request.Split(' ', 3)[2]);

        public static FrameworkElement Find(DependencyObject root, string name)
        {
            if (root is FrameworkElement element && element.Name == name) return element;
            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(root))
                .Select(i => Find(VisualTreeHelper.GetChild(root, i), name)).FirstOrDefault(e => e != null);
        }

        /// <summary>A new app start (and none left behind for other tests): the ad caches and the showing flag, which
        /// live as long as the process, are empty.</summary>
        private static void FreshStart()
        {
            var sdk = typeof(AdControl).Assembly;
            const BindingFlags statics = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;
            sdk.GetType("TelvoVan.Banners.Core.AdCacher").GetField("_cachedAd", statics).SetValue(null, null);
            sdk.GetType("TelvoVan.Interstitials.Core.InterstitialAdCacher").GetField("_cachedAd", statics).SetValue(null, null);
            sdk.GetType("TelvoVan.TelvoVanClientImpl").GetField("IsInterstitialShowing", statics).SetValue(null, false);
        }

        private sealed class App : Application
        {
            private readonly Func<Task> scenario;
            private readonly Action<Exception> fail;

            public App(Func<Task> scenario, Action<Exception> fail)
            {
                this.scenario = scenario;
                this.fail = fail;
            }

            protected override async void OnLaunched(LaunchActivatedEventArgs args)
            {
                try
                {
                    await scenario();
                }
                catch (Exception e)
                {
                    fail(e);
                }
                Exit();
            }
        }
    }
}
