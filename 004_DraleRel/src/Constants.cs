/*
 * Gathers the library's shared literal values: tracking event names, ad type labels, keys named
 * after response fields, JavaScript method and parameter names, user action names, property keys,
 * device and connection labels, an HTTP header pair, a free-space threshold and three numeric
 * results. Every member is an internal const, so each value is fixed at compile time and copied
 * into the code that uses it. Within these files, DeviceInfo takes its connection type and detail
 * from the CONNECTION_ constants. DeviceId and DeviceInfo also write their boolean text in the
 * same lower-case form as APIPARAM_TRUE and APIPARAM_FALSE.
 */
using System;
using System.Text;

namespace DraleRel
{
    internal class Constants
    {
        /// <summary>
        ///  Third-party tracking urls
        /// </summary>
        internal const string TPAT_POSTROLL_CLICK = "postroll_click";
        /// <summary>
        /// Tracking names are lower-case words joined by underscores, and each must be kept
        /// distinct, since one name stands for one event.
        /// </summary>
        internal const string TPAT_POSTROLL_VIEW = "postroll_view";
        internal const string TPAT_MUTE = "mute";
        internal const string TPAT_UNMUTE = "unmute";
        internal const string TPAT_VIDEO_CLOSE = "video_close";

        /// <summary>
        /// The bare name differs from the formatted ones: filling the {0} slot of TPAT_PLAY_FORMAT
        /// with 25 through String.Format yields "play_percentage_25", not this string.
        /// </summary>
        internal const string TPAT_PLAY_PERCENTAGE = "play_percentage";
        /// <summary>
        /// Format of play percentage
        /// </summary>
        internal const string TPAT_PLAY_FORMAT = "play_percentage_{0}";

        /// <summary>
        /// url of the privacy
        /// </summary>
        internal const string ZENTEZA_PRIVACY = "https://www.adnetwork.example/privacy/";

        /// <summary>
        /// The three later ad type constants are spelled with an Ad_TYPE_ prefix rather than
        /// AD_TYPE_, so a search for AD_TYPE_ finds only this one.
        /// </summary>
        internal const string AD_TYPE_LEGACY = "zenteza_local";
        internal const string Ad_TYPE_ZENTEZA_MRAID = "zenteza_mraid";
        internal const string Ad_TYPE_THIRD_PARTY_MRAID = "third_party_mraid";
        internal const string Ad_TYPE_STREAMING = "zenteza_streaming";

        // Response keys
        internal const string RESPONSE_ADTYPE = "adType";
        /// <summary>
        /// Key spellings mix camelCase such as "postBundle", snake_case such as
        /// "normal_replacements", and an upper-case tail in "templateURL". Copy them exactly rather
        /// than normalising their case.
        /// </summary>
        internal const string RESPONSE_ID = "id";
        internal const string RESPONSE_URL = "url";
        internal const string RESPONSE_URLS = "urls";
        internal const string RESPONSE_POSTBUNDLE = "postBundle";
        internal const string RESPONSE_CAMPAIGN = "campaign";
        internal const string RESPONSE_EXPIRY = "expiry";
        internal const string RESPONSE_MRAIDCONTENT = "mraidContent";
        internal const string RESPONSE_TEMPLATEURL = "templateURL";
        internal const string RESPONSE_TEMPLATESETTINGS = "templateSettings";
        internal const string RESPONSE_NORMALREPLACEMENTS = "normal_replacements";
        internal const string RESPONSE_CACHEABLEREPLACEMENTS = "cacheable_replacements";
        internal const string RESPONSE_EXTENSION = "extension";
        internal const string RESPONSE_CHECKPOINT = "checkpoint";
        internal const string RESPONSE_TPAT = "tpat";
        internal const string RESPONSE_SLEEP = "sleep";
        internal const string RESPONSE_SLEEPCODE = "sleepCode";
        internal const string RESPONSE_SLEEPCODE_PUBNOTFOUND = "pubNotFound";
        internal const string RESPONSE_SHOWCLOSE = "showClose";
        internal const string RESPONSE_SHOWCLOSEINCENTIVIZED = "showCloseIncentivized";
        internal const string RESPONSE_CTAOVERLAY = "cta_overlay";
        internal const string RESPONSE_ENABLED = "enabled";
        internal const string RESPONSE_TIMEENABLED = "time_enabled";
        internal const string RESPONSE_TIMESHOW = "time_show";
        internal const string RESPONSE_SHOWONCLICK = "show_onclick";
        internal const string RESPONSE_CALLTOACTIONURL = "callToActionUrl";
        internal const string RESPONSE_CALLTOACTIONDEST = "callToActionDest";

