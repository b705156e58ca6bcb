using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using AdServers;
using Valrerex.AdSdk;
using Windows.ApplicationModel.Activation;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One start of the game for the ad SDK tests: the server stand-in with the tests' inventory, a UI thread of its
    /// own started with Application.Start, and an AdManager built as the SDK builds its singleton. The local settings
    /// stay from the previous start unless the start is fresh.
    /// </summary>
    public sealed class AdSdkHost : IAsyncDisposable
    {
        public AdServer Server { get; private set; }
        public AdManager Ads { get; private set; }
        public Grid Page { get; private set; }
        public CoreDispatcher Dispatcher { get; private set; }
        private readonly List<string> events = new List<string>();
        private readonly TaskCompletionSource<bool> launched = new TaskCompletionSource<bool>();
        private Thread ui;

        /// <summary>The inventory's "backend" part; a test changes it before it starts the app.</summary>
        public static JsonObject Backend() => Inventory()["backend"].AsObject();

        private static JsonObject Inventory() =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "AdSdk.inventory.json"))).AsObject();

        public static async Task<AdSdkHost> StartAsync(JsonObject backend = null, bool fresh = true)
        {
            if (fresh)
                ApplicationData.Current.LocalSettings.DeleteContainer("Valrerex.AdSdk");
            var host = new AdSdkHost();
            host.Server = await AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "AdSdk.inventory.json"));
            if (backend != null)
                host.Server.Inventory["backend"] = backend.DeepClone();
            host.ui = new Thread(() => Application.Start(_ => new HostApp(host))) { IsBackground = true };
            host.ui.Start();
            await host.launched.Task;
            return host;
        }

        private sealed class HostApp : Application
        {
            private readonly AdSdkHost host;

            public HostApp(AdSdkHost host) { this.host = host; }

            protected override void OnLaunched(LaunchActivatedEventArgs args)
            {
                host.Page = new Grid();
                Window.Current.Content = host.Page;
                Window.Current.Activate();
                host.Dispatcher = Window.Current.Dispatcher;
                host.Ads = (AdManager)Activator.CreateInstance(typeof(AdManager), true);
                host.Hook();
                host.launched.SetResult(true);
            }
        }

        private void Hook()
        {
            Ads.SettingsReceived += () => Raised("SettingsReceived");
            Ads.NewsDataAvailable += (popup, count) => Raised($"NewsDataAvailable {popup} {count}");
            Ads.InterstitialLoaded += () => Raised("InterstitialLoaded");
            Ads.InterstitialFinished += () => Raised("InterstitialFinished");
            Ads.InterstitialCancelled += () => Raised("InterstitialCancelled");
            Ads.InterstitialFailed += () => Raised("InterstitialFailed");
            Ads.VideoLoaded += () => Raised("VideoLoaded");
            Ads.VideoFinished += () => Raised("VideoFinished");
            Ads.VideoCancelled += () => Raised("VideoCancelled");
            Ads.VideoLoadingFailed += () => Raised("VideoLoadingFailed");
            Ads.VideoPlaybackFailed += () => Raised("VideoPlaybackFailed");
        }

        private void Raised(string name)
        {
            lock (events) events.Add(name);
        }

        /// <summary>The events the SDK raised, in order.</summary>
        public string[] Events
        {
            get { lock (events) return events.ToArray(); }
        }

        public async Task<T> OnUI<T>(Func<AdManager, T> function)
        {
            T result = default;
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => result = function(Ads));
            return result;
        }

        public Task OnUI(Action<AdManager> action) => OnUI(ads => { action(ads); return true; });

        /// <summary>Initializes the SDK on the UI thread and waits for the startup reply's settings.</summary>
        public async Task InitializeAsync(int appVersion = 1)
        {
            await OnUI(ads => ads.Initialize(appVersion));
            await WaitFor(() => Events.Contains("SettingsReceived"));
        }

        /// <summary>The bodies of the requests the server received for a path.</summary>
        public JsonObject[] Received(string path) =>
            Server.Requests.Where(r => r.Split(' ')[1].EndsWith(path)).Select(r => JsonNode.Parse(r.Split(' ', 3)[2]).AsObject()).ToArray();

        /// <summary>The elements of a type that the open popups (the ad overlays) hold, and whether they are visible.</summary>
        public Task<T[]> OnScreen<T>() where T : UIElement => OnUI(_ =>
            VisualTreeHelper.GetOpenPopups(Window.Current).SelectMany(p => Tree(p.Child)).OfType<T>().Where(e => e.Visibility == Visibility.Visible).ToArray());

        private static IEnumerable<UIElement> Tree(UIElement element)
        {
            if (element == null) yield break;
            yield return element;
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
                foreach (var child in Tree(VisualTreeHelper.GetChild(element, i) as UIElement))
                    yield return child;
        }

        /// <summary>The banner rotation timer fires (it waits a minute in the SDK); then, in the same turn of the UI
        /// thread, the optional action runs.</summary>
        public Task TickBannerTimer(Action<AdManager> then = null) => OnUI(ads =>
        {
            var manager = typeof(AdManager).GetField("mBannerManager", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ads);
            manager.GetType().GetMethod("BannerTimer_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, new object[] { null, null });
            then?.Invoke(ads);
        });

        public static async Task WaitFor(Func<Task<bool>> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!await condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                await Task.Delay(50);
            }
        }

        public static async Task WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                await Task.Delay(50);
            }
        }

        public async ValueTask DisposeAsync()
        {
            // The app's popups close with it, so what the SDK hooked to the process-wide Back button goes too (the
            // DraleRel tests press Back in this process).
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () =>
            {
                foreach (var popup in VisualTreeHelper.GetOpenPopups(Window.Current).ToList()) popup.IsOpen = false;
                Application.Current.Exit();
            });
            ui.Join();
            await Server.DisposeAsync();
        }
    }
}
