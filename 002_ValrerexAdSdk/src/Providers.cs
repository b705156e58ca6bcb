/*
 * Maps an ad type to the id string each ad network goes by on the ad server. In each method, an
 * interstitial or video type adds a suffix to the network's base name. The provider classes read
 * these ids through their AdServerId properties.
 */
namespace Valrerex
{
    namespace AdSdk
    {
        internal static class Providers
        {
            /// <summary>
            /// Banner and any type without its own case return the bare network name, so new AdType
            /// values get the banner id until a case is added.
            /// </summary>
            public static string PubcenterServerId(AdType type)
            {
                switch (type)
                {
                    case AdType.Banner: return "pubcenter";
                    case AdType.Interstitial: return "pubcenterInt";
                    case AdType.Video: return "pubcenterVid";
                    default: return "pubcenter";
                }
            }

            public static string TelvoVanServerId(AdType type)
            {
                switch (type)
                {
                    case AdType.Banner: return "telvovan";
                    case AdType.Interstitial: return "telvovanInt";
                    case AdType.Video: return "telvovanVid";
                    default: return "telvovan";
                }
            }

            public static string SmaatoServerId(AdType type)
            {
                switch (type)
                {
                    case AdType.Banner: return "smaato";
                    case AdType.Interstitial: return "smaatoInt";
                    case AdType.Video: return "smaatoVid";
                    default: return "smaatp";
                }
            }

            public static string ZentezaServerId(AdType type)
            {
                switch (type)
                {
                    case AdType.Banner: return "zenteza";
                    case AdType.Interstitial: return "zentezaInt";
                    case AdType.Video: return "zentezaVid";
                    default: return "zenteza";
                }
            }

            /// <summary>
            /// Only interstitial and video have ids here; Banner falls to the default along with
            /// any other value and gets an empty string instead of a network name.
            /// </summary>
            public static string AdDealsServerId(AdType type)
            {
                switch (type)
                {
                    case AdType.Interstitial: return "addealsInt";
                    case AdType.Video: return "addealsVid";
                    default: return "";
                }
            }
        }
    }
}
