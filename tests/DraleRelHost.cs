using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AdServers;
using DraleRel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.Devices.Geolocation;
using Windows.System.Power;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What DraleRel tests share: the server stand-in with the tests' inventory, a UI thread started with
    /// Application.Start, and the SDK, which a process starts once (AdFactory keeps one instance), on a device with a
    /// battery and a position.
    /// </summary>
    public sealed class DraleRelHost : IDisposable
    {
        public const string AppId = "drale-test-app";
        public const string Api = "http://api.adserver.example/api/v3";

        public AdServer Server { get; }
        public ZentezaAd Ad { get; private set; }
        public CoreDispatcher Dispatcher { get; private set; }
        public Grid AppContent { get; } = new Grid();
        private readonly TaskCompletionSource<bool> launched = new TaskCompletionSource<bool>();

        public DraleRelHost()
        {
            Server = AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "DraleRel.inventory.json")).GetAwaiter().GetResult();
            var ui = new Thread(() => Application.Start(_ => new HostApp(this))) { IsBackground = true };
            ui.Start();
            launched.Task.Wait();
            PowerManager.SimulateBattery(BatteryStatus.Charging, EnergySaverStatus.Off, 57);
            Geolocator.SimulatePosition(new BasicGeoposition { Latitude = 52.5, Longitude = -13.25 });
            Ad = OnUI(() => AdFactory.GetInstance(AppId, new DraleRelConfig())).GetAwaiter().GetResult();
        }

        private sealed class HostApp : Application
        {
            private readonly DraleRelHost host;

            public HostApp(DraleRelHost host) { this.host = host; }

            protected override void OnLaunched(LaunchActivatedEventArgs args)
            {
                Window.Current.Content = host.AppContent;
                host.Dispatcher = Window.Current.Dispatcher;
                host.launched.SetResult(true);
            }
        }

        public async Task<T> OnUI<T>(Func<T> function)
        {
            T result = default;
            await Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => result = function());
            return result;
        }

        /// <summary>The requests the server received for a path of DraleRel's API (or any URL part).</summary>
        public string[] Received(string part) => Server.Requests.Where(r => r.Contains(part)).ToArray();

        /// <summary>The elements of a type in the shown part of the window's tree.</summary>
        public static IEnumerable<T> Visible<T>(DependencyObject root) where T : class
        {
            if (root is UIElement element && element.Visibility != Visibility.Visible) yield break;
            if (root is T found) yield return found;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
                foreach (var child in Visible<T>(VisualTreeHelper.GetChild(root, i))) yield return child;
        }

        /// <summary>The shown web view, once its page has loaded (the player has run scripts in it).</summary>
        public async Task<WebView> ShownWebView()
        {
            WebView web = null;
            await WaitFor(() => (web = OnUI(() => Visible<WebView>(Window.Current.Content).FirstOrDefault(w => w.InvokedScripts.Count > 0)).Result) != null);
            return web;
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

        /// <summary>Registers another SDK environment (its own data folder and queue) under a namespace,
        /// as AdFactory does for "DraleRel".</summary>
        internal static IEnvironment Register(string ns, string appId)
        {
            var env = new StandardEnvironment();
            InstanceManager.RegisterNameSpace(ns, env);
            env.EndPoint = Api;
            env.DeviceId.PublisherId = appId;
            return env;
        }

        /// <summary>Ends a namespace as the process would at exit, and registers it again: a restart.</summary>
        internal static async Task<IEnvironment> Restart(string ns)
        {
            var old = InstanceManager.Environment[ns];
            await old.GetDbSafeAsync();
            var appId = old.DeviceId.PublisherId;
            InstanceManager.shutdownNameSpace(ns);
            return Register(ns, appId);
        }

        public void Dispose()
        {
            // The SDK outlives the tests in this process: its queues stop so that nothing reaches later tests.
            foreach (var env in InstanceManager.Environment.Values.ToList()) env.NetworkManager.Pause();
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Application.Current.Exit()).AsTask().Wait();
            Server.DisposeAsync().AsTask().Wait();
        }
    }

    [CollectionDefinition("DraleRel")]
    public class DraleRelCollection : ICollectionFixture<DraleRelHost> { }
}
