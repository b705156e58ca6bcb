// Stand-in for Windows.UI.Xaml.Media, Media.Imaging and Media.Animation: brushes, transforms, the visual tree's
// hit testing, bitmaps that are not decoded, and storyboards that apply their final values at once.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;

namespace Windows.UI.Xaml.Media
{
    public enum Stretch { None = 0, Fill = 1, Uniform = 2, UniformToFill = 3 }
    public enum MediaElementState { Closed = 0, Opening = 1, Buffering = 2, Playing = 3, Paused = 4, Stopped = 5 }
    public partial class Brush : DependencyObject { }

    public sealed partial class SolidColorBrush : Brush
    {
        public SolidColorBrush() { }
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public sealed partial class ImageBrush : Brush
    {
        public ImageSource ImageSource { get; set; }
    }

    public partial class ImageSource : DependencyObject { }

    /// <summary>Maps points and rectangles by an offset (the stand-in's elements are never scaled or rotated).</summary>
    public partial class GeneralTransform : DependencyObject
    {
        private readonly double x, y;

        internal GeneralTransform(double x, double y) { this.x = x; this.y = y; }

        public Rect TransformBounds(Rect rect) => new Rect(rect.X + x, rect.Y + y, rect.Width, rect.Height);
    }

    public partial class Transform : GeneralTransform
    {
        internal Transform() : base(0, 0) { }
    }

    public sealed partial class CompositeTransform : Transform
    {
        /// <summary>
        /// TranslateY is only stored: the transform keeps the zero offset of Transform, so
        /// TransformBounds ignores it, whereas a UWP CompositeTransform shifts the bounds it maps
        /// by TranslateY.
        /// </summary>
        public double TranslateY { get; set; }
    }

    public sealed partial class RectangleGeometry : DependencyObject
    {
        public Rect Rect { get; set; }
    }

    public static partial class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference) => (reference as UIElement)?.parent;

        public static int GetChildrenCount(DependencyObject reference) => (reference as UIElement)?.VisualChildren.Count() ?? 0;

        public static DependencyObject GetChild(DependencyObject reference, int childIndex) =>
            ((UIElement)reference).VisualChildren.ElementAt(childIndex);

        /// <summary>
        /// The window argument is ignored and every open popup is returned, whereas UWP lists only
        /// the popups of the given window.
        /// </summary>
        public static IReadOnlyList<Popup> GetOpenPopups(Window window) => Popup.Open.ToList();

        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Point intersectingPoint, UIElement subtree) =>
            FindElementsInHostCoordinates(new Rect(intersectingPoint.X, intersectingPoint.Y, 0, 0), subtree);

        /// <summary>The visible, hit-testable elements of the subtree (the window's content and open popups when it is
        /// null) whose bounds meet the rectangle, top-most first: later children and higher Canvas.ZIndex lie above.</summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Rect intersectingRect, UIElement subtree)
        {
            var drawn = new List<UIElement>();
            if (subtree != null) Collect(subtree, intersectingRect, drawn);
            else
            {
                if (Window.Current?.Content != null) Collect(Window.Current.Content, intersectingRect, drawn);
                foreach (var popup in Popup.Open.ToList()) Collect(popup, intersectingRect, drawn);
            }
            drawn.Reverse();
            return drawn;
        }

        /// <summary>Lists the hit elements in drawing order (parents before children).</summary>
        private static void Collect(UIElement element, Rect rect, List<UIElement> drawn)
        {
            if (element.Visibility != Visibility.Visible || !element.IsHitTestVisible) return;
            if (element is Popup popup && !popup.IsOpen) return;
            if (element is FrameworkElement fe && element.HitsItself)
            {
                var p = fe.WindowPosition;
                // The bounds test ignores RenderTransform and Clip, which UWP hit testing takes
                // into account.
                if (p.X <= rect.X + rect.Width && rect.X <= p.X + fe.ActualWidth && p.Y <= rect.Y + rect.Height && rect.Y <= p.Y + fe.ActualHeight
                    && fe.ActualWidth > 0 && fe.ActualHeight > 0)
                {
                    drawn.Add(element);
                }
            }
            var children = element.VisualChildren.Select((c, i) => (c, i)).OrderBy(t => Canvas.GetZIndex(t.c)).ThenBy(t => t.i);
            foreach (var (child, _) in children.ToList()) Collect(child, rect, drawn);
        }
    }
}

