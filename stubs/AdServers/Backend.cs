// Stand-in for the ad SDK's backend (http://ads-backend.example:3000/ and its staging twin): the startup request
// answered from the inventory's "backend" key, banner statistics and promotion counters.
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AdServers
{
    public sealed partial class AdServer
    {
        private readonly ConcurrentDictionary<string, int> promotionCounts = new ConcurrentDictionary<string, int>();

        private void MapBackend()
        {
            Map("ads-backend.example", Backend);
            Map("staging.ads-backend.example", Backend);
        }

        private async Task Backend(HttpContext context)
        {
            var request = await ReadJsonAsync(context.Request);
            if (request == null)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var inventory = Inventory["backend"]?.AsObject() ?? new JsonObject();
            JsonObject reply;
            switch (context.Request.Path.Value)
            {
                case "/api/startup_request":
                    reply = StartupReply(inventory, request);
                    break;
                case "/api/stats":
                    // The counts it was sent, summed over the providers.
                    reply = new JsonObject();
                    foreach (var kind in new[] { "impressions", "clicks", "requests" })
                        reply[kind] = request[kind]?.AsObject().Sum(p => (int)p.Value) ?? 0;
                    break;
                case "/api/incr_promo_impressions":
                case "/api/incr_promo_clicks":
                    var key = context.Request.Path.Value + " " + (string)request["guid"];
                    reply = new JsonObject { ["guid"] = (string)request["guid"], ["count"] = promotionCounts.AddOrUpdate(key, 1, (_, n) => n + 1) };
                    break;
                default:
                    context.Response.StatusCode = 404;
                    return;
            }
            await WriteJsonAsync(context.Response, reply);
        }

        /// <summary>Priorities, settings and promotions as the inventory has them; the news counted from the times
        /// the app last read the news and last showed their popup.</summary>
        private static JsonObject StartupReply(JsonObject inventory, JsonObject request)
        {
            var reply = new JsonObject
            {
                ["application"] = new JsonObject
                {
                    ["providers"] = inventory["providers"]?.DeepClone(),
                    ["providers_int"] = inventory["providers_int"]?.DeepClone(),
                    ["providers_vid"] = inventory["providers_vid"]?.DeepClone(),
                },
                ["settings"] = inventory["settings"]?.DeepClone() ?? new JsonObject(),
                ["promotions"] = inventory["promotions"]?.DeepClone() ?? new JsonArray(),
            };
            if (inventory["news"] is JsonArray news)
            {
                var lastRead = (int?)request["news_last_read"] ?? 0;
                var lastShown = (int?)request["news_last_shown"] ?? 0;
                reply["news"] = new JsonObject
                {
                    ["popup"] = new JsonArray(news.Where(n => (bool?)n["popup"] == true && Time(n) > lastShown).Select(n => (JsonNode)(string)n["id"]).ToArray()),
                    ["new"] = news.Count(n => Time(n) > lastRead),
                };
            }
            return reply;
        }

        /// <summary>A news item's time, in Unix seconds, whatever number type the inventory holds it in.</summary>
        private static long Time(JsonNode news) => long.Parse(news["time"].ToJsonString());
    }
}
