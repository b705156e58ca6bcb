using System.Threading.Tasks;
using DraleRel.adplay;
using DraleRel.utils;

namespace DraleRel
{
    internal sealed partial class AdController
    {
        /// <summary>Puts the player's page in the window, keeping the content it replaces, which is
        /// put back when the ad ends. Runs on the UI thread.</summary>
        private Task<bool> LoadAdViewAsync(IAdViewPlay player)
        {
            prevView = MiscUtils.CurrentContent;
            MiscUtils.CurrentContent = player.Page;
            return Task.FromResult(true);
        }
    }
}
