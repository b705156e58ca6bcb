/*
 * Shared helpers: an HTTP post of a JSON body, conversion to Unix time, and opening a popup around
 * an element. The post logs its outcome through the Utils logger. Callers that do not wait for the
 * post use HttpPost.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls.Primitives;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Valrerex.AdSdk
{
    static class Utils
    {
        private static readonly Log Log = new Log("Utils");

        internal static void HttpPost(string url, string request)
        {
            // Starts the async post and returns without waiting. Errors are logged inside
            // HttpPostAsync and are not thrown here.
            HttpPostAsync(url, request);
        }

        internal static async Task<string> HttpPostAsync(string url, string request)
        {
            try
            {
                Log.Debug("HTTP post to {0}, request={1}", url, request);

                using HttpContent content = new StringContent(request, Encoding.UTF8, "application/json");
                using var client = new HttpClient();
                using HttpResponseMessage msg = await client.PostAsync(new Uri(url), content);

                if (msg.IsSuccessStatusCode)
                {
                    // HTTP response content as string. We only care about content
                    // when testing so lets log it in case every time
                    string response = await msg.Content.ReadAsStringAsync();
                    Log.Debug("HTTP post to {0}, successful, response={1}", url, response);
                    return response;
                }
                else
                    Log.Error(string.Format("HTTP post to {0} unsuccessful: {1}", url, msg.ReasonPhrase));
            }
            catch (Exception ex)
            {
                Log.Error(string.Format("HTTP post to {0} failed: {1}", url, ex.Message));
            }

            // Returns null after a status that is not a success or after an exception. The
            // response body is returned only on success.
            return null;
        }

        internal static int ToUnixTime(DateTime dateTime)
        {
            // Gives whole seconds since 1970-01-01, with the int cast cutting off any fraction.
            // For example, noon on 1970-01-02 gives 129600.
            return (int)(dateTime - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        internal static int GetUnixTime()
        {
            return ToUnixTime(DateTime.UtcNow);
        }

        internal static void CreatePopup(UIElement child)
        {
            Popup popup = new Popup();
            popup.Child = child;
            // The popup object is neither returned nor stored, so the caller can reach only its
            // child.
            popup.IsOpen = true;
        }
    }
}
