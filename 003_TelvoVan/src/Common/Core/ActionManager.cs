using System;
using Windows.System;

namespace TelvoVan.Common.Core
{
    /// <summary>
    /// Allows opening and displaying URIs, with simple one-click multy open banning mechanism.
    /// </summary>
    internal class ActionManager
    {
        /// <summary>
        /// MinValue lets the first click through at once.
        /// </summary>
        private DateTime _lastClickHandled = DateTime.MinValue;

        /// <summary>
        /// Launches the associated WebURI in supporting browser
        /// </summary>
        /// <param name="webURI">URI to open.</param>
        public async void DisplayWebPage(Uri webURI)
        {
            // Drops clicks within one second of the last accepted one; the timestamp is taken
            // before launching, so a failed launch still starts the lockout. Launch failures are
            // swallowed.
            if (DateTime.Now > _lastClickHandled.AddSeconds(1))
            {
                _lastClickHandled = DateTime.Now;
                try
                {
                    await Launcher.LaunchUriAsync(webURI);
                }
                catch { }
            }
        }
    }
}
