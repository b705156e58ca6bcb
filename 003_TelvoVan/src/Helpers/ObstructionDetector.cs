/*
 * Decides whether an ad is covered by hit-testing two marker elements placed inside it.
 * FindElementsInHostCoordinates returns the elements under a rectangle topmost first, so a marker
 * counts as visible when the first hit is the marker or one of its descendants. Otherwise that hit
 * becomes the culprit, and in test mode the outermost ancestor still covering the marker gets a
 * translucent red overlay. Errors in the checks resolve to not obstructed.
 */
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace TelvoVan.Helpers
{
    static class ObstructionDetector
    {
        /// <summary>
        /// Climbs to the last UIElement ancestor; with none, the target itself is returned if it is
        /// a UIElement.
        /// </summary>
        private static UIElement GetRootElement(DependencyObject target)
        {
            DependencyObject root = target;
            DependencyObject parent = VisualTreeHelper.GetParent(target);
            while (parent != null)
            {
                if ((parent as UIElement) != null)
                {
                    root = parent;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return root as UIElement;
        }

        /// <summary>
        /// Determines whether given target element is obstructed based on Visual Tree structure. For each visibility marker it
        /// calculates a list of elements present in the marker bounds and checks whether the topmost one belongs to the marker.
        /// Returns true if a marker is covered by another element.
        /// </summary>
        public static bool IsElementObstructed(FrameworkElement target, FrameworkElement visibilityCheckMarker1, FrameworkElement visibilityCheckMarker2, out FrameworkElement culpritElement, bool isTest)
        {
            culpritElement = null;
            try
            {
                // frame and page are both the outermost UIElement ancestor of the target, so all
                // transforms and hit tests use that one root.
                UIElement frame = GetRootElement(target);
                if (frame == null)
                {
                    return false;
                }
                UIElement page = GetRootElement(target);
                if (page == null)
                {
                    return false;
                }
                try
                {
                    bool isMarker1Visible = IsElementOnTop(page, frame, visibilityCheckMarker1, out culpritElement, isTest);
                    // Marker 2 is tested only when marker 1 is visible, so culpritElement comes
                    // from the last check that ran and stays null when both markers are visible.
                    bool isMarker2Visible = isMarker1Visible && IsElementOnTop(page, frame, visibilityCheckMarker2, out culpritElement, isTest);
                    if (isMarker1Visible && isMarker2Visible)
                    {
                        return false;
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starting from the culprit, climbs while the parent still sits above the marker in the
        /// hit lists, returning the last ancestor for which that held.
        /// </summary>
        private static FrameworkElement GetRootCoveringElement(UIElement frame, UIElement page, FrameworkElement target, DependencyObject culpritElement)
        {
            // reference to the last parrent
            DependencyObject lastValidParent = culpritElement;
            while (IsElementOnTop(frame, page, target, VisualTreeHelper.GetParent(lastValidParent) as FrameworkElement))
            {
                lastValidParent = VisualTreeHelper.GetParent(lastValidParent);
            }
            return lastValidParent as FrameworkElement;
        }

        /// <summary>
        /// Hit-tests each element's full bounds separately and compares positions within the two
        /// lists: true when the first element's index exceeds the second's, e.g. 3 against 0. An
        /// element missing from its list gets -1, and an empty list gives false.
        /// </summary>
        private static bool IsElementOnTop(UIElement frame, UIElement page, FrameworkElement firstElement, FrameworkElement secondElement)
        {
            var transformfirstElement = firstElement.TransformToVisual(frame);
            var transformsecondElement = secondElement.TransformToVisual(frame);
            Rect boundsFirstElement = transformfirstElement.TransformBounds(new Rect(0, 0, firstElement.ActualWidth, firstElement.ActualHeight));
            Rect boundsSecondElement = transformsecondElement.TransformBounds(new Rect(0, 0, secondElement.ActualWidth, secondElement.ActualHeight));
            var allElementsAtFirst = VisualTreeHelper.FindElementsInHostCoordinates(boundsFirstElement, page);
            var allElementsAtSecond = VisualTreeHelper.FindElementsInHostCoordinates(boundsSecondElement, page);
            List<UIElement> allElementsAtFirstList = allElementsAtFirst.ToList();
            List<UIElement> allElementsAtSecondtList = allElementsAtSecond.ToList();
            if (allElementsAtFirstList.Count <= 0 || allElementsAtSecondtList.Count <= 0)
            {
                return false;
            }
            int indexFirst = allElementsAtFirstList.IndexOf(firstElement);
            int indexSecond = allElementsAtSecondtList.IndexOf(secondElement);
            return indexFirst > indexSecond;
        }

        private static bool IsElementOnTop(UIElement frame, UIElement page, FrameworkElement marker, out FrameworkElement culpritElement, bool isTest)
        {
            culpritElement = null;
            try
            {
                var transform = marker.TransformToVisual(frame);
                // Inset by one pixel per side, e.g. a 320x50 marker is tested as 318x48 at (1,1),
                // so elements only touching the marker's edge are not hit.
                Rect bounds = transform.TransformBounds(new Rect(1, 1, marker.ActualWidth - 2, marker.ActualHeight - 2));
                var allElements = VisualTreeHelper.FindElementsInHostCoordinates(bounds, page);
                List<UIElement> allElementsList = allElements.ToList();
                // An empty hit list counts as not visible, so the ad is reported obstructed.
                if (allElementsList.Count == 0)
                {
                    return false;
                }
                if (IsElementChildOf(allElementsList.First(), marker))
                {
                    return true;
                }
                culpritElement = allElementsList.First() as FrameworkElement;

                // The overlay goes on the outermost covering ancestor, while culpritElement keeps
                // the topmost leaf hit.
                FrameworkElement rootElem = GetRootCoveringElement(frame, page, marker, allElementsList.First() as FrameworkElement);
                if (isTest)
                {
                    AddCollisionMarker(rootElem);
                }
                return false;
            }
            catch
            {
                // A failure while measuring or hit-testing counts as visible.
                return true;
            }
        }

        /// <summary>
        /// Copies the culprit's margin, size, alignments, grid cell and render transform so the
        /// overlay lands on it, one ZIndex higher in the same parent; nothing is added when the
        /// parent is not a Panel.
        /// </summary>
        private static void AddCollisionMarker(FrameworkElement culpritFrameworkElement)
        {
            var visibilityCheckMarkerCollision = new Border()
            {
                Background = new SolidColorBrush(Color.FromArgb(200, 255, 0, 0)),
                Margin = culpritFrameworkElement.Margin,
                Width = culpritFrameworkElement.ActualWidth,
                Height = culpritFrameworkElement.ActualHeight,
                VerticalAlignment = culpritFrameworkElement.VerticalAlignment,
                HorizontalAlignment = culpritFrameworkElement.HorizontalAlignment,
                RenderTransform = culpritFrameworkElement.RenderTransform,
                RenderTransformOrigin = culpritFrameworkElement.RenderTransformOrigin
            };
            visibilityCheckMarkerCollision.SetValue(Grid.RowProperty, (int)culpritFrameworkElement.GetValue(Grid.RowProperty));
            visibilityCheckMarkerCollision.SetValue(Grid.ColumnProperty, (int)culpritFrameworkElement.GetValue(Grid.ColumnProperty));
            visibilityCheckMarkerCollision.SetValue(Canvas.ZIndexProperty, (int)culpritFrameworkElement.GetValue(Canvas.ZIndexProperty) + 1);
            if (!(culpritFrameworkElement.Parent is Panel))
            {
                return;
            }
            (culpritFrameworkElement.Parent as Panel).Children.Add(visibilityCheckMarkerCollision);
        }

        /// <summary>
        /// An element counts as its own child, because the walk starts from the element itself.
        /// </summary>
        private static bool IsElementChildOf(DependencyObject element, DependencyObject parent)
        {
            DependencyObject current = element;
            while (current != null)
            {
                if (current == parent)
                {
                    return true;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }
    }
}
