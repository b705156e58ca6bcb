// Stand-in for the application, window and timer of Windows.UI.Xaml and the app lifecycle of Windows.ApplicationModel:
// Application.Start makes the calling thread the UI thread and runs its dispatcher queue until Application.Current.Exit().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.Core;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public delegate void ApplicationInitializationCallback(ApplicationInitializationCallbackParams p);

    public sealed partial class ApplicationInitializationCallbackParams { }

    public partial class Application
    {
        private static Application current;

        public Application() { current = this; }

        /// <summary>The running app; as in UWP, reading it outside a XAML app throws.</summary>
        public static Application Current => current ?? throw new InvalidOperationException("There is no XAML application.");

        internal static Application CurrentOrNull => current;

        public ApplicationRequiresPointerMode RequiresPointerMode { get; set; }

        public event SuspendingEventHandler Suspending;

        public event EventHandler<object> Resuming;

        /// <summary>Raised for an exception that escapes work on the UI thread; when handled, the app goes on.</summary>
        public event UnhandledExceptionEventHandler UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator) => Markup.XamlReader.LoadComponent(component, resourceLocator);

        /// <summary>Host's part: the system suspends the app; completes when every deferral taken is complete (or
        /// the deadline of 5 seconds passes).</summary>
        public Task SuspendAsync()
        {
            var operation = new SuspendingOperation(DateTimeOffset.Now.AddSeconds(5));
            Suspending?.Invoke(this, new SuspendingEventArgs(operation));
            return operation.Completion;
        }

        /// <summary>Host's part: the system resumes the suspended app.</summary>
        public void Resume() => Resuming?.Invoke(this, null);

        internal bool HandleUnhandled(Exception e)
        {
            var args = new UnhandledExceptionEventArgs(e);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        public static void Start(ApplicationInitializationCallback callback)
        {
            var window = new Window();
            var previous = SynchronizationContext.Current;
            Window.SetCurrent(window);
            CoreApplication.MainView = new CoreApplicationView(window.CoreWindow);
            SynchronizationContext.SetSynchronizationContext(new CoreDispatcherSynchronizationContext(window.Dispatcher));
            try
            {
                window.Dispatcher.Post(() =>
                {
                    callback(new ApplicationInitializationCallbackParams());
                    current.OnLaunched(new LaunchActivatedEventArgs());
                });
                window.Dispatcher.Run();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Window.SetCurrent(null);
                Controls.Primitives.Popup.Open.Clear();
            }
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        public void Exit() => CoreApplication.MainView?.Dispatcher.Stop();
    }

    public sealed partial class Window
    {
        [ThreadStatic] private static Window current;
        private UIElement content;
        internal bool layoutPending;

        internal Window()
        {
            CoreWindow = new CoreWindow();
        }

        public static Window Current => current;

        public CoreWindow CoreWindow { get; }

        public CoreDispatcher Dispatcher => CoreWindow.Dispatcher;

        public Rect Bounds => CoreWindow.Bounds;

        /// <summary>The current window's size; the 1280x720 screen's outside a running app.</summary>
        internal static Size CurrentSize
        {
            get { var b = current?.Bounds ?? new Rect(0, 0, 1280, 720); return new Size(b.Width, b.Height); }
        }

        public bool Visible => CoreWindow.Visible;

        /// <summary>The root of the window's tree: setting it unloads the old root and loads the new one.</summary>
        public UIElement Content
        {
            get => content;
            set
            {
                content?.SetInTree(false);
                content = value;
                value?.SetInTree(true);
            }
        }

        internal Controls.Control Focused { get; set; }

        public event WindowSizeChangedEventHandler SizeChanged;

        public void Activate() => CoreWindow.Activate(CoreWindowActivationState.CodeActivated);

        /// <summary>Host's part: the user resizes the window; SizeChanged is raised and the elements follow.</summary>
        public void Resize(double width, double height)
        {
            CoreWindow.SetBounds(new Rect(0, 0, width, height));
            var args = new WindowSizeChangedEventArgs(new Size(width, height));
            SizeChanged?.Invoke(this, args);
            RunLayout();
        }

        /// <summary>Host's part: the user switches to this window (true) or to another one (false).</summary>
        public void SetActivated(bool activated)
        {
            CoreWindow.Activate(activated ? CoreWindowActivationState.PointerActivated : CoreWindowActivationState.Deactivated);
        }

        /// <summary>Host's part: the user taps the window at a point; the top-most hit element gets Tapped.</summary>
        public bool TapAt(double x, double y)
        {
            var hit = Media.VisualTreeHelper.FindElementsInHostCoordinates(new Point(x, y), null).FirstOrDefault();
            hit?.RaiseTapped();
            return hit != null;
        }

        /// <summary>Asks for one layout pass on the dispatcher (templates, sizes, Loaded).</summary>
        internal void RequestLayout()
        {
            if (layoutPending) return;
            layoutPending = true;
            Dispatcher.Post(RunLayout);
        }

        internal void RunLayout()
        {
            layoutPending = false;
            (content as FrameworkElement)?.LayoutPass();
            foreach (var popup in Controls.Primitives.Popup.Open.ToList()) (popup.Child as FrameworkElement)?.LayoutPass();
        }

        internal static void SetCurrent(Window window)
        {
            current = window;
            CoreWindow.SetForCurrentThread(window?.CoreWindow);
        }
    }

    public partial class DependencyObject
    {
        public DependencyObject() { Dispatcher = Window.Current?.Dispatcher ?? CoreApplication.MainView?.Dispatcher; }

        public CoreDispatcher Dispatcher { get; }

        /// <summary>Runs the action on the object's dispatcher queue, or at once when it has none.</summary>
        internal void Post(Action action)
        {
            if (Dispatcher != null) Dispatcher.Post(action);
            else action();
        }
    }

    /// <summary>A timer whose ticks run on the dispatcher queue of the thread that made it.</summary>
    public partial class DispatcherTimer
    {
        private readonly CoreDispatcher dispatcher = Window.Current?.Dispatcher ?? CoreApplication.MainView?.Dispatcher;
        private Timer timer;
        private int generation;

        private TimeSpan interval;

        /// <summary>A new interval on a running timer takes effect for its next wait, which starts now.</summary>
        public TimeSpan Interval
        {
            get { return interval; }
            set
            {
                interval = value;
                timer?.Change(Period, Period);
            }
        }

        private TimeSpan Period => Interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : Interval;

        public bool IsEnabled { get; private set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            IsEnabled = true;
            var mine = generation;
            timer = new Timer(_ => dispatcher.Post(() =>
            {
                if (IsEnabled && generation == mine) Tick?.Invoke(this, null);
            }), null, Period, Period);
        }

        public void Stop()
        {
            IsEnabled = false;
            generation++;
            timer?.Dispose();
            timer = null;
        }
    }
}

