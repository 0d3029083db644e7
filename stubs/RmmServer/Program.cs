// Stand-in for the RMM server that ElveLor reports to. The real server commands other machines and is not
// part of this project: this one keeps the devices in memory, answers the agent's calls as ApiClient and
// AgentWorker make them (directly under /api or through the relay /rmmproxy.php), lets a person queue
// commands and read what each device sent, and serves the update files from a folder. 127.0.0.1 only.
//   dotnet run --project stubs/RmmServer -- --port 5080 --files ABSOLUTE_DIR [--RegistrationToken TOKEN]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

RmmServer.StandInServer.Build(args).Run();

namespace RmmServer
{
    public class Device
    {
        public string Id { get; init; } = "";
        public string Key { get; init; } = "";
        public string Secret { get; init; } = "";
        public JsonNode? Config { get; set; }
        // Handed over in the answer to /api/metrics
        public List<string> Commands { get; } = new();
        // Handed over by rmmproxy.php?action=get_command
        public List<string> RelayCommands { get; } = new();
        // What the device sent, by kind: registration, metrics, software, update-status, backup-logs, offline, events
        public Dictionary<string, List<JsonNode?>> Received { get; } = new();

        public List<JsonNode?> Sent(string kind)
        {
            lock (this) return Received.TryGetValue(kind, out var list) ? list.ToList() : new();
        }

        public string[] Take(List<string> queue)
        {
            lock (this)
            {
                var commands = queue.ToArray();
                queue.Clear();
                return commands;
            }
        }

        public void Store(string kind, JsonNode? body)
        {
            lock (this)
            {
                if (!Received.TryGetValue(kind, out var list)) Received[kind] = list = new();
                list.Add(body);
            }
            var text = body?.ToJsonString() ?? "";
            Console.WriteLine($"{DateTime.Now:T} {Id} {kind}: {(text.Length > 300 ? text[..300] + "..." : text)}");
        }
    }

    public class DeviceStore(string? registrationToken)
    {
        public ConcurrentDictionary<string, Device> Devices { get; } = new();

        public Device? ByKey(string key) => Devices.Values.FirstOrDefault(d => d.Key == key);

        public async Task<IResult> Handle(HttpContext ctx, string path)
        {
            var request = ctx.Request;
            JsonNode? body = null;
            try { body = await JsonNode.ParseAsync(request.Body); } catch (JsonException) { }

            if (path == "/api/devices" && HttpMethods.IsPost(request.Method))
                return Register(request.Headers, body);

            if (!Devices.TryGetValue(request.Headers["X-Agent-ID"].ToString(), out var device) || device.Secret != request.Headers["X-Agent-Secret"])
                return Results.Unauthorized();

            if (path == "/api/metrics")
            {
                device.Store("metrics", body);
                return Results.Ok(new { pendingCommands = device.Take(device.Commands) });
            }
            if (path == "/api/events/bulk")
            {
                device.Store("events", body);
                return Results.Ok();
            }

            string prefix = $"/api/devices/{device.Id}/";
            if (!path.StartsWith(prefix)) return Results.NotFound();
            string what = path[prefix.Length..];
            if (what == "config" && HttpMethods.IsGet(request.Method))
                return Results.Json(device.Config ?? new JsonObject());
            if (what is "software" or "update-status" or "backup-logs" or "offline")
            {
                device.Store(what, body);
                return Results.Ok();
            }
            return Results.NotFound();
        }

        private IResult Register(IHeaderDictionary headers, JsonNode? body)
        {
            if (!string.IsNullOrEmpty(registrationToken) && headers["X-Registration-Token"] != registrationToken)
                return Results.Unauthorized();
            string key = headers["X-Registration-Key"].ToString();
            if (key.Length == 0) return Results.BadRequest();

            // The same key keeps its id and secret: a refresh updates the same record
            var device = ByKey(key);
            if (device == null)
            {
                device = new Device { Id = Guid.NewGuid().ToString(), Key = key, Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) };
                Devices[device.Id] = device;
            }
            device.Store("registration", body);
            return Results.Ok(new { id = device.Id, agentSecret = device.Secret });
        }

        public async Task<IResult> Relay(HttpContext ctx)
        {
            var query = ctx.Request.Query;
            switch (query["action"].ToString())
            {
                case "push":
                    string endpoint = query["endpoint"].ToString();
                    var result = await Handle(ctx, endpoint);
                    // Through the relay a registration is queued; the agent polls check_registration for its credentials
                    return endpoint == "/api/devices" && result is IStatusCodeHttpResult { StatusCode: 200 }
                        ? Results.Ok(new { status = "queued" }) : result;
                case "check_registration":
                    var registered = ByKey(query["key"].ToString());
                    return registered == null ? Results.NotFound() : Results.Ok(new { id = registered.Id, agentSecret = registered.Secret });
                case "get_command":
                    string key = query["key"].ToString();
                    return Devices.TryGetValue(key.StartsWith("cmd_") ? key[4..] : key, out var device)
                        ? Results.Ok(new { commands = device.Take(device.RelayCommands) })
                        : Results.Ok(new { commands = Array.Empty<string>() });
                default:
                    return Results.BadRequest();
            }
        }
    }

    public static class StandInServer
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["port"] ?? "5080"}");
            var store = new DeviceStore(builder.Configuration["RegistrationToken"]);
            builder.Services.AddSingleton(store);
            var app = builder.Build();

            // agent/windows/version.txt, agent/windows/ElveLor.exe, discovery/DiscoveryBridgeInstaller.exe
            string? files = builder.Configuration["files"];
            if (!string.IsNullOrEmpty(files))
                app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(files)), ServeUnknownFileTypes = true });

            app.Map("/api/{**path}", (HttpContext ctx, string path) => store.Handle(ctx, "/api/" + path));
            app.Map("/rmmproxy.php", (Func<HttpContext, Task<IResult>>)store.Relay);

            // For the person running it
            app.MapGet("/admin/devices", () => Results.Json(store.Devices.Values.Select(d => { lock (d) return JsonSerializer.SerializeToNode(d); }).ToList()));
            app.MapPost("/admin/devices/{id}/commands/{command}", (string id, string command, bool? relay) =>
            {
                if (!store.Devices.TryGetValue(id, out var device)) return Results.NotFound();
                lock (device) (relay == true ? device.RelayCommands : device.Commands).Add(command);
                return Results.Ok();
            });
            app.MapDelete("/admin/devices/{id}", (string id) => store.Devices.TryRemove(id, out _) ? Results.Ok() : Results.NotFound());
            app.MapPut("/admin/devices/{id}/config", async (string id, HttpRequest request) =>
            {
                if (!store.Devices.TryGetValue(id, out var device)) return Results.NotFound();
                device.Config = await JsonNode.ParseAsync(request.Body);
                return Results.Ok();
            });
            return app;
        }
    }
}
