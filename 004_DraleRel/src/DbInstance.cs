/*
 * Keeps a small file-based object store for one namespace. Each entity type gets a type map of its
 * indexes and, on first request, a table backed by a file named after the type in the data folder.
 * On disk, each record sits behind a 21-byte DBObjectHeader, and each file starts with an 8-byte
 * DBFileHeader whose write flag is set while a write is under way. IndexComparer orders records by
 * their index values and also backs DBObjectContainer.Compare. A type must be mapped before its
 * table is first requested, because the table copies the index list when it is created.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace DraleRel
{
    /// <summary>
    /// The database of one namespace: one table file per mapped type in the data folder, one table
    /// instance per type, and one reader/writer lock for the bulk reads and writes across tables.
    /// </summary>
    internal class DbInstance : IDisposable
    {
        private readonly StorageFolder dataFolder;
        /// <summary>
        /// The maps and tables dictionaries are guarded by locking the dictionaries themselves, so
        /// Map and Table calls from several threads do not clash.
        /// </summary>
        private readonly Dictionary<Type, TypeMap> maps = new Dictionary<Type, TypeMap>();
        private readonly Dictionary<Type, DbTable> tables = new Dictionary<Type, DbTable>();
        /// <summary>
        /// SupportsRecursion lets an action given to BulkWrite call BulkRead or BulkWrite again on
        /// the same thread, and lets BulkRead nest inside BulkRead.
        /// </summary>
        private readonly ReaderWriterLockSlim bulkLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        public DbInstance(string ns, StorageFolder dataFolder)
        {
            this.dataFolder = dataFolder;
        }

        public TypedTypeMap<T> Map<T>()
        {
            lock (maps)
            {
                // The first request for a type creates an empty map, so Map<T>() and Table<T>()
                // share one map per type.
                if (!maps.TryGetValue(typeof(T), out TypeMap map))
                    maps[typeof(T)] = map = new TypedTypeMap<T>();
                // The cast holds because entries are stored only here, each as the TypedTypeMap of
                // its key type.
                return (TypedTypeMap<T>)map;
            }
        }

        /// <summary>Ends the mapping; tables open on first use.</summary>
        public void Initialize()
        {
            // This creates any missing folders in the path and does nothing when the folder
            // already exists.
            Directory.CreateDirectory(dataFolder.Path);
        }

        public TypedDbTable<T> Table<T>() where T : DBEntity
        {
            lock (tables)
            {
                if (tables.TryGetValue(typeof(T), out DbTable table))
                    return (TypedDbTable<T>)table;
                // The caller is blocked until the file is opened or created, and OpenIfExists
                // keeps any data already in the file.
                var file = dataFolder.CreateFileAsync(typeof(T).Name + ".db", CreationCollisionOption.OpenIfExists).AsTask().GetAwaiter().GetResult();
                // The indexes are copied into an array here, so an index added to the map later is
                // not seen by this table.
                var typed = new TypedDbTable<T>(Map<T>().Indexes.ToArray(), file);
                tables[typeof(T)] = typed;
                return typed;
            }
        }

        public void BulkRead(Action action)
        {
            bulkLock.EnterReadLock();
            // The finally block releases the lock even when the action throws, so later callers
            // are not left waiting.
            try { action(); }
            finally { bulkLock.ExitReadLock(); }
        }

        public void BulkWrite(Action action)
        {
            bulkLock.EnterWriteLock();
            try { action(); }
            finally { bulkLock.ExitWriteLock(); }
        }

        /// <summary>
        /// The lock is entered and left on the same pool thread, which ReaderWriterLockSlim needs
        /// because it tracks ownership per thread.
        /// </summary>
        public Task BulkReadAsync(Action action) => Task.Run(() => BulkRead(action));

        public Task BulkWriteAsync(Action action) => Task.Run(() => BulkWrite(action));

        public void Flush()
        {
            // The tables lock is held for the whole flush, so Table<T> calls wait until every
            // table has flushed.
            lock (tables)
                foreach (var table in tables.Values) table.Flush();
        }

        public void Dispose()
        {
            lock (tables)
            {
                foreach (var table in tables.Values) table.Dispose();
                // After clearing, a later Table<T> call opens the file again and creates a fresh
                // table.
                tables.Clear();
            }
        }
    }

    /// <summary>
    /// This base class lets DbInstance keep tables of different element types in one dictionary.
    /// </summary>
    internal abstract class DbTable : IDisposable
    {
        public abstract void Dispose();
        public abstract void CheckHeader();
        public abstract void Flush();
        public abstract TableInfo GetInfo();
        public abstract Stream FileStream();
        public abstract void Compact();
        public abstract void Purge();
        public abstract int Count();
        public abstract Task DeleteByKeyAsync<K>(K key);
        public abstract void DeleteByKey(object key);
        public abstract void DeleteByKey<K>(K key);
    }

    /// <summary>
    /// One record of a table: its header, its index values, and the object, which is read back
    /// from the file whenever it is not held in memory.
    /// </summary>
    internal class DBObjectContainer
    {
        private readonly Action<DBObjectContainer> write;
        private readonly Func<DBObjectContainer, object> read;
        /// <summary>
        /// Null means the object is not held in memory.
        /// </summary>
        private object obj;

        public DBObjectContainer(Action<DBObjectContainer> write, Func<DBObjectContainer, object> read)
        {
            this.write = write;
            this.read = read;
        }

        public DBObjectHeader Header { get; } = new DBObjectHeader();

        public Dictionary<string, object[]> Indexes { get; } = new Dictionary<string, object[]>();

        public object Object
        {
            // The value from read is not stored, so each access reads the file again until
            // LoadObject or the setter keeps one.
            get { return obj ?? read(this); }
            set { obj = value; }
        }

        public void LoadObject() => Object = read(this);

        public void SaveObject() => write(this);

        public bool Compare(string index, object[] val, CompareResult op)
        {
            // If the container has no values for this index name, the lookup throws
            // KeyNotFoundException.
            int c = IndexComparer.CompareKeys(Indexes[index], val);
            var result = c < 0 ? CompareResult.Less : c > 0 ? CompareResult.Greater : CompareResult.Equal;
            // op is a set of CompareResult flags, and the record matches when its outcome is among
            // them, so Less combined with Equal selects keys at or below val.
            return (result & op) != 0;
        }
    }

    /// <summary>Orders records by the values of one index, element by element, ascending.</summary>
    internal class IndexComparer : IComparer<KeyValuePair<object, DBObjectContainer>>
    {
        private readonly string indexName;

        public IndexComparer(string indexName) { this.indexName = indexName; }

        public int Compare(KeyValuePair<object, DBObjectContainer> x, KeyValuePair<object, DBObjectContainer> y) =>
            CompareKeys(x.Value.Indexes[indexName], y.Value.Indexes[indexName]);

        internal static int CompareKeys(object[] a, object[] b)
        {
            // Example: [1, "a"] against [1, "b"] returns a negative value at the second element,
            // while [1] against [1, "a"] ties on every shared element and falls to the length
            // test, where the shorter key sorts first.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                int c = CompareValue(a[i], b[i]);
                if (c != 0) return c;
            }
            return a.Length.CompareTo(b.Length);
        }

        private static int CompareValue(object a, object b)
        {
            // Null sorts before any non-null value, and two nulls are equal.
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            // An ordinal comparison compares character codes, so "B" sorts before "a".
            if (a is string sa && b is string sb) return string.CompareOrdinal(sa, sb);
            // Values at the same position must be of one mutually comparable type, because the
            // default comparer relies on IComparable and throws for mismatched types such as int
            // against long.
            return Comparer<object>.Default.Compare(a, b);
        }
    }

    /// <summary>The header before each record: data size, MD5 of the data, deleted flag.</summary>
    internal class DBObjectHeader
    {
        /// <summary>
        /// The header holds a 4-byte size, a 16-byte hash and a 1-byte flag, 21 bytes in all.
        /// </summary>
        public const int Length = 4 + 16 + 1;

        public DBObjectHeader() { }

        public DBObjectHeader(DBObjectHeader other)
        {
            FileOffset = other.FileOffset;
            DataSize = other.DataSize;
            Hash = other.Hash;
            Deleted = other.Deleted;
        }

        /// <summary>
        /// A value of -1 means the header has no file position yet, and Deserialize sets it from
        /// the offset it reads at.
        /// </summary>
        public int FileOffset { get; set; } = -1;
        public int DataSize { get; set; }
        public byte[] Hash { get; set; } = new byte[16];
        public bool Deleted { get; set; }

        public byte[] Serialize()
        {
            var b = new byte[Length];
            BinaryPrimitives.WriteInt32LittleEndian(b, DataSize);
            // A null hash is written as 16 zero bytes, a shorter hash fills only its own length
            // with the rest left zero, and a longer hash is cut to 16 bytes.
            Array.Copy(Hash ?? new byte[16], 0, b, 4, Math.Min(16, Hash?.Length ?? 16));
            // FileOffset is not written, because it is the record's position in the file itself.
            b[20] = (byte)(Deleted ? 1 : 0);
            return b;
        }

        public void Deserialize(Stream stream, long offset)
        {
            var b = new byte[Length];
            stream.Seek(offset, SeekOrigin.Begin);
            // If fewer than 21 bytes remain at the offset, ReadExactly throws
            // EndOfStreamException.
            stream.ReadExactly(b, 0, Length);
            Deserialize(b, offset);
        }

        public void Deserialize(byte[] b, long offset)
        {
            FileOffset = (int)offset;
            DataSize = BinaryPrimitives.ReadInt32LittleEndian(b);
            // Bytes 4 to 19 become a new array, so the header does not share the read buffer.
            Hash = b.Skip(4).Take(16).ToArray();
            Deleted = b[20] != 0;
        }
    }

    /// <summary>The header at the start of a table file: a mark and the flags (write in progress).</summary>
    internal class DBFileHeader
    {
        public const int Length = 8;
        public const int WRITE_FLAG = 1;
        private static readonly byte[] Mark = { (byte)'M', (byte)'M', (byte)'D', (byte)'B' };

        public int Flags { get; set; }

        public void SetWriteFlag(Stream stream)
        {
            // The flag is written and flushed at once, so it reaches the file before the writes
            // that follow; if the process stops before ClearWriteFlag, the file keeps the flag
            // set.
            Flags |= WRITE_FLAG;
            Write(stream);
        }

        public void ClearWriteFlag(Stream stream)
        {
            Flags &= ~WRITE_FLAG;
            Write(stream);
        }

        public void Write(Stream stream)
        {
            var b = new byte[Length];
            Mark.CopyTo(b, 0);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), Flags);
            // The header is always written at position 0, and the stream is left at byte 8, so
            // callers must seek before writing records.
            stream.Seek(0, SeekOrigin.Begin);
            stream.Write(b, 0, Length);
            stream.Flush();
        }

        public void Deserialize(Stream stream)
        {
            var b = new byte[Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.ReadExactly(b, 0, Length);
            // A file with other leading bytes fails here, while an empty or shorter file fails
            // earlier in ReadExactly.
            if (!b.Take(4).SequenceEqual(Mark)) throw new Exception("Db is corrupted");
            Flags = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(4));
        }
    }
}
