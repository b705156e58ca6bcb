// Stand-in for Windows.UI.Xaml (dependency properties, elements, plain layout, styles, routed events) and its small
// sub-namespaces Input, Navigation and Automation.Peers. No renderer: an element's actual size is its set size,
// else its parent's (less its margin); its position in its parent comes from its margin and alignments.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);
    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);
    public delegate void ExceptionRoutedEventHandler(object sender, ExceptionRoutedEventArgs e);
    public delegate void WindowSizeChangedEventHandler(object sender, WindowSizeChangedEventArgs e);

    public enum Visibility { Visible = 0, Collapsed = 1 }
    public enum HorizontalAlignment { Left = 0, Center = 1, Right = 2, Stretch = 3 }
    public enum VerticalAlignment { Top = 0, Center = 1, Bottom = 2, Stretch = 3 }
    public enum TextWrapping { NoWrap = 1, Wrap = 2, WrapWholeWords = 3 }
    public enum FocusState { Unfocused = 0, Pointer = 1, Keyboard = 2, Programmatic = 3 }
    public enum GridUnitType { Auto = 0, Pixel = 1, Star = 2 }
    public enum ApplicationRequiresPointerMode { Auto = 0, WhenRequested = 1 }

    public partial struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public partial struct GridLength
    {
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public partial struct Duration
    {
        private readonly TimeSpan timeSpan;
        public Duration(TimeSpan timeSpan) { this.timeSpan = timeSpan; HasTimeSpan = true; }
        public bool HasTimeSpan { get; }
        public TimeSpan TimeSpan => HasTimeSpan ? timeSpan : throw new InvalidOperationException("The duration has no time span.");
        public static implicit operator Duration(TimeSpan timeSpan) => new Duration(timeSpan);
    }

    public sealed partial class DependencyProperty
    {
        private DependencyProperty(Type propertyType, PropertyMetadata metadata)
        {
            PropertyType = propertyType; Metadata = metadata ?? new PropertyMetadata(null);
        }

        internal Type PropertyType { get; }
        internal PropertyMetadata Metadata { get; }

        internal object Default => Metadata.DefaultValue ?? (PropertyType.IsValueType ? Activator.CreateInstance(PropertyType) : null);

        /// <summary>
        /// The name and owner type are ignored and nothing is recorded, unlike UWP, which registers
        /// the property under that name for that owner; Find instead locates it by reflection on a
        /// static XxxProperty member.
        /// </summary>
        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata) =>
            new DependencyProperty(propertyType, typeMetadata);

        public static DependencyProperty RegisterAttached(string name, Type propertyType, Type ownerType, PropertyMetadata defaultMetadata) =>
            new DependencyProperty(propertyType, defaultMetadata);

        /// <summary>Finds the property <paramref name="name"/> declared as a static XxxProperty on the type or its bases.</summary>
        internal static DependencyProperty Find(Type type, string name)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var member = t.GetProperty(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (member?.GetValue(null) is DependencyProperty dp) return dp;
                var field = t.GetField(name + "Property", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly);
                if (field?.GetValue(null) is DependencyProperty fdp) return fdp;
            }
            return null;
        }
    }

    public partial class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue) : this(defaultValue, null) { }
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue; PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; }
        public PropertyChangedCallback PropertyChangedCallback { get; }
    }

    public sealed partial class DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(DependencyProperty property, object oldValue, object newValue)
        {
            Property = property; OldValue = oldValue; NewValue = newValue;
        }
        public DependencyProperty Property { get; }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public partial class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        internal readonly Dictionary<DependencyProperty, object> styleValues = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp) =>
            values.TryGetValue(dp, out var v) ? v : styleValues.TryGetValue(dp, out var s) ? s : dp.Default;

        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            values[dp] = value;
            Changed(dp, old);
        }

        internal void SetStyleValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            styleValues[dp] = value;
            Changed(dp, old);
        }

        private void Changed(DependencyProperty dp, object old)
        {
            var now = GetValue(dp);
            if (Equals(old, now)) return;
            dp.Metadata.PropertyChangedCallback?.Invoke(this, new DependencyPropertyChangedEventArgs(dp, old, now));
        }
    }

    public partial class RoutedEventArgs
    {
        public RoutedEventArgs() { }
    }

    public sealed partial class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// ErrorMessage has no setter and is always null in this stub, unlike UWP, which describes
        /// the failure in it.
        /// </summary>
        public string ErrorMessage { get; }
    }

    public sealed partial class SizeChangedEventArgs : RoutedEventArgs
    {
        internal SizeChangedEventArgs(Size newSize) { NewSize = newSize; }
        public Size NewSize { get; }
    }

    public partial class UIElement : DependencyObject
    {
        internal DependencyObject parent;
        internal bool inTree;

        public static DependencyProperty VisibilityProperty { get; } = Layout<Visibility>(nameof(Visibility), typeof(UIElement), Visibility.Visible);
        public static DependencyProperty OpacityProperty { get; } = Layout<double>(nameof(Opacity), typeof(UIElement), 1.0);
        public static DependencyProperty IsHitTestVisibleProperty { get; } = DependencyProperty.Register(nameof(IsHitTestVisible), typeof(bool), typeof(UIElement), new PropertyMetadata(true));
        public static DependencyProperty RenderTransformProperty { get; } = DependencyProperty.Register(nameof(RenderTransform), typeof(Transform), typeof(UIElement), new PropertyMetadata(null));

        /// <summary>A property whose change asks the window for a layout pass.</summary>
        internal static DependencyProperty Layout<T>(string name, Type owner, object defaultValue) =>
            DependencyProperty.Register(name, typeof(T), owner, new PropertyMetadata(defaultValue, (d, e) => Window.Current?.RequestLayout()));

        public Visibility Visibility { get => (Visibility)GetValue(VisibilityProperty); set => SetValue(VisibilityProperty, value); }
        public double Opacity { get => (double)GetValue(OpacityProperty); set => SetValue(OpacityProperty, value); }
        public bool IsHitTestVisible { get => (bool)GetValue(IsHitTestVisibleProperty); set => SetValue(IsHitTestVisibleProperty, value); }
        public Transform RenderTransform { get => (Transform)GetValue(RenderTransformProperty); set => SetValue(RenderTransformProperty, value); }
        public bool IsTapEnabled { get; set; } = true;
        public Point RenderTransformOrigin { get; set; }
        public RectangleGeometry Clip { get; set; }

        public event TappedEventHandler Tapped;
        public event PointerEventHandler PointerEntered;
        public event PointerEventHandler PointerExited;
        public event PointerEventHandler PointerPressed;
        public event KeyEventHandler KeyDown;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>The children the visual tree shows under this element.</summary>
        internal virtual IEnumerable<UIElement> VisualChildren => Enumerable.Empty<UIElement>();

        /// <summary>Whether the element itself takes hits (panels and borders only with a background).</summary>
        internal virtual bool HitsItself => true;

        public void UpdateLayout() { if (Window.Current?.layoutPending == true) Window.Current.RunLayout(); }

        public GeneralTransform TransformToVisual(UIElement visual)
        {
            var me = WindowPosition;
            var other = visual?.WindowPosition ?? new Point();
            // The offset is the difference of the two window positions and ignores any
            // RenderTransform, which UWP's TransformToVisual includes; a null visual maps to
            // window coordinates, as in UWP.
            return new GeneralTransform(me.X - other.X, me.Y - other.Y);
        }

        /// <summary>The element's top-left corner in window coordinates.</summary>
        internal Point WindowPosition
        {
            get
            {
                if (this is not FrameworkElement fe) return new Point();
                var p = (parent as UIElement)?.WindowPosition ?? new Point();
                var offset = fe.OffsetInParent();
                return new Point(p.X + offset.X, p.Y + offset.Y);
            }
        }

        /// <summary>Makes this element the child of <paramref name="newParent"/> (null: detached), entering or
        /// leaving the window's tree with it.</summary>
        internal void Attach(DependencyObject newParent)
        {
            if (newParent != null && parent != null && !ReferenceEquals(parent, newParent))
            {
                throw new InvalidOperationException("Element is already the child of another element.");
            }
            parent = newParent;
            var nowInTree = newParent is UIElement p && (p.inTree || p is Popup { IsOpen: true });
            SetInTree(nowInTree);
        }

        internal void SetInTree(bool value)
        {
            if (inTree == value) return;
            inTree = value;
            if (value) Window.Current?.RequestLayout();
            else if (this is FrameworkElement fe) fe.RaiseUnloaded();
            foreach (var child in VisualChildren.ToList()) child.SetInTree(value);
        }

        /// <summary>Host's part: the user taps the element: Tapped bubbles up to the root until handled, and the
        /// nearest button (the element or an ancestor) is clicked.</summary>
        public void RaiseTapped()
        {
            var e = new TappedRoutedEventArgs();
            for (var el = this; el != null && !e.Handled; el = el.parent as UIElement)
            {
                if (el.IsTapEnabled) el.Tapped?.Invoke(el, e);
            }
            for (var el = this; el != null; el = el.parent as UIElement)
            {
                if (el is ButtonBase button) { button.RaiseClick(); break; }
            }
        }

        /// <summary>Host's part: the user presses a key while the element (or a child) has focus; bubbles until handled.</summary>
        public void RaiseKeyDown(VirtualKey key)
        {
            var e = new KeyRoutedEventArgs { Key = key };
            for (var el = this; el != null && !e.Handled; el = el.parent as UIElement) el.KeyDown?.Invoke(el, e);
        }

        internal void RaiseGotFocus() => GotFocus?.Invoke(this, new RoutedEventArgs());

        internal void RaiseLostFocus() => LostFocus?.Invoke(this, new RoutedEventArgs());
    }

    public partial class FrameworkElement : UIElement
    {
        private bool loaded;
        private Size lastSize;
        private ResourceDictionary resources;
        private Style style;

        public static DependencyProperty WidthProperty { get; } = Layout<double>(nameof(Width), typeof(FrameworkElement), double.NaN);
        public static DependencyProperty HeightProperty { get; } = Layout<double>(nameof(Height), typeof(FrameworkElement), double.NaN);
        public static DependencyProperty MinWidthProperty { get; } = Layout<double>(nameof(MinWidth), typeof(FrameworkElement), 0.0);
        public static DependencyProperty MinHeightProperty { get; } = Layout<double>(nameof(MinHeight), typeof(FrameworkElement), 0.0);
        public static DependencyProperty MaxWidthProperty { get; } = Layout<double>(nameof(MaxWidth), typeof(FrameworkElement), double.PositiveInfinity);
        public static DependencyProperty MaxHeightProperty { get; } = Layout<double>(nameof(MaxHeight), typeof(FrameworkElement), double.PositiveInfinity);
        public static DependencyProperty MarginProperty { get; } = Layout<Thickness>(nameof(Margin), typeof(FrameworkElement), new Thickness());
        public static DependencyProperty HorizontalAlignmentProperty { get; } = Layout<HorizontalAlignment>(nameof(HorizontalAlignment), typeof(FrameworkElement), HorizontalAlignment.Stretch);
        public static DependencyProperty VerticalAlignmentProperty { get; } = Layout<VerticalAlignment>(nameof(VerticalAlignment), typeof(FrameworkElement), VerticalAlignment.Stretch);

        public double Width { get => (double)GetValue(WidthProperty); set => SetValue(WidthProperty, value); }
        public double Height { get => (double)GetValue(HeightProperty); set => SetValue(HeightProperty, value); }
        public double MinWidth { get => (double)GetValue(MinWidthProperty); set => SetValue(MinWidthProperty, value); }
        public double MinHeight { get => (double)GetValue(MinHeightProperty); set => SetValue(MinHeightProperty, value); }
        public double MaxWidth { get => (double)GetValue(MaxWidthProperty); set => SetValue(MaxWidthProperty, value); }
        public double MaxHeight { get => (double)GetValue(MaxHeightProperty); set => SetValue(MaxHeightProperty, value); }
        public Thickness Margin { get => (Thickness)GetValue(MarginProperty); set => SetValue(MarginProperty, value); }
        public HorizontalAlignment HorizontalAlignment { get => (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); set => SetValue(HorizontalAlignmentProperty, value); }
        public VerticalAlignment VerticalAlignment { get => (VerticalAlignment)GetValue(VerticalAlignmentProperty); set => SetValue(VerticalAlignmentProperty, value); }
        public object Tag { get; set; }
        public string Name { get; set; } = "";
        public DependencyObject Parent => parent;

        public ResourceDictionary Resources { get => resources ??= new ResourceDictionary(); set => resources = value; }

        public Style Style
        {
            get => style;
            set
            {
                style = value;
                styleValues.Clear();
                value?.ApplyTo(this);
            }
        }

        /// <summary>The width: its set width, else its parent's less the margin; 0 outside the window's tree.</summary>
        public double ActualWidth => inTree ? Clamp(double.IsNaN(Width) ? Math.Max(0, ParentSize().Width - Margin.Left - Margin.Right) : Width, MinWidth, MaxWidth) : 0;

        /// <summary>
        /// The height follows the same rule as ActualWidth, so a collapsed or non-stretched element
        /// gets its parent's height less its margin, unlike UWP.
        /// </summary>
        public double ActualHeight => inTree ? Clamp(double.IsNaN(Height) ? Math.Max(0, ParentSize().Height - Margin.Top - Margin.Bottom) : Height, MinHeight, MaxHeight) : 0;

        private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        private Size ParentSize() => parent is FrameworkElement p ? p.SizeForChildren(this) : Window.CurrentSize;

        /// <summary>The room this element gives a child.</summary>
        internal virtual Size SizeForChildren(FrameworkElement child) => new Size(ActualWidth, ActualHeight);

        /// <summary>The child's offset inside this element.</summary>
        internal virtual Point OffsetOfChild(FrameworkElement child) => Align(SizeForChildren(child), child);

        internal Point OffsetInParent() => parent is FrameworkElement p ? p.OffsetOfChild(this) : Align(Window.CurrentSize, this);

        /// <summary>Places a child in a room of the given size by its margin and alignments.</summary>
        internal static Point Align(Size room, FrameworkElement child)
        {
            var m = child.Margin;
            double x = child.HorizontalAlignment switch
            {
                HorizontalAlignment.Right => room.Width - child.ActualWidth - m.Right,
                HorizontalAlignment.Center => m.Left + (room.Width - m.Left - m.Right - child.ActualWidth) / 2,
                _ => m.Left,
            };
            double y = child.VerticalAlignment switch
            {
                VerticalAlignment.Bottom => room.Height - child.ActualHeight - m.Bottom,
                VerticalAlignment.Center => m.Top + (room.Height - m.Top - m.Bottom - child.ActualHeight) / 2,
                _ => m.Top,
            };
            return new Point(x, y);
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        public event SizeChangedEventHandler SizeChanged;
        public event EventHandler<object> LayoutUpdated;

        protected virtual void OnApplyTemplate() { }

        /// <summary>Finds a named element in this element's subtree (a loaded XAML's names first).</summary>
        public object FindName(string name)
        {
            if (NameScope != null && NameScope.TryGetValue(name, out var named)) return named;
            if (Name == name) return this;
            foreach (var child in VisualChildren)
            {
                if (child is FrameworkElement fe && fe.FindName(name) is object found) return found;
            }
            return resources != null && resources.TryGetValue(name, out var resource) ? resource : null;
        }

        /// <summary>The names a XAML file loaded into this element declared.</summary>
        internal Dictionary<string, object> NameScope;

        /// <summary>One element's part of the layout pass: template, size (SizeChanged), then Loaded.</summary>
        internal void LayoutPass()
        {
            if (!inTree) return;
            (this as Control)?.EnsureTemplate();
            var size = new Size(ActualWidth, ActualHeight);
            if (size.Width != lastSize.Width || size.Height != lastSize.Height)
            {
                lastSize = size;
                SizeChanged?.Invoke(this, new SizeChangedEventArgs(size));
            }
            if (!loaded && inTree)
            {
                loaded = true;
                Loaded?.Invoke(this, new RoutedEventArgs());
            }
            foreach (var child in VisualChildren.ToList()) (child as FrameworkElement)?.LayoutPass();
            LayoutUpdated?.Invoke(this, null);
        }

        internal void RaiseUnloaded()
        {
            lastSize = new Size();
            if (!loaded) return;
            loaded = false;
            Unloaded?.Invoke(this, new RoutedEventArgs());
        }
    }

    public partial class ResourceDictionary : Dictionary<object, object> { }

    public partial class SetterBase { }

    public sealed partial class Setter : SetterBase
    {
        public Setter() { }
        public Setter(DependencyProperty targetProperty, object value) { Property = targetProperty; Value = value; }
        public DependencyProperty Property { get; set; }
        public object Value { get; set; }
    }

    public sealed partial class SetterBaseCollection : List<SetterBase> { }

    public partial class Style : DependencyObject
    {
        public Style() { }
        public Style(Type targetType) { TargetType = targetType; }
        public Type TargetType { get; set; }
        public SetterBaseCollection Setters { get; } = new SetterBaseCollection();

        internal void ApplyTo(FrameworkElement element)
        {
            foreach (var setter in Setters.OfType<Setter>().Where(s => s.Property != null))
            {
                // A string value is converted to the property's type, as XAML would.
                var type = setter.Property.PropertyType;
                var value = setter.Value is string s && type != typeof(string) && type != typeof(object)
                    ? Markup.XamlReader.Convert(s, type, null, null) : setter.Value;
                element.SetStyleValue(setter.Property, value);
            }
        }
    }

    public partial class FrameworkTemplate : DependencyObject
    {
        /// <summary>The template's XAML, built anew each time it is applied.</summary>
        internal global::System.Xml.Linq.XElement Content;
        internal Markup.XamlReader.Context Context;
    }

    public sealed partial class UnhandledExceptionEventArgs
    {
        internal UnhandledExceptionEventArgs(Exception exception) { Exception = exception; Message = exception?.Message; }
        public bool Handled { get; set; }
        public Exception Exception { get; }
        public string Message { get; }
    }

    public delegate void UnhandledExceptionEventHandler(object sender, UnhandledExceptionEventArgs e);

    public delegate void SuspendingEventHandler(object sender, Windows.ApplicationModel.SuspendingEventArgs e);
}

namespace Windows.UI.Xaml.Input
{
    public delegate void TappedEventHandler(object sender, TappedRoutedEventArgs e);
    public delegate void PointerEventHandler(object sender, PointerRoutedEventArgs e);
    public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

    public sealed partial class TappedRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed partial class PointerRoutedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed partial class KeyRoutedEventArgs : RoutedEventArgs
    {
        public VirtualKey Key { get; internal set; }
        public bool Handled { get; set; }
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public sealed partial class NavigationEventArgs
    {
        internal NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    public partial class AutomationPeer : DependencyObject { }

}
