// Stand-in for the Smaato SDK (SOMAW10): a banner viewer, an ad fetcher and an interstitial, always answered with a
// plain ready ad; events come back on the UI thread as the SDK's do.
using System;
using Windows.UI.Xaml;
using AdNetworks;

namespace SOMAW10
{
    public delegate void AdErrorEventHandler(object sender, string ErrorCode, string ErrorDescription);

    /// <summary>A banner view: StartAds fetches an ad of the requested image size and shows it.</summary>
    public sealed partial class SomaAdViewer : FrameworkElement
    {
        private bool started;

        /// <summary>A tap on the banner is a click on the ad.</summary>
        public SomaAdViewer() => Tapped += (sender, e) => AdClick?.Invoke(this, EventArgs.Empty);

        public int Pub { get; set; }
        public int Adspace { get; set; }
        public int AdInterval { get; set; }
        public bool PopupAd { get; set; }
        public int imageWidth { get; set; }
        public int imageHeight { get; set; }
        public SomaAd.FormatRequested Format { get; set; }
        public int AdSpaceWidth { get; private set; }
        public int AdSpaceHeight { get; private set; }

        public event EventHandler NewAdAvailable;
        public event EventHandler AdClick;
        public event AdErrorEventHandler AdError;

        public void StartAds()
        {
            started = true;
            Ui.Later(() =>
            {
                if (!started) return;
                AdSpaceWidth = imageWidth;
                AdSpaceHeight = imageHeight;
                NewAdAvailable?.Invoke(this, EventArgs.Empty);
            });
        }

        public void StopAds() => started = false;
    }

    /// <summary>Fetches ad data only; the caller shows it.</summary>
    public sealed partial class SomaAd : IDisposable
    {
        public enum FormatRequested { Image }

        private bool disposed;

        public int Pub { get; set; }
        public int Adspace { get; set; }
        public int AdInterval { get; set; }
        public FormatRequested Format { get; set; }
        public string Status { get; private set; }
        public string AdType { get; private set; }
        public string AdImageUri { get; private set; }
        public string MediaData { get; private set; }
        public int AdSpaceWidth { get; private set; }
        public int AdSpaceHeight { get; private set; }

        public event EventHandler NewAdAvailable;
        public event AdErrorEventHandler GetAdError;

        public void GetAd() => Ui.Later(() =>
        {
            if (disposed) return;
            Status = "success";
            AdType = "RICHMEDIA";
            MediaData = $"<html><body>ad {Pub}/{Adspace}</body></html>";
            AdSpaceWidth = 320;
            AdSpaceHeight = 50;
            NewAdAvailable?.Invoke(this, EventArgs.Empty);
        });

        public void Dispose() => disposed = true;
    }

    public sealed partial class SomaInterstitialAd
    {
        private bool loaded;

        public int Pub { get; set; }
        public int Adspace { get; set; }

        public event EventHandler NewAdAvailable;
        public event EventHandler AdClick;
        public event AdErrorEventHandler AdError;

        public void LoadInterstitial() => Ui.Later(() =>
        {
            loaded = true;
            NewAdAvailable?.Invoke(this, EventArgs.Empty);
        });

        public void ShowInterstitial()
        {
            if (!loaded) return;
            loaded = false;
            Console.WriteLine($"[Smaato] interstitial showing ({Pub}/{Adspace})");
        }

        public void CloseInterstitial() => Console.WriteLine("[Smaato] interstitial closed");
    }
}
