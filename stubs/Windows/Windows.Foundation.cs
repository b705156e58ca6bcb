// Stand-in for Windows.Foundation (async interfaces, geometry, metadata attributes, error codes) of the Windows Runtime,
// with the .NET interop pieces (await, event token tables, array attributes).
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public partial interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        void Close();
    }

    public partial interface IAsyncAction : IAsyncInfo { void GetResults(); }

    public partial interface IAsyncOperation<TResult> : IAsyncInfo { TResult GetResults(); }

    public partial interface IAsyncOperationWithProgress<TResult, TProgress> : IAsyncInfo { TResult GetResults(); }

    public partial interface IStringable { string ToString(); }

    /// <summary>An async action or operation over a .NET task.</summary>
    public partial class TaskAsyncInfo : IAsyncAction
    {
        internal readonly Task Task;

        public TaskAsyncInfo(Task task) { Task = task; }

        public AsyncStatus Status => Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error
            : Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        public Exception ErrorCode => Task.Exception?.InnerException;

        /// <summary>
        /// Does nothing here, so the task keeps running and Status never turns to Canceled; in the
        /// Windows Runtime, Cancel asks the operation to stop.
        /// </summary>
        public void Cancel() { }

        public void Close() { }

        /// <summary>
        /// Blocks until the task ends and rethrows its exception; the Windows Runtime's GetResults
        /// throws instead when it is called before the operation has completed.
        /// </summary>
        public void GetResults() => Task.GetAwaiter().GetResult();
    }

    public sealed partial class TaskAsyncOperation<TResult> : TaskAsyncInfo, IAsyncOperation<TResult>
    {
        public TaskAsyncOperation(Task<TResult> task) : base(task) { }

        public new TResult GetResults() => ((Task<TResult>)Task).GetAwaiter().GetResult();
    }

    public sealed partial class TaskAsyncOperationWithProgress<TResult, TProgress> : TaskAsyncInfo, IAsyncOperationWithProgress<TResult, TProgress>
    {
        public TaskAsyncOperationWithProgress(Task<TResult> task) : base(task) { }

        public new TResult GetResults() => ((Task<TResult>)Task).GetAwaiter().GetResult();
    }

    /// <summary>A Windows Runtime error code; .NET code sees it as the exception it stands for.</summary>
    public partial struct HResult
    {
        private Exception exception;

        public int Value;

        public static implicit operator HResult(Exception exception) => new HResult { Value = exception?.HResult ?? 0, exception = exception };

        public static implicit operator Exception(HResult result) => result.exception ?? Marshal.GetExceptionForHR(result.Value);
    }

    public partial struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public partial struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public partial struct Rect
    {
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}

namespace Windows.Foundation.Collections
{
    public partial interface IPropertySet : global::System.Collections.Generic.IDictionary<string, object> { }
}

namespace Windows.Foundation.Metadata
{
    public enum MarshalingType { None = 1, Agile = 2, Standard = 3, InvalidMarshaling = 0 }
    public enum ThreadingModel { STA = 1, MTA = 2, Both = 3, InvalidThreading = 0 }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
        public ActivatableAttribute(Type type, uint version) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class StaticAttribute : Attribute { public StaticAttribute(Type type, uint version) { } }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class VersionAttribute : Attribute { public VersionAttribute(uint version) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class DefaultOverloadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class ExclusiveToAttribute : Attribute { public ExclusiveToAttribute(Type typeName) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class MarshalingBehaviorAttribute : Attribute { public MarshalingBehaviorAttribute(MarshalingType behavior) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class OverloadAttribute : Attribute { public OverloadAttribute(string method) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class ThreadingAttribute : Attribute { public ThreadingAttribute(ThreadingModel model) { } }

    public static partial class ApiInformation
    {
        // Only the types of this stand-in are present.
        public static bool IsTypePresent(string typeName) => typeof(ApiInformation).Assembly.GetType(typeName) != null;

        public static bool IsApiContractPresent(string contractName, ushort majorVersion) => IsApiContractPresent(contractName, majorVersion, 0);

        /// <summary>
        /// A fixed answer: only the universal contract up to version 5 counts as present, whatever
        /// the minor version; Windows reports the contracts installed on the device.
        /// </summary>
        public static bool IsApiContractPresent(string contractName, ushort majorVersion, ushort minorVersion) =>
            contractName == "Windows.Foundation.UniversalApiContract" && majorVersion <= 5;
    }
}

namespace System
{
    using System.Runtime.CompilerServices;
    using global::Windows.Foundation;

    /// <summary>The interop extensions that let .NET code await Windows Runtime async calls.</summary>
    public static partial class WindowsRuntimeSystemExtensions
    {
        public static Task AsTask(this IAsyncAction source) =>
            source is TaskAsyncInfo info ? info.Task : Task.Run(source.GetResults);

        /// <summary>
        /// For an operation that is not built on a task, a worker thread blocks in GetResults; the
        /// library's AsTask waits on the operation's Completed callback, which these interfaces
        /// lack.
        /// </summary>
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
            source is TaskAsyncInfo info ? (Task<TResult>)info.Task : Task.Run(source.GetResults);

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

        public static IAsyncAction AsAsyncAction(this Task source) => new TaskAsyncInfo(source);

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new TaskAsyncOperation<TResult>(source);
    }
}

namespace Windows.Foundation.Diagnostics
{
    public enum LoggingLevel { Verbose = 0, Information = 1, Warning = 2, Error = 3, Critical = 4 }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    public sealed partial class ReadOnlyArrayAttribute : Attribute { }

    public partial struct EventRegistrationToken { }

    /// <summary>The handlers of one event; InvocationList combines them in the order they were added.</summary>
    public sealed partial class EventRegistrationTokenTable<T> where T : class
    {
        private readonly List<T> handlers = new List<T>();

        public static EventRegistrationTokenTable<T> GetOrCreateEventRegistrationTokenTable(ref EventRegistrationTokenTable<T> refEventTable) =>
            refEventTable ?? Interlocked.CompareExchange(ref refEventTable, new EventRegistrationTokenTable<T>(), null) ?? refEventTable;

        public T InvocationList
        {
            get { lock (handlers) return (T)(object)Delegate.Combine(handlers.Cast<Delegate>().ToArray()); }
            set
            {
                lock (handlers)
                {
                    handlers.Clear();
                    if (value != null) AddEventHandler(value);
                }
            }
        }

        public EventRegistrationToken AddEventHandler(T handler)
        {
            if (handler != null) lock (handlers) handlers.Add(handler);
            // Every registration gets the same default token, unlike the library's table, which
            // hands out a distinct token per handler so that it can be removed by token.
            return default;
        }

        /// <summary>Removes the last registration of this handler.</summary>
        public void RemoveEventHandler(T handler)
        {
            lock (handlers)
            {
                var index = handlers.FindLastIndex(h => h.Equals(handler));
                if (index >= 0) handlers.RemoveAt(index);
            }
        }
    }
}
