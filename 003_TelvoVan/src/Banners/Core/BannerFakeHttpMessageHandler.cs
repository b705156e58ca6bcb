/*
 * An HttpMessageHandler that answers in-process without any network call. It records the last
 * request and its body, then picks a canned JSON body by URL path and returns it with a
 * configurable status code. Because the fields are public, callers can swap the response bodies or
 * status between calls and inspect what was sent afterwards.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace TelvoVan.Banners.Core
{
    internal class BannerFakeHttpMessageHandler : HttpMessageHandler
    {
        /// <summary>
        /// Returned for GetAd; unlike the two log bodies it also carries the W and H fields.
        /// </summary>
        public string NewAdResponseContent = 
@"{ ""SizedAdId"":66659, ""Line1"":""Sample Weather Radar"", ""Line2"":""Instantly view weather radar in your area"", ""Line3"":""Receive alerts during stormy weather"", ""Line4"":""Optional hurricane tracking"", ""MarketplaceAppId"":null, ""Url"":""https://store.example/apps/SAMPLEAPPID0"", ""UpdatedOn"":""\/Date(1454438420853)\/"", ""ImageURL"":null, ""PhoneNumber"":null, ""Hash"":""e837fed5b9b804e93a89e459836457019139e065"", ""AdType"":""Text"", ""Time"":636423874233159778, ""ShowLogo"":true, ""PackageFamilyName"":""SamplePublisher.SampleWeather_abcdefghjkmnp"", ""W"":300, ""H"":55 }";

        public string LogAdResponseContent = 
@"{ ""SizedAdId"":66659, ""Line1"":""Sample Weather Radar"", ""Line2"":""Instantly view weather radar in your area"", ""Line3"":""Receive alerts during stormy weather"", ""Line4"":""Optional hurricane tracking"", ""MarketplaceAppId"":null, ""Url"":""https://store.example/apps/SAMPLEAPPID0"", ""UpdatedOn"":""\/Date(1454438420853)\/"", ""ImageURL"":null, ""PhoneNumber"":null, ""Hash"":""e837fed5b9b804e93a89e459836457019139e065"", ""AdType"":""Text"", ""Time"":636423874233159778, ""ShowLogo"":true, ""PackageFamilyName"":""SamplePublisher.SampleWeather_abcdefghjkmnp"" }";

        public string LogInstallationResponseContent = 
@"{ ""SizedAdId"":66659, ""Line1"":""Sample Weather Radar"", ""Line2"":""Instantly view weather radar in your area"", ""Line3"":""Receive alerts during stormy weather"", ""Line4"":""Optional hurricane tracking"", ""MarketplaceAppId"":null, ""Url"":""https://store.example/apps/SAMPLEAPPID0"", ""UpdatedOn"":""\/Date(1454438420853)\/"", ""ImageURL"":null, ""PhoneNumber"":null, ""Hash"":""e837fed5b9b804e93a89e459836457019139e065"", ""AdType"":""Text"", ""Time"":636423874233159778, ""ShowLogo"":true, ""PackageFamilyName"":""SamplePublisher.SampleWeather_abcdefghjkmnp"" }";

        /// <summary>
        /// Overwritten on every call, so only the latest request is kept.
        /// </summary>
        public HttpRequestMessage LastRequest;
        /// <summary>
        /// Left unchanged when a request has no content, so after a bodiless request it still holds
        /// the previous body.
        /// </summary>
        public string LastRequestString = string.Empty;
        /// <summary>
        /// Applied to every response, including paths that match no case.
        /// </summary>
        public HttpStatusCode ResponseStatusCode = HttpStatusCode.OK;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (request.Content != null)
            {
                LastRequestString = await request.Content.ReadAsStringAsync();
            }
            LastRequest = request;

            var ad = string.Empty;
            // Only the path is matched, so host and query string are ignored; the match is exact
            // and case-sensitive.
            var requestUri = request.RequestUri.AbsolutePath;
            switch (requestUri)
            {
                case @"/SW10/GetAd":
                    ad = NewAdResponseContent;
                    break;
                case @"/SW10/LogAd":
                    ad = LogAdResponseContent;
                    break;
                case @"/SW10/LogInstallation":
                    ad = LogInstallationResponseContent;
                    break;
            }
            // A path that matches no case gets an empty string body with the configured status,
            // not an error.
            return await Task.FromResult(new HttpResponseMessage() {StatusCode = ResponseStatusCode, Content = new StringContent(ad)});
        }
    }
}
