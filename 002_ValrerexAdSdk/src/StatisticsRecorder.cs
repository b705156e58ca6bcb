/*
 * Counts impressions, clicks and requests for each provider name in three stored application-data
 * containers, then uploads them together and clears them. The Record methods only raise counters.
 * SendCached builds one JSON payload through CreateRequest, posts it to the server's stats
 * endpoint and resets all three containers. Counts therefore outlast app restarts until a send
 * happens.
 */
using System.Linq;
using Windows.Storage;
using System.Collections.Generic;

namespace Valrerex.AdSdk
{
    internal class StatisticsRecorder
    {
        private static readonly Log Log = new Log("StatisticsRecorder");

        private AdManager mAdManager;
        private ApplicationDataContainer mImpressions;
        private ApplicationDataContainer mClicks;
        private ApplicationDataContainer mRequests;

        internal StatisticsRecorder(AdManager adManager, ApplicationDataContainer container)
        {
            mAdManager = adManager;
            // Always opens the container if it exists or creates it if it does not, so counts
            // stored in earlier sessions are kept.
            mImpressions = container.CreateContainer("BannerImpressions", ApplicationDataCreateDisposition.Always);
            mClicks = container.CreateContainer("BannerClicks", ApplicationDataCreateDisposition.Always);
            mRequests = container.CreateContainer("BannerRequests", ApplicationDataCreateDisposition.Always);
        }

        internal void RecordImpression(string provider)
        {
            int count = mImpressions.GetValue<int>(provider);
            // Reads the count, adds one and writes it back. A stored 4 for a provider becomes 5.
            mImpressions.Values[provider] = count + 1;
        }

        internal void RecordClick(string provider)
        {
            int count = mClicks.GetValue<int>(provider);
            mClicks.Values[provider] = count + 1;
        }

        internal void RecordRequest(string provider)
        {
            int count = mRequests.GetValue<int>(provider);
            mRequests.Values[provider] = count + 1;
        }

        internal void SendCached()
        {
            // Nothing is sent when all three containers are empty.
            if (!mImpressions.Values.Any() && !mClicks.Values.Any() && !mRequests.Values.Any())
                return;

            Log.Info("Sending cached banner statistics.");
            string req = CreateRequest();
            Utils.HttpPost(mAdManager.ServerUrl + "api/stats", req);
            // The counters are cleared right after the post starts, without waiting for its
            // result.
            Reset();
        }

        private void Reset()
        {
            Log.Info("Resetting values from containers.");
            mImpressions.Values.Clear();
            mClicks.Values.Clear();
            mRequests.Values.Clear();
        }

        private string CreateRequest()
        {
            // Each value is cast to int. This holds because the Record methods only store int
            // counts.
            Dictionary<string, int> impressions = mImpressions.Values.ToDictionary(p => p.Key, p => (int)p.Value);
            Dictionary<string, int> clicks = mClicks.Values.ToDictionary(p => p.Key, p => (int)p.Value);
            Dictionary<string, int> requests = mRequests.Values.ToDictionary(p => p.Key, p => (int)p.Value);
            string pkgName = mAdManager.GetPackageName();
            string deviceFamily = mAdManager.GetDeviceFamily();
            int time = Utils.GetUnixTime();
            string locale = mAdManager.GetLocale();

            return Json.JSONHelper.CreateBannerStatistics(pkgName, deviceFamily, time, locale, impressions, clicks, requests);
        }
    }
}
