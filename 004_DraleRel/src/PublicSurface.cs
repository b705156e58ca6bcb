/*
 * Exposes the SDK's public classes as thin wrappers, each holding or forwarding to one internal
 * object, so a public setter writes straight into the object the SDK reads. ZentezaAd re-raises
 * each controller event as a public event with public argument types. Log levels, orientations and
 * genders are cast by number between matching enums, so each pair of enums must keep identical
 * numeric values. PlayAdAsync passes the internal config to the controller.
 */
using System;
using Windows.Foundation;

namespace DraleRel
{
    // The members of the public classes, each over its internal counterpart (AdController,
    // AdConfig2, AdInitConfig, the …EventArgs2 classes, DiagnosticLogEventImpl).

    public sealed partial class ZentezaAd
    {
        /// <summary>
        /// Only the most recently built wrapper is kept.
        /// </summary>
        private static ZentezaAd instance;
        private readonly AdController controller;

        private ZentezaAd(AdController controller)
        {
            this.controller = controller;
            // The lambdas read each public event when it is raised, so handlers added after
            // construction still receive later events; with no handler, the ?. call does nothing.
            controller.Diagnostic += (s, e) => Diagnostic?.Invoke(this, new DiagnosticLogEvent((DiagnosticLogLevel)e.Level, e.Message));
            controller.OnAdPlayableChanged += (s, e) => OnAdPlayableChanged?.Invoke(this, new AdPlayableEventArgs(e.AdPlayable));
            controller.OnAdStart += (s, e) => OnAdStart?.Invoke(this, new AdEventArgs(e.Id));
            controller.OnAdEnd += (s, e) => OnAdEnd?.Invoke(this, new AdEndEventArgs(e.Id, e.CallToActionClicked));
            controller.OnVideoView += (s, e) => OnVideoView?.Invoke(this, new AdViewEventArgs(e.IsCompletedView, e.WatchedDuration, e.VideoDuration, e.Id));
        }

        /// <summary>The one public object over the one controller.</summary>
        internal static ZentezaAd Wrap(AdController controller)
        {
            lock (typeof(ZentezaAd))
            {
                // Example: Wrap(a) twice returns the same object, and Wrap(b) then builds a new
                // wrapper, so a later Wrap(a) builds yet another one.
                if (instance == null || instance.controller != controller) instance = new ZentezaAd(controller);
                return instance;
            }
        }

        public event EventHandler<DiagnosticLogEvent> Diagnostic;
        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged;
        public event EventHandler<AdEventArgs> OnAdStart;
        public event EventHandler<AdEndEventArgs> OnAdEnd;
        public event EventHandler<AdViewEventArgs> OnVideoView;

        public bool AdPlayable => controller.AdPlayable;

        /// <summary>
        /// A null config reaches the controller as null.
        /// </summary>
        public IAsyncOperation<string> PlayAdAsync(AdConfig config) => controller.PlayAdAsync(config?.Config);
    }

    public sealed partial class AdConfig
    {
        /// <summary>
        /// The internal config is created with the object and never replaced, so each property
        /// below reads and writes it directly.
        /// </summary>
        internal AdConfig2 Config { get; } = new AdConfig2();

        public bool Incentivized { get => Config.Incentivized; set => Config.Incentivized = value; }
        /// <summary>
        /// The value is cast by number in both directions, so each orientation keeps its numeric
        /// value across the two enums.
        /// </summary>
        public DisplayOrientations Orientation { get => (DisplayOrientations)Config.Orientation; set => Config.Orientation = (OrientationMode)value; }
        public bool SoundEnabled { get => Config.SoundEnabled; set => Config.SoundEnabled = value; }
        public string IncentivizedDialogTitle { get => Config.IncentivizedDialogTitle; set => Config.IncentivizedDialogTitle = value; }
        public string IncentivizedDialogBody { get => Config.IncentivizedDialogBody; set => Config.IncentivizedDialogBody = value; }
        public string IncentivizedDialogCloseButton { get => Config.IncentivizedDialogCloseButton; set => Config.IncentivizedDialogCloseButton = value; }
        public string IncentivizedDialogContinueButton { get => Config.IncentivizedDialogContinueButton; set => Config.IncentivizedDialogContinueButton = value; }
        public string UserId { get => Config.UserId; set => Config.UserId = value; }
        public string Placement { get => Config.Placement; set => Config.Placement = value; }
        public bool BackButtonImmediatelyEnabled { get => Config.BackButtonImmediatelyEnabled; set => Config.BackButtonImmediatelyEnabled = value; }
        /// <summary>The eight extra values sent as extraInfo[extra1] … extraInfo[extra8].</summary>
        public string[] Extra => Config.Extra;
    }