namespace Windows.ApplicationModel
{
    public sealed partial class SuspendingEventArgs
    {
        internal SuspendingEventArgs(SuspendingOperation operation) { SuspendingOperation = operation; }
        public SuspendingOperation SuspendingOperation { get; }
    }

    /// <summary>The suspension under way: it completes when every deferral is complete, or at the deadline.</summary>
    public sealed partial class SuspendingOperation
    {
        private readonly List<SuspendingDeferral> deferrals = new List<SuspendingDeferral>();
        private readonly TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        internal SuspendingOperation(DateTimeOffset deadline) { Deadline = deadline; }

        public DateTimeOffset Deadline { get; }

        public SuspendingDeferral GetDeferral()
        {
            var deferral = new SuspendingDeferral(this);
            lock (deferrals) deferrals.Add(deferral);
            return deferral;
        }

        internal Task Completion
        {
            get
            {
                Check();
                return Task.WhenAny(done.Task, Task.Delay(Deadline - DateTimeOffset.Now));
            }
        }

        internal void Check()
        {
            lock (deferrals) if (deferrals.All(d => d.IsCompleted)) done.TrySetResult(true);
        }
    }

    public sealed partial class SuspendingDeferral
    {
        private readonly SuspendingOperation operation;

        internal SuspendingDeferral(SuspendingOperation operation) { this.operation = operation; }

        internal bool IsCompleted { get; private set; }

        public void Complete()
        {
            IsCompleted = true;
            operation.Check();
        }
    }
}