namespace Windows.UI.Xaml.Media.Imaging
{
    public partial class BitmapSource : ImageSource
    {
        /// <summary>Reads the stream from its position to its end (nothing is decoded).</summary>
        public void SetSource(IRandomAccessStream streamSource) => streamSource.AsStreamForRead().CopyTo(Stream.Null);
    }

    /// <summary>A bitmap from a URI or a stream: nothing is downloaded or decoded.</summary>
    public sealed partial class BitmapImage : BitmapSource
    {
        public BitmapImage() { }
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }

        public Uri UriSource { get; set; }
    }

    /// <summary>Renders nothing (there is no renderer).</summary>
    public sealed partial class RenderTargetBitmap : ImageSource
    {
        public IAsyncAction RenderAsync(UIElement element) => Task.CompletedTask.AsAsyncAction();
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public enum EasingMode { EaseOut = 0, EaseIn = 1, EaseInOut = 2 }

    public partial class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal string TargetProperty;

        public Duration Duration { get; set; } = new Duration(TimeSpan.FromSeconds(1));

        public event EventHandler<object> Completed;

        internal void RaiseCompleted() => Completed?.Invoke(this, null);

        /// <summary>The value the timeline ends on, or null when it has none.</summary>
        internal virtual object FinalValue => null;
    }

    public sealed partial class TimelineCollection : List<Timeline> { }

    /// <summary>Begin applies each animation's final value to its target at once and raises Completed on the
    /// dispatcher; Stop does nothing more.</summary>
    public sealed partial class Storyboard : Timeline
    {
        public TimelineCollection Children { get; } = new TimelineCollection();

        public static void SetTarget(Timeline timeline, DependencyObject target) => timeline.Target = target;
        public static void SetTargetProperty(Timeline element, string path) => element.TargetProperty = path;

        public void Begin()
        {
            foreach (var child in Children)
            {
                Markup.XamlReader.SetPath(child.Target ?? Target, child.TargetProperty ?? TargetProperty, child.FinalValue);
            }
            Post(() =>
            {
                foreach (var child in Children) child.RaiseCompleted();
                RaiseCompleted();
            });
        }

        /// <summary>
        /// Values applied by Begin stay in place, whereas in UWP Stop returns the animated
        /// properties to the values they had before the storyboard ran.
        /// </summary>
        public void Stop() { }
    }

    public sealed partial class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        /// <summary>
        /// With To unset the final value is null, whereas a UWP DoubleAnimation without To ends on
        /// the property's base value.
        /// </summary>
        internal override object FinalValue => To;
    }

    public sealed partial class DoubleAnimationUsingKeyFrames : Timeline
    {
        public DoubleKeyFrameCollection KeyFrames { get; } = new DoubleKeyFrameCollection();
        internal override object FinalValue => KeyFrames.Count == 0 ? null : KeyFrames.OrderBy(k => k.KeyTime.TimeSpan).Last().Value;
    }

    public sealed partial class DoubleKeyFrameCollection : List<DoubleKeyFrame> { }

    public partial class DoubleKeyFrame : DependencyObject
    {
        public double Value { get; set; }
        public KeyTime KeyTime { get; set; }
    }

    public sealed partial class EasingDoubleKeyFrame : DoubleKeyFrame
    {
        public EasingFunctionBase EasingFunction { get; set; }
    }

    public partial struct KeyTime
    {
        public TimeSpan TimeSpan { get; set; }
        public static KeyTime FromTimeSpan(TimeSpan timeSpan) => new KeyTime { TimeSpan = timeSpan };
    }

    public partial class EasingFunctionBase : DependencyObject
    {
        public EasingMode EasingMode { get; set; }
    }

    public sealed partial class BackEase : EasingFunctionBase { }
}
