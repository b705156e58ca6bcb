/*
 * Shows a sized overlay and raises two events, one for closing and one for tapping the ad. On load
 * and on each window size change, Loaded takes the window bounds, sizes the outer grid to 83.33%
 * of them and centres it. It then takes keyboard focus and plays the show animation. Taps, Enter,
 * Space and the gamepad A and B buttons all lead to the same two events.
 */
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Display;
using Windows.Phone.UI.Input;
using Windows.System;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;

namespace TelvoVan
{
    internal sealed partial class InterstitialUserControl
    {
        public event TappedEventHandler CloseTapped;
        public event TappedEventHandler AdTapped;

        /// <summary>
        /// A, Enter and Space count as an ad tap, while B and Escape count as closing; other keys
        /// are ignored. Both events are raised with null sender and args, so handlers must not read
        /// them.
        /// </summary>
        private void InterstitialUserControl_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.GamepadA || e.Key == VirtualKey.Enter || e.Key == VirtualKey.Space)
            {
                this.AdTapped?.Invoke(null, null);
            }
            else if (e.Key == VirtualKey.GamepadB || e.Key == VirtualKey.Escape)
            {
                this.CloseTapped?.Invoke(null, null);
            }
        }

        private void Current_SizeChanged(object sender, Windows.UI.Core.WindowSizeChangedEventArgs e)
        {
            // Reruns the whole load path, so sizing, focus and the show animation all repeat on
            // every window resize.
            this.InterstitialUserControl_Loaded(null, null);
        }

        private void InterstitialUserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Size screenSize = GetScreenSize();

                ManageSizes(screenSize);

                // Loaded can run many times through Current_SizeChanged, so removing the handler
                // first keeps it attached once.
                this.AdImage.SizeChanged -= this.AdImageSizeChanged;
                this.AdImage.SizeChanged += this.AdImageSizeChanged;

                // A control must be a tab stop to take focus, and focus is what lets
                // InterstitialUserControl_KeyDown receive key presses.
                this.IsTabStop = true;

                var focused = this.Focus(FocusState.Programmatic);

                // On Xbox with pointer mode only on request, the close button is hidden, so
                // gamepad B is the way to close.
                if (ApiInformation.IsTypePresent("Windows.UI.Xaml.ApplicationRequiresPointerMode")
                    && ApiInformation.IsApiContractPresent("Windows.Foundation.UniversalApiContract", 3)
                    && Windows.System.Profile.AnalyticsInfo.VersionInfo.DeviceFamily == "Windows.Xbox"
                    && Application.Current.RequiresPointerMode == ApplicationRequiresPointerMode.WhenRequested)
                {
                    this.CloseButton.Visibility = Visibility.Collapsed;
                }

                this.ShowUserControl.Begin();
            }
            catch {}
        }

        /// <summary>
        /// Traced for a 1920x1080 window: the grid is 1599.936 x 899.964. The margins are
        /// (int)(320.064/2) = 160 at the sides and (int)(180.036/2) = 90 at the top and bottom. The
        /// cast drops the fractions, so the parts can add up to slightly less than the window.
        /// </summary>
        private void ManageSizes(Size screenSize)
        {
            const double multiplierW = 0.8333;

            var innerGridSize = new Size
            {
                Width = screenSize.Width * multiplierW,
                Height = screenSize.Height * multiplierW
            };

            var sideMargin = new Size
            {
                Width = (int)((screenSize.Width - innerGridSize.Width) / 2),
                Height = (int)((screenSize.Height - innerGridSize.Height) / 2)
            };

            Thickness margin = new Thickness
            {
                Left = sideMargin.Width,
                Top = sideMargin.Height,
                Right = sideMargin.Width,
                Bottom = sideMargin.Height,
            };

            this.OuterGrid.Width = innerGridSize.Width;
            this.OuterGrid.Height = innerGridSize.Height;

            this.OuterGrid.Margin = margin;
        }

        /// <summary>
        /// The inner grid follows the image's rendered size, so it matches the image once the image
        /// is laid out.
        /// </summary>
        private void AdImageSizeChanged(object sender, SizeChangedEventArgs e)
        {
            this.InnerGrid.Width = this.AdImage.ActualWidth;
            this.InnerGrid.Height = this.AdImage.ActualHeight;
        }

        private static Size GetScreenSize()
        {
            // Every orientation branch below yields the width and height of the window bounds.
            var windowSize = Windows.UI.Xaml.Window.Current.Bounds;

            var orientation = DisplayInformation.GetForCurrentView().CurrentOrientation;

            Size size = default(Size);

            if (orientation == DisplayOrientations.Landscape)
            {
                size.Width = windowSize.Width;
                size.Height = windowSize.Height;
            }
            else if (orientation == DisplayOrientations.LandscapeFlipped)
            {
                size.Width = windowSize.Width;
                size.Height = windowSize.Height;
            }
            else if (orientation == DisplayOrientations.Portrait)
            {
                size.Width = windowSize.Width;
                size.Height = windowSize.Height;
            }
            else if (orientation == DisplayOrientations.PortraitFlipped)
            {
                size.Width = windowSize.Width;
                size.Height = windowSize.Height;
            }
            else if (orientation == DisplayOrientations.None)
            {
                size.Width = windowSize.Width;
                size.Height = windowSize.Height;
            }
            else
            {
                // for compiler
                size.Width = windowSize.Width;
                size.Height = windowSize.Height;
            }

            return size;
        }

        private void OnClosedGridTapped(object sender, TappedRoutedEventArgs e)
        {
            this.CloseTapped?.Invoke(null, null);
        }

        private void OnAdImageTapped(object sender, TappedRoutedEventArgs e)
        {
            this.AdTapped?.Invoke(null, null);
        }
    }
}
