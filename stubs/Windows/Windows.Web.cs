// Stand-in for Windows.Web: the resolver WebView.NavigateToLocalStreamUri asks for content, and the web error codes.
using System;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Web
{
    public partial interface IUriToStreamResolver
    {
        /// <summary>
        /// Matches the WinRT interface.
        /// </summary>
        IAsyncOperation<IInputStream> UriToStreamAsync(Uri uri);
    }

    /// <summary>
    /// Holds only NotFound of the HTTP codes; Windows Runtime also has BadRequest and more.
    /// </summary>
    public enum WebErrorStatus { Unknown = 0, CertificateCommonNameIsIncorrect = 1, CertificateExpired = 2, CertificateContainsErrors = 3, CertificateRevoked = 4, CertificateIsInvalid = 5, ServerUnreachable = 6, Timeout = 7, ErrorHttpInvalidServerResponse = 8, ConnectionAborted = 9, ConnectionReset = 10, Disconnected = 11, HttpToHttpsOnRedirection = 12, HttpsToHttpOnRedirection = 13, CannotConnect = 14, HostNameNotResolved = 15, OperationCanceled = 16, RedirectFailed = 17, UnexpectedStatusCode = 18, UnexpectedRedirection = 19, UnexpectedClientError = 20, UnexpectedServerError = 21, NotFound = 404 }
}
