/*
 * Shows a warning dialog, one at a time, that explains why a banner ad is judged not visible.
 * DisplayDialog starts DisplayDialogAsync on a thread-pool task and exposes it as a Windows
 * Runtime async operation whose result is always null. DisplayDialogAsync uses the static
 * _isShowing flag to drop requests while a dialog is up. It then moves onto the main view's UI
 * dispatcher, picks the message for the AdCoveredState and shows a MessageDialog with a single OK
 * button.
 */
using System;
using System.Threading.Tasks;
using TelvoVan.Banners.Models;
using Windows.Foundation;
using Windows.UI.Core;
using Windows.UI.Popups;

namespace TelvoVan.Banners.Core
{
    internal static class DialogHelper
    {
        /// <summary>
        /// Cleared after the user dismisses the dialog, or when ShowAsync throws.
        /// </summary>
        private static bool _isShowing;

        private static async Task<object> DisplayDialogAsync(AdCoveredState adCoveredState)
        {
            // A second request while the flag is set is dropped, not queued, and the caller still
            // gets null.
            if (_isShowing)
            {
                return null;
            }
            _isShowing = true;
            // The handler is an async lambda, so awaiting RunAsync only waits until the handler
            // reaches its first await. This method can therefore return while the dialog is still
            // open, and _isShowing stays set until the handler clears it.
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                string culprit;
                switch (adCoveredState)
                {
                    case AdCoveredState.InvalidSize:
                        culprit = "TelvoVan ad control size not valid. Make sure ads are not cropped";
                        break;
                    case AdCoveredState.Transparent:
                        culprit = "TelvoVan ad control is transparent. Make sure the control opacity is more than 0.9.";
                        break;
                    case AdCoveredState.OffScreen:
                        culprit = "TelvoVan ad control is partly or fully off screen. Make sure the whole ad control is visible.";
                        break;
                    case AdCoveredState.ClosedWindow:
                        culprit = "The app window is not active. TelvoVan ad will only log impressions when the window is active";
                        break;
                    // Covered, Collapsed, IsHitTestVisible and FullyVisible all land here and get
                    // the covering message.
                    default:
                        culprit = "Some element is covering TelvoVan ad control. Make sure the control is fully visible and is not hidden or resized by other elements or animations.";
                        break;
                }
                try
                {
                    var dialog = new MessageDialog(culprit);
                    dialog.Commands.Add(new UICommand("OK"));
                    await dialog.ShowAsync();
                }
                catch
                {
                    // ignored
                }
                _isShowing = false;
            });
            return null;
        }


        /// <summary>
        /// Task.Run moves the work off the caller's thread, which is why DisplayDialogAsync must go
        /// through the dispatcher before it touches UI.
        /// </summary>
        public static IAsyncOperation<object> DisplayDialog(AdCoveredState adCoveredState) => Task.Run(async () => await DisplayDialogAsync(adCoveredState)).AsAsyncOperation();
    }
}
