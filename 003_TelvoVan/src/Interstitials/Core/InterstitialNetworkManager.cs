/*
 * Talks to the ad server for interstitials over HTTP, building every request from the general
 * parameters plus the ad unit type and the current view orientation. LogInstallation and
 * LogAdImpression post form data and report success only when the reply body is exactly "OK",
 * while LoadNewAdAsync posts the same form and reads the JSON reply into an InterstitialAdInfo.
 * With no connection, or when the request or parsing throws inside the try blocks, these calls
 * return false or null instead of raising. GetClickLogRequestUri sends nothing; it only builds the
 * URI.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using TelvoVan.Common.Core;
using TelvoVan.Interstitials.Models;
using Windows.UI.ViewManagement;

namespace TelvoVan.Interstitials.Core
{
    /// <summary>
    /// The interstitial's ad-server client: the banner's host, paths and replies, with the
    /// interstitial ad unit type ("aut" 2) in every request.
    /// </summary>
    internal class InterstitialNetworkManager : NetworkManager
    {
        public InterstitialNetworkManager(HttpClient httpClient) : base(httpClient)
        {
        }

        private List<KeyValuePair<string, string>> GetParameters(ApplicationViewOrientation orientation)
        {
            var formValues = GetGeneralParameters();
            formValues.Add(new KeyValuePair<string, string>("aut", "2"));
            // The enum value's name, such as Landscape or Portrait, is sent as the view mode.
            formValues.Add(new KeyValuePair<string, string>("viewmode", orientation.ToString()));
            return formValues;
        }

        private async Task<HttpResponseMessage> PostAsync(string path, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            // Plain http on the default port, with the given path appended to Host and no query.
            var uriBuilder = new UriBuilder("http", Host) { Path = path };
            return await httpClient.PostAsync(uriBuilder.Uri, new FormUrlEncodedContent(parameters));
        }

        public async Task<bool> LogInstallation(ApplicationViewOrientation orientation)
        {
            // The connection check comes first, so an offline call costs no request and returns
            // false.
            if (!IsInternetAvailable())
            {
                return false;
            }
            try
            {
                using var response = await PostAsync("SW10/LogInstallation", GetParameters(orientation));
                // This is an exact, case-sensitive match, so a body such as "ok" or "OK" followed
                // by a newline counts as failure.
                return await response.Content.ReadAsStringAsync() == "OK";
            }
            catch
            {
                return false;
            }
        }

        public async Task<InterstitialAdInfo> LoadNewAdAsync(ApplicationViewOrientation orientation)
        {
            if (!IsInternetAvailable())
            {
                return null;
            }
            try
            {
                using var response = await PostAsync("SW10/GetAd", GetParameters(orientation));
                using var dataStream = await response.Content.ReadAsStreamAsync();
                // A reply of another JSON shape or a failed parse ends in null, either through the
                // as cast or through the catch below.
                return new DataContractJsonSerializer(typeof(InterstitialAdInfo)).ReadObject(dataStream) as InterstitialAdInfo;
            }
            catch
            {
                return null;
            }
        }

        public async Task<bool> LogAdImpression(InterstitialAdInfo ad, ApplicationViewOrientation orientation)
        {
            if (!IsInternetAvailable())
            {
                return false;
            }
            var parameters = GetParameters(orientation);
            parameters.Add(new KeyValuePair<string, string>("SizedAdId", ad.SizedAdId.ToString()));
            // The hash sent is computed over the ad's hash with the installation id appended, so
            // ad hash "ab" and id "42" hash the string "ab42".
            parameters.Add(new KeyValuePair<string, string>("Hash",
                HashGenerator.Generate(string.Format("{0}{1}", ad.Hash, InstallationInfo.InstallationId))));
            parameters.Add(new KeyValuePair<string, string>("time", ad.Time.ToString()));
            try
            {
                var response = await PostAsync("SW10/LogAd", parameters);
                return await response.Content.ReadAsStringAsync() == "OK";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the URI only; the click data travels in the query string, as the banner's does.
        /// </summary>
        public Uri GetClickLogRequestUri(int sizedAdId, ApplicationViewOrientation orientation)
        {
            var uriBuilder = new UriBuilder("http", Host) { Path = "SW10/LogClick" };
            var args = new QueryStringBuilder();
            // The general, aut and viewmode pairs are copied first, in order, and the ad id and ad
            // type follow them.
            foreach (var parameter in GetParameters(orientation))
            {
                args.AddArgument(parameter.Key, parameter.Value);
            }
            args.AddArgument("SizedAdId", sizedAdId.ToString());
            args.AddArgument("adType", "Interstitial");
            uriBuilder.Query = args.ToString();
            return uriBuilder.Uri;
        }
    }
}
