// Stand-in for Windows.Data.Json of the Windows Runtime: its own value tree, parsed and written by System.Text.Json.
// As in Windows, one object may sit under several keys, a null string is the empty string, a missing name or a
// value of another type throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.Foundation;

namespace Windows.Data.Json
{
    public enum JsonValueType { Null = 0, Boolean = 1, Number = 2, String = 3, Array = 4, Object = 5 }

    public partial interface IJsonValue
    {
        JsonValueType ValueType { get; }
        string Stringify();
        string GetString();
        double GetNumber();
        bool GetBoolean();
        JsonArray GetArray();
        JsonObject GetObject();
    }

    public sealed partial class JsonValue : IJsonValue, IStringable
    {
        private readonly object value;

        private JsonValue(JsonValueType type, object value) { ValueType = type; this.value = value; }

        public JsonValueType ValueType { get; }

        public static JsonValue CreateBooleanValue(bool input) => new JsonValue(JsonValueType.Boolean, input);

        public static JsonValue CreateNumberValue(double input) => new JsonValue(JsonValueType.Number, input);

        public static JsonValue CreateStringValue(string input) => new JsonValue(JsonValueType.String, input ?? "");

        public static JsonValue CreateNullValue() => new JsonValue(JsonValueType.Null, null);

        public static JsonValue Parse(string input) => Wrap(JsonText.Parse(input));

        internal static JsonValue Wrap(IJsonValue value) => value as JsonValue ?? new JsonValue(value.ValueType, value);

        public string Stringify() => JsonText.Stringify(this);

        public override string ToString() => Stringify();

        public string GetString() => (string)Get(JsonValueType.String);

        public double GetNumber() => (double)Get(JsonValueType.Number);

        public bool GetBoolean() => (bool)Get(JsonValueType.Boolean);

        public JsonArray GetArray() => (JsonArray)Get(JsonValueType.Array);

        public JsonObject GetObject() => (JsonObject)Get(JsonValueType.Object);

        private object Get(JsonValueType type) => ValueType == type ? value : throw JsonText.WrongType();
    }

    public sealed partial class JsonObject : IJsonValue, IDictionary<string, IJsonValue>, IStringable
    {
        private readonly Dictionary<string, IJsonValue> values = new Dictionary<string, IJsonValue>();

        public JsonObject() { }

        public static JsonObject Parse(string input) => JsonText.Parse(input) as JsonObject ?? throw JsonText.Invalid();

        public static bool TryParse(string input, out JsonObject result)
        {
            result = JsonText.TryParse(input, out var value) ? value as JsonObject : null;
            return result != null;
        }

        public JsonValueType ValueType => JsonValueType.Object;

        public string Stringify() => JsonText.Stringify(this);

        public override string ToString() => Stringify();

        public JsonObject GetObject() => this;

        public string GetString() => throw JsonText.WrongType();

        public double GetNumber() => throw JsonText.WrongType();

        public bool GetBoolean() => throw JsonText.WrongType();

        public JsonArray GetArray() => throw JsonText.WrongType();

        public JsonValue GetNamedValue(string name) => values.TryGetValue(name, out var value) ? JsonValue.Wrap(value) : throw JsonText.NotFound(name);

        public JsonObject GetNamedObject(string name) => GetNamedValue(name).GetObject();

        public JsonObject GetNamedObject(string name, JsonObject defaultValue) => values.TryGetValue(name, out var value) ? value.GetObject() : defaultValue;

        public JsonArray GetNamedArray(string name) => GetNamedValue(name).GetArray();

        public string GetNamedString(string name) => GetNamedValue(name).GetString();

        public IJsonValue this[string key]
        {
            get => values.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"The key '{key}' is not present.");
            set => values[key] = value ?? JsonValue.CreateNullValue();
        }

        public ICollection<string> Keys => values.Keys;

        public ICollection<IJsonValue> Values => values.Values;

        public int Count => values.Count;

        public bool IsReadOnly => false;

        public void Add(string key, IJsonValue value) => values.Add(key, value ?? JsonValue.CreateNullValue());

        public void Add(KeyValuePair<string, IJsonValue> item) => Add(item.Key, item.Value);

        public void Clear() => values.Clear();

        public bool Contains(KeyValuePair<string, IJsonValue> item) => ((ICollection<KeyValuePair<string, IJsonValue>>)values).Contains(item);

        public bool ContainsKey(string key) => values.ContainsKey(key);

