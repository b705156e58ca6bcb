/*
 * Contract for the services one SDK instance shares: networking, ad management, database access,
 * the ad player, device and location data, configuration, loggers, retry and delay tuning, plus
 * app lifecycle events.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;
using DraleRel.adplay;
using DraleRel.DB;

namespace DraleRel
{
  /// <summary>
  /// Per-namespace service container, looked up through InstanceManager.Environment[ns].
  /// </summary>
  interface IEnvironment {
    event EventHandler<DiagnosticLogEventImpl> Diagnostic;

    event EventHandler<Windows.ApplicationModel.SuspendingEventArgs> Suspending;
    event EventHandler<EventArgs> Resuming;
    string NameSpace { get; set; }

    NetworkManager NetworkManager { get; }
    AdManager AdManager { get; }

    Task<DbInstance> GetDbSafeAsync();
    /// <summary>
    /// The rethrow flag defaults to false, and only entity types that implement DBEntity can be
    /// requested.
    /// </summary>
    TypedDbTable<T> GetTableSafe<T>(Boolean rethrow = false) where T : DBEntity;

    IAdViewPlay AdPlayer { get; }
    IDeviceInfo DeviceInfo { get; }
    IDeviceId DeviceId { get; }

    Boolean IsFirstStart { get; set; }
    Boolean IsFatal { get; set; }
    
    String SDKVersion { get; }
    String PluginName { get; set; }
    String EndPoint { get; set; }
    NetworkRequest NetworkRequest { get; }

    ISharedConfig Config { get; set; }
    IDiagnosticLog GetLogger<T>();
    TimeSpan DelayForBackoff { get; set; }
    TimeSpan DelayForSoftError { get; set; }
    TimeSpan DelayForHardError { get; set; }

    Int32 RetryAttemptsImportant { get; set; }
    Int32 RetryAttemptsNormal { get; set; }
    Int32 RetryAttemptCritical { get; set; }

    Int32 MaxEventsInReportAd { get; set; }

    TimeSpan LocationUpdateDelay { get; set; }
    Boolean IsMobileDevice { get; }

    /// <summary>
    /// Takes a request and returns a request, so callers should use the returned value rather than
    /// assume the original was changed.
    /// </summary>
    NetworkRequest SetPlatformUserAgent(NetworkRequest original);
    ILocationManager LocationManager { get ; }

    /// <summary>
    /// Dispose is declared directly rather than through IDisposable, so a using statement cannot
    /// take an IEnvironment.
    /// </summary>
    void Dispose();
  }
}
