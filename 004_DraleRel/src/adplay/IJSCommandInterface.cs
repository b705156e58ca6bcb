/*
 * Notifications the SDK sends toward the ad's script, each awaited for a success flag.
 */
using Windows.Data.Json;
using System.Threading.Tasks;
using DraleRel.DB.Model;
using Windows.UI.Xaml.Controls;

namespace DraleRel.adplay
{
  // https://www.iab.net/media/file/MRAIDv2.0_FINAL.pdf
  interface IJSCommandInterface
  {
    Task<bool> notifyCommandComplete(string command);
    Task<bool> notifyPropertiesChange(JsonObject changedProperties);

    Task<bool> fireVideoCompleteEvent();
    Task<bool> requestMRAIDClose();
  }
}
