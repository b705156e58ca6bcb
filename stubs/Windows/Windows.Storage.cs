// Stand-in for Windows.Storage (application data: local folder and local settings; files, folders and their
// properties) of the Windows Runtime. Each package keeps one folder under .NET's LocalApplicationData; the settings
// persist in a JSON file there; a StorageFolder or StorageFile is a real path, handled by System.IO.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum ApplicationDataCreateDisposition { Always = 0, Existing = 1 }

    public sealed partial class ApplicationData
    {
        private static readonly Lazy<ApplicationData> current = new Lazy<ApplicationData>(() => new ApplicationData());

        private readonly string settingsFile;
        internal readonly object Sync = new object();

        private ApplicationData()
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "Packages", Package.Current.Id.Name);
            Directory.CreateDirectory(Path.Combine(root, "LocalState"));
            LocalFolder = new StorageFolder(Path.Combine(root, "LocalState"));
            settingsFile = Path.Combine(root, "settings.json");
            LocalSettings = new ApplicationDataContainer(this);
            if (File.Exists(settingsFile))
            {
                LocalSettings.Load(JsonNode.Parse(File.ReadAllText(settingsFile)).AsObject());
            }
        }

        public static ApplicationData Current => current.Value;

        public StorageFolder LocalFolder { get; }

        public ApplicationDataContainer LocalSettings { get; }

        internal void Save()
        {
            lock (Sync)
            {
                File.WriteAllText(settingsFile + ".tmp", LocalSettings.ToJson().ToJsonString());
                File.Move(settingsFile + ".tmp", settingsFile, true);
            }
        }
    }

    public sealed partial class ApplicationDataContainer : IDisposable
    {
        private readonly ApplicationData owner;
        private readonly Dictionary<string, ApplicationDataContainer> containers = new Dictionary<string, ApplicationDataContainer>();

        internal ApplicationDataContainer(ApplicationData owner)
        {
            this.owner = owner;
            Values = new ApplicationDataContainerSettings(owner);
        }

        public IPropertySet Values { get; }

        public IReadOnlyDictionary<string, ApplicationDataContainer> Containers
        {
            get { lock (owner.Sync) return new Dictionary<string, ApplicationDataContainer>(containers); }
        }

        public ApplicationDataContainer CreateContainer(string name, ApplicationDataCreateDisposition disposition)
        {
            ApplicationDataContainer container;
            lock (owner.Sync)
            {
                if (containers.TryGetValue(name, out container)) return container;
                if (disposition == ApplicationDataCreateDisposition.Existing) return null;
                containers[name] = container = new ApplicationDataContainer(owner);
            }
            owner.Save();
            return container;
        }

        public void DeleteContainer(string name)
        {
            lock (owner.Sync) containers.Remove(name);
            owner.Save();
        }

        public void Dispose() { }

        internal JsonObject ToJson()
        {
            var json = new JsonObject { ["values"] = SettingValues.ToJson(Values) };
            var children = new JsonObject();
            foreach (var pair in containers) children[pair.Key] = pair.Value.ToJson();
            json["containers"] = children;
            return json;
        }

        internal void Load(JsonObject json)
        {
            foreach (var pair in json["values"].AsObject()) ((ApplicationDataContainerSettings)Values).LoadValue(pair.Key, SettingValues.FromJson(pair.Value));
            foreach (var pair in json["containers"].AsObject())
            {
                var container = new ApplicationDataContainer(owner);
                container.Load(pair.Value.AsObject());
                containers[pair.Key] = container;
            }
        }
    }

    /// <summary>A dictionary of setting values; the settings of a container save themselves on each change.</summary>
    public partial class SettingsDictionary : IPropertySet
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly ApplicationData owner;

        internal SettingsDictionary(ApplicationData owner) { this.owner = owner; }

        private object Sync => owner?.Sync ?? values;

        public object this[string key]
        {
            get { lock (Sync) return values.TryGetValue(key, out var value) ? value : null; }
            set
            {
                lock (Sync)
                {
                    // No size or key length is checked here. The Windows Runtime refuses a setting
                    // larger than 8 KB (64 KB for a composite value) and a key longer than 255
                    // characters.
                    if (value == null) values.Remove(key); else values[key] = SettingValues.Check(value);
                }
                owner?.Save();
            }
        }

        public ICollection<string> Keys { get { lock (Sync) return values.Keys.ToList(); } }

        public ICollection<object> Values { get { lock (Sync) return values.Values.ToList(); } }

        public int Count { get { lock (Sync) return values.Count; } }

        public bool IsReadOnly => false;

        public void Add(string key, object value)
        {
            lock (Sync) values.Add(key, SettingValues.Check(value));
            owner?.Save();
        }

        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);

        public void Clear()
        {
            lock (Sync) values.Clear();
            owner?.Save();
        }

        public bool Contains(KeyValuePair<string, object> item) { lock (Sync) return ((ICollection<KeyValuePair<string, object>>)values).Contains(item); }

        public bool ContainsKey(string key) { lock (Sync) return values.ContainsKey(key); }

        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) { lock (Sync) ((ICollection<KeyValuePair<string, object>>)values).CopyTo(array, arrayIndex); }

        public bool Remove(string key)
        {
            bool removed;
            lock (Sync) removed = values.Remove(key);
            if (removed) owner?.Save();
            return removed;
        }

        public bool Remove(KeyValuePair<string, object> item) => Contains(item) && Remove(item.Key);

        public bool TryGetValue(string key, out object value) { lock (Sync) return values.TryGetValue(key, out value); }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { lock (Sync) return values.ToList().GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        internal void LoadValue(string key, object value) => values[key] = value;
    }

    public sealed partial class ApplicationDataContainerSettings : SettingsDictionary
    {
        internal ApplicationDataContainerSettings(ApplicationData owner) : base(owner) { }
    }

    public sealed partial class ApplicationDataCompositeValue : SettingsDictionary
    {
        public ApplicationDataCompositeValue() : base(null) { }
    }

    /// <summary>The value types a setting may hold, and their form in the settings file.</summary>
    internal static class SettingValues
    {
        private static readonly Dictionary<string, Func<JsonNode, object>> readers = new Dictionary<string, Func<JsonNode, object>>
        {
            ["Boolean"] = n => n.GetValue<bool>(),
            ["Byte"] = n => n.GetValue<byte>(),
            ["Int16"] = n => n.GetValue<short>(),
            ["UInt16"] = n => n.GetValue<ushort>(),
            ["Int32"] = n => n.GetValue<int>(),
            ["UInt32"] = n => n.GetValue<uint>(),
            ["Int64"] = n => n.GetValue<long>(),
            ["UInt64"] = n => n.GetValue<ulong>(),
            ["Single"] = n => n.GetValue<float>(),
            ["Double"] = n => n.GetValue<double>(),
            ["Char"] = n => n.GetValue<string>()[0],
            ["String"] = n => n.GetValue<string>(),
            ["Guid"] = n => Guid.Parse(n.GetValue<string>()),
            ["DateTimeOffset"] = n => DateTimeOffset.Parse(n.GetValue<string>(), global::System.Globalization.CultureInfo.InvariantCulture),
            ["TimeSpan"] = n => TimeSpan.FromTicks(n.GetValue<long>()),
        };

        internal static object Check(object value)
        {
            var type = value.GetType();
            var element = type.IsArray ? type.GetElementType() : type;
            // Only the System types named in readers, arrays of them, and composite values pass.
            // Point, Size and Rect, which the Windows Runtime accepts as setting values, are
            // refused here.
            if (value is ApplicationDataCompositeValue || readers.ContainsKey(element.Name) && element.Namespace == "System") return value;
            throw new ArgumentException($"Data of this type is not supported: {type}");
        }

        internal static JsonObject ToJson(IEnumerable<KeyValuePair<string, object>> values)
        {
            var json = new JsonObject();
            foreach (var pair in values) json[pair.Key] = ToJson(pair.Value);
            return json;
        }

        private static JsonNode ToJson(object value)
        {
            if (value is ApplicationDataCompositeValue composite)
            {
                return new JsonObject { ["type"] = "Composite", ["value"] = ToJson(composite) };
            }
            if (value is Array array)
            {
                return new JsonObject { ["type"] = array.GetType().GetElementType().Name + "[]", ["value"] = new JsonArray(array.Cast<object>().Select(Scalar).ToArray()) };
            }
            return new JsonObject { ["type"] = value.GetType().Name, ["value"] = Scalar(value) };
        }

        private static JsonNode Scalar(object value) => value switch
        {
            Guid or char => JsonValue.Create(value.ToString()),
            DateTimeOffset date => JsonValue.Create(date.ToString("O")),
            TimeSpan span => JsonValue.Create(span.Ticks),
            _ => global::System.Text.Json.JsonSerializer.SerializeToNode(value, value.GetType()),
        };

        internal static object FromJson(JsonNode json)
        {
            var type = json["type"].GetValue<string>();
            var value = json["value"];
            if (type == "Composite")
            {
                var composite = new ApplicationDataCompositeValue();
                foreach (var pair in value.AsObject()) composite.LoadValue(pair.Key, FromJson(pair.Value));
                return composite;
            }
            if (type.EndsWith("[]"))
            {
                var read = readers[type[..^2]];
                var items = value.AsArray().Select(read).ToArray();
                var array = Array.CreateInstance(Type.GetType("System." + type[..^2]), items.Length);
                Array.Copy(items, array, items.Length);
                return array;
            }
            return readers[type](value);
        }
    }

    public enum CreationCollisionOption { GenerateUniqueName = 0, ReplaceExisting = 1, FailIfExists = 2, OpenIfExists = 3 }

    public enum FileAccessMode { Read = 0, ReadWrite = 1 }

    public partial interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        IAsyncAction DeleteAsync();
    }

    public partial interface IStorageFile : IStorageItem
    {
        string FileType { get; }
        string ContentType { get; }
        IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode);
        IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    /// <summary>A folder: a real directory.</summary>
    public sealed partial class StorageFolder : IStorageItem
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }

        public string Name => global::System.IO.Path.GetFileName(Path);

        public IAsyncOperation<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options) => Run(() =>
        {
            var path = StorageItems.Create(this, desiredName, options, Directory.Exists);
            if (options == CreationCollisionOption.ReplaceExisting && Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return new StorageFolder(path);
        });

        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => Run(() =>
        {
            var path = StorageItems.Create(this, desiredName, options, File.Exists);
            new FileStream(path, options == CreationCollisionOption.ReplaceExisting ? FileMode.Create : FileMode.OpenOrCreate).Dispose();
            return new StorageFile(path);
        });

        public IAsyncOperation<StorageFolder> GetFolderAsync(string name) => Run(() =>
            Directory.Exists(StorageItems.Combine(this, name)) ? new StorageFolder(StorageItems.Combine(this, name)) : throw StorageItems.NotFound(name));

        public IAsyncOperation<IStorageItem> GetItemAsync(string name) => Run(() => StorageItems.Item(StorageItems.Combine(this, name)) ?? throw StorageItems.NotFound(name));

        public IAsyncOperation<IReadOnlyList<IStorageItem>> GetItemsAsync() => Run(() =>
            (IReadOnlyList<IStorageItem>)Directory.GetFileSystemEntries(Path).Select(StorageItems.Item).Where(item => item != null).ToList());

        public IAsyncAction DeleteAsync() => Task.Run(() => Directory.Delete(Path, true)).AsAsyncAction();

        private static IAsyncOperation<T> Run<T>(Func<T> work) => Task.Run(work).AsAsyncOperation();
    }

    /// <summary>A file: a real file.</summary>
    public sealed partial class StorageFile : IStorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }

        public string Name => global::System.IO.Path.GetFileName(Path);

        public string FileType => global::System.IO.Path.GetExtension(Path);

        public string ContentType => StorageItems.ContentType(FileType);

        /// <summary>
        /// Opens a file of the application by its URI: ms-appx:/// is the running program's base directory,
        /// ms-appdata:///local/ the local folder of ApplicationData.
        /// </summary>
        public static IAsyncOperation<StorageFile> GetFileFromApplicationUriAsync(Uri uri) => Task.Run(() =>
        {
            var path = Uri.UnescapeDataString(uri.AbsolutePath).Replace('\\', '/').TrimStart('/');
            string root;
            if (uri.Scheme.Equals("ms-appx", StringComparison.OrdinalIgnoreCase)) root = AppContext.BaseDirectory;
            else if (uri.Scheme.Equals("ms-appdata", StringComparison.OrdinalIgnoreCase) && path.StartsWith("local/"))
            {
                root = ApplicationData.Current.LocalFolder.Path;
                path = path.Substring("local/".Length);
            }
            else throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            var full = global::System.IO.Path.Combine(root, path);
            return File.Exists(full) ? new StorageFile(full) : throw StorageItems.NotFound(uri.ToString());
        }).AsAsyncOperation();

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode) =>
            Task.Run(() => (IRandomAccessStream)Open(accessMode == FileAccessMode.ReadWrite ? FileAccess.ReadWrite : FileAccess.Read)).AsAsyncOperation();

        public IAsyncOperation<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.Run(() => (IRandomAccessStreamWithContentType)Open(FileAccess.Read)).AsAsyncOperation();

        internal StreamView Open(FileAccess access) =>
            new StreamView(new FileStream(Path, FileMode.Open, access, FileShare.ReadWrite | FileShare.Delete), ContentType);

        public IAsyncAction DeleteAsync() => Task.Run(() =>
        {
            if (!File.Exists(Path)) throw StorageItems.NotFound(Name);
            File.Delete(Path);
        }).AsAsyncAction();

        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => Task.Run(() =>
        {
            var info = new FileInfo(Path);
            return info.Exists ? new BasicProperties((ulong)info.Length, info.LastWriteTimeUtc) : throw StorageItems.NotFound(Name);
        }).AsAsyncOperation();
    }

    /// <summary>Paths, names and errors shared by files and folders.</summary>
    internal static partial class StorageItems
    {
        /// <summary>The path of a name (or relative path) in a folder; an empty name is refused, as Windows does.</summary>
        internal static string Combine(StorageFolder folder, string name) => string.IsNullOrEmpty(name)
            ? throw new ArgumentException("Value does not fall within the expected range.", nameof(name)) { HResult = unchecked((int)0x80070057) }
            : global::System.IO.Path.Combine(folder.Path, name.Replace('\\', '/'));

        internal static IStorageItem Item(string path) =>
            Directory.Exists(path) ? new StorageFolder(path) : File.Exists(path) ? new StorageFile(path) : (IStorageItem)null;

        internal static Exception NotFound(string name) =>
            new FileNotFoundException("The system cannot find the file specified.", name) { HResult = unchecked((int)0x80070002) };

        /// <summary>The path to create an item at, following the collision option (a unique name is "name (2).ext").</summary>
        internal static string Create(StorageFolder folder, string desiredName, CreationCollisionOption options, Func<string, bool> exists)
        {
            var path = Combine(folder, desiredName);
            if (!exists(path) && Item(path) == null) return path;
            switch (options)
            {
                case CreationCollisionOption.FailIfExists:
                    throw new IOException("Cannot create a file when that file already exists.") { HResult = unchecked((int)0x800700B7) };
                case CreationCollisionOption.GenerateUniqueName:
                    var name = global::System.IO.Path.GetFileNameWithoutExtension(path);
                    var extension = global::System.IO.Path.GetExtension(path);
                    for (var i = 2; ; i++)
                    {
                        var unique = global::System.IO.Path.Combine(folder.Path, $"{name} ({i}){extension}");
                        if (Item(unique) == null) return unique;
                    }
                default:
                    if (!exists(path)) throw new IOException("An item of another kind already has this name.") { HResult = unchecked((int)0x800700B7) };
                    return path;
            }
        }

        /// <summary>
        /// This stub uses a fixed table of extensions. The Windows Runtime takes a file's content
        /// type from the system's file type registrations, so an extension missing here may get a
        /// type there other than application/octet-stream.
        /// </summary>
        internal static string ContentType(string fileType) => fileType.ToLowerInvariant() switch
        {
            ".html" or ".htm" => "text/html",
            ".js" => "application/javascript",
            ".json" => "application/json",
            ".txt" => "text/plain",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".mp4" => "video/mp4",
            ".zip" => "application/x-zip-compressed",
            _ => "application/octet-stream",
        };
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed partial class BasicProperties
    {
        internal BasicProperties(ulong size, DateTime modifiedUtc)
        {
            Size = size;
            DateModified = new DateTimeOffset(modifiedUtc, TimeSpan.Zero);
        }

        public ulong Size { get; }

        public DateTimeOffset DateModified { get; }
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerLocationId { DocumentsLibrary = 0, ComputerFolder = 1, Desktop = 2, Downloads = 3, HomeGroup = 4, MusicLibrary = 5, PicturesLibrary = 6, VideosLibrary = 7, Objects3D = 8, Unspecified = 9 }
}

namespace System.IO
{
    using global::Windows.Storage;

    public static partial class WindowsRuntimeStorageExtensions
    {
        /// <summary>Opens the file for writing at its start, keeping its content.</summary>
        public static Task<Stream> OpenStreamForWriteAsync(this IStorageFile windowsRuntimeFile) =>
            Task.Run(() => (Stream)new FileStream(windowsRuntimeFile.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete));
    }
}
