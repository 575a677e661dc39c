/*
 * Gives the desktop app a read-and-request view of state kept as files in one shared folder.
 * Status, config, quarantine records and definition headers are read fresh from disk on every
 * call, and commands go back as small JSON files that another process picks up. Readers swallow
 * errors and fall back to null, zero, false, -1 or an empty list, so a missing or half-written
 * file shows as unknown instead of throwing. Realtime state combines the status file's running
 * flag with an off-flag file that SetRealtime creates or removes.
 */
using System.IO;
using System.Text.Json;

namespace MelbeBex.App;

/// Leest de gedeelde data die de service schrijft + stuurt commands.
public static class AppData
{
    /// <summary>
    /// The folder is machine-wide, so every user and the writing process see the same files; every
    /// path below is built under it.
    /// </summary>
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IxnoDex Security Free");

    static readonly JsonSerializerOptions Opts = new() { PropertyNameCaseInsensitive = true };

    public static JsonElement? ReadJson(string file)
    {
        // Any read or parse failure, such as malformed JSON or a locked file, yields null, the
        // same as a missing file.
        try
        {
            var p = Path.Combine(DataDir, file);
            if (!File.Exists(p)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(p));
            // Clone detaches the root from the document, so the returned element stays valid after
            // the using disposes the JsonDocument.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }

    public static string Cfg(string key, string dflt = "")
    {
        var c = ReadJson("config.json");
        // Only string values count: a missing key, a non-string value such as a number, or an
        // unreadable config all return dflt.
        if (c is { } e && e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            return v.GetString() ?? dflt;
        return dflt;
    }

    public static bool RealtimeActive()
    {
        var s = ReadJson("realtime-status.json");
        // Active needs running to be true and no realtime-off.flag on disk; ServerOnline reads the
        // same running value but ignores the flag.
        if (s is { } e && e.TryGetProperty("running", out var r))
            return r.ValueKind == JsonValueKind.True && !File.Exists(Path.Combine(DataDir, "realtime-off.flag"));
        return false;
    }

    public static List<QItem> Quarantine()
    {
        var list = new List<QItem>();
        var qdir = Path.Combine(DataDir, "quarantine");
        if (!Directory.Exists(qdir)) return list;
        // Each JSON file is one item, in the order Directory.GetFiles returns them. A file that
        // fails to parse or lacks id is skipped silently, and absent optional fields become empty
        // strings.
        foreach (var f in Directory.GetFiles(qdir, "*.json"))
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(f));
                var r = doc.RootElement;
                list.Add(new QItem(
                    r.GetProperty("id").GetString() ?? "",
                    r.TryGetProperty("original", out var o) ? o.GetString() ?? "" : "",
                    r.TryGetProperty("signature", out var s) ? s.GetString() ?? "" : "",
                    r.TryGetProperty("quarantinedAt", out var d) ? d.GetString() ?? "" : ""));
            }
            catch { }
        }
        return list;
    }

    public static bool ServerOnline()
    {
        var s = ReadJson("realtime-status.json");
        return s is { } e && e.TryGetProperty("running", out var r) && r.ValueKind == JsonValueKind.True;
    }

    public static int RealtimeChecked()
    {
        var s = ReadJson("realtime-status.json");
        // Zero when the file, the key or a numeric value is missing.
        return s is { } e && e.TryGetProperty("checked", out var c) && c.ValueKind == JsonValueKind.Number
            ? c.GetInt32() : 0;
    }

    /// Aantal definities uit de CVD-headers van daily/main (-1 onbekend).
    public static int DefsCount()
    {
        // Stays -1 until at least one header parses; after that the counts are summed. For
        // example, 300 in daily and 2000 in main give 2300, and if only main parses the result is
        // its count alone.
        int total = -1;
        foreach (var n in new[] { "daily", "main" })
            try
            {
                var f = Path.Combine(DataDir, "db", n + ".cvd");
                if (!File.Exists(f)) continue;
                using var fs = File.OpenRead(f);
                // Only the first 512 bytes are read, where the text header sits. Latin1 maps each
                // byte to one char, so binary bytes can't break decoding.
                var buf = new byte[512]; int r = fs.Read(buf, 0, 512);
                var head = System.Text.Encoding.Latin1.GetString(buf, 0, r);
                if (!head.StartsWith("ClamAV-VDB:")) continue;
                var parts = head.Split(':');
                // The fourth colon-separated field holds the count; if it doesn't parse as an int,
                // this file adds nothing.
                if (parts.Length > 3 && int.TryParse(parts[3], out var n2)) { if (total < 0) total = 0; total += n2; }
            }
            catch { }
        return total;
    }

    public static (int on, int total) FeatureCounts()
    {
        int on = 0, total = 0;
        var c = ReadJson("config.json");
        // Every property of features counts toward total, and only those set to true count toward
        // on. A missing or non-object features gives (0, 0).
        if (c is { } e && e.TryGetProperty("features", out var f) && f.ValueKind == JsonValueKind.Object)
            foreach (var p in f.EnumerateObject())
            {
                total++;
                if (p.Value.ValueKind == JsonValueKind.True) on++;
            }
        return (on, total);
    }

    public static bool ScanBusy() { return StateRunning("scan-state.json"); }
    public static bool SyncBusy() { return StateRunning("sync-state.json"); }
    static bool StateRunning(string file)
    {
        var s = ReadJson(file);
        return s is { } e && e.TryGetProperty("running", out var r) && r.ValueKind == JsonValueKind.True;
    }

    // Commands (bestanden naar de map waarvan de service leest).
    public static bool RequestScan(string scope = "quick")
    { return Touch("scan-request.json", JsonSerializer.Serialize(new { scope, ts = DateTime.UtcNow.ToString("o") })); }

    /// <summary>
    /// Carries no data; only the file is written.
    /// </summary>
    public static bool RequestSync() { return Touch("sync-request.json", "{}"); }

    public static bool QuarantineAction(string op, string id)
    { return Touch("quarantine-action.json", JsonSerializer.Serialize(new { op, id })); }

    public static bool SetRealtime(bool on)
    {
        var flag = Path.Combine(DataDir, "realtime-off.flag");
        // Turning on deletes the flag and turning off writes it; false when that failed.
        try { if (on) { if (File.Exists(flag)) File.Delete(flag); } else File.WriteAllText(flag, "off"); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Each request overwrites the previous file of the same name, so a second request before the
    /// service reads it replaces the first. False when the file could not be written.
    /// </summary>
    static bool Touch(string file, string content)
    { 
        // DataDir is created first, so a request can be written even before the folder exists.
        try { Directory.CreateDirectory(DataDir); File.WriteAllText(Path.Combine(DataDir, file), content); return true; } 
        catch { return false; } 
    }
}

/// <summary>
/// One quarantine entry as built by Quarantine; At keeps the stored text unparsed.
/// </summary>
public sealed record QItem(string Id, string Original, string Signature, string At);
