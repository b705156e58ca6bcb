/*
 * Tears down an ad view container. It detaches the handlers the container registered on its page,
 * root grid, network manager, back navigation, app lifecycle and window. It then unhooks and
 * disposes the key inputs, removes the view controllers that are still set, and disposes the
 * statistics and the API mediator when they exist.
 */
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Core;
using Windows.UI.Xaml;

namespace DraleRel.adplay
{
    internal sealed partial class AdViewContainer
    {
        /// <summary>Undoes the constructor and drops the views; called on the UI thread when the ad is over.</summary>
        public void Dispose()
        {
            Page.Unloaded -= MainView_Unloaded;
            rootGrid.Tapped -= RootGrid_Tapped;
            netManager.RequestComplete -= NetManager_RequestComplete;
            SystemNavigationManager.GetForCurrentView().BackRequested -= Uwp_BackPressed;
            // The environment is looked up by ns, so ns must still name the environment the
            // handlers were added to.
            InstanceManager.Environment[ns].Resuming -= AdViewContainer_Resuming;
            InstanceManager.Environment[ns].Suspending -= AdViewContainer_Suspending;
            Window.Current.CoreWindow.Activated -= CoreWindow_Activated;
            foreach (var input in keyInputs)
            {
                input.onKeyEvent -= Handle_KeyInput;
                input.Dispose();
            }
            keyInputs.Clear();
            // ToList takes the tags before any removal, so the loop does not enumerate
            // viewControllers while removals may change it, and GetResult blocks until each
            // removal ends.
            foreach (var tag in viewControllers.Keys.Where(t => viewControllers[t] != null).ToList())
                removeViewController(tag).GetAwaiter().GetResult();
            adStatistics?.Dispose();
            adContext?.APIMediator.Dispose();
        }
    }
}