        // Posititon Asset types
        internal const string ADPART_VIDEO = "video";
        /// <summary>
        /// These hold the same strings as RESPONSE_POSTBUNDLE and RESPONSE_TEMPLATEURL, so changing
        /// one spelling without the other makes the pairs differ.
        /// </summary>
        internal const string ADPART_POSTBUNDLE = "postBundle";
        internal const string ADPART_TEMPLATEURL = "templateURL";

        // Js Methods
        internal const string API_DOWNLOAD = "download";
        /// <summary>
        /// Method names are lower case except API_SUCCESSFULVIEW, which is "successfulView".
        /// API_DOWNLOAD holds the same literal as USER_ACTION_DOWNLOAD, and API_TPAT holds the same
        /// literal as RESPONSE_TPAT.
        /// </summary>
        internal const string API_CLOSE = "close";
        internal const string API_REPLAY = "replay";
        internal const string API_PRIVACY = "privacy";
        internal const string API_OPENPRIVACY = "openprivacy";
        internal const string API_TPAT = "tpat";
        internal const string API_OPEN = "open";
        internal const string API_SETORIENTATION = "setorientationproperties";
        internal const string API_ERROR = "error";

        internal const string API_USECUSTOMCLOSE = "usecustomclose";
        internal const string API_USECUSTOMPRIVACY = "usecustomprivacy";

        internal const string API_USERINTERFACTION = "action";
        internal const string API_ACTIONWITHVALUE = "actionwithvalue";

        internal const string API_SUCCESSFULVIEW = "successfulView";

        // User action types
        internal const string USER_ACTION_CTA = "cta";
        internal const string USER_ACTION_DOWNLOAD = "download";
        internal const string USER_ACTION_CLOSE = "close";
        internal const string USER_ACTION_REPLAY = "replay";
        internal const string USER_ACTION_BACK = "back";

        /// <summary>
        /// The mute actions are the past-tense "muted" and "unmuted", unlike the tracking names
        /// TPAT_MUTE and TPAT_UNMUTE, which are "mute" and "unmute".
        /// </summary>
        internal const string USER_ACTION_MUTE = "muted";
        internal const string USER_ACTION_UNMUTE = "unmuted";

        internal const string APIPARAM_INVISIBLE = "invisible";
        internal const string APIPARAM_VISIBLE = "visible";
        internal const string APIPARAM_GONE = "gone";
        internal const string APIPARAM_PORTRAIT = "portrait";
        internal const string APIPARAM_LANDSCAPE = "landscape";
        internal const string APIPARAM_NONE = "none";
        internal const string APIPARAM_UNDEFINED = "undefined";
        /// <summary>
        /// These match the boolean text that DeviceId and DeviceInfo send, where true.ToString()
        /// gives "True" and ToLower() turns it into "true".
        /// </summary>
        internal const string APIPARAM_TRUE = "true";
        internal const string APIPARAM_FALSE = "false";

        // MRAID Consts
        internal const string PROPERTYKEY_OS = "os";
        /// <summary>
        /// The three PROPERTYKEY_OSVERSION_ constants that follow this one hold platform labels
        /// rather than key names, though they share the PROPERTYKEY_ prefix.
        /// </summary>
        internal const string PROPERTYKEY_OSVERSION = "osVersion";
        internal const string PROPERTYKEY_OSVERSION_WIN10 = "Win10";
        internal const string PROPERTYKEY_OSVERSION_WINPHONE81 = "WinPhone81";
        internal const string PROPERTYKEY_OSVERSION_WIN81 = "Win81";

        internal const string PROPERTYKEY_SCREENSIZE = "screenSize";
        internal const string PROPERTYKEY_DEFAULTPOSITION = "defaultPosition";
        internal const string PROPERTYKEY_SUPPORTS = "supports";
        internal const string PROPERTYKEY_CURRENTPOSITION = "currentPosition";

        internal const string PROPERTYKEY_VERSION = "version";
        internal const string PROPERTYKEY_MAXSIZE = "maxSize";

        internal const string PROPERTYKEY_ENABLEBACKIMMEDIATELY = "enableBackImmediately";

