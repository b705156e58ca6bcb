// Stand-in for the TelvoVan ad server (http://s10.adserver.example/SW10/…): banner and interstitial ads chosen from the
// inventory's "telvovan" key for the request's form (aut 1 = banner, 2 = interstitial; hostappid; adSize), the
// impression, installation and click logs, and the ads' image files.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace AdServers
{
    public sealed partial class AdServer
    {
        private readonly ConcurrentDictionary<string, int> telvoVanServed = new ConcurrentDictionary<string, int>();

        private void MapTelvoVan() => Map("s10.adserver.example", TelvoVan);

        private async Task TelvoVan(HttpContext context)
        {
            var inventory = Inventory["telvovan"]?.AsObject() ?? new JsonObject();
            var path = context.Request.Path.Value;
            var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : null;
            string Form(string key) => form == null ? null : (string)form[key];
            string reply;
            switch (path)
            {
                case "/SW10/GetAd":
                    reply = TelvoVanGetAd(inventory, Form).ToJsonString();
                    context.Response.ContentType = "application/json";
                    break;
                case "/SW10/LogInstallation":
                    reply = string.IsNullOrEmpty(Form("InstallationId")) ? "NoInstallationId" : "OK";
                    break;
                case "/SW10/LogAd":
                    // The client sends SHA-1(ad hash + installation id); the ad hash is the one GetAd computed.
                    var ad = TelvoVanAd(inventory, Form("SizedAdId"));
                    reply = ad == null ? "UnknownAd"
                        : Form("Hash") == Sha1(Sha1($"{ad["SizedAdId"]}:{Form("time")}") + Form("InstallationId")) ? "OK" : "InvalidHash";
                    break;
                case "/SW10/LogClick":
                    var clicked = TelvoVanAd(inventory, context.Request.Query["SizedAdId"]);
                    if (clicked == null)
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }
                    reply = $"<html><body><a href=\"{clicked["Url"]}\">{clicked["Url"]}</a></body></html>";
                    context.Response.ContentType = "text/html";
                    break;
                default:
                    var image = inventory["images"]?[path.TrimStart('/')];
                    if (image == null)
                    {
                        context.Response.StatusCode = 404;
                        return;
                    }
                    context.Response.ContentType = "image/png";
                    await context.Response.Body.WriteAsync(Convert.FromBase64String((string)image));
                    return;
            }
            await context.Response.WriteAsync(reply);
        }

        /// <summary>The next of the ads that fit the request (its ad unit, its size), in turn, with the time and
        /// the hash the impression log must carry; else "noAd".</summary>
        private JsonObject TelvoVanGetAd(JsonObject inventory, Func<string, string> form)
        {
            var kind = form("aut") == "2" ? "interstitials" : "banners";
            var fits = (inventory[kind]?.AsArray() ?? new JsonArray()).Select(a => a.AsObject())
                .Where(a => a["AdUnitId"] == null || (string)a["AdUnitId"] == form("hostappid"))
                .Where(a => string.IsNullOrEmpty(form("adSize")) || $"{a["W"]}x{a["H"]}" == form("adSize"))
                .ToList();
            if (fits.Count == 0)
                return new JsonObject { ["Status"] = "noAd" };
            var ad = fits[telvoVanServed.AddOrUpdate(kind + form("hostappid"), 0, (_, n) => n + 1) % fits.Count].DeepClone().AsObject();
            ad.Remove("AdUnitId");
            var time = DateTime.UtcNow.Ticks;
            ad["Time"] = time;
            ad["Hash"] = Sha1($"{ad["SizedAdId"]}:{time}");
            return ad;
        }

        private static JsonObject TelvoVanAd(JsonObject inventory, string sizedAdId) =>
            new[] { "banners", "interstitials" }.SelectMany(k => inventory[k]?.AsArray() ?? new JsonArray())
                .Select(a => a.AsObject()).FirstOrDefault(a => a["SizedAdId"]?.ToString() == sizedAdId);

        private static string Sha1(string value) => Convert.ToHexStringLower(SHA1.HashData(Encoding.UTF8.GetBytes(value)));
    }
}
