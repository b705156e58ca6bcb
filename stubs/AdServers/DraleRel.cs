// Stand-in for DraleRel's ad API (api.adserver.example/api/v3), its ad file host and its tracking host, answering
// from the inventory's "drale" key: the app ids it knows, the /config it hands out, the sleep it asks for, and the ads
// (each served with its files, which this server makes: a video of the given size, zips of the given pages).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AdServers
{
    public sealed partial class AdServer
    {
        private const string DraleApi = "api.adserver.example";
        private const string DraleFiles = "cdn.adserver.example";
        private const string DraleTracking = "track.adserver.example";

        /// <summary>How many ads each app on each device (its "isu") has been served: the next ad is the one after.</summary>
        private readonly ConcurrentDictionary<string, int> draleServed = new ConcurrentDictionary<string, int>();

        private JsonObject Drale => Inventory["drale"]?.AsObject() ?? new JsonObject();

        private void RegisterDraleRel()
        {
            Map(DraleApi, DraleApiAsync);
            Map(DraleFiles, DraleFileAsync);
            Map(DraleTracking, context => Task.CompletedTask);
        }

        private async Task DraleApiAsync(HttpContext context)
        {
            var request = context.Request;
            var path = request.Path.Value ?? "";
            if (request.Method != "POST" || !path.StartsWith("/api/v3/"))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var body = await ReadJsonAsync(request);
            if (body == null)
            {
                context.Response.StatusCode = 400;
                return;
            }
            string appId = (string)body["pubAppId"] ?? request.Query["app_id"];
            JsonObject reply;
            switch (path.Substring("/api/v3".Length))
            {
                case "/new":
                case "/sessionStart":
                case "/sessionEnd":
                case "/config":
                    if (string.IsNullOrEmpty(appId))
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    reply = path.EndsWith("/config") ? (JsonObject)Drale["config"]?.DeepClone() ?? new JsonObject() : new JsonObject { ["app_id"] = appId };
                    break;
                case "/requestAd":
                    if (string.IsNullOrEmpty(appId) || string.IsNullOrEmpty((string)body["isu"]))
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    reply = DraleAd(appId, (string)body["isu"]);
                    break;
                case "/reportAd":
                    if (string.IsNullOrEmpty((string)body["Id"]))
                    {
                        context.Response.StatusCode = 400;
                        return;
                    }
                    reply = new JsonObject { ["Id"] = (string)body["Id"], ["fields"] = body.Count };
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
            await WriteJsonAsync(context.Response, reply);
        }

        /// <summary>The next ad of the inventory for this app and device, with its file and tracking
        /// URLs and an expiry from now; {sleep} when the app is unknown or no ad is for it.</summary>
        private JsonObject DraleAd(string appId, string isu)
        {
            var drale = Drale;
            var sleep = new JsonObject { ["sleep"] = (double?)drale["sleepSeconds"] ?? 60 };
            if (!(drale["apps"]?.AsArray().Any(a => (string)a == appId) ?? false))
            {
                sleep["sleepCode"] = "pubNotFound";
                return sleep;
            }
            var ads = (drale["ads"]?.AsArray() ?? new JsonArray()).Select(a => a.AsObject())
                .Where(a => a["apps"] == null || a["apps"].AsArray().Any(x => (string)x == appId)).ToList();
            if (ads.Count == 0) return sleep;
            var ad = ads[(draleServed.AddOrUpdate(isu + " " + appId, 1, (_, n) => n + 1) - 1) % ads.Count];
            var id = (string)ad["id"];
            var files = $"http://{DraleFiles}/drale/{Uri.EscapeDataString(id)}/";
            var reply = new JsonObject
            {
                ["id"] = id,
                ["campaign"] = (string)ad["campaign"],
                ["adType"] = (string)ad["adType"],
                ["expiry"] = DateTimeOffset.UtcNow.AddSeconds((double?)ad["lifetimeSeconds"] ?? 3600).ToUnixTimeSeconds(),
            };
            foreach (var key in new[] { "delay", "showClose", "showCloseIncentivized", "cta_overlay", "callToActionUrl", "callToActionDest" })
                if (ad[key] != null) reply[key] = ad[key].DeepClone();
            switch ((string)ad["adType"])
            {
                case "zenteza_local":
                    reply["url"] = files + "video.mp4" + (string)ad["fileQuery"];
                    if (ad["endCard"] != null) reply["postBundle"] = files + "postBundle.zip" + (string)ad["fileQuery"];
                    break;
                case "zenteza_mraid":
                    reply["templateURL"] = files + "template.zip";
                    var cacheable = new JsonObject();
                    foreach (var pair in ad["cacheable"]?.AsObject() ?? new JsonObject())
                        cacheable[pair.Key] = new JsonObject { ["extension"] = Path.GetExtension((string)pair.Value), ["url"] = files + pair.Value };
                    reply["templateSettings"] = new JsonObject { ["normal_replacements"] = ad["replacements"]?.DeepClone() ?? new JsonObject(), ["cacheable_replacements"] = cacheable };
                    break;
                case "third_party_mraid":
                    reply["mraidContent"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)ad["markup"] ?? ""));
                    break;
            }
            var track = $"http://{DraleTracking}/tpat?ad={Uri.EscapeDataString(id)}&event=";
            var tpat = new JsonObject();
            if ((string)ad["adType"] == "zenteza_local")
            {
                tpat["play_percentage"] = new JsonArray(new[] { 0, 25, 50, 75, 100 }.Select(p =>
                    (JsonNode)new JsonObject { ["checkpoint"] = p / 100.0, ["urls"] = new JsonArray(track + "play_percentage_" + p + "&t=%timestamp%") }).ToArray());
                foreach (var name in new[] { "mute", "unmute", "postroll_click", "postroll_view", "video_close" })
                    tpat[name] = new JsonArray(track + name);
            }
            foreach (var name in ad["events"]?.AsArray().Select(e => (string)e) ?? Enumerable.Empty<string>())
                tpat[name] = new JsonArray(track + name);
            reply["tpat"] = tpat;
            return reply;
        }

        /// <summary>An ad's files: its video (a payload of the size the inventory gives), its zips
        /// (made from the pages the inventory gives) and its cacheable parts; GET with Range resumes.</summary>
        private async Task DraleFileAsync(HttpContext context)
        {
            var parts = (context.Request.Path.Value ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            var ad = parts.Length == 3 && parts[0] == "drale"
                ? Drale["ads"]?.AsArray().Select(a => a.AsObject()).FirstOrDefault(a => (string)a["id"] == Uri.UnescapeDataString(parts[1]))
                : null;
            byte[] file = ad == null ? null : parts[2] switch
            {
                "video.mp4" when ad["videoBytes"] != null => DraleVideo((string)ad["id"], (int)ad["videoBytes"]),
                "postBundle.zip" when ad["endCard"] != null => DraleZip(ad["endCard"].AsObject()),
                "template.zip" when ad["template"] != null => DraleZip(ad["template"].AsObject()),
                _ => ad["cacheable"]?.AsObject().Any(p => (string)p.Value == parts[2]) == true ? DraleVideo(parts[2], 1024) : null,
            };
            if (file == null)
            {
                context.Response.StatusCode = 404;
                return;
            }
            long from = 0;
            var range = context.Request.Headers.Range.ToString();
            if (range.StartsWith("bytes=") && long.TryParse(range.Substring(6).TrimEnd('-'), out from))
            {
                if (from >= file.Length)
                {
                    context.Response.StatusCode = 416;
                    return;
                }
                context.Response.StatusCode = 206;
            }
            context.Response.ContentLength = file.Length - from;
            await context.Response.Body.WriteAsync(file.AsMemory((int)from));
        }

        private static byte[] DraleVideo(string seed, int size)
        {
            var bytes = new byte[size];
            new Random(seed.Aggregate(17, (h, c) => h * 31 + c)).NextBytes(bytes);
            Encoding.ASCII.GetBytes("\0\0\0\x18ftypmp42").CopyTo(bytes, 0);
            return bytes;
        }

        private static byte[] DraleZip(JsonObject pages)
        {
            using var memory = new MemoryStream();
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                foreach (var page in pages)
                    using (var writer = new StreamWriter(zip.CreateEntry(page.Key).Open()))
                        writer.Write((string)page.Value);
            return memory.ToArray();
        }
    }
}
