/*
 * Reads a zip file from disk into a map of entry names to bytes, on a worker thread, and hands out
 * each entry as a new in-memory input stream. If Load was not awaited, getFileAsync loads the
 * archive on its first call, then turns the request path into an entry name. Folder entries are
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace DraleRel.utils
{
    /// <summary>A downloaded zip (end card or MRAID template) read whole into memory, served entry by entry.</summary>
    internal class InMemoryZipHelper
    {
        private readonly StorageFile file;
        private Dictionary<string, byte[]> entries;

        public InMemoryZipHelper(StorageFile file)
        {
            this.file = file;
        }

        public Task Load() => Task.Run(() =>
        {
            var read = new Dictionary<string, byte[]>(StringComparer.Ordinal);
            using (var zip = ZipFile.OpenRead(file.Path))
                foreach (var entry in zip.Entries)
                {
                    if (entry.FullName.EndsWith("/")) continue;
                    using (var stream = entry.Open())
                    using (var bytes = new MemoryStream())
                    {
                        stream.CopyTo(bytes);
                        read[entry.FullName] = bytes.ToArray();
                    }
                }
            // The map is assigned only after every entry is read. A failed read leaves entries
            // null, so the next getFileAsync tries Load again.
            entries = read;
        });

        /// <summary>The entry at the request's path ("/dir/a%20b.html" is "dir/a b.html").</summary>
        public async Task<IInputStream> getFileAsync(string path)
        {
            if (entries == null) await Load();
            var name = Uri.UnescapeDataString(path ?? "").TrimStart('/');
            // Names match case-sensitively through the ordinal map, so "Index.html" does not find
            // "index.html".
            if (!entries.TryGetValue(name, out byte[] bytes)) throw new FileNotFoundException(name);
            var stream = new InMemoryRandomAccessStream();
            var output = stream.AsStreamForWrite();
            output.Write(bytes, 0, bytes.Length);
            output.Flush();
            return stream.GetInputStreamAt(0);
        }
    }
}
