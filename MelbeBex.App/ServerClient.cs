/*
 * Fetches JSON from a configured server over one shared HttpClient and turns it into detection
 * records, partner info, raw JSON or raw bytes. The constructor reads the base URL and builds the
 * client. The JSON-reading methods go through Get, which turns any failure into null, and Str,
 * which reads absent or non-string fields as empty. Callers therefore get empty lists or null
 * instead of exceptions.
 */
using System.Net.Http;
using System.Text.Json;

namespace MelbeBex.App;

public sealed class ServerClient
{
    private readonly HttpClient _http;
    private readonly string _base;
    public ServerClient()
    {
        _base = AppData.Cfg("serverUrl", "https://rmm.example").TrimEnd('/');
        var h = new HttpClientHandler();
        if (AppData.ReadJson("config.json") is { } c && c.TryGetProperty("allowInsecureTls", out var t) && t.ValueKind == JsonValueKind.True)
            h.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        // Requests running past 12 seconds are cancelled, and the resulting exception is caught in
        // Get or DownloadBytes and becomes null.
        _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(12) };
    }

    private async Task<JsonElement?> Get(string path)
    {
        try
        {
            using var r = await _http.GetAsync(_base + path);
            var body = await r.Content.ReadAsStringAsync();
            // A non-success status and a blank body both give null, so callers cannot tell an
            // error from an empty answer.
            if (!r.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body)) return null;
            using var doc = JsonDocument.Parse(body);
            // Clone is needed because the JsonDocument is disposed on return, while the cloned
            // element outlives it.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    // Gevonden bedreigingen van dit apparaat — GET /api/antivirus/free/agents/{id}/detail (threats).
    public async Task<List<Detection>> Detections()
    {
        var outp = new List<Detection>();
        var id = AppData.Cfg("regId", "");
        // Without a registration id there is no agent to query, so the empty list is returned
        // without any request.
        if (string.IsNullOrEmpty(id)) return outp;
        var j = await Get($"/api/antivirus/free/agents/{id}/detail");
        // A missing or non-array "threats" leaves the list empty.
        if (j is { } e && e.TryGetProperty("threats", out var t) && t.ValueKind == JsonValueKind.Array)
            foreach (var x in t.EnumerateArray())
                outp.Add(new Detection(Str(x, "target"), Str(x, "threatName"), Str(x, "type"), Str(x, "source"),
                    Str(x, "action"), Str(x, "ts")));
        return outp;
    }

    // Dekkingsmatrix (raw JSON).
    public async Task<JsonElement?> Matrix()
        => await Get("/api/antivirus/free/matrix");

    // Partner-notice uit /notices.
    public async Task<PartnerInfo?> Notices()
    {
        var j = await Get("/api/antivirus/free/notices");
        // Both "notices" and its "partner" member must be JSON objects, otherwise the result is
        // null.
        if (j is { } e && e.TryGetProperty("notices", out var n) && n.ValueKind == JsonValueKind.Object
            && n.TryGetProperty("partner", out var p) && p.ValueKind == JsonValueKind.Object)
            return new PartnerInfo(Str(p, "name"), Str(p, "contact"), Str(p, "logoUrl"), Str(p, "website"), Str(p, "email"));
        return null;
    }

    // Download rauwe bytes van een URL of pad (bv. het logo).
    public async Task<byte[]?> DownloadBytes(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            // Absolute URLs pass through unchanged, while relative paths get the base and a slash,
            // so "logo.png" becomes base + "/logo.png".
            string u = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                       ? url
                       : _base + (url.StartsWith("/") ? url : "/" + url);
            using var r = await _http.GetAsync(u);
            if (!r.IsSuccessStatusCode) return null;
            return await r.Content.ReadAsByteArrayAsync();
        }
        catch { return null; }
    }

    /// <summary>
    /// A missing or non-string value gives "", so the records never hold null.
    /// </summary>
    private static string Str(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}

public sealed record Detection(
    string Target, string Name, string Type, string Source, string Action, string Ts);

public sealed record PartnerInfo(
    string Name, string Contact, string LogoUrl, string Website, string Email);
