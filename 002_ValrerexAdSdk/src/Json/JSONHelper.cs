/*
 * Maps the backend's JSON to and from C#. Startup replies are deserialized with System.Text.Json
 * into the field-based StartupResponse and Promotion models, and null lists are then replaced with
 * empty ones so callers can iterate them directly. Startup, banner-statistics and promotion
 * requests are built as JsonObject trees with fixed snake_case keys and returned as compact JSON
 * strings. The only shared state is the serializer options.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valrerex.AdSdk.Json
{
    /// <summary>
    /// The backend's reply to api/startup_request; the field names are the JSON keys.
    /// </summary>
    internal class StartupResponse
    {
        public Application application;
        public Dictionary<string, string> settings;
        /// <summary>
        /// The initializer covers a reply with no promotions key; an explicit "promotions": null
        /// still overwrites it, which ProcessStartupResponse then undoes.
        /// </summary>
        public List<Promotion> promotions = new List<Promotion>();
        public News news;

        /// <summary>
        /// Provider priorities: comma-separated server ids, first tried first.
        /// </summary>
        public class Application
        {
            public string providers;
            public string providers_int;
            public string providers_vid;
        }

        public class News
        {
            public List<string> popup = new List<string>();
            /// <summary>
            /// The @ prefix lets the field use the reserved word, so it binds to the JSON key new.
            /// </summary>
            public int @new;
        }
    }

    internal class Promotion
    {
        public Guid guid;
        public int promo_placement;
        public int position;
        /// <summary>
        /// Hours before the promotion may be shown again; 0 shows it every time.
        /// </summary>
        public int reshow;
        public string html;
        public Uri click_url;
    }

    /// <summary>
    /// Builds the backend's requests and reads its replies. Request keys are the parameter names in the
    /// replies' style.
    /// </summary>
    internal static class JSONHelper
    {
        /// <summary>
        /// IncludeFields is required because every model here exposes public fields, not
        /// properties; without it Deserialize would leave them all at their defaults. Matching
        /// stays case-sensitive, so keys must equal the field names exactly.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true };

        /// <summary>
        /// Malformed JSON makes Deserialize throw JsonException, which is not caught here and
        /// reaches the caller.
        /// </summary>
        public static StartupResponse ProcessStartupResponse(string response)
        {
            var result = JsonSerializer.Deserialize<StartupResponse>(response, Options);
            // A missing key already keeps the field initializer; this covers the explicit null
            // case, e.g. "promotions": null becomes an empty list.
            result.promotions ??= new List<Promotion>();
            // news itself stays null when the reply omits it; only its popup list is normalized,
            // e.g. {"news":{"popup":null,"new":2}} yields an empty popup list and new = 2.
            if (result.news != null)
                result.news.popup ??= new List<string>();
            return result;
        }

        /// <summary>
        /// Ints become JSON numbers and a null string becomes JSON null, so every key is present in
        /// the output.
        /// </summary>
        public static string CreateStartupRequest(string packageName, string locale, int appVersion, int sdkVersion, string deviceFamily,
            int startCount, int currentVersionStartCount, string systemProductName, string architecture, string platform,
            int newsLastRead, int newsLastShown)
        {
            return new JsonObject
            {
                ["package_name"] = packageName,
                ["locale"] = locale,
                ["app_version"] = appVersion,
                ["sdk_version"] = sdkVersion,
                ["device_family"] = deviceFamily,
                ["start_count"] = startCount,
                ["current_version_start_count"] = currentVersionStartCount,
                ["system_product_name"] = systemProductName,
                ["architecture"] = architecture,
                ["platform"] = platform,
                ["news_last_read"] = newsLastRead,
                ["news_last_shown"] = newsLastShown,
            }.ToJsonString();
        }

        /// <summary>
        /// Each count dictionary becomes a nested object, e.g. impressions {"a": 3} is written as
        /// "impressions":{"a":3}, next to the flat fields.
        /// </summary>
        public static string CreateBannerStatistics(string packageName, string deviceFamily, int time, string locale,
            Dictionary<string, int> impressions, Dictionary<string, int> clicks, Dictionary<string, int> requests)
        {
            return new JsonObject
            {
                ["package_name"] = packageName,
                ["device_family"] = deviceFamily,
                ["time"] = time,
                ["locale"] = locale,
                ["impressions"] = JsonSerializer.SerializeToNode(impressions),
                ["clicks"] = JsonSerializer.SerializeToNode(clicks),
                ["requests"] = JsonSerializer.SerializeToNode(requests),
            }.ToJsonString();
        }

        public static string CreatePromotionRequest(string packageName, string deviceFamily, string locale, string guid, string advertisingId)
        {
            return new JsonObject
            {
                ["package_name"] = packageName,
                ["device_family"] = deviceFamily,
                ["locale"] = locale,
                ["guid"] = guid,
                ["advertising_id"] = advertisingId,
            }.ToJsonString();
        }
    }
}
