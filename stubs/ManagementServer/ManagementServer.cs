// STAND-IN: replaces the management server (the portal API and the update server) that the
// service and the app talk to; it cannot be had here. Answers are read from a data folder; what
// agents post is kept in memory and appended as JSON lines to management-posts.jsonl in the
// working directory. The licence answer is always the unpaid edition "free", and nothing is signed.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace MelbeBex.Stubs;

public sealed class ManagementServer : IDisposable
{
    private readonly HttpListener _l = new();
    private readonly string _data, _engineDir;
    private readonly List<JsonNode> _events = new();
    public List<(string path, JsonNode body)> Posts { get; } = new();

    public ManagementServer(string prefix, string dataDir, string engineDir)
    {
        _l.Prefixes.Add(prefix);
        _data = dataDir;
        _engineDir = engineDir;
    }

    public static void Main(string[] args)
    {
        string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        string data = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine("stubs", "data"));
        using var server = new ManagementServer(prefix, data, Path.Combine(data, "..", "engine"));
        server.Start();
        Console.WriteLine("Beheerserver-stand-in luistert op " + prefix + " (data: " + data + ")");
        Thread.Sleep(Timeout.Infinite);
    }

    public void Start()
    {
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _l.GetContextAsync(); } catch { break; }
                try { Answer(ctx); } catch { ctx.Response.StatusCode = 500; }
                try { ctx.Response.Close(); } catch { }
            }
        });
    }

    public static string RegIdOf(string agentId)
        => "reg-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(agentId)))[..12].ToLowerInvariant();

    private void Answer(HttpListenerContext ctx)
    {
        string path = ctx.Request.Url!.AbsolutePath;
        string[] seg = path.Trim('/').Split('/');
        if (ctx.Request.HttpMethod == "POST")
        {
            using var rd = new StreamReader(ctx.Request.InputStream);
            var body = JsonNode.Parse(rd.ReadToEnd()) ?? new JsonObject();
            lock (Posts)
            {
                Posts.Add((path, body));
                File.AppendAllText("management-posts.jsonl", new JsonObject { ["path"] = path, ["body"] = body.DeepClone() }.ToJsonString() + "\n");
            }
            switch (path)
            {
                case "/api/antivirus/free/register-agent":
                    Json(ctx, new JsonObject { ["ok"] = true, ["registration"] = new JsonObject { ["id"] = RegIdOf((string?)body["agentId"] ?? ""), ["edition"] = "free" } });
                    return;
                case "/api/antivirus/free/agents/event":
                    lock (_events) _events.Add(body);
                    Json(ctx, new JsonObject { ["ok"] = true });
                    return;
                case "/api/antivirus/free/agents/unblock-request":
                    Json(ctx, new JsonObject { ["ok"] = true });
                    return;
                case "/api/antivirus/free/agents/quarantine-sync":
                    var commands = new JsonArray();
                    var cmdFile = Path.Combine(_data, "commands.json");
                    if (File.Exists(cmdFile)) { commands = JsonNode.Parse(File.ReadAllText(cmdFile))!.AsArray(); File.Delete(cmdFile); }
                    Json(ctx, new JsonObject { ["isolate"] = File.Exists(Path.Combine(_data, "isolate.flag")), ["commands"] = commands });
                    return;
            }
        }
        else if (path == "/api/antivirus/free/matrix") { Serve(ctx, "matrix.json"); return; }
        else if (path == "/api/antivirus/free/config") { Serve(ctx, "config.json"); return; }
        else if (path == "/api/antivirus/free/allowlist") { Serve(ctx, "allowlist.json"); return; }
        else if (path == "/api/antivirus/blocklist") { Serve(ctx, "blocklist.json"); return; }
        else if (path == "/api/antivirus/free/notices") { Serve(ctx, "notices.json"); return; }
        else if (seg.Length == 6 && path.StartsWith("/api/antivirus/free/agents/") && seg[5] == "adfilter") { Serve(ctx, "adfilter.json"); return; }
        else if (seg.Length == 6 && path.StartsWith("/api/antivirus/free/agents/") && seg[5] == "detail")
        {
            var threats = new JsonArray();
            lock (_events)
                foreach (var e in _events.Where(e => RegIdOf((string?)e["agentId"] ?? "") == seg[4]))
                    threats.Add(new JsonObject
                    {
                        ["target"] = e["details"]?.DeepClone(), ["threatName"] = e["name"]?.DeepClone(), ["type"] = e["type"]?.DeepClone(),
                        ["source"] = e["source"]?.DeepClone(), ["action"] = e["action"]?.DeepClone(), ["ts"] = e["time"]?.DeepClone(),
                    });
            Json(ctx, new JsonObject { ["threats"] = threats });
            return;
        }
        else if (path == "/brilelia/clamav/engine.zip") { Send(ctx, EngineZip(), "application/zip"); return; }
        else if (path == "/brilelia/clamav/manifest.json" && File.Exists(Path.Combine(_data, "brilelia", "clamav", "manifest.json")))
        {
            // The engine entry gets the SHA-256 of the engine.zip served here, unless the file names one.
            var m = JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "brilelia", "clamav", "manifest.json")))!;
            if (m["engine"] is JsonObject eng && eng["sha256"] is null)
                eng["sha256"] = Convert.ToHexString(SHA256.HashData(EngineZip())).ToLowerInvariant();
            Json(ctx, m);
            return;
        }
        else if (path == "/brilelia/clamav/customdb/manifest.json")
        {
            var dbs = new JsonArray();
            var dir = Path.Combine(_data, "brilelia", "clamav", "customdb");
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir).Order())
                    dbs.Add(new JsonObject { ["file"] = Path.GetFileName(f), ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant() });
            Json(ctx, new JsonObject { ["dbs"] = dbs });
            return;
        }
        else if (path.StartsWith("/brilelia/")) { Serve(ctx, path.TrimStart('/')); return; }
        ctx.Response.StatusCode = 404;
    }

    private byte[] EngineZip()
    {
        var zip = Path.Combine(Path.GetTempPath(), "stand-in-engine-" + Guid.NewGuid().ToString("N") + ".zip");
        ZipFile.CreateFromDirectory(_engineDir, zip);
        var bytes = File.ReadAllBytes(zip);
        File.Delete(zip);
        return bytes;
    }

    private void Serve(HttpListenerContext ctx, string rel)
    {
        var f = Path.Combine(_data, rel);
        if (File.Exists(f)) Send(ctx, File.ReadAllBytes(f), f.EndsWith(".json") ? "application/json" : "application/octet-stream");
        else ctx.Response.StatusCode = 404;
    }

    private static void Json(HttpListenerContext ctx, JsonNode body) => Send(ctx, Encoding.UTF8.GetBytes(body.ToJsonString()), "application/json");

    private static void Send(HttpListenerContext ctx, byte[] bytes, string type)
    {
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes);
    }

    public void Dispose() { try { _l.Stop(); _l.Close(); } catch { } }
}
