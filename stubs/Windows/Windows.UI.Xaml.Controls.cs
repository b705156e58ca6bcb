// Stand-in for Windows.UI.Xaml.Controls, Controls.Primitives and Shapes: plain objects with their properties, children
// and events. WebView loads and runs nothing (navigation raises its events in order with success); MediaElement plays a
// few seconds of nothing on the clock; dialogs write one line to standard output and answer with their first command.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Windows.Web;

namespace Windows.UI.Xaml.Controls
{
    public enum Orientation { Vertical = 0, Horizontal = 1 }
    public enum ContentDialogResult { None = 0, Primary = 1, Secondary = 2 }

    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);

    /// <summary>The children of a panel: adding one makes the panel its parent.</summary>
    public sealed partial class UIElementCollection : IList<UIElement>
    {
        private readonly List<UIElement> items = new List<UIElement>();
        private readonly UIElement owner;

        internal UIElementCollection(UIElement owner) { this.owner = owner; }

        public UIElement this[int index]
        {
            get => items[index];
            set { RemoveAt(index); Insert(index, value); }
        }
        public int Count => items.Count;
        public bool IsReadOnly => false;

        public void Add(UIElement item) => Insert(items.Count, item);
        public void Insert(int index, UIElement item)
        {
            item.Attach(owner);
            items.Insert(index, item);
        }
        public bool Remove(UIElement item)
        {
            var index = items.IndexOf(item);
            if (index < 0) return false;
            RemoveAt(index);
            return true;
        }
        public void RemoveAt(int index)
        {
            var item = items[index];
            items.RemoveAt(index);
            item.Attach(null);
        }
        public void Clear() { while (items.Count > 0) RemoveAt(items.Count - 1); }
        public bool Contains(UIElement item) => items.Contains(item);
        public int IndexOf(UIElement item) => items.IndexOf(item);
        public void CopyTo(UIElement[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);
        public IEnumerator<UIElement> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public partial class Panel : FrameworkElement
    {
        public static DependencyProperty BackgroundProperty { get; } = DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(Panel), new PropertyMetadata(null));

        public Panel() { Children = new UIElementCollection(this); }

        public UIElementCollection Children { get; }
        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }

        internal override IEnumerable<UIElement> VisualChildren => Children;
        internal override bool HitsItself => Background != null;
    }

    public partial class Grid : Panel
    {
        public static DependencyProperty RowProperty { get; } = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static DependencyProperty ColumnProperty { get; } = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));
        public static DependencyProperty RowSpanProperty { get; } = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public RowDefinitionCollection RowDefinitions { get; } = new RowDefinitionCollection();

        public static void SetRowSpan(FrameworkElement element, int value) => element.SetValue(RowSpanProperty, value);
    }

    public sealed partial class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public sealed partial class RowDefinitionCollection : List<RowDefinition> { }

    public partial class Canvas : Panel
    {
        public static DependencyProperty ZIndexProperty { get; } = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), new PropertyMetadata(0));

        public static int GetZIndex(UIElement element) => (int)element.GetValue(ZIndexProperty);
        public static void SetZIndex(UIElement element, int value) => element.SetValue(ZIndexProperty, value);
    }

    public partial class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public sealed partial class SwapChainPanel : Grid { }

    public sealed partial class Border : FrameworkElement
    {
        private UIElement child;

        public static DependencyProperty BackgroundProperty { get; } = DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(Border), new PropertyMetadata(null));
        public static DependencyProperty BorderThicknessProperty { get; } = DependencyProperty.Register(nameof(BorderThickness), typeof(Thickness), typeof(Border), new PropertyMetadata(new Thickness()));

        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public Thickness BorderThickness { get => (Thickness)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }

        public UIElement Child
        {
            get => child;
            set { child?.Attach(null); child = value; value?.Attach(this); }
        }

        internal override IEnumerable<UIElement> VisualChildren => child == null ? Enumerable.Empty<UIElement>() : new[] { child };
        internal override bool HitsItself => Background != null;
    }

    public sealed partial class Viewbox : FrameworkElement
    {
        private UIElement child;

        public Stretch Stretch { get; set; } = Stretch.Uniform;

        public UIElement Child
        {
            get => child;
            set { child?.Attach(null); child = value; value?.Attach(this); }
        }

        internal override IEnumerable<UIElement> VisualChildren => child == null ? Enumerable.Empty<UIElement>() : new[] { child };
        internal override bool HitsItself => false;
    }

    /// <summary>A control: its look comes from its template (its own, its style's, or the default style of its
    /// DefaultStyleKey from that type's part's Themes/Generic.xaml), applied when it enters the window's tree.</summary>
    public partial class Control : FrameworkElement
    {
        private FrameworkElement templateRoot;
        private Dictionary<string, object> templateNames;

        public static DependencyProperty BackgroundProperty { get; } = DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(Control), new PropertyMetadata(null));
        public static DependencyProperty ForegroundProperty { get; } = DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(Control), new PropertyMetadata(null));
        public static DependencyProperty BorderThicknessProperty { get; } = DependencyProperty.Register(nameof(BorderThickness), typeof(Thickness), typeof(Control), new PropertyMetadata(new Thickness()));
        public static DependencyProperty PaddingProperty { get; } = DependencyProperty.Register("Padding", typeof(Thickness), typeof(Control), new PropertyMetadata(new Thickness()));
        public static DependencyProperty TemplateProperty { get; } = DependencyProperty.Register(nameof(Template), typeof(ControlTemplate), typeof(Control), new PropertyMetadata(null));
        public static DependencyProperty IsEnabledProperty { get; } = DependencyProperty.Register(nameof(IsEnabled), typeof(bool), typeof(Control), new PropertyMetadata(true));
        public static DependencyProperty FontSizeProperty { get; } = DependencyProperty.Register(nameof(FontSize), typeof(double), typeof(Control), new PropertyMetadata(15.0));

        public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
        public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
        public Thickness BorderThickness { get => (Thickness)GetValue(BorderThicknessProperty); set => SetValue(BorderThicknessProperty, value); }
        public ControlTemplate Template { get => (ControlTemplate)GetValue(TemplateProperty); set => SetValue(TemplateProperty, value); }
        public bool IsEnabled { get => (bool)GetValue(IsEnabledProperty); set => SetValue(IsEnabledProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public int TabIndex { get; set; }
        public bool IsTabStop { get; set; } = true;
        public FocusState FocusState { get; private set; }

        protected object DefaultStyleKey { get; set; }

        /// <summary>Focuses the control (it must be enabled, visible and a tab stop); the focused one loses focus.</summary>
        public bool Focus(FocusState value)
        {
            if (!IsTabStop || !IsEnabled || Visibility != Visibility.Visible) return false;
            var window = Window.Current;
            if (window?.Focused == this) return true;
            var previous = window?.Focused;
            if (window != null) window.Focused = this;
            if (previous != null) { previous.FocusState = FocusState.Unfocused; previous.RaiseLostFocus(); }
            FocusState = value;
            RaiseGotFocus();
            return true;
        }

        protected DependencyObject GetTemplateChild(string childName) =>
            templateNames != null && templateNames.TryGetValue(childName, out var child) ? child as DependencyObject : null;

        internal override IEnumerable<UIElement> VisualChildren => templateRoot == null ? Enumerable.Empty<UIElement>() : new[] { templateRoot };
        internal override bool HitsItself => templateRoot == null && Background != null;

        /// <summary>Builds the template once (when there is one) and calls OnApplyTemplate.</summary>
        internal void EnsureTemplate()
        {
            if (templateNames != null) return;
            if (Style == null && DefaultStyleKey is Type key && Markup.XamlReader.DefaultStyle(key) is Style defaultStyle)
            {
                defaultStyle.ApplyTo(this);
            }
            templateNames = new Dictionary<string, object>();
            if (Template != null)
            {
                templateRoot = Markup.XamlReader.Build(Template, this, templateNames) as FrameworkElement;
                templateRoot?.Attach(this);
            }
            OnApplyTemplate();
        }
    }

    public sealed partial class ControlTemplate : FrameworkTemplate
    {
        public Type TargetType { get; set; }
    }

    public partial class ContentControl : Control
    {
        public static DependencyProperty ContentProperty { get; } = DependencyProperty.Register(nameof(Content), typeof(object), typeof(ContentControl), new PropertyMetadata(null, (d, e) => ((ContentControl)d).ContentChanged(e.OldValue, e.NewValue)));

        public object Content { get => GetValue(ContentProperty); set => SetValue(ContentProperty, value); }

        internal void ContentChanged(object oldValue, object newValue)
        {
            if (oldValue is UIElement o && ReferenceEquals(o.parent, this)) o.Attach(null);
            if (newValue is UIElement n && Template == null) n.Attach(this);
        }

        internal override IEnumerable<UIElement> VisualChildren =>
            Template == null ? (Content is UIElement c ? new[] { c } : Enumerable.Empty<UIElement>()) : base.VisualChildren;
    }

    public partial class UserControl : Control
    {
        private UIElement content;

        public UIElement Content
        {
            get => content;
            set { content?.Attach(null); content = value; value?.Attach(this); }
        }

        internal override IEnumerable<UIElement> VisualChildren => content == null ? Enumerable.Empty<UIElement>() : new[] { content };
    }

    public partial class Page : UserControl { }

    public partial class Button : ButtonBase { }

    public partial class ProgressBar : RangeBase { }

    public sealed partial class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public Brush Foreground { get; set; }
        public double FontSize { get; set; } = 15;
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
    }

    public sealed partial class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public sealed partial class NotifyEventArgs
    {
        internal NotifyEventArgs(string value) { Value = value; }
        public string Value { get; }
    }

    public sealed partial class WebViewNavigationStartingEventArgs
    {
        internal WebViewNavigationStartingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed partial class WebViewContentLoadingEventArgs
    {
        internal WebViewContentLoadingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public sealed partial class WebViewDOMContentLoadedEventArgs
    {
        internal WebViewDOMContentLoadedEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }

    public sealed partial class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs(Uri uri, bool isSuccess, WebErrorStatus status) { Uri = uri; IsSuccess = isSuccess; WebErrorStatus = status; }
        public Uri Uri { get; }
        public bool IsSuccess { get; }
        public WebErrorStatus WebErrorStatus { get; }
    }

    /// <summary>A web view that loads nothing from the network and runs no script: each navigation raises
    /// NavigationStarting, ContentLoading, DOMContentLoaded, NavigationCompleted and LoadCompleted in order on the
    /// dispatcher, with success.</summary>
    public sealed partial class WebView : FrameworkElement
    {
        public Color DefaultBackgroundColor { get; set; } = Colors.White;

        /// <summary>Every script call, as (function name, arguments), in order, for the host's part.</summary>
        public List<KeyValuePair<string, string[]>> InvokedScripts { get; } = new List<KeyValuePair<string, string[]>>();

        public event TypedEventHandler<WebView, WebViewNavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView, WebViewContentLoadingEventArgs> ContentLoading;
        public event TypedEventHandler<WebView, WebViewDOMContentLoadedEventArgs> DOMContentLoaded;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;
        public event LoadCompletedEventHandler LoadCompleted;
        public event NotifyEventHandler ScriptNotify;

        public void Navigate(Uri source) => Load(source, Task.FromResult(true));

        /// <summary>
        /// The text is ignored and nothing is shown, unlike UWP, which renders the given HTML; the
        /// events carry a null Uri.
        /// </summary>
        public void NavigateToString(string text) => Load(null, Task.FromResult(true));

        /// <summary>Resolves the URI through the resolver (the content stream is opened and closed, not shown).</summary>
        public void NavigateToLocalStreamUri(Uri source, IUriToStreamResolver streamResolver) => Load(source, Resolve(source, streamResolver));

        private static async Task<bool> Resolve(Uri source, IUriToStreamResolver resolver)
        {
            try
            {
                var stream = await resolver.UriToStreamAsync(source).AsTask();
                stream?.Dispose();
                return stream != null;
            }
            catch
            {
                return false;
            }
        }

        public Uri BuildLocalStreamUri(string contentIdentifier, string relativePath) =>
            new Uri("ms-local-stream://" + contentIdentifier + "/" + relativePath.TrimStart('/'));

        private void Load(Uri uri, Task<bool> content)
        {
            Post(async () =>
            {
                var starting = new WebViewNavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel) return;
                var ok = await content;
                if (ok)
                {
                    ContentLoading?.Invoke(this, new WebViewContentLoadingEventArgs(uri));
                    DOMContentLoaded?.Invoke(this, new WebViewDOMContentLoadedEventArgs(uri));
                }
                NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(uri, ok, ok ? WebErrorStatus.Unknown : WebErrorStatus.NotFound));
                if (ok) LoadCompleted?.Invoke(this, new NavigationEventArgs(uri));
            });
        }

        /// <summary>Records the call; no script runs, so the answer is "".</summary>
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            // Every call answers "", including a call to a function no page defines, for which
            // UWP's InvokeScriptAsync throws.
            InvokedScripts.Add(new KeyValuePair<string, string[]>(scriptName, arguments?.ToArray() ?? new string[0]));
            return Task.FromResult("").AsAsyncOperation();
        }

        /// <summary>Host's part: the page's script calls window.external.notify(value).</summary>
        public void RaiseScriptNotify(string value) => ScriptNotify?.Invoke(this, new NotifyEventArgs(value));
    }

    /// <summary>A media player with no decoder: an opened source lasts <see cref="OpenedLength"/>; playing moves
    /// Position with the clock and ends with MediaEnded.</summary>
    public sealed partial class MediaElement : FrameworkElement
    {
        /// <summary>The length every opened source gets.</summary>
        private static readonly TimeSpan OpenedLength = TimeSpan.FromSeconds(3);

        private Uri source;
        private TimeSpan position;
        private DateTime playingSince;
        private DispatcherTimer clock;
        private int opening;

        public bool AutoPlay { get; set; } = true;
        public bool IsMuted { get; set; }
        public double Volume { get; set; } = 0.5;
        public Duration NaturalDuration { get; private set; } = new Duration(TimeSpan.Zero);
        public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;

        public Uri Source
        {
            get => source;
            // A null source still goes through Opening and opens a 3-second media, where UWP
            // closes the element instead.
            set { source = value; Open(); }
        }

        public TimeSpan Position
        {
            get => CurrentState == MediaElementState.Playing ? Min(position + (DateTime.UtcNow - playingSince), NaturalDuration.TimeSpan) : position;
            set { position = value; playingSince = DateTime.UtcNow; }
        }

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler CurrentStateChanged;
        public event ExceptionRoutedEventHandler MediaFailed;

        /// <summary>
        /// The stream and MIME type are not read; the element opens the same empty media as for any
        /// source.
        /// </summary>
        public void SetSource(IRandomAccessStream stream, string mimeType)
        {
            source = null;
            Open();
        }

        private void Open()
        {
            var mine = ++opening;
            StopClock();
            position = TimeSpan.Zero;
            SetState(MediaElementState.Opening);
            Post(() =>
            {
                if (mine != opening) return;
                NaturalDuration = new Duration(OpenedLength);
                MediaOpened?.Invoke(this, new RoutedEventArgs());
                // A Play called by a MediaOpened handler keeps the media playing.
                if (AutoPlay) Play(); else if (CurrentState == MediaElementState.Opening) SetState(MediaElementState.Paused);
            });
        }

        public void Play()
        {
            if (CurrentState == MediaElementState.Closed || CurrentState == MediaElementState.Playing) return;
            if (position >= NaturalDuration.TimeSpan) position = TimeSpan.Zero;
            playingSince = DateTime.UtcNow;
            SetState(MediaElementState.Playing);
            clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            clock.Tick += (s, e) =>
            {
                if (Position < NaturalDuration.TimeSpan) return;
                position = NaturalDuration.TimeSpan;
                StopClock();
                SetState(MediaElementState.Paused);
                MediaEnded?.Invoke(this, new RoutedEventArgs());
            };
            clock.Start();
        }

        public void Pause()
        {
            if (CurrentState != MediaElementState.Playing) return;
            position = Position;
            StopClock();
            SetState(MediaElementState.Paused);
        }

        public void Stop()
        {
            if (CurrentState == MediaElementState.Closed) return;
            StopClock();
            position = TimeSpan.Zero;
            SetState(MediaElementState.Stopped);
        }

        private void StopClock()
        {
            clock?.Stop();
            clock = null;
        }

        private void SetState(MediaElementState state)
        {
            if (CurrentState == state) return;
            CurrentState = state;
            Post(() => CurrentStateChanged?.Invoke(this, new RoutedEventArgs()));
        }

        private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;
    }

    /// <summary>A dialog: ShowAsync writes one line to standard output and answers Primary (its first command).</summary>
    public partial class ContentDialog : ContentControl
    {
        public object Title { get; set; }
        public string PrimaryButtonText { get; set; } = "";
        public string SecondaryButtonText { get; set; } = "";

        public IAsyncOperation<ContentDialogResult> ShowAsync() => Show().AsAsyncOperation();

        private async Task<ContentDialogResult> Show()
        {
            Console.WriteLine($"[dialog] {Title} | {(Content as TextBlock)?.Text ?? Content as string ?? Content?.GetType().Name} | [{PrimaryButtonText}] [{SecondaryButtonText}]");
            // Shown (and Loaded) while it waits for its answer.
            var host = new Popup { Child = this, IsOpen = true };
            await Task.Delay(1);
            host.IsOpen = false;
            host.Child = null;
            return string.IsNullOrEmpty(PrimaryButtonText) ? ContentDialogResult.None : ContentDialogResult.Primary;
        }
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public partial class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        /// <summary>Host's part: the user clicks the button (RaiseTapped clicks it too).</summary>
        public void RaiseClick()
        {
            if (IsEnabled) Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public partial class RangeBase : Control
    {
        public double Maximum { get; set; } = 1;
        /// <summary>
        /// Any number is kept as it is, with no Minimum, whereas UWP's RangeBase forces Value into
        /// the range from Minimum to Maximum.
        /// </summary>
        public double Value { get; set; }
    }

    /// <summary>A popup: its child is in the window's tree (Loaded) while it is open, placed at its offsets.</summary>
    public sealed partial class Popup : FrameworkElement
    {
        internal static readonly List<Popup> Open = new List<Popup>();
        private UIElement child;
        private bool isOpen;

        public UIElement Child
        {
            get => child;
            set { child?.Attach(null); child = value; value?.Attach(this); }
        }

        public bool IsOpen
        {
            get => isOpen;
            set
            {
                if (isOpen == value) return;
                isOpen = value;
                if (value) Open.Add(this); else Open.Remove(this);
                child?.SetInTree(value);
            }
        }

        internal override IEnumerable<UIElement> VisualChildren => child == null ? Enumerable.Empty<UIElement>() : new[] { child };
        internal override bool HitsItself => false;

        internal override Size SizeForChildren(FrameworkElement child) => Window.CurrentSize;
    }
}

namespace Windows.UI.Xaml.Shapes
{
    public partial class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        internal override bool HitsItself => Fill != null;
    }

    public sealed partial class Rectangle : Shape { }
}
