/*
 * Holds the settings and event values that the SDK passes around internally: per-play ad options
 * with their defaults, start-up options, and the read-only data carried by ad events.
 */
using System;

namespace DraleRel
{
    // The properties of the internal classes, whose other halves are in DraleRel.Internal.cs, and
    // the internal form of DraleRelConfig.

    internal sealed partial class AdConfig2
    {
        public AdConfig2()
        {
            // This gives eight slots for the extra values, all null until they are set.
            _extra = new string[8];
        }

        public bool Incentivized { get; set; }
        /// <summary>
        /// If the caller sets nothing, the ad auto-rotates and plays with sound, the other flags
        /// stay false and the strings stay null.
        /// </summary>
        public OrientationMode Orientation { get; set; } = OrientationMode.AutoRotate;
        public bool SoundEnabled { get; set; } = true;
        public string IncentivizedDialogTitle { get; set; }
        public string IncentivizedDialogBody { get; set; }
        public string IncentivizedDialogCloseButton { get; set; }
        public string IncentivizedDialogContinueButton { get; set; }
        public string UserId { get; set; }
        public string Placement { get; set; }
        public bool BackButtonImmediatelyEnabled { get; set; }
    }

    /// <summary>The internal form of DraleRelConfig.</summary>
    internal sealed class AdInitConfig
    {
        public Uri ApiEndpoint { get; set; }
        public bool CleanStart { get; set; }
        public string PluginName { get; set; }
        public string PluginVersion { get; set; }
        /// <summary>
        /// Age is 0 and Gender is Unknown until the caller sets them.
        /// </summary>
        public int Age { get; set; }
        public UserGender Gender { get; set; } = UserGender.Unknown;
    }

    internal sealed partial class AdPlayableEventArgs2
    {
        /// <summary>
        /// These event values are get-only, so they can be set only when the arguments are
        /// constructed.
        /// </summary>
        public bool AdPlayable { get; }
    }

    internal sealed partial class AdEventArgs2
    {
        public string Id { get; }
    }

    internal sealed partial class AdEndEventArgs2
    {
        public string Id { get; }
        public bool CallToActionClicked { get; }
    }

    internal sealed partial class AdViewEventArgs2
    {
        public bool IsCompletedView { get; }
        public TimeSpan WatchedDuration { get; }
        public TimeSpan VideoDuration { get; }
        public string Id { get; }
    }
}
