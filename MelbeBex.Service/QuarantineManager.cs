/*
 * Moves a flagged file into a quarantine folder under the data directory as an id-prefixed blob,
 * with an id.json metadata file beside it. Items can later be listed, hashed, restored or deleted
 * by that id. Blobs are found by the pattern id_* and metadata by id.json, so the GUID returned by
 * MoveToQuarantine is the key every later call needs. Per-item failures are logged or swallowed
 * and come back as null or false.
 */
using System.Security.Cryptography;

namespace MelbeBex.Service;

/// <summary>Quarantainemodel: bestanden worden verplaatst naar de quarantainemap onder de datamap, met een JSON-metabestand per item.</summary>
public sealed class QuarantineManager
{
    public static string Dir => Path.Combine(AgentConfig.DataDir, "quarantine");

    public string? MoveToQuarantine(string path, string sig)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var id = Guid.NewGuid().ToString("N");
            // The GUID prefix keeps files with equal names apart, e.g. report.docm becomes
            // <id>_report.docm.quarantined.
            var blob = Path.Combine(Dir, id + "_" + Path.GetFileName(path) + ".quarantined");
            File.Move(path, blob, true);
            var meta = new { id, original = path, signature = sig, quarantinedAt = DateTime.UtcNow.ToString("o") };
            // This is written after the move, so a failed move leaves no metadata behind. A failed
            // write leaves a blob without a .json, which List does not show.
            File.WriteAllText(Path.Combine(Dir, id + ".json"), System.Text.Json.JsonSerializer.Serialize(meta));
            return id;
        }
        catch (Exception ex) { Log.Write("quarantaine mislukt voor " + path + ": " + ex.Message); return null; }
    }

    /// <summary>SHA-256 van het quarantaine-blob.</summary>
    public string? Sha256(string id)
    {
        try
        {
            // Takes the first file matching id_*, and returns null when there is none.
            var blob = Directory.GetFiles(Dir, id + "_*").FirstOrDefault();
            if (blob is null) return null;
            using var fs = File.OpenRead(blob);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch { return null; }
    }

    public List<QuarantineItem> List()
    {
        var list = new List<QuarantineItem>();
        if (!Directory.Exists(Dir)) return list;
        // Only metadata files are enumerated; unreadable or malformed ones are skipped silently.
        foreach (var meta in Directory.GetFiles(Dir, "*.json"))
        {
            try { var m = System.Text.Json.JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(meta), AgentConfig.JsonOpts); if (m != null) list.Add(m); }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// Without a blob or an original path nothing is restored: the .json stays and false is
    /// returned.
    /// </summary>
    public bool Restore(string id)
    {
        try
        {
            var json = Path.Combine(Dir, id + ".json");
            if (!File.Exists(json)) return false;
            var meta = System.Text.Json.JsonSerializer.Deserialize<QuarantineItem>(File.ReadAllText(json), AgentConfig.JsonOpts);
            var blob = Directory.GetFiles(Dir, id + "_*").FirstOrDefault();
            // Both the blob and a non-empty original path are required; otherwise nothing moves.
            if (blob != null && !string.IsNullOrEmpty(meta?.Original))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(meta.Original)!);
                // Overwrites any file now at the original path.
                File.Move(blob, meta.Original, true);
            }
            else return false;
            // Deleted only after the move succeeded, so a failed move leaves the item listed.
            File.Delete(json);
            Log.Write("Quarantaine teruggezet: " + meta?.Original);
            return true;
        }
        catch (Exception ex) { Log.Write("terugzetten mislukt: " + ex.Message); return false; }
    }

    public bool Remove(string idValue)
    {
        // Accepts several ids split on spaces, commas or semicolons, e.g. "a1, b2;c3" gives three.
        // An empty or separator-only string gives none and returns false.
        var ids = idValue.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
        var allOk = ids.Length > 0;
        foreach (var id in ids)
        {
            try
            {
                foreach (var f in Directory.GetFiles(Dir, id + "_*")) File.Delete(f);
                var json = Path.Combine(Dir, id + ".json");
                if (File.Exists(json)) File.Delete(json);
                // Rechecked after deleting, so an item whose blob or metadata survives counts as a
                // failure even without an exception.
                var stillThere = Directory.GetFiles(Dir, id + "_*").Length > 0 || File.Exists(json);
                if (stillThere) { allOk = false; Log.Write("Quarantaine verwijderen MISLUKT (" + id + ")"); }
                else Log.Write("Quarantaine definitief verwijderd: " + id);
            }
            catch (Exception ex) { allOk = false; Log.Write("verwijderen mislukt (" + id + "): " + ex.Message); }
        }
        return allOk;
    }
}

/// <summary>
/// Filled from each metadata file that MoveToQuarantine writes.
/// </summary>
public sealed class QuarantineItem
{
    public string Id { get; set; } = "";
    public string Original { get; set; } = "";
    public string Signature { get; set; } = "";
    public string QuarantinedAt { get; set; } = "";
}
