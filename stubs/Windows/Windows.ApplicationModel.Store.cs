// Stand-in for Windows.ApplicationModel.Store of the Windows Runtime: the app was not acquired through a campaign.
using System;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.ApplicationModel.Store
{
    public static partial class CurrentApp
    {
        /// <summary>Empty: there is no campaign id.</summary>
        public static IAsyncOperation<string> GetAppPurchaseCampaignIdAsync() => Task.FromResult("").AsAsyncOperation();
    }
}
