/*
 * Reads the current view's orientation, returning portrait instead whenever reading it throws.
 */
using System;
using Windows.UI.ViewManagement;

namespace TelvoVan.Common.Core
{
    internal static class OrientationHelper
    {
        public static ApplicationViewOrientation GetOrientation()
        {
            try
            {
                return ApplicationView.GetForCurrentView().Orientation;
            }
            catch (Exception)
            {
                return ApplicationViewOrientation.Portrait;
            }
        }
    }
}
