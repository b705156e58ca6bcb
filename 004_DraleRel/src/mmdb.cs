/*
 * Stores entities of one type in an append-only file, where each record is a fixed-length header
 * followed by the DataContract-serialized bytes. An in-memory dictionary maps each primary key to
 * a container holding that header and the record's index values. The TypedDbTable constructor
 * builds write and read delegates and hands them to each container it creates. Saving a container
 * therefore appends, overwrites, tombstones or skips its record, depending on its header. A
 * file-header write flag is set before each record change and cleared after the flush, so a flag
 * left set on open marks an interrupted write. IndexQuery filters the dictionary with chained
 * predicates, orders the matches with an index comparer and loads each hit by key, while
 * TypedTypeMap collects index names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using DraleRel.utils;

namespace DraleRel
{
/// <summary>
/// Keeps the dictionary, the file stream and the file header in step. tableLock guards the
/// dictionary, while a lock on fileStream keeps each seek-then-read or seek-then-write sequence
/// whole, so concurrent delegates never interleave stream positions.
/// </summary>
internal class TypedDbTable<T> : DbTable where T : DBEntity
{
    /// <summary>
    /// Write delegate given to every container; it chooses among append, in-place overwrite,
    /// tombstone or skip from the header's FileOffset, Deleted flag, DataSize and Hash.
    /// </summary>
    Action<DBObjectContainer> _writeAction;
    /// <summary>
    /// Read delegate given to every container; it returns null for a record that has never been
    /// written.
    /// </summary>
    Func<DBObjectContainer, object> _readAction;
    bool disposed = false;
    /// <summary>
    /// Holds the file's flags; it is replaced on each init, then read from the start of the file or
    /// written there for a new file.
    /// </summary>
    DBFileHeader _fileHeader;
    /// <summary>
    /// Index names in order; each live record gets one GetIndex value per name.
    /// </summary>
    string[] indexes;
    System.IO.Stream fileStream = null;
    StorageFile _file;
    /// <summary>
    /// MD5 digests of the serialized bytes are used both to skip unchanged saves and to detect
    /// bytes that changed on disk.
    /// </summary>
    Windows.Security.Cryptography.Core.HashAlgorithmProvider hashProvider = Windows.Security.Cryptography.Core.HashAlgorithmProvider.OpenAlgorithm(Windows.Security.Cryptography.Core.HashAlgorithmNames.Md5);

    /// <summary>
    /// Maps primary key to container; only live records are added, since init skips deleted headers
    /// and DeleteByKey removes the entry before tombstoning.
    /// </summary>
    public  Dictionary<object, DBObjectContainer> table = new Dictionary<Object, DBObjectContainer>();
    // Recursive, so that Compact can re-read the table (init) while it holds the write lock.
    ReaderWriterLockSlim tableLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

    /// <summary>
    /// Both delegates exist before init runs, so containers created while loading the file already
    /// carry them; init opens the file synchronously.
    /// </summary>
    public TypedDbTable(string[] indexNames, StorageFile file)
    {
        _file = file;
        this._fileHeader = new DBFileHeader();
        indexes = indexNames;
        _writeAction = (cont) =>
        {
            // Returns without touching the file when the container holds no object.
            if (cont.Object == null)
                return;

            // FileOffset -1 marks a record that has never been written.
            if (cont.Header.FileOffset == -1)
            {
                // A record deleted before its first write leaves nothing in the file.
                if (cont.Header.Deleted)
                    return;
                
                var b = this.Serialize((T)cont.Object);

                cont.Header.DataSize = b.Length;
                cont.Header.Hash = hashProvider.HashData(b.AsBuffer()).ToArray();
                lock (fileStream)
                {
                    // The flag is set before any record bytes change and cleared only after the
                    // flush, so a stop in between leaves it set for CheckHeader.
                    _fileHeader.SetWriteFlag(fileStream);
                    // Append position: with a 500-byte file, the header goes at 500 and the data
                    // at 500 + DBObjectHeader.Length.
                    cont.Header.FileOffset = (int)fileStream.Length;
                    fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);

                    fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);

                    fileStream.Write(b, 0, b.Length);
                    fileStream.Flush();
                    _fileHeader.ClearWriteFlag(fileStream);
                }
            }
            else
            {
             
                // Tombstone: only the header is rewritten with Deleted set, and the data bytes
                // stay in the file until Compact drops them.
                if (cont.Header.Deleted)
                {
                    lock (fileStream)
                    {
                        _fileHeader.SetWriteFlag(fileStream);
                        fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);

                        fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                        fileStream.Flush();
                        _fileHeader.ClearWriteFlag(fileStream);
                    }
                }
                else
                {
                    var b = this.Serialize((T)cont.Object);
                    var h = hashProvider.HashData(b.AsBuffer()).ToArray();

                    // An equal serialized length lets the new bytes fill the old slot exactly.
                    if (b.Length == cont.Header.DataSize)
                    {
                        // An identical hash is taken as identical content, so no write happens.
                        if (MiscUtils.ByteArraysEquals(cont.Header.Hash, h))
                        {
                            return;
                        }

                        cont.Header.Hash = h;
                        lock (fileStream)
                        {
                            _fileHeader.SetWriteFlag(fileStream);
                            fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);

                            fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                            fileStream.Write(b, 0, b.Length);
                            fileStream.Flush();
                            _fileHeader.ClearWriteFlag(fileStream);
                        }
                    }
                    else
                    {
                        // The copy keeps the old offset for tombstoning after cont.Header is
                        // pointed at the new end-of-file slot.
                        var oldHeader = new DBObjectHeader(cont.Header);

                        cont.Header.DataSize = b.Length;
                        cont.Header.Hash = h;
                        lock (fileStream)
                        {
                            // A length change appends a new copy; for example, a record growing
                            // from 40 to 60 bytes moves to the end of file and its old 40-byte
                            // slot becomes dead space.
                            cont.Header.FileOffset = (int)fileStream.Length;
                            _fileHeader.SetWriteFlag(fileStream);
                            fileStream.Seek(cont.Header.FileOffset, SeekOrigin.Begin);

                            fileStream.Write(cont.Header.Serialize(), 0, DBObjectHeader.Length);
                            fileStream.Write(b, 0, b.Length);

                            // The old slot is marked deleted only after the new copy is written; a
                            // stop in between leaves two live copies, which init resolves.
                            oldHeader.Deleted = true;
                            fileStream.Seek(oldHeader.FileOffset, SeekOrigin.Begin);
                            fileStream.Write(oldHeader.Serialize(), 0, DBObjectHeader.Length);
                            
                            fileStream.Flush();
                            _fileHeader.ClearWriteFlag(fileStream);
                        }
                        oldHeader = null;
                    }
                }
            }
        };
        _readAction = (cont) =>
        {
            if (cont.Header.FileOffset == -1)
            {
                return null;
            }

            // Data starts right after the fixed-length record header.
            int offset = cont.Header.FileOffset + DBObjectHeader.Length;
            var data = new byte[cont.Header.DataSize];
            lock (fileStream)
            {
                fileStream.Seek(offset, SeekOrigin.Begin);
                fileStream.Read(data, 0, cont.Header.DataSize);
            }

            var h = hashProvider.HashData(data.AsBuffer()).ToArray();

            // A mismatch means the bytes on disk differ from what was written, so loading throws
            // instead of deserializing them.
            if (!MiscUtils.ByteArraysEquals(h, cont.Header.Hash))
            {
                throw new Exception("Db is corrupted");
            }

            return this.Deserialize(data);
        };
        this.init();
    }

    /// <summary>
    /// The write lock keeps every dictionary read or write out while the stream is closed and the
    /// dictionary cleared.
    /// </summary>
    public override void Dispose()
    {
        try
        {

            tableLock.EnterWriteLock();
            if (disposed) return;

            if (fileStream != null)
            {
                fileStream.Dispose();
                fileStream = null;
            }
            _file = null;
            table.Clear();
            GC.Collect();
        }
        finally {
            tableLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Checks the flags captured at the last init; the flag stays set when a write passed
    /// SetWriteFlag but never reached ClearWriteFlag.
    /// </summary>
    public override void CheckHeader()
    {
        if ((_fileHeader.Flags & DBFileHeader.WRITE_FLAG) == DBFileHeader.WRITE_FLAG)
        {
            throw new Exception("Incomplete write in DB");
        }
    }

    /// <summary>
    /// Rebuilds the dictionary from the file: it reopens the stream, reads or creates the file
    /// header, then walks the records from DBFileHeader.Length to the end of file.
    /// </summary>
    void init()
    {
        try {
            tableLock.EnterWriteLock();
            table.Clear();

            if (fileStream != null)
            {
                fileStream.Dispose();
            }
            _fileHeader = new DBFileHeader();
            fileStream = _file.OpenAsync(FileAccessMode.ReadWrite).AsTask().GetAwaiter().GetResult().AsStream();

            // A file shorter than a header, such as one just truncated by Purge, is treated as new
            // and gets a fresh header.
            if (fileStream.Length < DBFileHeader.Length)
            {
                _fileHeader.Write(fileStream);
            }
            else
            {
                _fileHeader.Deserialize(fileStream);

            }

            // The record walk starts only when the file holds more than a file header plus one
            // record header.
            if (fileStream.Length > DBObjectHeader.Length + DBFileHeader.Length)
            {

                fileStream.Seek(DBFileHeader.Length, SeekOrigin.Begin);

                DBObjectContainer cont = null;

                do
                {
                    cont = new DBObjectContainer(this._writeAction, this._readAction);
                    // The header is read at the current position, which the previous pass set to
                    // the end of the prior record.
                    cont.Header.Deserialize(fileStream, fileStream.Position);

                    if (cont.Header.Deleted == false)
                    {
                        // The object is loaded so that its primary key and index values can be
                        // taken.
                        cont.LoadObject();

                        foreach (var index in this.indexes)
                        {
                            cont.Indexes.Add(index, ((T)cont.Object).GetIndex(index));

                        }
                        // Two live records with one key are left by a stop between appending a
                        // rewritten record and marking the old one deleted; the later one, the
                        // rewrite, is kept, and the write flag left set tells CheckHeader.
                        table[((T)cont.Object).GetPrimaryKey()] = cont;
                        // The deserialized object is dropped once the key and index values are
                        // taken.
                        cont.Object = null;
                    }

                    // The next record starts at FileOffset + DBObjectHeader.Length + DataSize. For
                    // example, a record at offset F with DataSize 40 ends at F +
                    // DBObjectHeader.Length + 40, and the loop stops when that sum equals the file
                    // length.
                    fileStream.Seek(cont.Header.FileOffset + DBObjectHeader.Length + cont.Header.DataSize, SeekOrigin.Begin);
                } while (cont.Header.FileOffset + DBObjectHeader.Length + cont.Header.DataSize != fileStream.Length);
            }
        }finally {
            tableLock.ExitWriteLock();
        }
    }

    public override void Flush()
    {
        if (disposed)
            init();

        // The lock keeps this flush from landing between another thread's seek and write.
        lock (fileStream)
        {
            fileStream.Flush();
        }
    }

    public override TableInfo GetInfo()
    {
        if (disposed)
            init();

        // Both sizes are the raw file length, dead records included.
        TableInfo t = new TableInfo() { DataSize = this.fileStream.Length, EffectiveDataSize = this.fileStream.Length };
        return t;
    }

    /// <summary>
    /// Each item is a serialize-deserialize copy, so callers can change the results without
    /// touching the stored objects; the order is the dictionary's enumeration order.
    /// </summary>
    public List<T> LoadAll()
    {
        if (disposed)
            init();

        List<T> items = new List<T>();
        this.tableLock.EnterReadLock();
        try
        {
            foreach (var i in table)
            {
                items.Add(DeepCopy((T)i.Value.Object));
            }
        }
        finally {
            this.tableLock.ExitReadLock();
        }
        
        return items;
    }

    public override System.IO.Stream FileStream()
    {
        // Hands out the shared stream itself, without taking either lock.
        return this.fileStream;
    }

    /// <summary>
    /// Rewrites the file with only live records, then reruns init so every container picks up its
    /// new offset.
    /// </summary>
    public override void Compact()
    {
        if (disposed)
            init();

        // Other reads and writes wait until init has taken the new offsets, so none of them goes
        // through an old one.
        tableLock.EnterWriteLock();
        try
        {
            if (fileStream.Length > DBObjectHeader.Length + DBFileHeader.Length)
            {
                lock (fileStream)
                {
                    fileStream.Seek(DBFileHeader.Length, SeekOrigin.Begin);
                    DBObjectHeader header = null;
                    // A buffer the size of the whole file is an upper bound on the live bytes;
                    // offset counts the bytes actually copied.
                    var newStreamData = new byte[fileStream.Length];
                    int offset = 0;
                    do
                    {
                        header = new DBObjectHeader();
                        var b = new byte[DBObjectHeader.Length];
                        // Header bytes are kept raw so a live record can be copied unchanged.
                        fileStream.Read(b, 0, DBObjectHeader.Length);

                        header.Deserialize(b, fileStream.Position - DBObjectHeader.Length);

                        // Deleted records are skipped entirely; for example, live A, deleted B and
                        // live C end up as A followed by C in the buffer.
                        if (header.Deleted == false)
                        {
                            System.Buffer.BlockCopy(b, 0, newStreamData, offset, b.Length);
                            offset += b.Length;
                            var o = new byte[header.DataSize];
                            fileStream.Read(o, 0, header.DataSize);
                            System.Buffer.BlockCopy(o, 0, newStreamData, offset, o.Length);
                            offset += o.Length;
                        }
                        fileStream.Seek(header.FileOffset + DBObjectHeader.Length + header.DataSize, SeekOrigin.Begin);
                    } while (header.FileOffset + DBObjectHeader.Length + header.DataSize != fileStream.Length);

                    // The file is emptied, and the copied records are written back from
                    // DBFileHeader.Length onward, bracketed by the write flag.
                    fileStream.SetLength(0);
                    fileStream.Flush();
                    _fileHeader.SetWriteFlag(fileStream);
                    fileStream.Seek(DBFileHeader.Length, SeekOrigin.Begin);
                    fileStream.Write(newStreamData, 0, offset);
                    fileStream.Flush();
                    _fileHeader.ClearWriteFlag(fileStream);
                }
                init();
            }
        }
        finally
        {
            tableLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// Empties the file; init then sees a file shorter than a header, writes a new header and
    /// leaves the dictionary empty.
    /// </summary>
    public override void Purge()
    {
        if (disposed)
            init();

        lock (fileStream)
        {
            fileStream.SetLength(0);
            fileStream.Flush();
        }
        init();
    }

    /// <summary>
    /// Counts the keys in the dictionary only, with no file access.
    /// </summary>
    public override int Count()
    {
        if (disposed)
            init();

        tableLock.EnterReadLock();
        int c = 0;
        try
        {
            c = table.Count;
        }
        finally
        {
            tableLock.ExitReadLock();
        }
        return c;
    }

    public override Task DeleteByKeyAsync<K>(K key)
    {
        // Runs DeleteByKey on the thread pool, where the write lock is taken.
        return Task.Run(() => this.DeleteByKey(key));
    }

    public override void DeleteByKey(object key)
    {
        if (disposed)
            init();

        tableLock.EnterWriteLock();
        try
        {
            // An absent key is ignored.
            if (table.ContainsKey(key))
            {
                DBObjectContainer cont = table[key];
                // The entry leaves the dictionary before the tombstone is written, so it stays
                // removed even if the write throws.
                table.Remove(key);
                cont.Header.Deleted = true;
                cont.SaveObject();
            }
        }
        finally
        {
            tableLock.ExitWriteLock();
        }
    }

    public override void DeleteByKey<K>(K key)
    {
        // Boxes the key for the object-keyed dictionary; a boxed int 5 does not equal a stored
        // boxed long 5, so the key type must match the stored one.
        this.DeleteByKey((object)key);
    }

    public IndexQuery<T, I1> IndexQueryByKey<I1>(string indexName, I1 val)
    {
        if (disposed)
            init();

        // A shortcut for IndexQuery(indexName).Key(val); the query shares tableLock, so execute
        // scans the dictionary under the read lock.
        return (new IndexQuery<T, I1>(this, indexName, tableLock)).Key(val);
    }

    public IndexQuery<T, I1> IndexQuery<I1>(string indexName)
    {
        if (disposed)
            init();

        return new IndexQuery<T, I1>(this, indexName, tableLock);
    }

    public TwoKeyIndexQuery<T, I1, I2> IndexQuery<I1, I2>(string indexName)
    {
        if (disposed)
            init();

        return new TwoKeyIndexQuery<T, I1, I2>(this, indexName, tableLock);
    }

    /// <summary>
    /// Returns a deep copy of the stored object, or default(T) when the key is absent.
    /// </summary>
    public T LoadByKey(object key)
    {
        if (disposed)
            init();

        tableLock.EnterReadLock();
        try
        {
            if (table.ContainsKey(key))
            {
                return DeepCopy((T)table[key].Object);
            }
            return default(T);
        }
        finally
        {
            tableLock.ExitReadLock();
        }
    }

    /// <summary>
    /// Hides a base member of the same name and forwards with the key boxed.
    /// </summary>
    public new T LoadByKey<K>(K key)
    {
        return this.LoadByKey((object)key);
    }

    public Task<T> LoadByKeyAsync<K>(K key)
    {
        return Task.Run(() => this.LoadByKey(key));
    }

    T Deserialize(byte[] buffer)
    {
        using (var ms = new System.IO.MemoryStream(buffer))
        {
            return (T)(new DataContractSerializer(typeof(T))).ReadObject(ms);
        }
    }

    byte[] Serialize(T obj)
    {
        
        using (var ms = new System.IO.MemoryStream())
        {
            (new DataContractSerializer(typeof(T))).WriteObject(ms, obj);
            ms.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Round-trips through DataContractSerializer, so the copy holds only serialized members.
    /// </summary>
    T DeepCopy(T source)
    {
        return this.Deserialize(this.Serialize(source));
    }

    /// <summary>
    /// Inserts or updates by primary key; the stored object is a deep copy, so later changes to obj
    /// need another Save.
    /// </summary>
    public void Save(T obj)
    {
        if (disposed)
            init();

        tableLock.EnterWriteLock();
        try
        {
            var primaryKey = obj.GetPrimaryKey();

            if (table.ContainsKey(primaryKey))
            {
                var cont = table[primaryKey];
                var serObj = this.Serialize(obj);
                var ha = hashProvider.HashData(serObj.AsBuffer()).ToArray();
                // Content with the same MD5 as the stored header skips both the index rebuild and
                // the file write.
                if (!MiscUtils.ByteArraysEquals(ha, cont.Header.Hash))
                {
                    cont.Object = this.DeepCopy(obj);
                    // Index values are recomputed from the new copy, since changed fields can move
                    // the record in index order.
                    cont.Indexes.Clear();
                    foreach (var index in this.indexes)
                    {
                        cont.Indexes.Add(index, ((T)cont.Object).GetIndex(index));
                    }

                    cont.SaveObject();
                    
                }



            }
            else
            {
                var cont = new DBObjectContainer(this._writeAction, this._readAction);
                cont.Object = this.DeepCopy(obj);
                foreach (var index in this.indexes)
                {
                    cont.Indexes.Add(index, ((T)cont.Object).GetIndex(index));
                }

                // The entry is added before SaveObject, whose append fills in the header's offset,
                // size and hash.
                table.Add(primaryKey, cont);
                cont.SaveObject();
            }
        }
        finally
        {
            tableLock.ExitWriteLock();
        }
    }

    public Task SaveAsync(T obj)
    {
        return Task.Run(() => this.Save(obj));
    }

    public Task<List<T>> LoadAllAsync()
    {
        return Task.Run(() => this.LoadAll());
    }

}

/// <summary>
/// GetInfo fills this with the file length in both properties.
/// </summary>
internal class TableInfo
{
    public long DataSize { get; set; }
    public long EffectiveDataSize { get; set; }
}

/// <summary>
/// Compares a two-part value against an index, using the same filter list as the one-key query; its
/// methods hide the one-key versions so chained calls keep this type, though Take returns the base
/// type.
/// </summary>
internal class TwoKeyIndexQuery<T, I1, I2> : IndexQuery<T, I1> where T : DBEntity
{
    TypedDbTable<T> _table;
    string index;
    public TwoKeyIndexQuery(TypedDbTable<T> table, string indexName, System.Threading.ReaderWriterLockSlim tableLock)
        : base(table, indexName, tableLock)
    {
        this._table = table;
        this.index = indexName;
    }

    public new TwoKeyIndexQuery<T, I1, I2> Key(I1 val1, I2 val2)
    {
        // Both parts go through ToPrimitiveType, as the one-key Key does, before the pair reaches
        // Compare.
        object[] val = new object[] { MiscUtils.ToPrimitiveType(val1), MiscUtils.ToPrimitiveType(val2) };
        this.addToQuery(v => (v.Value).Compare(index, val, CompareResult.Equal));
        return this;
    }

    public new TwoKeyIndexQuery<T, I1, I2> GreaterThan(I1 val1, I2 val2, bool orEqual = false)
    {
        object[] val = new object[] { MiscUtils.ToPrimitiveType(val1), MiscUtils.ToPrimitiveType(val2) };
        var op = orEqual ? CompareResult.GreaterEq : CompareResult.Greater;
        this.addToQuery(v => (v.Value).Compare(index, val, op));
        return this;
    }

    public new TwoKeyIndexQuery<T, I1, I2> LessThan(I1 val1, I2 val2, bool orEqual = false)
    {
        object[] val = new object[] { MiscUtils.ToPrimitiveType(val1), MiscUtils.ToPrimitiveType(val2) };
        var op = orEqual ? CompareResult.LessEq : CompareResult.Less;
        this.addToQuery(v => (v.Value).Compare(index, val, op));
        return this;
    }


}


/// <summary>
/// Evaluated lazily: filters are collected first, and the dictionary is scanned only when a result
/// method calls execute; the matching keys are cached until another filter is added.
/// </summary>
internal class IndexQuery<T, I1> where T : DBEntity
{
    TypedDbTable<T> _table;
    string index;
    List<object> matchingKeys = null;
    bool updateQuery = true;
    public int take = -1;
    IndexComparer comparer = null;
    /// <summary>
    /// This first filter is always present and excludes tombstoned headers.
    /// </summary>
    List<Func<KeyValuePair<Object, DBObjectContainer>, bool>> queryList = new List<Func<KeyValuePair<Object, DBObjectContainer>, bool>> { 
        t => !t.Value.Header.Deleted
    };
    System.Threading.ReaderWriterLockSlim tableLock;

    public void addToQuery(Func<KeyValuePair<Object, DBObjectContainer>, bool> expr)
    {
        queryList.Add(expr);
        updateQuery = true;
    }

    /// <summary>
    /// Tests each dictionary entry against each filter, stopping at the first false, then sorts the
    /// matches with IndexComparer on the index name and keeps only their keys.
    /// </summary>
    public void execute()
    {
        if (updateQuery == false) return;
        tableLock.EnterReadLock();
        try
        {
    

            var entries = new List<KeyValuePair<object, DBObjectContainer>>();

            foreach (var t in this._table.table)
            {
                bool found = true;
                foreach (var expr in queryList)
                {
                    if (expr(t) == false)
                    {
                        found = false;
                        break;
                    }
                }
                if (found)
                {
                    entries.Add(t);
                }
            }
           
             
            // A take of -1 means no limit; for example, Take(3) over 10 matches keeps the first 3
            // in index order.
            if(take>-1)
            {

            matchingKeys = entries.OrderBy(v => v, comparer).Take(take).Select(v => v.Key).ToList();
        }else {
            matchingKeys = entries.OrderBy(v => v, comparer).Select(v => v.Key).ToList();

        }
        }
        finally {
            tableLock.ExitReadLock();
        }
        this.updateQuery = false;
    }

    public IndexQuery(TypedDbTable<T> table, string indexName, System.Threading.ReaderWriterLockSlim tableLock)
    {
        this._table = table;
        this.index = indexName;
        this.comparer = new IndexComparer(indexName);
        this.tableLock = tableLock;
    }

    public IndexQuery<T, I1> Key(I1 val)
    {
        object[] val2 = new object[] { MiscUtils.ToPrimitiveType(val) };
        this.addToQuery(v => (v.Value).Compare(index, val2, CompareResult.Equal));
        return this;
    }

    public int Count()
    {
        execute();
        return matchingKeys.Count;
    }

    public Task<int> CountAsync()
    {
        return Task.Run(() => this.Count());
    }

    /// <summary>
    /// Casts each stored key to K, so K must be the boxed key's own type or the cast throws.
    /// </summary>
    public List<K> ToIdList<K>()
    {

        execute();

        return matchingKeys.Select(v => (K)v).ToList();
    }

    /// <summary>
    /// After execute, this trims the cached keys directly; before it, it only records the limit for
    /// execute to apply.
    /// </summary>
    public IndexQuery<T, I1> Take(int count)
    {
        this.take = count;

        if (updateQuery == false)
        {
            this.matchingKeys = this.matchingKeys.Take(take).ToList<object>();
        }
        else 
            this.updateQuery = true;

        return this;
    }

    public IndexQuery<T, I1> GreaterThan(I1 val, bool orEqual = false)
    {
        object[] val2 = new object[] { MiscUtils.ToPrimitiveType(val) };
        var op = orEqual ? CompareResult.GreaterEq : CompareResult.Greater;
        this.addToQuery(v => (v.Value).Compare(index, val2, op));
        return this;
    }

    public IndexQuery<T, I1> LessThan(I1 val, bool orEqual = false)
    {
        object[] val2 = new object[] { MiscUtils.ToPrimitiveType(val) };
        var op = orEqual ? CompareResult.LessEq : CompareResult.Less;
        this.addToQuery(v => (v.Value).Compare(index, val2, op));
        return this;
    }

    public List<T> ToList()
    {

        execute();

        // Each key is loaded by a separate LoadByKey outside execute's lock, so a key deleted in
        // between yields default(T) in the list.
        return matchingKeys.Select(v => this._table.LoadByKey(v)).ToList();


    }

    public Task<List<T>> ToListAsync()
    {
        return Task.Run(() => this.ToList());
    }


}




/// <summary>
/// Collects index names through a fluent interface; WithIndex records only the name in Indexes, in
/// call order.
/// </summary>
internal class TypedTypeMap<T> : TypeMap
{
    public List<String> Indexes { get; } = new List<string>();

    public TypedTypeMap<T> Automap<K>(Expression<Func<T, K>> keyBuilder)
    {
        return this;
    }

    public TypedTypeMap<T> WithIndex<I1>(String name, Expression<Func<T, I1>> keyBuilder1)
    {
        Indexes.Add(name);
        return this;
    }

    public TypedTypeMap<T> WithIndex<I1, I2>(String name, Expression<Func<T, I1>> keyBuilder1, Expression<Func<T, I2>> keyBuilder2)
    {
        Indexes.Add(name);
        return this;
    }
}
}
