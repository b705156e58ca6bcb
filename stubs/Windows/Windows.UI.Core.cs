// Stand-in for Windows.UI.Core and Windows.ApplicationModel.Core of the Windows Runtime: the UI thread's dispatcher
// queue, the core window (one 1280x720 screen, activation, cursor) and the system's Back button.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Idle = -2, Low = -1, Normal = 0, High = 1 }

    public delegate void DispatchedHandler();

    public delegate void IdleDispatchedHandler(IdleDispatchedHandlerArgs e);

    public sealed partial class IdleDispatchedHandlerArgs { }

    /// <summary>The UI thread's queue: work posted to it runs in order on the thread that runs the loop.</summary>
    public sealed partial class CoreDispatcher
    {
        private readonly Queue<Action> queue = new Queue<Action>();
        private Thread thread;
        private bool stopped;

        public bool HasThreadAccess => Thread.CurrentThread == thread;

        /// <summary>
        /// The priority is ignored: every callback, Idle ones included, joins one first-in,
        /// first-out queue, whereas the UWP dispatcher runs higher-priority work first and Idle
        /// work only when the queue is otherwise empty.
        /// </summary>
        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { agileCallback(); done.SetResult(null); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task.AsAsyncAction();
        }

        public IAsyncAction RunIdleAsync(IdleDispatchedHandler agileCallback) =>
            RunAsync(CoreDispatcherPriority.Idle, () => agileCallback(new IdleDispatchedHandlerArgs()));

        internal void Post(Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>Runs the queue on the calling thread until <see cref="Stop"/>; an exception that escapes a
        /// queued item ends the loop and is thrown from here, as it would end the app.</summary>
        internal void Run()
        {
            thread = Thread.CurrentThread;
            while (true)
            {
                Action next;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopped) Monitor.Wait(queue);
                    if (stopped) break;
                    next = queue.Dequeue();
                }
                try
                {
                    next();
                }
                catch (Exception e) when (Windows.UI.Xaml.Application.CurrentOrNull?.HandleUnhandled(e) == true)
                {
                }
                catch (Exception e)
                {
                    Stop();
                    thread = null;
                    ExceptionDispatchInfo.Capture(e).Throw();
                }
            }
            thread = null;
        }

        internal void Stop()
        {
            lock (queue)
            {
                stopped = true;
                Monitor.PulseAll(queue);
            }
        }
    }

    /// <summary>Posts the continuations of awaited calls on the UI thread back to its dispatcher.</summary>
    internal sealed class CoreDispatcherSynchronizationContext : SynchronizationContext
    {
        private readonly CoreDispatcher dispatcher;

        internal CoreDispatcherSynchronizationContext(CoreDispatcher dispatcher) { this.dispatcher = dispatcher; }

        public override void Post(SendOrPostCallback d, object state) => dispatcher.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (dispatcher.HasThreadAccess) d(state);
            else dispatcher.RunAsync(CoreDispatcherPriority.Normal, () => d(state)).AsTask().Wait();
        }

        public override SynchronizationContext CreateCopy() => this;
    }

    public enum CoreWindowActivationState { CodeActivated = 0, Deactivated = 1, PointerActivated = 2 }
    public enum CoreCursorType { Arrow = 0, Cross = 1, Custom = 2, Hand = 3, Help = 4, IBeam = 5, SizeAll = 6, SizeNortheastSouthwest = 7, SizeNorthSouth = 8, SizeNorthwestSoutheast = 9, SizeWestEast = 10, UniversalNo = 11, UpArrow = 12, Wait = 13 }

    public sealed partial class CoreWindow
    {
        [ThreadStatic] private static CoreWindow current;
        /// <summary>
        /// Starts at 1280x720 and changes only through SetBounds, not with a real window's size as
        /// in UWP.
        /// </summary>
        private Rect bounds = new Rect(0, 0, 1280, 720);

        internal CoreWindow() { Dispatcher = new CoreDispatcher(); }

        public CoreDispatcher Dispatcher { get; }

        public Rect Bounds => bounds;

        /// <summary>
        /// Always true here; in UWP it turns false while the window is hidden, for example when
        /// minimized.
        /// </summary>
        public bool Visible { get; } = true;

        public CoreCursor PointerCursor { get; set; } = new CoreCursor(CoreCursorType.Arrow, 0);

        public event TypedEventHandler<CoreWindow, WindowActivatedEventArgs> Activated;

        public static CoreWindow GetForCurrentThread() => current;

        public void Activate() => Activate(CoreWindowActivationState.CodeActivated);

        internal static void SetForCurrentThread(CoreWindow window) => current = window;

        internal void SetBounds(Rect value) => bounds = value;

        internal void Activate(CoreWindowActivationState state) => Activated?.Invoke(this, new WindowActivatedEventArgs(state));
    }

    public sealed partial class CoreCursor
    {
        /// <summary>
        /// The id is dropped, unlike the UWP CoreCursor, which keeps it in its Id property.
        /// </summary>
        public CoreCursor(CoreCursorType type, uint id) { Type = type; }
        public CoreCursorType Type { get; }
    }

    public sealed partial class WindowActivatedEventArgs
    {
        internal WindowActivatedEventArgs(CoreWindowActivationState state) { WindowActivationState = state; }
        public CoreWindowActivationState WindowActivationState { get; }
    }

    public sealed partial class WindowSizeChangedEventArgs
    {
        internal WindowSizeChangedEventArgs(Size size) { Size = size; }
        public Size Size { get; }
    }

    public sealed partial class BackRequestedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed partial class SystemNavigationManager
    {
        /// <summary>
        /// One instance serves every caller, where UWP gives each view its own.
        /// </summary>
        private static readonly SystemNavigationManager view = new SystemNavigationManager();

        public static SystemNavigationManager GetForCurrentView() => view;

        public event EventHandler<BackRequestedEventArgs> BackRequested;

        /// <summary>Host's part: the user presses Back (the hardware button's BackPressed first, then BackRequested
        /// unless handled); returns whether the app handled it.</summary>
        public static bool PressBack()
        {
            if (Windows.Phone.UI.Input.HardwareButtons.PressBack()) return true;
            var e = new BackRequestedEventArgs();
            view.BackRequested?.Invoke(view, e);
            return e.Handled;
        }
    }
}

namespace Windows.ApplicationModel.Core
{
    using Windows.UI.Core;

    public static partial class CoreApplication
    {
        public static CoreApplicationView MainView { get; internal set; }
    }

    public sealed partial class CoreApplicationView
    {
        internal CoreApplicationView(CoreWindow window) { CoreWindow = window; }

        public CoreWindow CoreWindow { get; }

        public CoreDispatcher Dispatcher => CoreWindow.Dispatcher;
    }
}
