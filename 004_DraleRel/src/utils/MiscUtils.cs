/*
 * Static helpers that put values into the form used for database indexes, build and read
 * Windows.Data.Json objects, and convert Unix time. They also report device facts such as battery
 * and free disk space, build the /reportAd body, dispatch work onto the UI thread and run work
 * under a SemaphoreSlim. No method keeps state between calls. CreateAdReportData ties several of
 * the others together: it folds device, location and session data into one string map, using
 * Merge, DictionaryToJson and the time formatters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel.Core;
using Windows.Data.Json;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.System.Power;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Imaging;

namespace DraleRel.utils
{
    /// <summary>The SDK's shared helpers: values for the database, JSON, time, files, the UI thread.</summary>
    internal static class MiscUtils
    {
        // ---- database values ----

        /// <summary>The form an index value is stored and compared in: enums and integers as long,
        /// dates and durations as ticks, anything else (strings, null) as it is.</summary>
        public static object ToPrimitiveType(this object value)
        {
            // Every integer type widens to long, so a boxed int 5 and a long 5 compare equal.
            // Float, double, decimal and ulong fall to the default branch and pass through
            // unchanged. Example: TimeSpan.FromSeconds(1) becomes 10,000,000 ticks.
            switch (value)
            {
                case null: return null;
                case Enum e: return Convert.ToInt64(e, CultureInfo.InvariantCulture);
                // DateTime ticks are taken as they are, whatever the Kind, while DateTimeOffset is
                // reduced to UTC ticks. So one instant given with two different offsets stores one
                // value.
                case DateTime d: return d.Ticks;
                case DateTimeOffset o: return o.UtcTicks;
                case TimeSpan t: return t.Ticks;
                case int or long or short or byte or uint or ushort or sbyte: return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        public static bool ByteArraysEquals(byte[] a, byte[] b)
        {
            // Two nulls count as equal; exactly one null counts as unequal.
            if (a == null || b == null) return a == b;
            return a.AsSpan().SequenceEqual(b);
        }

        public static string ConvertToValidFolderName(string name)
        {
            if (string.IsNullOrEmpty(name)) return "_";
            // The explicit characters are added to the platform list so they are replaced on every
            // OS. Each bad character becomes one '_', so the length is kept: "a:b?" becomes
            // "a_b_".
            var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*").ToArray();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        // ---- dictionaries and JSON ----

        public static void Merge(this Dictionary<string, string> dst, Dictionary<string, string> src)
        {
            if (src == null) return;
            // Indexer assignment, so a key already in dst takes src's value instead of throwing.
            foreach (var pair in src) dst[pair.Key] = pair.Value;
        }

        /// <summary>A string map as a JSON object. Typed (for scripts): "true"/"false" become booleans
        /// and numbers numbers; otherwise every value stays a string.</summary>
        public static JsonObject DictionaryToJson(this Dictionary<string, string> dict, bool typed = true)
        {
            var result = new JsonObject();
            if (dict == null) return result;
            foreach (var pair in dict)
            {
                IJsonValue value;
                // The checks run in order. Null becomes JSON null, then bool.TryParse is tried (it
                // ignores case, so "True" is true), then an invariant-culture number. So "320"
                // becomes 320 and "1e3" becomes 1000, while "abc" stays a string.
                if (pair.Value == null) value = JsonValue.CreateNullValue();
                else if (typed && bool.TryParse(pair.Value, out bool b)) value = JsonValue.CreateBooleanValue(b);
                else if (typed && double.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) value = JsonValue.CreateNumberValue(d);
                else value = JsonValue.CreateStringValue(pair.Value);
                result.Add(pair.Key, value);
            }
            return result;
        }

        /// <summary>True with the value when the key holds a value of type T; else the default.</summary>
        public static bool TryGetNamedValue<T>(this JsonObject obj, string key, out T value, T defaultValue = default)
        {
            // A null object, a missing key and a value of the wrong JSON type all end the same
            // way: false, with defaultValue.
            if (obj != null && obj.TryGetValue(key, out IJsonValue json) && TryConvert(json, out value)) return true;
            value = defaultValue;
            return false;
        }

        /// <summary>The value of the key as T; throws when it is missing or of another type.</summary>
        public static T GetNamedValue<T>(JsonObject obj, string key)
        {
            if (!obj.TryGetValue(key, out IJsonValue json)) throw new KeyNotFoundException(key);
            if (TryConvert(json, out T value)) return value;
            // The only fallback beyond TryConvert: a JSON number read as a string is formatted
            // invariantly, so 5 gives "5" and 1.5 gives "1.5".
            if (typeof(T) == typeof(string) && json.ValueType == JsonValueType.Number)
                return (T)(object)json.GetNumber().ToString(CultureInfo.InvariantCulture);
            throw new InvalidCastException(string.Format("{0} is not {1}", key, typeof(T).Name));
        }

        private static bool TryConvert<T>(IJsonValue json, out T value)
        {
            object v = null;
            // JSON null matches no case and leaves v null, so it fails for every T.
            switch (json.ValueType)
            {
                case JsonValueType.String: v = json.GetString(); break;
                case JsonValueType.Boolean: v = json.GetBoolean(); break;
                case JsonValueType.Object: v = json.GetObject(); break;
                case JsonValueType.Array: v = json.GetArray(); break;
                case JsonValueType.Number:
                    double d = json.GetNumber();
                    // Numbers arrive as double. For int and long the double is cast, truncating
                    // toward zero (2.9 gives 2). Every other T is offered the double itself, so
                    // float or decimal never match.
                    if (typeof(T) == typeof(int)) v = (int)d;
                    else if (typeof(T) == typeof(long)) v = (long)d;
                    else v = d;
                    break;
            }
            if (v is T t)
            {
                value = t;
                return true;
            }
            value = default;
            return false;
        }

        /// <summary>"?a=b&amp;c=d" as a map; the values stay percent-encoded.</summary>
        public static Dictionary<string, string> SplitJSCommandToDictionary(string query)
        {
            var result = new Dictionary<string, string>();
            // Empty pieces are dropped, and a piece with no '=' gets an empty value. Only the
            // first '=' splits, and a repeated key keeps its last value: "?a=1&&b&a=x=y" gives
            // a="x=y" and b="".
            foreach (var part in (query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                result[eq < 0 ? part : part.Substring(0, eq)] = eq < 0 ? "" : part.Substring(eq + 1);
            }
            return result;
        }

        public static bool isValidUrl(string url) => !string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out _);

        /// <summary>A Store product link (ms-windows-store://pdp/?ProductId=…, or a
        /// microsoft.com …/store/… page ending in the product id) gives its product id.</summary>
        public static bool GetWindowsProductID(string ns, Uri uri, out string productId)
        {
            productId = null;
            if (uri == null || !uri.IsAbsoluteUri) return false;
            if (uri.Scheme == "ms-windows-store")
            {
                // The key lookup is case-sensitive, so only "ProductId" is found, and its value is
                // still percent-encoded.
                SplitJSCommandToDictionary(uri.Query).TryGetValue("ProductId", out productId);
            }
            else if ((uri.Scheme == "http" || uri.Scheme == "https") && (uri.Host == "microsoft.com" || uri.Host.EndsWith(".microsoft.com"))
                && uri.AbsolutePath.ToLowerInvariant().Contains("/store/"))
            {
                // Takes the last path segment without its trailing slash: a path ending in
                // /store/apps/ABCDEF123456/ gives ABCDEF123456.
                productId = uri.Segments.Last().Trim('/');
            }
            // Whatever the source, the id must be exactly 12 ASCII letters or digits. Anything
            // else, including a missing query key, gives false with a null id.
            if (productId == null || !Regex.IsMatch(productId, "^[0-9A-Za-z]{12}$"))
            {
                productId = null;
                return false;
            }
            return true;
        }

        // ---- time ----

        /// <summary>Unix time in seconds to local time.</summary>
        public static DateTime ConvertLocalTimeFromTimestamp(double timestamp) =>
            DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Round(timestamp * 1000)).LocalDateTime;

        /// <summary>Local time to Unix time in seconds.</summary>
        public static long ConvertToTimestamp(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();

        /// <summary>The IANA (CLDR) id of the local time zone.</summary>
        public static string GetCurrentCLDRTimeZone()
        {
            var id = TimeZoneInfo.Local.Id;
            // Where the local id is already IANA, the conversion fails and that id is returned
            // unchanged. The same happens when no mapping exists.
            return TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out string iana) ? iana : id;
        }

        // ---- device ----

        /// <summary>A stable id of this machine: the MD5 of its name, in hex.</summary>
        public static string getHardwareId() => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();

        /// <summary>Free bytes on the volume that holds the folder.</summary>
        public static Task<ulong> GetFreeSpace(StorageFolder folder) =>
            Task.Run(() => (ulong)new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder.Path))).AvailableFreeSpace);

        // Each is "" where the device reports no battery.
        public static string GetBatteryState() =>
            PowerManager.BatteryStatus == BatteryStatus.NotPresent ? "" : PowerManager.BatteryStatus.ToString().ToLower();
        /// <summary>
        /// Battery saver as "true" or "false", lowercased from the bool.
        /// </summary>
        public static string IsBatterySaverEnabled() =>
            PowerManager.BatteryStatus == BatteryStatus.NotPresent ? "" : (PowerManager.EnergySaverStatus == EnergySaverStatus.On).ToString().ToLower();
        /// <summary>
        /// Whole percent as an invariant integer string, for example "85".
        /// </summary>
        public static string GetBatteryLevel() =>
            PowerManager.BatteryStatus == BatteryStatus.NotPresent ? "" : PowerManager.RemainingChargePercent.ToString(CultureInfo.InvariantCulture);

        public static async Task<string> GetFileMD5Async(StorageFile file)
        {
            // Streams the file from its path rather than loading it whole; the digest comes out as
            // 32 lowercase hex characters.
            using (var stream = File.OpenRead(file.Path))
                return Convert.ToHexString(await MD5.HashDataAsync(stream)).ToLowerInvariant();
        }

        /// <summary>The /reportAd body: the session's fields under their own names, the device and id
        /// data, the location when known, age and gender.</summary>
        public static Dictionary<string, string> CreateAdReportData(AdSession session, string ns, ILocationManager locationManager, int age, UserGender gender)
        {
            var env = InstanceManager.Environment[ns];
            var data = new Dictionary<string, string>();
            // The merge order matters: device id, then device info, then location, each
            // overwriting keys they share. Every key set below overwrites all of them.
            data.Merge(env.DeviceId.AsUrlPost());
            data.Merge(env.DeviceInfo.AsUrlPost());
            if (locationManager != null && locationManager.IsLocationAvailable) data.Merge(locationManager.AsUrlPost());
            data["age"] = age.ToString(CultureInfo.InvariantCulture);
            data["gender"] = gender.ToString().ToLowerInvariant();

            // ms truncates to whole milliseconds (1.5 s gives "1500"). ts gives Unix seconds.
            // array turns strings into JSON array text such as ["a","b"].
            Func<TimeSpan, string> ms = t => ((long)t.TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
            Func<DateTime, string> ts = t => ConvertToTimestamp(t).ToString(CultureInfo.InvariantCulture);
            Func<IEnumerable<string>, string> array = items =>
            {
                var a = new JsonArray();
                foreach (var item in items) a.Add(JsonValue.CreateStringValue(item));
                return a.Stringify();
            };

            data["Id"] = session.Id;
            if (session.Placement != null) data["Placement"] = session.Placement;
            if (session.User != null) data["User"] = session.User;
            if (session.AdData != null) data["AdData"] = session.AdData;
            data["AdType"] = session.AdType;
            data["Incentivized"] = session.Incentivized.ToString().ToLowerInvariant();
            data["StartTime"] = ts(session.StartTime);
            data["EndTime"] = ts(session.EndTime);
            data["PlaysStart"] = array(session.PlaysStart.Select(ts));
            data["PlaysDuration"] = array(session.PlaysDuration.Select(ms));
            // TimeSpan.MinValue marks a duration that is not known, and the key is then left out.
            if (session.AdDuration != TimeSpan.MinValue) data["AdDuration"] = ms(session.AdDuration);
            data["IsCompletedView"] = session.IsCompletedView.ToString().ToLowerInvariant();
            data["ErrorList"] = array(session.ErrorList);
            data["Clicks"] = array(session.Clicks);
            // Untyped, so every extra value stays a JSON string; a null ExtraInfo gives "{}".
            data["ExtraInfo"] = session.ExtraInfo.DictionaryToJson(false).Stringify();
            // At most MaxEventsInReportAd user actions, the earliest first.
            var actions = new JsonArray();
            foreach (var play in session.UserActions.OrderBy(p => p.Key))
                foreach (var action in play.Value.OrderBy(a => a.Key))
                {
                    // break leaves only the inner loop, but once the cap is reached every later
                    // play breaks at its first action, so the cap holds overall. With a cap of 2
                    // and three actions in play 0, play 1 adds none.
                    if (actions.Count >= env.MaxEventsInReportAd) break;
                    actions.Add(new Dictionary<string, string>
                    {
                        ["play"] = play.Key.ToString(CultureInfo.InvariantCulture),
                        ["time"] = ts(action.Key),
                        ["event"] = action.Value.Key,
                        ["value"] = action.Value.Value,
                    }.DictionaryToJson(false));
                }
            data["UserActions"] = actions.Stringify();
            data["DownloadClicked"] = ts(session.DownloadClicked);
            data["ReadyIn"] = ms(session.ReadyIn);
            return data;
        }

        // ---- the UI thread ----

        private static CoreDispatcher UIDispatcher => Window.Current?.Dispatcher ?? CoreApplication.MainView?.CoreWindow.Dispatcher;

        /// <summary>Runs the function on the UI thread (at once when already there) and completes
        /// when the task it returns completes.</summary>
        public static Task ExecuteTaskInUIThreadAsync(Func<Task> function)
        {
            var dispatcher = UIDispatcher;
            // With no dispatcher, or when already on the UI thread, the function runs inline. A
            // synchronous throw from it then escapes this call instead of faulting the returned
            // task.
            if (dispatcher == null || dispatcher.HasThreadAccess) return function();
            // RunContinuationsAsynchronously keeps awaiters' continuations from running inline on
            // the UI thread inside SetResult.
            var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunAsync counts as finished at the lambda's first await, so completion and
            // exceptions travel through done rather than through the discarded operation.
            _ = dispatcher.RunAsync(CoreDispatcherPriority.Normal, async () =>
            {
                try
                {
                    await function();
                    done.SetResult(true);
                }
                catch (Exception e)
                {
                    done.SetException(e);
                }
            });
            return done.Task;
        }

        public static Task ExecuteActionInUIThreadAsync(Action action) =>
            ExecuteTaskInUIThreadAsync(() =>
            {
                // The action's exceptions take the same two paths as in
                // ExecuteTaskInUIThreadAsync.
                action();
                return Task.CompletedTask;
            });

        /// <summary>The window's content.</summary>
        public static UIElement CurrentContent
        {
            // Window.Current is only set on a UI thread, so this property is for callers on the UI
            // thread.
            get { return Window.Current.Content; }
            set { Window.Current.Content = value; }
        }

        public static async Task<string> InvokeScriptAsync(IDiagnosticLog log, WebView webView, string script)
        {
            if (webView == null) return null;
            try
            {
                // Passes the script to the page's eval and returns its result as a string. A
                // missing web view returns null. Any failure is logged, when a log is given, and
                // returns null.
                return await webView.InvokeScriptAsync("eval", new[] { script });
            }
            catch (Exception e)
            {
                log?.Error("InvokeScriptAsync", e);
                return null;
            }
        }

        public static BitmapImage LoadImageFromBase64(string base64)
        {
            var image = new BitmapImage();
            var stream = new InMemoryRandomAccessStream();
            // Invalid base64 throws FormatException here, before anything reaches the image.
            var bytes = Convert.FromBase64String(base64);
            var writer = stream.AsStreamForWrite();
            writer.Write(bytes, 0, bytes.Length);
            writer.Flush();
            // Writing leaves the position at the end; rewinding lets SetSource read the bytes from
            // the start.
            stream.Seek(0);
            image.SetSource(stream);
            return image;
        }

        // ---- one at a time ----

        public static async Task<T> ExclusiveTaskExecutionGuard<T>(SemaphoreSlim semaphore, Func<Task<T>> function)
        {
            // Release runs in finally, so a failing function still frees the slot. With a count of
            // one, a nested call on the same semaphore from inside the function waits forever.
            await semaphore.WaitAsync();
            try { return await function(); }
            finally { semaphore.Release(); }
        }

        public static async Task ExclusiveExecutionGuard(SemaphoreSlim semaphore, Action action)
        {
            await semaphore.WaitAsync();
            try { action(); }
            finally { semaphore.Release(); }
        }

        /// <summary>Runs the function only when nothing else holds the semaphore; else gives up.</summary>
        public static async Task<T> TryExclusiveTaskExecutionOrGiveUp<T>(SemaphoreSlim semaphore, Func<Task<T>> function)
        {
            // Wait(0) tests without blocking. When the semaphore is taken, the result is
            // default(T) (null, 0 or false), which the caller cannot tell apart from the function
            // returning that value.
            if (!semaphore.Wait(0)) return default;
            try { return await function(); }
            finally { semaphore.Release(); }
        }
    }
}
