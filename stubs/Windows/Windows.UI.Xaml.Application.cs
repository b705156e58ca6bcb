// Stand-in for the application, window and timer of Windows.UI.Xaml: Application.Start makes the calling thread the
// UI thread and runs its dispatcher queue until Application.Current.Exit().
using System;
using System.Threading;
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
        public Application() { Current = this; }

        public static Application Current { get; private set; }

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
                    Current.OnLaunched(new LaunchActivatedEventArgs());
                });
                window.Dispatcher.Run();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Window.SetCurrent(null);
            }
        }

        protected virtual void OnLaunched(LaunchActivatedEventArgs args) { }

        public void Exit() => CoreApplication.MainView?.Dispatcher.Stop();
    }

    public sealed partial class Window
    {
        [ThreadStatic] private static Window current;

        internal Window()
        {
            CoreWindow = new CoreWindow();
        }

        public static Window Current => current;

        public CoreWindow CoreWindow { get; }

        public CoreDispatcher Dispatcher => CoreWindow.Dispatcher;

        public Rect Bounds => CoreWindow.Bounds;

        public bool Visible => true;

        public UIElement Content { get; set; }

        public void Activate() { }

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
    }

    public partial class UIElement : DependencyObject { }

    /// <summary>A timer whose ticks run on the dispatcher queue of the thread that made it.</summary>
    public partial class DispatcherTimer
    {
        private readonly CoreDispatcher dispatcher = Window.Current?.Dispatcher ?? CoreApplication.MainView?.Dispatcher;
        private Timer timer;
        private int generation;

        public TimeSpan Interval { get; set; }

        public bool IsEnabled { get; private set; }

        public event EventHandler<object> Tick;

        public void Start()
        {
            Stop();
            IsEnabled = true;
            var mine = generation;
            var period = Interval < TimeSpan.FromMilliseconds(1) ? TimeSpan.FromMilliseconds(1) : Interval;
            timer = new Timer(_ => dispatcher.Post(() =>
            {
                if (IsEnabled && generation == mine) Tick?.Invoke(this, null);
            }), null, period, period);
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
