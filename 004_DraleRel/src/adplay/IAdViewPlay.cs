/*
 * Contract for the ad player: initialize it with a config and the publisher view, load a bundle
 * with an optional timeout, play it, and report start and end through an event.
 */
using DraleRel.UI;
using System;
using System.Threading.Tasks;
using DraleRel.DB.Model;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
namespace DraleRel.adplay
{ 
  interface IAdViewPlay : IDisposable
  {
    event EventHandler<StartEndEvent> OnStartEnd;

    Task<bool> LoadAdAsync(AdBundle ad, AdSession session, TimeSpan? timeout = null);
    Task<bool> PlayAd();

    bool EndUnexpectedly { get; }
    bool IsStreaming { get; }
    AdBundle Ad { get; }
    Page Page { get; }

    Task Initialize(AdConfig2 config, UIElement publisherView);
  }
}
