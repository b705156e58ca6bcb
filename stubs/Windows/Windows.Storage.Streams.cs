// Stand-in for Windows.Storage.Streams of the Windows Runtime: buffers are byte arrays, streams are views over a
// System.IO stream (a file or memory), with the .NET interop extensions (AsBuffer, ToArray, AsStream…).
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage.Streams
{
    public enum InputStreamOptions : uint { None = 0, Partial = 1, ReadAhead = 2 }

    public partial interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public partial interface IInputStream : IDisposable
    {
        IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public partial interface IOutputStream : IDisposable
    {
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
    }

    public partial interface IRandomAccessStream : IInputStream, IOutputStream
    {
        ulong Size { get; set; }
        ulong Position { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        void Seek(ulong position);
        IInputStream GetInputStreamAt(ulong position);
    }

    public partial interface IContentTypeProvider
    {
        string ContentType { get; }
    }

    public partial interface IRandomAccessStreamWithContentType : IRandomAccessStream, IContentTypeProvider { }

    /// <summary>A buffer over a byte array.</summary>
    internal sealed partial class ArrayBuffer : IBuffer
    {
        internal readonly byte[] Array;
        private uint length;

        internal ArrayBuffer(byte[] array, uint length) { Array = array; this.length = length; }

        public uint Capacity => (uint)Array.Length;

        public uint Length
        {
            get => length;
            set => length = value <= Capacity ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }

        internal static ArrayBuffer Of(IBuffer buffer) => buffer as ArrayBuffer ?? throw new ArgumentException("Not a buffer of this runtime.", nameof(buffer));
    }

    /// <summary>
    /// A stream with its own position over a System.IO stream that its clones share; the System.IO stream is closed
    /// when the last view of it is disposed.
    /// </summary>
    internal sealed partial class StreamView : IRandomAccessStreamWithContentType
    {
        private sealed class Shared
        {
            internal Stream Stream;
            internal int Views;
        }

        private readonly Shared shared;
        private long position;
        private bool disposed;

        internal StreamView(Stream stream, string contentType) : this(new Shared { Stream = stream }, 0, contentType) { }

        private StreamView(Shared shared, ulong position, string contentType)
        {
            this.shared = shared;
            this.position = (long)position;
            ContentType = contentType;
            lock (shared) shared.Views++;
        }

        private Stream Stream => disposed ? throw new ObjectDisposedException(nameof(IRandomAccessStream)) : shared.Stream;

        public string ContentType { get; }

        public ulong Size
        {
            get { lock (shared) return (ulong)Stream.Length; }
            set { lock (shared) Stream.SetLength((long)value); }
        }

        public ulong Position => (ulong)position;

        public bool CanRead => Stream.CanRead;

        public bool CanWrite => Stream.CanWrite;

        public void Seek(ulong position) => this.position = (long)position;

        public IInputStream GetInputStreamAt(ulong position) => new StreamView(shared, position, ContentType);

        internal int Read(byte[] array, int offset, int count)
        {
            lock (shared)
            {
                Stream.Position = position;
                var read = Stream.Read(array, offset, count);
                position += read;
                return read;
            }
        }

        internal void Write(byte[] array, int offset, int count)
        {
            lock (shared)
            {
                Stream.Position = position;
                Stream.Write(array, offset, count);
                position += count;
            }
        }

        internal void Flush()
        {
            lock (shared) Stream.Flush();
        }

        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options)
        {
            var target = ArrayBuffer.Of(buffer);
            return new TaskAsyncOperationWithProgress<IBuffer, uint>(Task.Run(() =>
            {
                int total = 0, read;
                // The options argument is ignored here. The loop keeps reading until the buffer
                // holds count bytes (capped at its capacity) or the stream ends. The Windows
                // Runtime, given InputStreamOptions.Partial, may complete as soon as some bytes
                // are available.
                var wanted = (int)Math.Min(count, target.Capacity);
                while (total < wanted && (read = Read(target.Array, total, wanted - total)) > 0) total += read;
                target.Length = (uint)total;
                return (IBuffer)target;
            }));
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer)
        {
            var source = ArrayBuffer.Of(buffer);
            return new TaskAsyncOperationWithProgress<uint, uint>(Task.Run(() =>
            {
                Write(source.Array, 0, (int)source.Length);
                return source.Length;
            }));
        }

        public void Dispose()
        {
            lock (shared)
            {
                if (disposed) return;
                disposed = true;
                if (--shared.Views == 0) shared.Stream.Dispose();
            }
        }

        internal static StreamView Of(object stream) => stream as StreamView ?? (stream as InMemoryRandomAccessStream)?.View
            ?? throw new ArgumentException("Not a stream of this runtime.", nameof(stream));
    }

    public sealed partial class InMemoryRandomAccessStream : IRandomAccessStream
    {
        internal readonly StreamView View = new StreamView(new MemoryStream(), "");

        public ulong Size { get => View.Size; set => View.Size = value; }

        public ulong Position => View.Position;

        public bool CanRead => true;

        public bool CanWrite => true;

        public void Seek(ulong position) => View.Seek(position);

        public IInputStream GetInputStreamAt(ulong position) => View.GetInputStreamAt(position);

        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options) => View.ReadAsync(buffer, count, options);

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer) => View.WriteAsync(buffer);

        public void Dispose() => View.Dispose();
    }

    /// <summary>Collects written data and stores it into its output stream on StoreAsync; disposing it closes the stream.</summary>
    public sealed partial class DataWriter : IDisposable
    {
        private readonly StreamView stream;
        private readonly MemoryStream unstored = new MemoryStream();

        public DataWriter(IOutputStream outputStream) { stream = StreamView.Of(outputStream); }

        public void WriteBytes(byte[] value) => unstored.Write(value, 0, value.Length);

        /// <summary>
        /// In this stub the bytes are written to the stream synchronously on the calling thread,
        /// and the returned operation has already completed. The Windows Runtime's StoreAsync
        /// performs the write asynchronously.
        /// </summary>
        public DataWriterStoreOperation StoreAsync()
        {
            var bytes = unstored.ToArray();
            unstored.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
            return new DataWriterStoreOperation((uint)bytes.Length);
        }

        public void Dispose() => stream.Dispose();
    }

    /// <summary>The (already finished) store of a DataWriter, giving the count of bytes stored.</summary>
    public sealed partial class DataWriterStoreOperation : IAsyncOperation<uint>
    {
        private readonly uint stored;

        internal DataWriterStoreOperation(uint stored) { this.stored = stored; }

        public AsyncStatus Status => AsyncStatus.Completed;

        public Exception ErrorCode => null;

        public void Cancel() { }

        public void Close() { }

        public uint GetResults() => stored;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    using global::Windows.Storage.Streams;

    public static partial class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ArrayBuffer(source, (uint)source.Length);

        public static byte[] ToArray(this IBuffer source) => ArrayBuffer.Of(source).Array.AsSpan(0, (int)source.Length).ToArray();
    }
}

