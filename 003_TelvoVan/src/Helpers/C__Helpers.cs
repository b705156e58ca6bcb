using TelvoVan.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Imaging;

namespace TelvoVan.Helpers
{
    /// <summary>
    /// Classifies the visual context an element is hosted in by walking its parents and, for game
    /// engines, the whole tree below the outermost panel.
    /// </summary>
    class ContextResolver
    {
        /// <summary>
        /// Matches on the runtime type name only, so any Grid-derived class with this exact name
        /// counts, whatever assembly it comes from.
        /// </summary>
        private static bool ContainsAdRotator(DependencyObject targetElement)
        {
            // Starts at the parent, so the target itself is never tested.
            DependencyObject current = VisualTreeHelper.GetParent(targetElement);
            while (current != null)
            {
                if ((current as Grid) != null)
                {
                    if ((current as Grid).GetType().Name == "AdRotatorControl")
                    {
                        return true;
                    }
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// Matches on the element Name rather than the type, so renaming that Grid in XAML stops
        /// detection.
        /// </summary>
        private static bool ContainsAdMediator(DependencyObject targetElement)
        {

            DependencyObject current = VisualTreeHelper.GetParent(targetElement);
            while (current != null)
            {
                if ((current as Grid) != null)
                {
                    if ((current as Grid).Name == "AdMediatorLayoutRoot")
                    {
                        return true;
                    }
                }
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        /// <summary>
        /// True when any SwapChainPanel appears as a Panel child anywhere under the root panel;
        /// children of non-Panel elements such as Border or ContentControl are not explored.
        /// </summary>
        private static bool ContainsGameEngine(DependencyObject targetElement)
        {
            // breadth-first search
            DependencyObject root = GetRootElement(targetElement);
            // The list serves as the queue: items are appended while the index walks forward, so
            // the loop ends once no new panels are added.
            List<GraphElem> fifo = new List<GraphElem>();
            fifo.Add(new GraphElem { obj = root, visited = false });
            for (int i = 0; i < fifo.Count(); i++)
            {
                GraphElem elem = fifo[i];
                if (!elem.visited)
                {
                    if (elem.obj as Panel is not null)
                    {
                        foreach (var child in (elem.obj as Panel).Children)
                        {
                            if (child is SwapChainPanel)
                            {
                                return true;
                            }
                            else
                            {
                                fifo.Add(new GraphElem { obj = child, visited = false });
                            }
                        }
                    }
                    // This assignment only changes a struct copy or a fresh object, so it has no
                    // effect on later items; every item is visited once anyway because the index
                    // never revisits.
                    elem.visited = true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the outermost Panel ancestor. If none exists, the cast yields null, or the
        /// target itself when it is a Panel.
        /// </summary>
        private static Panel GetRootElement(DependencyObject target)
        {
            DependencyObject root = target;
            DependencyObject parent = VisualTreeHelper.GetParent(target);
            while (parent != null)
            {
                if ((parent as Panel) != null)
                {
                    root = parent as Panel;
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return root as Panel;
        }

        /// <summary>
        /// Any exception during the tree walks yields Plain. A game engine takes precedence, then
        /// the mediator over the rotator; without a game engine the rotator wins over the mediator.
        /// </summary>
        public static ContextType ResolveContext(UIElement targetElement)
        {
            bool isGameEngine, isAdMediator, isAdRotator;
            try
            {
                isGameEngine = ContainsGameEngine(targetElement);
                isAdMediator = ContainsAdMediator(targetElement);
                isAdRotator = ContainsAdRotator(targetElement);
            }
            catch
            {
                return ContextType.Plain;
            }
            if (isGameEngine)
            {
                if (isAdMediator)
                {
                    return ContextType.AdMediatorAndGameEngine;
                }
                else
                {
                    if (isAdRotator)
                    {
                        return ContextType.AdRotatorAndGameEngine;
                    }
                    else
                    {
                        return ContextType.GameEngine;
                    }
                }
            }
            else
            {
                if (isAdRotator)
                {
                    return ContextType.AdRotator;
                }
                else
                {
                    if (isAdMediator)
                    {
                        return ContextType.AdMediator;
                    }
                    else
                    {
                        return ContextType.Plain;
                    }
                }
            }
        }
    }
}

namespace TelvoVan.Helpers
{
    /// <summary>
    /// Decodes encoded image bytes into a BitmapImage; call on the UI thread because BitmapImage is
    /// a XAML object.
    /// </summary>
    static class BitmapImageHelper
    {
        public static async Task<BitmapImage> CreateBitmapImage(byte[] data)
        {
            BitmapImage bitmapImage = new BitmapImage();
            var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(data);
                await writer.StoreAsync();
                // Rewinds after writing so SetSource reads from the first byte.
                stream.Seek(0);
                bitmapImage.SetSource(stream);
                return bitmapImage;
            }
        }
    }
}

namespace TelvoVan.Helpers
{
    static class ObstructionDetector
    {
        /// <summary>
        /// Returns the outermost UIElement ancestor, or the target itself when it has no UIElement
        /// parent.
        /// </summary>
        private static UIElement GetRootElement(DependencyObject target)
        {
            DependencyObject root = target;
            DependencyObject parent = VisualTreeHelper.GetParent(target);
            while (parent != null)
            {
                if ((parent as UIElement) != null)
                {
                    root = parent as UIElement;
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
                // Both frame and page resolve to the same outermost element.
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
                    // The second marker is checked only when the first is visible, so the culprit
                    // reported is from the first failing marker.
                    bool isMarker2Visible = isMarker1Visible && IsElementOnTop(page, frame, visibilityCheckMarker2, out culpritElement, isTest);
                    if (isMarker1Visible && isMarker2Visible)
                    {
                        return false;
                    }
                    // Any exception yields false, so a failed check is treated as not obstructed.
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
        /// Climbs from the topmost covering element while its parent still ranks above the marker,
        /// returning the highest ancestor that does the covering.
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
        /// Compares the hit-test order of each element within its own bounds;
        /// FindElementsInHostCoordinates lists topmost first, so a larger index for the first
        /// element means the second lies above it. An element missing from its list gets -1.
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
                // Insets the bounds by 1 pixel on each side so that neighbours which merely touch
                // the marker edge are not counted; a 100x20 marker is probed as 98x18 at (1,1).
                Rect bounds = transform.TransformBounds(new Rect(1, 1, marker.ActualWidth - 2, marker.ActualHeight - 2));
                var allElements = VisualTreeHelper.FindElementsInHostCoordinates(bounds, page);
                List<UIElement> allElementsList = allElements.ToList();
                if (allElementsList.Count == 0)
                {
                    return false;
                }
                // The topmost hit belongs to the marker itself or one of its descendants, so the
                // marker is visible.
                if (IsElementChildOf(allElementsList.First(), marker))
                {
                    return true;
                }
                culpritElement = allElementsList.First() as FrameworkElement;

                FrameworkElement rootElem = GetRootCoveringElement(frame, page, marker, allElementsList.First() as FrameworkElement);
                if (isTest)
                {
                    AddCollisionMarker(rootElem);
                }
                return false;
            }
            catch
            {
                // Any exception during the check counts as visible.
                return true;
            }
        }

        /// <summary>
        /// Test-only overlay: a translucent red Border copying the culprit's layout, placed one
        /// z-step above it in the same parent panel.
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
            // The overlay can only be inserted into a Panel parent; for any other parent it is
            // built but dropped.
            if (!(culpritFrameworkElement.Parent is Panel))
            {
                return;
            }
            (culpritFrameworkElement.Parent as Panel).Children.Add(visibilityCheckMarkerCollision);
        }

        /// <summary>
        /// True when parent is element itself or one of its visual ancestors.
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

namespace TelvoVan.Helpers
{
    static class TelvoVanRectHelper
    {
        private const double ApproximationErrorMargin = 0.1;

        /// <summary>
        /// Allows the inner rectangle to stick out by up to 10% of its own size on each side; with
        /// inner width 100 at X 0, an outer X of -5 passes but also an outer X just under 10.
        /// </summary>
        public static bool IsRectInsideRectApprox(Rect outerRectangle, Rect innerRectangle)
        {
            return (outerRectangle.X < innerRectangle.X + innerRectangle.Width * ApproximationErrorMargin) &&
                   (outerRectangle.Y < innerRectangle.Y + innerRectangle.Height * ApproximationErrorMargin) &&
                   (outerRectangle.X + outerRectangle.Width + innerRectangle.Width * ApproximationErrorMargin > innerRectangle.X + innerRectangle.Width) &&
                   (outerRectangle.Y + outerRectangle.Height + innerRectangle.Height * ApproximationErrorMargin > innerRectangle.Y + innerRectangle.Height);
        }
    }
}

namespace TelvoVan.Helpers
{
    static class AdControlSizeHelper
    {
        /// <summary>
        /// Scales the inner size up, keeping its aspect ratio, until it covers the outer size in
        /// both dimensions; it never shrinks. Inner 300x50 in outer 600x200 becomes 600x100, then
        /// 1200x200. A zero inner height makes the ratio infinite or NaN.
        /// </summary>
        public static Size NormalizeSize(Size InnerSize, Size OuterSize)
        {
            var ar = InnerSize.Width / InnerSize.Height;

            if (InnerSize.Width < OuterSize.Width)
            {
                InnerSize.Width = OuterSize.Width;
                InnerSize.Height = InnerSize.Width / ar;
            }
            if (InnerSize.Height < OuterSize.Height)
            {
                InnerSize.Height = OuterSize.Height;
                InnerSize.Width = InnerSize.Height * ar;
            }
            return InnerSize;
        }

        /// <summary>
        /// Fits the largest 6:1 box into the outer size: 600x200 gives 600x100, and 600x50 gives
        /// 300x50.
        /// </summary>
        public static Size AutoSize(Size OuterSize)
        {
            Size result = new Size();
            if (OuterSize.Height >= OuterSize.Width / 6)
            {
                result.Width = OuterSize.Width;
                result.Height = OuterSize.Width / 6;
            }
            else
            {
                result.Width = OuterSize.Height * 6;
                result.Height = OuterSize.Height;
            }
            return result;
        }
    }
}
