namespace Valrerex
{
    namespace AdSdk
    {
        /// <summary>
        /// Maps each ad network and ad type to the name the ad server expects; an unlisted type
        /// gets the network's fallback name.
        /// </summary>
        internal static class Providers
        {
            public static string PubcenterServerId(Type type)
            {
                switch (type)
                {
                    case Type.Banner: return "pubcenter";
                    case Type.Interstitial: return "pubcenterInt";
                    case Type.Video: return "pubcenterVid";
                    default: return "pubcenter";
                }
            }

            public static string TelvoVanServerId(Type type)
            {
                switch (type)
                {
                    case Type.Banner: return "telvovan";
                    case Type.Interstitial: return "telvovanInt";
                    case Type.Video: return "telvovanVid";
                    default: return "telvovan";
                }
            }

            /// <summary>
            /// The fallback string differs from the banner name; it is returned as written.
            /// </summary>
            public static string SmaatoServerId(Type type)
            {
                switch (type)
                {
                    case Type.Banner: return "smaato";
                    case Type.Interstitial: return "smaatoInt";
                    case Type.Video: return "smaatoVid";
                    default: return "smaatp";
                }
            }

            public static string ZentezaServerId(Type type)
            {
                switch (type)
                {
                    case Type.Banner: return "zenteza";
                    case Type.Interstitial: return "zentezaInt";
                    case Type.Video: return "zentezaVid";
                    default: return "zenteza";
                }
            }

            /// <summary>
            /// AdDeals has no banner entry, so a banner and any other unlisted type both get an
            /// empty string.
            /// </summary>
            public static string AdDealsServerId(Type type)
            {
                switch (type)
                {
                    case Type.Interstitial: return "addealsInt";
                    case Type.Video: return "addealsVid";
                    default: return "";
                }
            }
        }
    }
}
