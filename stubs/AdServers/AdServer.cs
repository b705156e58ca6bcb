// Stand-in for the ad servers the parts name: one local HTTP server, reached through .NET's proxy setting, that
// answers each host's paths from an inventory read from a JSON file and writes each request as one line.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace AdServers
{
    public sealed partial class AdServer : IAsyncDisposable
    {
        private readonly WebApplication app;
        private readonly Dictionary<string, Func<HttpContext, Task>> hosts = new Dictionary<string, Func<HttpContext, Task>>();

        /// <summary>The inventory the answers are computed from; a test may change it while the server runs.</summary>
        public JsonObject Inventory { get; set; }

        /// <summary>Every request received, as "METHOD URL body".</summary>
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        private AdServer(JsonObject inventory)
        {
            Inventory = inventory;
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            app = builder.Build();
            app.Run(Dispatch);
            RegisterHosts();
        }

        /// <summary>Starts the server on a free port of 127.0.0.1 and points .NET's default proxy at it.</summary>
        public static async Task<AdServer> StartAsync(string inventoryFile)
        {
            var server = new AdServer(JsonNode.Parse(File.ReadAllText(inventoryFile)).AsObject());
            await server.app.StartAsync();
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{new Uri(server.app.Urls.First()).Port}");
            return server;
        }

        public async ValueTask DisposeAsync() => await app.DisposeAsync();

        private async Task Dispatch(HttpContext context)
        {
            var request = context.Request;
            if (request.Headers.ContentEncoding == "gzip") request.Body = new System.IO.Compression.GZipStream(request.Body, System.IO.Compression.CompressionMode.Decompress);
            request.EnableBuffering();
            var body = await new StreamReader(request.Body).ReadToEndAsync();
            request.Body.Position = 0;
            var line = $"{request.Method} http://{request.Host}{request.Path}{request.QueryString} {body}".TrimEnd();
            Requests.Enqueue(line);
            Console.WriteLine("[server] " + line);
            if (hosts.TryGetValue(request.Host.Host, out var handler))
            {
                await handler(context);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        /// <summary>Each host the parts name, with its handler.</summary>
        private void RegisterHosts()
        {
            MapBackend();
            MapTelvoVan();
            RegisterDraleRel();
        }

        private void Map(string host, Func<HttpContext, Task> handler) => hosts[host] = handler;

        /// <summary>The request's body as a JSON object ({} when empty); null when it is not one.</summary>
        private static async Task<JsonObject> ReadJsonAsync(HttpRequest request)
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            try
            {
                return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text).AsObject();
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Task WriteJsonAsync(HttpResponse response, JsonNode reply)
        {
            response.ContentType = "application/json";
            return response.WriteAsync(reply.ToJsonString());
        }
    }
}
