using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AdServers;
using DraleRel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Tests
{
    /// <summary>
    /// What DraleRel tests share: the server stand-in with the tests' inventory, a UI thread started with
    /// Application.Start, and the SDK, which a process starts once (AdFactory keeps one instance).
    /// </summary>
    public sealed class DraleRelHost : IDisposable
    {
        public const string AppId = "drale-test-app";
        public const string Api = "http://api.adserver.example/api/v3";

        public AdServer Server { get; }
        public ZentezaAd Ad { get; private set; }
        public CoreDispatcher Dispatcher { get; private set; }
        private readonly TaskCompletionSource<bool> launched = new TaskCompletionSource<bool>();

        public DraleRelHost()
        {
            Server = AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "DraleRel.inventory.json")).GetAwaiter().GetResult();
            var ui = new Thread(() => Application.Start(_ => new HostApp(this))) { IsBackground = true };
            ui.Start();
            launched.Task.Wait();
            Ad = OnUI(() => AdFactory.GetInstance(AppId, new DraleRelConfig())).GetAwaiter().GetResult();
        }

        private sealed class HostApp : Application
        {
            private readonly DraleRelHost host;

            public HostApp(DraleRelHost host) { this.host = host; }

            protected override void OnLaunched(LaunchActivatedEventArgs args)
            {
                Window.Current.Content = new Grid();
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
            var old = InstanceManager.Environemnt[ns];
            await old.GetDbSafeAsync();
            var appId = old.DeviceId.PublisherId;
            InstanceManager.shutdownNameSpace(ns);
            return Register(ns, appId);
        }

        public void Dispose()
        {
            Dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => Application.Current.Exit()).AsTask().Wait();
            Server.DisposeAsync().AsTask().Wait();
        }
    }

    [CollectionDefinition("DraleRel")]
    public class DraleRelCollection : ICollectionFixture<DraleRelHost> { }
}
