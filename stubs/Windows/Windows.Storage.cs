// Stand-in for Windows.Storage (application data: local folder and local settings) of the Windows Runtime.
// Each package keeps one folder under .NET's LocalApplicationData; the settings persist in a JSON file there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Windows.ApplicationModel;
using Windows.Foundation.Collections;

namespace Windows.Storage
{
    public enum ApplicationDataCreateDisposition { Always = 0, Existing = 1 }

    public enum ApplicationDataLocality { Local = 0, Roaming = 1, Temporary = 2, LocalCache = 3 }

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
            LocalSettings = new ApplicationDataContainer(this, "", null);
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

        internal ApplicationDataContainer(ApplicationData owner, string name, ApplicationDataContainer parent)
        {
            this.owner = owner;
            Name = name;
            Values = new ApplicationDataContainerSettings(owner);
        }

        public string Name { get; }

        public ApplicationDataLocality Locality => ApplicationDataLocality.Local;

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
                containers[name] = container = new ApplicationDataContainer(owner, name, this);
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
                var container = new ApplicationDataContainer(owner, pair.Key, this);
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

    public sealed partial class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }

        public string Name => global::System.IO.Path.GetFileName(Path);
    }
}
