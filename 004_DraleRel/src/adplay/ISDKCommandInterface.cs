/*
 * Commands the ad content can ask the SDK to carry out, such as tracking, clicks, opening links,
 * orientation, closing, video playback, expand and resize, saving pictures and progress reporting;
 * every method returns a Task of bool.
 */
using System;
using Windows.Foundation.Diagnostics;
using Windows.UI.Core;
using Windows.UI.Popups;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using Windows.ApplicationModel;



using Windows.Data.Json;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using DraleRel.DB.Model;
using DraleRel.JavascriptBridge;
using Org.Json;
using Windows.Graphics.Display;
using Windows.Foundation;
using System.Runtime.Serialization.Json;
using Windows.Web.Http;
using DraleRel.Work;
using Windows.ApplicationModel.Core;
using Windows.System;
using Windows.System.Display;
using Windows.System.Profile;

using Windows.UI.Xaml.Media.Imaging;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;
using Windows.Storage.FileProperties;

using System.Net.NetworkInformation;
using Windows.Networking.Connectivity;
namespace DraleRel.adplay
{
  interface ISDKCommandInterface
  {
    /// <summary>
    /// Dialog state on the implementer: an integer result and a token source that can cancel a
    /// pending dialog.
    /// </summary>
    int DialogResult { get; set; }
    CancellationTokenSource CancelDialogSource { get; set; }

    Task<bool> errorAsync(string errorMessage);
    Task<bool> tpatAsync(string name);
    Task<bool> actionAsync(ClickEvent.Action action);
    Task<bool> userInteraction(string actionString);
    Task<bool> actionWithValue(string actionString, string valueString);
    Task<bool> playHTML5VideoAsync(string selector);
    /// <summary>
    /// The url defaults to null, so callers may omit it.
    /// </summary>
    Task<bool> openPrivacyAsync(string url = null);
    Task<bool> openAsync(string url);
    Task<bool> setOrientationPropertiesAsync(OrientationProperties properties);
    Task<bool> useCustomCloseAsync(string value);
    Task<bool> useCustomPrivacyAsync(string value);
    /// <summary>
    /// forceClose defaults to false, so a plain closeAsync() call is the non-forced close.
    /// </summary>
    Task<bool> closeAsync(bool forceClose = false);
    Task<bool> playVideoAsync(string url, string captionUrl);
    Task<bool> expandAsync(ExpandProperties properties);
    Task<bool> resizeAsync(ResizeProperties properties);
    Task<bool> storePictureAsync(string url);
    Task<bool> createCalendarEventAsync();
    Task<bool> reportVideoPlayProgress(double progress);
    Task<bool> reportVideoPlayFinished();
    Task<bool> isCloseBtnEnabledInWidgetView();
    Task<bool> mraidSuccessfulView();
    /// <summary>
    /// Takes a click action together with the close request, unlike closeAsync, which takes only
    /// the force flag.
    /// </summary>
    Task<bool> RequestCloseWithAction(ClickEvent.Action extraAction);
  }
}