        internal const string PROPERTYKEY_INCENTIVIZED = "incentivized";

        internal const string PROPERTYKEY_ISVIEWABLE = "isViewable";
        internal const string PROPERTYKEY_ORIENTATIONPROPERTIES = "orientationProperties";
        internal const string PROPERTYKEY_STATE = "state";
        internal const string PROPERTYKEY_EXPANDPROPERTIES = "expandProperties";
        internal const string PROPERTYKEY_RESIZEPROPERTIES = "resizeProperties";
        internal const string PROPERTYKEY_PLACEMENTTYPE = "placementType";

        internal const string SUPPORTSKEY_INLINEVIDEO = "inlineVideo";
        internal const string SUPPORTSKEY_SMS = "sms";
        internal const string SUPPORTSKEY_STOREPICTURE = "storePicture";
        internal const string SUPPORTSKEY_CALENDAR = "calendar";
        internal const string SUPPORTSKEY_TEL = "tel";

        /// <summary>
        /// Field names of a rectangle: the x and y origin plus its width and height.
        /// </summary>
        internal const string SIZE_X = "x";
        internal const string SIZE_Y = "y";
        internal const string SIZE_HEIGHT = "height";
        internal const string SIZE_WIDTH = "width";

        /// <summary>
        /// Under the HTTP standard, a Content-Encoding header with the value gzip marks a body
        /// compressed with gzip.
        /// </summary>
        internal const string HEADER_KEY_ENCODING = "Content-Encoding";
        internal const string HEADER_ENCODING_GZIP = "gzip";
        internal const string LOCALDATA_RELATIVE_HEADER = "/relativePath/";

        /// <summary>
        /// The space bytes Needed, 3 MBs.
        /// 3145728 is 3 × 1024 × 1024 bytes.
        /// </summary>
        internal const ulong SPACE_BYTES_NEEDED = 3145728;

        internal const string REQUEST_DISK_FREE_SPACE = "bytesAvailable";

        internal const string BATTERY_LEVEL = "batteryLevel";
        internal const string BATTERY_OPTIMIZATION = "isBatterySaverEnabled";
        internal const string BATTERY_STATE = "batteryState";

        /// <summary>
        /// Lower-case categories that DeviceInfo puts in ConnectionInfo.Type. Any connection that
        /// is not wifi, including no connection at all, is reported as mobile.
        /// </summary>
        internal const string CONNECTION_TYPE_MOBILE = "mobile";
        internal const string CONNECTION_TYPE_WIFI = "wifi";

        // Connection constants
        internal const string CONNECTION_UNKNOWN = "UNKNOWN";
        /// <summary>
        /// Upper-case detail labels that DeviceInfo puts in ConnectionInfo.Detail. It maps the
        /// current WWAN data class to one of them, for example Hsdpa to "HSDPA", and falls back to
        /// UNKNOWN. "WIFI" differs from CONNECTION_TYPE_WIFI only by case.
        /// </summary>
        internal const string CONNECTION_WIFI = "WIFI";
        internal const string CONNECTION_EDGE = "EDGE";
        internal const string CONNECTION_GPRS = "GPRS";
        internal const string CONNECTION_CDMA = "CDMA";
        internal const string CONNECTION_1XRTT = "1xRTT";
        internal const string CONNECTION_3XRTT = "3xRTT";
        internal const string CONNECTION_UMB = "UMB";
        internal const string CONNECTION_EVDV = "1xEVDV";
        internal const string CONNECTION_IDEN = "IDEN";
        internal const string CONNECTION_UMTS = "UMTS";
        internal const string CONNECTION_EVDO = "EVDO_0";
        internal const string CONNECTION_EVDOA = "EVDO_A";
        internal const string CONNECTION_EVDOB = "EVDO_B";
        internal const string CONNECTION_HSDPA = "HSDPA";
        internal const string CONNECTION_HSUPA = "HSUPA";
        internal const string CONNECTION_HSPA = "HSPA";
        internal const string CONNECTION_EHRPD = "EHRPD";
        internal const string CONNECTION_HSPAP = "HSPAP";
        internal const string CONNECTION_LTE = "LTE";

        // Action listener results
        internal const int RESULT_NONE = 0;
        internal const int RESULT_CONTINUE = 1;
        internal const int RESULT_CLOSE = 2;
    }
}