        public void CopyTo(KeyValuePair<string, IJsonValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, IJsonValue>>)values).CopyTo(array, arrayIndex);

        public bool Remove(string key) => values.Remove(key);

        public bool Remove(KeyValuePair<string, IJsonValue> item) => ((ICollection<KeyValuePair<string, IJsonValue>>)values).Remove(item);

        public bool TryGetValue(string key, out IJsonValue value) => values.TryGetValue(key, out value);

        public IEnumerator<KeyValuePair<string, IJsonValue>> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed partial class JsonArray : IJsonValue, IList<IJsonValue>, IStringable
    {
        private readonly List<IJsonValue> items = new List<IJsonValue>();

        public JsonArray() { }

        public JsonValueType ValueType => JsonValueType.Array;

        public string Stringify() => JsonText.Stringify(this);

        public override string ToString() => Stringify();

        public JsonArray GetArray() => this;

        public string GetString() => throw JsonText.WrongType();

        public double GetNumber() => throw JsonText.WrongType();

        public bool GetBoolean() => throw JsonText.WrongType();

        public JsonObject GetObject() => throw JsonText.WrongType();

        public IJsonValue this[int index] { get => items[index]; set => items[index] = value ?? JsonValue.CreateNullValue(); }

        public int Count => items.Count;

        public bool IsReadOnly => false;

        public void Add(IJsonValue item) => items.Add(item ?? JsonValue.CreateNullValue());

        public void Clear() => items.Clear();

        public bool Contains(IJsonValue item) => items.Contains(item);

        public void CopyTo(IJsonValue[] array, int arrayIndex) => items.CopyTo(array, arrayIndex);

        public int IndexOf(IJsonValue item) => items.IndexOf(item);

        public void Insert(int index, IJsonValue item) => items.Insert(index, item ?? JsonValue.CreateNullValue());

        public bool Remove(IJsonValue item) => items.Remove(item);

        public void RemoveAt(int index) => items.RemoveAt(index);

        public IEnumerator<IJsonValue> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Reads JSON text into the value tree and writes it back, through System.Text.Json.</summary>
    internal static partial class JsonText
    {
        // Windows escapes only what JSON requires.
        private static readonly JsonWriterOptions writerOptions = new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        internal static Exception Invalid() => new COMException("Invalid JSON string.", unchecked((int)0x83750008));

        internal static Exception NotFound(string name) => new COMException($"JSON value not found: {name}", unchecked((int)0x83750009));

        internal static Exception WrongType() => new InvalidOperationException("JSON value is not of the expected type.");

        internal static IJsonValue Parse(string input)
        {
            try
            {
                using var document = JsonDocument.Parse(input ?? "");
                return Read(document.RootElement);
            }
            catch (JsonException)
            {
                throw Invalid();
            }
        }

        internal static bool TryParse(string input, out IJsonValue value)
        {
            try
            {
                value = Parse(input);
                return true;
            }
            catch (COMException)
            {
                value = null;
                return false;
            }
        }

        private static IJsonValue Read(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var obj = new JsonObject();
                    foreach (var property in element.EnumerateObject()) obj[property.Name] = Read(property.Value);
                    return obj;
                case JsonValueKind.Array:
                    var array = new JsonArray();
                    foreach (var item in element.EnumerateArray()) array.Add(Read(item));
                    return array;
                case JsonValueKind.String: return JsonValue.CreateStringValue(element.GetString());
                case JsonValueKind.Number: return JsonValue.CreateNumberValue(element.GetDouble());
                case JsonValueKind.True: return JsonValue.CreateBooleanValue(true);
                case JsonValueKind.False: return JsonValue.CreateBooleanValue(false);
                default: return JsonValue.CreateNullValue();
            }
        }

        internal static string Stringify(IJsonValue value)
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, writerOptions)) Write(writer, value);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        private static void Write(Utf8JsonWriter writer, IJsonValue value)
        {
            switch (value.ValueType)
            {
                case JsonValueType.Object:
                    writer.WriteStartObject();
                    foreach (var pair in value.GetObject())
                    {
                        writer.WritePropertyName(pair.Key);
                        Write(writer, pair.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueType.Array:
                    writer.WriteStartArray();
                    foreach (var item in value.GetArray()) Write(writer, item);
                    writer.WriteEndArray();
                    break;
                case JsonValueType.String: writer.WriteStringValue(value.GetString()); break;
                case JsonValueType.Number: writer.WriteNumberValue(value.GetNumber()); break;
                case JsonValueType.Boolean: writer.WriteBooleanValue(value.GetBoolean()); break;
                default: writer.WriteNullValue(); break;
            }
        }
    }
}
