// Stand-in for Windows.Foundation (async interfaces, geometry, metadata attributes) of the Windows Runtime.
using System;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public interface IAsyncInfo
    {
        AsyncStatus Status { get; }
        Exception ErrorCode { get; }
        void Cancel();
        void Close();
    }

    public interface IAsyncAction : IAsyncInfo { void GetResults(); }

    public interface IAsyncOperation<TResult> : IAsyncInfo { TResult GetResults(); }

    public interface IStringable { string ToString(); }

    /// <summary>An async action or operation over a .NET task.</summary>
    public partial class TaskAsyncInfo : IAsyncAction
    {
        internal readonly Task Task;

        public TaskAsyncInfo(Task task) { Task = task; }

        public AsyncStatus Status => Task.IsCanceled ? AsyncStatus.Canceled : Task.IsFaulted ? AsyncStatus.Error
            : Task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;

        public Exception ErrorCode => Task.Exception?.InnerException;

        public void Cancel() { }

        public void Close() { }

        public void GetResults() => Task.GetAwaiter().GetResult();
    }

    public sealed partial class TaskAsyncOperation<TResult> : TaskAsyncInfo, IAsyncOperation<TResult>
    {
        public TaskAsyncOperation(Task<TResult> task) : base(task) { }

        public new TResult GetResults() => ((Task<TResult>)Task).GetAwaiter().GetResult();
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
    public interface IPropertySet : global::System.Collections.Generic.IDictionary<string, object> { }
}

namespace Windows.Foundation.Metadata
{
    public enum MarshalingType { None = 1, Agile = 2, Standard = 3, InvalidMarshaling = 0 }
    public enum ThreadingModel { STA = 1, MTA = 2, Both = 3, InvalidThreading = 0 }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
        public ActivatableAttribute(Type type, uint version) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class StaticAttribute : Attribute { public StaticAttribute(Type type, uint version) { } }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute { public VersionAttribute(uint version) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class DefaultOverloadAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ExclusiveToAttribute : Attribute { public ExclusiveToAttribute(Type typeName) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class MarshalingBehaviorAttribute : Attribute { public MarshalingBehaviorAttribute(MarshalingType behavior) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class OverloadAttribute : Attribute { public OverloadAttribute(string method) { } }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class ThreadingAttribute : Attribute { public ThreadingAttribute(ThreadingModel model) { } }

    public static partial class ApiInformation
    {
        // Only the types of this stand-in are present.
        public static bool IsTypePresent(string typeName) => typeof(ApiInformation).Assembly.GetType(typeName) != null;

        public static bool IsApiContractPresent(string contractName, ushort majorVersion) => IsApiContractPresent(contractName, majorVersion, 0);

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

        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source) =>
            source is TaskAsyncInfo info ? (Task<TResult>)info.Task : Task.Run(source.GetResults);

        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();

        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source) => source.AsTask().GetAwaiter();

        public static IAsyncAction AsAsyncAction(this Task source) => new TaskAsyncInfo(source);

        public static IAsyncOperation<TResult> AsAsyncOperation<TResult>(this Task<TResult> source) => new TaskAsyncOperation<TResult>(source);
    }
}
