// The host's part for 003 TelvoVan: an app page that initialises the TelvoVan client, shows a TelvoVan banner and an
// interstitial, and acts as the user on them.
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AdServers;
using TelvoVan;
using Windows.ApplicationModel.Activation;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Example
{
    public static class TelvoVanExample
    {
        public const string AppKey = "0123456789abcdef0123456789abcdef";

        public static int Run()
        {
            var server = AdServer.StartAsync(Path.Combine(AppContext.BaseDirectory, "inventory.json")).GetAwaiter().GetResult();
            Application.Start(_ => new TelvoVanApp());
            server.DisposeAsync().AsTask().Wait();
            return 0;
        }

        /// <summary>The element of that name under the given one (a template part, a popup's view).</summary>
        internal static FrameworkElement Find(DependencyObject root, string name)
        {
            if (root is FrameworkElement element && element.Name == name) return element;
            return Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(root))
                .Select(i => Find(VisualTreeHelper.GetChild(root, i), name)).FirstOrDefault(e => e != null);
        }
    }

    internal sealed class TelvoVanApp : Application
    {
        protected override async void OnLaunched(LaunchActivatedEventArgs args)
        {
            try
            {
                await Banner();
                await Interstitial();
            }
            catch (Exception e)
            {
                Console.WriteLine("telvovan: " + e);
            }
            Exit();
        }

        /// <summary>The app starts the client, then its page holds a banner; the user taps the ad, then the logo.</summary>
        private static async Task Banner()
        {
            TelvoVanClient.Initialize(TelvoVanExample.AppKey);
            Console.WriteLine("client: " + TelvoVanClient.Status);
            while (TelvoVanClient.Status != TelvoVanInitializationStatus.INITIALIZED) await Task.Delay(20);
            Console.WriteLine("client: " + TelvoVanClient.Status);

            var banner = new AdControl { AppKey = TelvoVanExample.AppKey, AdUnitId = "100201", IsTest = true, Width = 320, Height = 50 };
            var shown = new TaskCompletionSource<bool>();
            banner.AdLoaded += (s, e) =>
            {
                var lines = new[] { "Line1", "Line2", "Line3", "Line4" }.Select(n => ((TextBlock)TelvoVanExample.Find(banner, n)).Text);
                Console.WriteLine($"banner: AdLoaded {e.NewAd.AdType} ad {e.NewAd.SizedAdId}: {string.Join(" / ", lines)}");
                shown.TrySetResult(true);
            };
            banner.NoAd += (s, e) => { Console.WriteLine("banner: NoAd " + e.Message); shown.TrySetResult(false); };
            banner.AdLoadingError += (s, e) => { Console.WriteLine("banner: AdLoadingError " + e.Error.Message); shown.TrySetResult(false); };
            banner.AdCovered += (s, e) => Console.WriteLine("banner: AdCovered by " + e.CulpritElement);
            banner.AdClick += (s, e) => Console.WriteLine("banner: AdClick on ad " + e.Ad.SizedAdId);
            Window.Current.Content = new Page { Content = new Grid { Background = new SolidColorBrush(Windows.UI.Colors.Black), Children = { banner } } };
            Window.Current.Activate();

            if (!await shown.Task) return; // no ad to tap: on to the interstitial
            await Task.Delay(1500); // the impression is checked a second after the ad shows
            Console.WriteLine("user: taps the banner");
            TelvoVanExample.Find(banner, "MainAdPanel").RaiseTapped();
            await Task.Delay(1100); // a second tap within a second opens nothing
            Console.WriteLine("user: taps the logo");
            TelvoVanExample.Find(banner, "TelvoVanLogo").RaiseTapped();
            await Task.Delay(100);
        }

        /// <summary>The app loads an interstitial and shows it; the user taps the ad, then closes it with Escape.</summary>
        private static async Task Interstitial()
        {
            var interstitial = new InterstitialAd("100301", true);
            var closed = new TaskCompletionSource<bool>();
            interstitial.AdLoaded += (s, e) => Console.WriteLine($"interstitial: AdLoaded ad {e.NewAd.SizedAdId} ({e.NewAd.ImageURL})");
            interstitial.NoAd += (s, e) => Console.WriteLine("interstitial: NoAd " + e.Message);
            interstitial.AdLoadingError += (s, e) => Console.WriteLine("interstitial: AdLoadingError " + e.Error.Message);
            interstitial.AdClicked += (s, e) => Console.WriteLine("interstitial: AdClicked on ad " + e.Ad.SizedAdId);
            interstitial.AdClosed += (s, e) => { Console.WriteLine("interstitial: AdClosed ad " + e.NewAd.SizedAdId); closed.TrySetResult(true); };

            var loaded = await interstitial.LoadAdAsync();
            Console.WriteLine("interstitial: fresh ad available: " + interstitial.IsFreshInterstitialAvailable);
            if (loaded == null) return; // NoAd or AdLoadingError: nothing to show
            await interstitial.ShowAdAsync();
            var view = (UserControl)VisualTreeHelper.GetOpenPopups(Window.Current).Single().Child;
            Console.WriteLine($"interstitial: open {interstitial.IsOpen}, full window popup {view.ActualWidth}x{view.ActualHeight}");
            await Task.Delay(1500); // the impression is logged a second after it opens; taps count after the first second
            Console.WriteLine("user: taps the interstitial");
            TelvoVanExample.Find(view, "AdImage").RaiseTapped();
            await Task.Delay(100);
            Console.WriteLine("user: presses Escape");
            view.RaiseKeyDown(VirtualKey.Escape);
            await closed.Task;
            Console.WriteLine("interstitial: open " + interstitial.IsOpen);
        }
    }
}
