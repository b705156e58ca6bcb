/*
 * Sends banner-ad traffic over HTTP to the base class's Host: it fetches an ad description,
 * downloads the ad's image, and logs installations, impressions and clicks. Every request starts
 * from the parameter list that GetParameters builds. That list extends the base's general
 * parameters with a fixed "aut" flag, an optional context and the view orientation. Each network
 * method first checks IsInternetAvailable and turns a missing connection or a thrown exception
 * into false or null instead of letting it escape. Logging calls succeed only when the server body
 * is exactly "OK".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using TelvoVan.Banners.Models;
using TelvoVan.Common.Core;
using TelvoVan.Helpers;
using Windows.UI.ViewManagement;

namespace TelvoVan.Banners.Core
{
    internal class BannerNetworkManager: NetworkManager
    {
        public BannerNetworkManager(HttpClient httpClient): base(httpClient)
        {
        }

        #region Private Methods

        /// <summary>
        /// Appends to the list from GetGeneralParameters. "ctx" is left out when the context is
        /// Unknown. "viewmode" carries the enum name, for example "Landscape".
        /// </summary>
        private List<KeyValuePair<string, string>> GetParameters(ApplicationViewOrientation orientation, ContextType contextType)
        {
            var formValues = GetGeneralParameters();
            formValues.Add(new KeyValuePair<string, string>("aut", "1"));
            if (contextType != ContextType.Unknown)
            {
                formValues.Add(new KeyValuePair<string, string>("ctx", 
                    ContextHelper.ContextToString(contextType)));
            }
            formValues.Add(new KeyValuePair<string, string>("viewmode", orientation.ToString()));

            return formValues;
        }

        /// <summary>
        /// This public entry starts a three-step chain: the parameter list, then form-url-encoded
        /// content, then the POST in the HttpContent overload.
        /// </summary>
        public async Task<bool> LogInstallation(ApplicationViewOrientation orientation, ContextType contextType)
        {
            var parameters = GetParameters(orientation, contextType);
            return await this.LogInstallation(parameters);
        }

        private async Task<bool> LogInstallation(IEnumerable<KeyValuePair<string, string>> parameters)
        {
            var encodedContent = new FormUrlEncodedContent(parameters);

            return await this.LogInstallation(encodedContent);
        }

        private async Task<bool> LogInstallation(HttpContent encodedContent)
        {
            if (!this.IsInternetAvailable())
            {
                return false;
            }

            try
            {
                // The request uses plain http on the base's Host, and the path selects the
                // installation log endpoint.
                var uriBuilder = new UriBuilder("http", Host) { Path = "SW10/LogInstallation" };

                using var response = await this.httpClient.PostAsync(uriBuilder.Uri, encodedContent);
                // The body is read through Result inside the async method. Any body other than
                // exactly "OK", such as "ok" or "OK\n", gives false.
                return (response.Content.ReadAsStringAsync().Result == "OK");
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Only builds the URI and sends nothing. The query holds the same parameters as the POST
        /// calls, followed by SizedAdId and adType in that order.
        /// </summary>
        public Uri GetClickLogRequestUri(int adId, ApplicationViewOrientation viewMode, string clickedAdType, ContextType contextType)
        {
            var uriBuilder = new UriBuilder(@"http", Host) { Path = "SW10/LogClick" };
            var parameters = this.GetParameters(viewMode, contextType);
            var args = new QueryStringBuilder();
            foreach (var parameter in parameters)
            {
                args.AddArgument(parameter.Key, parameter.Value);
            }
            args.AddArgument("SizedAdId", adId.ToString());
            args.AddArgument("adType", clickedAdType);
            // Assigning Query replaces any query the builder had, so the arguments above are the
            // whole query string.
            uriBuilder.Query = args.ToString();

            return uriBuilder.Uri;
        }

        public async Task<BannerAdInfo> LoadNewAdAsync(ApplicationViewOrientation orientation, ContextType contextType)
        {
            if (!this.IsInternetAvailable())
            {
                return null;
            }
            var encodedContent = new FormUrlEncodedContent(this.GetParameters(orientation, contextType));

            try
            {
                var uriBuilder = new UriBuilder("http", Host) {Path = "SW10/GetAd"};

                using var response = await this.httpClient.PostAsync(uriBuilder.Uri, encodedContent);

                using var dataStream = await response.Content.ReadAsStreamAsync();
                // A body that does not parse as BannerAdInfo throws and is caught below, so
                // callers see null for both no connection and a bad response.
                return new DataContractJsonSerializer(typeof(BannerAdInfo)).ReadObject(dataStream) as BannerAdInfo;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The ImageURL access sits inside the try, so a null ad or a bad URL is caught like a
        /// network failure.
        /// </summary>
        public async Task<byte[]> LoadAdImageAsync(BannerAdInfo ad)
        {
            if (!this.IsInternetAvailable())
            {
                return null;
            }

            //now create the image request message
            try
            {
                return await this.httpClient.GetByteArrayAsync(ad.ImageURL);
            }
            catch(Exception exception)
            {
                // Unlike the other methods, this keeps the failure in AdLoadingError, so a caller
                // that gets null can see why.
                this.AdLoadingError = exception;
                return null;
            }
        }

        public async Task<bool> LogAdImpressionAsync(BannerAdInfo bannerAdInfo, ApplicationViewOrientation orientation, 
                                                     ContextType contextType)
        {
            if (!this.IsInternetAvailable())
            {
                return false;
            }

            // The parameters are built only after the connection check, so nothing is prepared
            // while offline.
            var parameters = GetParameters(orientation, contextType);
            parameters.Add(new KeyValuePair<string, string>("SizedAdId", bannerAdInfo.SizedAdId.ToString()));
            // The Hash sent is HashGenerator applied to the ad's hash joined with this
            // installation's id. For example, ad hash "ab" and id "42" hash the string "ab42".
            parameters.Add(new KeyValuePair<string, string>("Hash",
                    HashGenerator.Generate(string.Format("{0}{1}", bannerAdInfo.Hash, this.InstallationInfo.InstallationId)
            ) ) );
            // The ad's Time is sent back as its default string form.
            parameters.Add(new KeyValuePair<string, string>("time", bannerAdInfo.Time.ToString()));
            var encodedContent = new FormUrlEncodedContent(parameters);

            try
            {
                var uriBuilder = new UriBuilder("http", Host) { Path = "SW10/LogAd" };

                var response = await this.httpClient.PostAsync(uriBuilder.Uri, encodedContent);
                // The same "OK" rule as in LogInstallation decides success.
                return response.Content.ReadAsStringAsync().Result == "OK";
            }
            catch
            {
                return false;
            }
        }
        #endregion
    }
}
