/*
 * Keeps one mutable settings object per CoreDispatcher, so every control created on the same UI
 * thread reads and writes the same values. Setters only assign and return a completed Task, which
 * lets callers await them like asynchronous operations. Installation info is not stored here: each
 * call awaits the static TelvoVanClientImpl.LazyInstallationInfo, so all windows receive the same
 * shared result.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using TelvoVan.Common.Models;
using Windows.UI.Core;

namespace TelvoVan.Common.Core
{
    /// <summary>
    /// The settings that the ad controls of one window (one dispatcher) push when they load, and the
    /// installation info their requests carry, the same one TelvoVanClient reports.
    /// </summary>
    internal class ControlSettingsProvider
    {
        /// <summary>
        /// Entries are keyed weakly, so a provider becomes collectable once its dispatcher is
        /// unreachable, and GetValue stores only one provider per dispatcher even when calls race.
        /// </summary>
        private static readonly ConditionalWeakTable<CoreDispatcher, ControlSettingsProvider> Providers =
            new ConditionalWeakTable<CoreDispatcher, ControlSettingsProvider>();

        public bool IsTest { get; private set; }
        public string AdSize { get; private set; }
        public string AppKey { get; private set; }
        public string AdUnitId { get; private set; }
        public bool CollapseOnError { get; private set; }
        public bool EnableAnimation { get; private set; }
        /// <summary>
        /// No defaults are set, so until a setter runs, strings read null, bools false and
        /// RefreshInterval 0.
        /// </summary>
        public int RefreshInterval { get; private set; }
        public bool OrientationLandscape { get; private set; }
        public bool OrientationPortrait { get; private set; }
        public bool RequestMobileAdCreative { get; private set; }

        public static ControlSettingsProvider GetControlSettings(CoreDispatcher dispatcher)
        {
            return Providers.GetValue(dispatcher, _ => new ControlSettingsProvider());
        }

        public Task SetIsTest(bool value) { IsTest = value; return Task.CompletedTask; }
        public Task SetAdSize(string value) { AdSize = value; return Task.CompletedTask; }
        public Task SetAppKey(string value) { AppKey = value; return Task.CompletedTask; }
        public Task SetAdUnitId(string value) { AdUnitId = value; return Task.CompletedTask; }
        public Task SetCollapseOnError(bool value) { CollapseOnError = value; return Task.CompletedTask; }
        public Task SetEnableAnimation(bool value) { EnableAnimation = value; return Task.CompletedTask; }
        public Task SetRefreshInterval(int value) { RefreshInterval = value; return Task.CompletedTask; }
        public Task SetOrientationLandscape(bool value) { OrientationLandscape = value; return Task.CompletedTask; }
        public Task SetOrientationPortrait(bool value) { OrientationPortrait = value; return Task.CompletedTask; }
        public Task SetRequestMobileAdCreative(bool value) { RequestMobileAdCreative = value; return Task.CompletedTask; }

        public async Task<InstallationInfo> GetInstallationInfo()
        {
            return await TelvoVanClientImpl.LazyInstallationInfo;
        }
    }
}