    public sealed partial class DraleRelConfig
    {
        internal AdInitConfig InitConfig { get; } = new AdInitConfig();

        public Uri ApiEndpoint { get => InitConfig.ApiEndpoint; set => InitConfig.ApiEndpoint = value; }
        public bool CleanStart { get => InitConfig.CleanStart; set => InitConfig.CleanStart = value; }
        public string PluginName { get => InitConfig.PluginName; set => InitConfig.PluginName = value; }
        public string PluginVersion { get => InitConfig.PluginVersion; set => InitConfig.PluginVersion = value; }
        public int Age { get => InitConfig.Age; set => InitConfig.Age = value; }
        /// <summary>
        /// As with orientation, the gender is cast by number in both directions between the public
        /// and internal enums.
        /// </summary>
        public Gender Gender { get => (Gender)InitConfig.Gender; set => InitConfig.Gender = (UserGender)value; }
    }

    public sealed partial class AdEventArgs
    {
        public string Id { get; }
    }

    public sealed partial class AdEndEventArgs
    {
        public string Id { get; }
        public bool CallToActionClicked { get; }
    }

    public sealed partial class AdPlayableEventArgs
    {
        public bool AdPlayable { get; }
    }

    public sealed partial class AdViewEventArgs
    {
        public bool IsCompletedView { get; }
        public TimeSpan WatchedDuration { get; }
        public TimeSpan VideoDuration { get; }
        public string Id { get; }
    }

    /// <summary>Public copy of LogLevel; the values match one to one.</summary>
    public enum DiagnosticLogLevel
    {
        /// <summary>
        /// These numbers must stay equal to LogLevel's, because the Diagnostic forwarding casts one
        /// to the other by number.
        /// </summary>
        DIAGNOSTIC_LOG_LEVEL_TRACE = 0,
        DIAGNOSTIC_LOG_LEVEL_DEBUG = 1,
        DIAGNOSTIC_LOG_LEVEL_INFO = 2,
        DIAGNOSTIC_LOG_LEVEL_WARN = 3,
        DIAGNOSTIC_LOG_LEVEL_ERROR = 4,
        DIAGNOSTIC_LOG_LEVEL_FATAL = 5
    }

    /// <summary>One log line of the SDK, as its Diagnostic event hands it on.</summary>
    public sealed class DiagnosticLogEvent : IDiagnosticLogEventClass
    {
        /// <summary>
        /// Only code inside the SDK can create these events.
        /// </summary>
        internal DiagnosticLogEvent(DiagnosticLogLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        public DiagnosticLogLevel Level { get; }
        public string Message { get; }
    }

    // The default interfaces of the runtime classes; the public and internal implementers differ
    // in their member types, so the interfaces carry no members.
    interface IAdConfigClass { }
    /// <summary>
    /// These markers carry no members, so they add no obligations to the classes that implement
    /// them.
    /// </summary>
    interface IAdFactoryClass { }
    interface IAdEventArgsClass { }
    interface IAdEndEventArgsClass { }
    interface IAdPlayableEventArgsClass { }
    interface IAdViewEventArgsClass { }
    interface IDraleRelConfigClass { }
    interface IDiagnosticLogEventClass { }
}