namespace System.IO
{
    using global::Windows.Storage.Streams;

    /// <summary>A .NET stream over a Windows Runtime stream; disposing it disposes that stream.</summary>
    internal sealed partial class WindowsRuntimeStream : Stream
    {
        private readonly StreamView view;

        internal WindowsRuntimeStream(StreamView view) { this.view = view; }

        public override bool CanRead => view.CanRead;

        public override bool CanSeek => true;

        public override bool CanWrite => view.CanWrite;

        public override long Length => (long)view.Size;

        public override long Position { get => (long)view.Position; set => view.Seek((ulong)value); }

        public override int Read(byte[] buffer, int offset, int count) => view.Read(buffer, offset, count);

        public override void Write(byte[] buffer, int offset, int count) => view.Write(buffer, offset, count);

        public override void Flush() => view.Flush();

        public override long Seek(long offset, SeekOrigin origin)
        {
            Position = origin switch { SeekOrigin.Begin => offset, SeekOrigin.Current => Position + offset, _ => Length + offset };
            return Position;
        }

        public override void SetLength(long value) => view.Size = (ulong)value;

        protected override void Dispose(bool disposing)
        {
            if (disposing) view.Dispose();
            base.Dispose(disposing);
        }
    }

    public static partial class WindowsRuntimeStreamExtensions
    {
        public static Stream AsStream(this IRandomAccessStream windowsRuntimeStream) => new WindowsRuntimeStream(StreamView.Of(windowsRuntimeStream));

        public static Stream AsStreamForRead(this IInputStream windowsRuntimeStream) => new WindowsRuntimeStream(StreamView.Of(windowsRuntimeStream));

        public static Stream AsStreamForWrite(this IOutputStream windowsRuntimeStream) => new WindowsRuntimeStream(StreamView.Of(windowsRuntimeStream));
    }
}
