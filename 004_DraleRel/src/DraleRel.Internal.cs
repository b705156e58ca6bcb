/*
 * Implements the internal classes behind the library's ad config, factory and event-argument
 * interfaces. GetInstance requires a XAML application and resolves the endpoint and publisher id,
 * with defaults for both. On the first call it registers and configures the "DraleRel"
 * environment, then builds the single AdController. Later calls return that same controller after
 * checking that the id and endpoint match the first call. Clone copies a config's settings into a
 * new instance, and the event-argument constructors only fill their properties.
 */
#pragma warning disable 108

using System;
using System.Linq;

namespace DraleRel
{
    internal sealed partial class AdConfig2 : global::DraleRel.IAdConfigClass
    {
        private string[] _extra;

        public string[] Extra
        {
            get
            {
                return _extra;
            }
        }

        /// <summary>
        /// Copies each setting and the first eight Extra entries one by one into the new instance's
        /// own Extra array.
        /// </summary>
        public AdConfig2 Clone()
        {
            AdConfig2 copy = new AdConfig2();
            copy.Incentivized = Incentivized;
            copy.Orientation = Orientation;
            copy.SoundEnabled = SoundEnabled;
            copy.IncentivizedDialogTitle = IncentivizedDialogTitle;
            copy.IncentivizedDialogBody = IncentivizedDialogBody;
            copy.IncentivizedDialogCloseButton = IncentivizedDialogCloseButton;
            copy.IncentivizedDialogContinueButton = IncentivizedDialogContinueButton;
            copy.UserId = UserId;
            copy.Placement = Placement;
            copy.BackButtonImmediatelyEnabled = BackButtonImmediatelyEnabled;
            for (int index = 0; index < 8; index++)
            {
                copy.Extra[index] = Extra[index];
            }
            return copy;
        }
    }

    internal sealed class AdFactory2 : global::DraleRel.IAdFactoryClass
    {
        /// <summary>
        /// Shared by every caller, created on the first GetInstance call and reused after that.
        /// </summary>
        private static AdController instance;
        /// <summary>
        /// A PluginName is recorded only when it appears in this list.
        /// </summary>
        private static string[] validPluginNames = new string[0];

        public static AdController GetInstance(string appID)
        {
            // Uses default init settings when the caller passes none.
            return GetInstance(appID, new AdInitConfig());
        }

        public static AdController GetInstance(string appID, AdInitConfig config)
        {
            try
            {
                // Reading Application.Current probes for a XAML framework, and any exception
                // becomes a NotSupportedException.
                _ = global::Windows.UI.Xaml.Application.Current;
            }
            catch (Exception)
            {
                throw new NotSupportedException("DraleRel does not support environments that does not provide XAML framework");
            }
            AdInitConfig initConfig = config == null ? new AdInitConfig() : config;
            // A custom endpoint is used only when it has both a scheme and a host, and
            // OriginalString keeps its text exactly as given.
            string endPoint = (initConfig.ApiEndpoint == null || string.IsNullOrEmpty(initConfig.ApiEndpoint.Scheme) || string.IsNullOrEmpty(initConfig.ApiEndpoint.Host)
                ? new Uri("http://api.adserver.example/api/v3")
                : initConfig.ApiEndpoint).OriginalString;
            // A null or empty appID falls back to a built-in test publisher id.
            string publisherId = string.IsNullOrEmpty(appID) ? "zentezaTest" : appID;
            if (instance == null)
            {
                // The namespace must be registered before Environment["DraleRel"] is indexed and
                // before AdController is built with that same name.
                InstanceManager.RegisterNameSpace("DraleRel", new StandardEnvironment());
                InstanceManager.Environment["DraleRel"].EndPoint = endPoint;
                InstanceManager.Environment["DraleRel"].DeviceId.PublisherId = publisherId;
                if (initConfig.CleanStart)
                {
                    InstanceManager.Environment["DraleRel"].IsFatal = true;
                }
                if (initConfig.PluginName != null && validPluginNames.Contains(initConfig.PluginName))
                {
                    // The stored value joins name and version with a slash.
                    InstanceManager.Environment["DraleRel"].PluginName = string.Format("{0}/{1}", initConfig.PluginName, initConfig.PluginVersion);
                }
                // Age and Gender are read only here, so later configs cannot change them.
                instance = new AdController("DraleRel", initConfig.Age, initConfig.Gender);
            }
            else if (!publisherId.Equals(InstanceManager.Environment["DraleRel"].DeviceId.PublisherId) || !endPoint.Equals(InstanceManager.Environment["DraleRel"].EndPoint))
            {
                throw new InvalidOperationException("DraleRel already initialized with different AppID and/or EndPoint.");
            }
            return instance;
        }
    }

    internal sealed partial class AdPlayableEventArgs2 : global::DraleRel.IAdPlayableEventArgsClass
    {
        public AdPlayableEventArgs2(bool adPlayable)
        {
            AdPlayable = adPlayable;
        }
    }

    internal sealed partial class AdEventArgs2 : global::DraleRel.IAdEventArgsClass
    {
        public AdEventArgs2(string id)
        {
            Id = id;
        }
    }

    internal sealed partial class AdEndEventArgs2 : global::DraleRel.IAdEndEventArgsClass
    {
        public AdEndEventArgs2(string id, bool callToActionClicked)
        {
            Id = id;
            CallToActionClicked = callToActionClicked;
        }
    }

    internal sealed partial class AdViewEventArgs2 : global::DraleRel.IAdViewEventArgsClass
    {
        public AdViewEventArgs2(bool isCompletedView, TimeSpan watchedMillis, TimeSpan videoDurationMillis, string id)
        {
            IsCompletedView = isCompletedView;
            WatchedDuration = watchedMillis;
            VideoDuration = videoDurationMillis;
            Id = id;
        }
    }
}
