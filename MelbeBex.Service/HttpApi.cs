/*
 * Wraps one HttpClient aimed at the configured server base URL, with helpers for JSON GET, JSON
 * POST and byte downloads. Each instance owns its client and handler, and callers create one per
 * operation inside using. Paths are appended to the base after its trailing slashes are trimmed,
 * so callers pass paths that start with '/'.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;

namespace MelbeBex.Service;

/// <summary>HTTP helpers for the management server API.</summary>
public sealed class HttpApi : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _base;

    public HttpApi(AgentConfig cfg)
    {
        _base = cfg.ServerUrl.TrimEnd('/');
        var handler = new HttpClientHandler();
        if (cfg.AllowInsecureTls)
            handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
        // The 120 s timeout applies to every call, and exceeding it throws to the caller.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("MelbeBexFree/" + Worker.ThisVersion);
    }

    public async Task<JsonDocument?> GetAsync(string path)
    {
        using var resp = await _http.GetAsync(_base + path);
        var body = await resp.Content.ReadAsStringAsync();
        // Returns null on a non-success status or a blank body. A body that is not valid JSON
        // throws JsonException.
        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body)) return null;
        return JsonDocument.Parse(body);
    }

    public async Task<JsonDocument?> PostJsonAsync(string path, object body)
    {
        var json = JsonSerializer.Serialize(body);
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(_base + path, content);
        var txt = await resp.Content.ReadAsStringAsync();
        // The status code is not checked here; any non-blank body is parsed, and blank gives null.
        if (string.IsNullOrWhiteSpace(txt)) return null;
        return JsonDocument.Parse(txt);
    }

    public async Task<byte[]?> GetBytesAsync(string path)
    {
        using var resp = await _http.GetAsync(_base + path);
        // Returns null on a non-success status instead of throwing.
        return resp.IsSuccessStatusCode ? await resp.Content.ReadAsByteArrayAsync() : null;
    }

    public void Dispose() => _http.Dispose();
}
