/*
 * Keeps local scanner data in step with the update server by reading JSON manifests through
 * HttpApi and writing the files they name. Standard definition files are fetched when the manifest
 * version is newer than the version read from the local file header. Extra databases are synced by
 * SHA-256 and tracked in a marker file so that dropped ones can be deleted later; any change ends
 * in Reload on the passed ClamAvManager. The engine build is fetched as a zip, checked against the
 * manifest hash and unpacked. Failures inside the download steps are caught and logged rather than
 * thrown.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace MelbeBex.Service;

/// <summary>Haalt ClamAV-definities, eigen/extra databases en engine-builds op van de
/// update-server.</summary>
public sealed class UpdateManager
{
    private readonly AgentConfig _cfg;
    public UpdateManager(AgentConfig cfg) => _cfg = cfg;

    /// <summary>
    /// Returns quietly when the manifest is missing or has no "db" object; entries that are absent,
    /// not objects or return an empty download are skipped while the loop goes on.
    /// </summary>
    public async Task UpdateDefinitionsAsync()
    {
        // Policy: definitie-updates kan de MSP uitschakelen (feature "sigAuto=false").
        if (!_cfg.Feature("sigAuto", true)) return;
        using var api = new HttpApi(_cfg);
        try
        {
            using var manifestDoc = await api.GetAsync("/brilelia/clamav/manifest.json");
            if (manifestDoc is null) return;
            if (!manifestDoc.RootElement.TryGetProperty("db", out var db)) return;

            // Database-map uit config, anders DataDir\db.
            var dbDir = string.IsNullOrEmpty(_cfg.DbDir)
                ? Path.Combine(AgentConfig.DataDir, "db")
                : _cfg.DbDir;
            Directory.CreateDirectory(dbDir);

            foreach (var name in new[] { "main", "daily", "bytecode" })
            {
                if (!db.TryGetProperty(name, out var info) || info.ValueKind != JsonValueKind.Object) continue;
                // A missing or non-numeric version becomes 0, which later means the file is always
                // downloaded.
                var remoteVer = info.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;
                var local = Path.Combine(dbDir, name + ".cvd");
                var localVer = remoteVer > 0 ? ReadCvdVersion(local) : int.MaxValue;
                // Example: remote 27000 with a local header of 27000 skips the file; a local
                // 26999, or a missing file read as 0, downloads it. With a remote version of 0 the
                // condition is false, so the file is fetched on every run.
                if (remoteVer > 0 && localVer >= remoteVer) continue; // al actueel
                var bytes = await api.GetBytesAsync($"/brilelia/clamav/db/{name}.cvd");
                if (bytes is null || bytes.Length == 0) continue;
                File.WriteAllBytes(local, bytes);
                Log.Write($"Definitie {name}.cvd -> v{remoteVer}");
            }
        }
        catch (Exception ex) { Log.Write("defs update mislukt: " + ex.Message); }
    }

    /// <summary>DB-map waar clamd de eigen/extra definities uit laadt.</summary>
    private string DbDir => string.IsNullOrEmpty(_cfg.DbDir)
        ? Path.Combine(AgentConfig.DataDir, "db") : _cfg.DbDir;

    /// <summary>
    /// JSON list of the file names this class placed in the DB folder, kept there so later runs
    /// know which files they may delete.
    /// </summary>
    private string CustomMarkerPath => Path.Combine(DbDir, ".brilelia-customdbs.json");

    /// <summary>Volledig pad van een DB-bestand binnen de DB-map; null als de naam erbuiten valt.</summary>
    private static string? PathInDbDir(string dbDir, string file)
    {
        try
        {
            var root = Path.GetFullPath(dbDir);
            // If file is already rooted, Path.Combine returns it unchanged, and ".." segments are
            // resolved by GetFullPath; the prefix test below then rejects anything that ends up
            // outside root.
            var full = Path.GetFullPath(Path.Combine(root, file));
            // The trailing separator keeps a sibling folder such as db2 from matching a root named
            // db.
            var prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
            // The comparison ignores case; a name that makes GetFullPath throw also yields null.
            return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? full : null;
        }
        catch { return null; }
    }

    private static string? Sha256OfFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            using var sha = SHA256.Create();
            // Lowercase hex; any read error returns null, which never equals a manifest hash and
            // so forces a re-download in UpdateCustomDbsAsync.
            return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }
        catch { return null; }
    }

    private List<string> LoadCustomMarker()
    {
        try
        {
            // A missing, unreadable or non-list marker gives an empty list, so nothing is treated
            // as managed.
            if (File.Exists(CustomMarkerPath))
                return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(CustomMarkerPath)) ?? new();
        }
        catch { }
        return new();
    }

    private void SaveCustomMarker(List<string> files)
    {
        try { File.WriteAllText(CustomMarkerPath, JsonSerializer.Serialize(files)); } catch { }
    }

    /// <summary>Eigen/extra definities: haalt het manifest op en synct de bestanden naar de
    /// DB-map (SHA-256-vergelijking); bij wijziging → clamd reload.</summary>
    public async Task UpdateCustomDbsAsync(ClamAvManager clam)
    {
        var dbDir = DbDir;
        Directory.CreateDirectory(dbDir);
        // Loaded before the feature check because both branches need it: to delete files when the
        // feature is off, and to find stale files when it is on.
        var managed = LoadCustomMarker();
        var changed = false;

        // Functie uitgezet → verwijder de eigen/extra DB's die wij beheren.
        if (!_cfg.Feature("customDbs", true))
        {
            foreach (var f in managed)
            {
                // Each name goes through PathInDbDir again, so only paths that resolve inside the
                // DB folder are deleted; errors on a single file are ignored.
                try { var p = PathInDbDir(dbDir, f); if (p is not null && File.Exists(p)) { File.Delete(p); changed = true; } } catch { }
            }
            if (managed.Count > 0) SaveCustomMarker(new List<string>());
            if (changed) { Log.Write("Eigen/extra DB's verwijderd (functie uit) → clamd reload"); clam.Reload(); }
            return;
        }

        using var api = new HttpApi(_cfg);
        try
        {
            using var doc = await api.GetAsync("/brilelia/clamav/customdb/manifest.json");
            // A missing or malformed manifest returns before the stale-file pass, leaving both the
            // files and the marker as they are.
            if (doc is null) return;
            if (!doc.RootElement.TryGetProperty("dbs", out var dbs) || dbs.ValueKind != JsonValueKind.Array)
                return;

            var wanted = new List<string>();
            foreach (var e in dbs.EnumerateArray())
            {
                var file = e.TryGetProperty("file", out var fe) ? fe.GetString() : null;
                var sha = e.TryGetProperty("sha256", out var s) ? s.GetString() : null;
                if (string.IsNullOrEmpty(file)) continue;
                var local = PathInDbDir(dbDir, file);
                if (local is null) continue;
                // Added before the download attempt, so a file whose download fails stays listed
                // and is not deleted in the cleanup pass.
                wanted.Add(file);
                // Without a manifest hash only presence is checked; with one, a mismatch or an
                // unreadable local file triggers a fetch.
                var need = !File.Exists(local)
                           || (!string.IsNullOrEmpty(sha) && !string.Equals(Sha256OfFile(local), sha, StringComparison.OrdinalIgnoreCase));
                if (!need) continue;
                var bytes = await api.GetBytesAsync($"/brilelia/clamav/customdb/{file}");
                if (bytes is null || bytes.Length == 0) continue;

                File.WriteAllBytes(local, bytes);
                changed = true;
                Log.Write($"Eigen/extra DB opgehaald: {file} ({bytes.Length} bytes)");
            }

            // Example: marker [a.ndb, b.ndb] with manifest [a.ndb] deletes b.ndb. Contains uses
            // the default, case-sensitive string comparison.
            foreach (var old in managed.Where(o => !wanted.Contains(o)))
            {
                try { var p = PathInDbDir(dbDir, old); if (p is not null && File.Exists(p)) { File.Delete(p); changed = true; Log.Write("Eigen/extra DB verwijderd: " + old); } } catch { }
            }
            SaveCustomMarker(wanted);
            if (changed) clam.Reload();
        }
        catch (Exception ex) { Log.Write("custom-db update mislukt: " + ex.Message); }
    }

    /// <summary>Engine-update: noemt het manifest een andere engine-versie, dan wordt de
    /// ClamAV-build (zip) opgehaald, tegen de SHA-256 uit het manifest gecontroleerd, clamd
    /// gestopt (dll-locking) en de zip in de engine-map uitgepakt.</summary>
    public async Task<bool> UpdateEngineAsync()
    {
        using var api = new HttpApi(_cfg);
        string? tmp = null;
        try
        {
            using var doc = await api.GetAsync("/brilelia/clamav/manifest.json");
            if (doc is null || !doc.RootElement.TryGetProperty("engine", out var eng)
                || eng.ValueKind != JsonValueKind.Object) return false;
            var want = eng.TryGetProperty("version", out var v) ? v.GetString() : null;
            if (string.IsNullOrEmpty(want)) return false;
            var sha = eng.TryGetProperty("sha256", out var sh) ? sh.GetString() : null;
            // A configured EngineDir is used only if that folder exists; otherwise a fixed folder
            // under Program Files is used.
            var dir = !string.IsNullOrEmpty(_cfg.EngineDir) && Directory.Exists(_cfg.EngineDir)
                ? _cfg.EngineDir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IxnoDex Security Free", "engine");
            // An install counts as present when clamscan.exe exists anywhere below the folder.
            var has = Directory.Exists(dir) && Directory.GetFiles(dir, "clamscan.exe", SearchOption.AllDirectories).Length > 0;
            if (has && _cfg.EngineVersion == want) return false;
            if (has && string.IsNullOrEmpty(_cfg.EngineVersion))
            {
                // Bestaande installatie van vóór dit mechanisme: versie alleen herkennen.
                _cfg.EngineVersion = want; _cfg.Save();
                return false;
            }
            Log.Write("Engine ophalen: " + (has ? _cfg.EngineVersion : "(geen)") + " -> " + want);
            Directory.CreateDirectory(dir);
            var zip = await api.GetBytesAsync("/brilelia/clamav/engine.zip");
            // A failed download returns before anything is stopped or overwritten. In the check
            // below, ToHexString gives uppercase and the comparison ignores case; a manifest
            // without sha256 never matches, so the update is refused.
            if (zip is null || zip.Length == 0) return false;
            // Alleen een zip waarvan de SHA-256 gelijk is aan die uit het manifest wordt uitgepakt.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(zip)), sha, StringComparison.OrdinalIgnoreCase))
            { Log.Write("Engine-update GEWEIGERD: SHA-256 van engine.zip komt niet overeen met het manifest."); return false; }
            // Fixed temp name; the finally block deletes it whether extraction succeeds or throws.
            tmp = Path.Combine(Path.GetTempPath(), "brilelia-engine-update.zip");
            File.WriteAllBytes(tmp, zip);
            // Every clamd process is killed so the engine files it holds open can be overwritten,
            // and the 800 ms pause gives them time to exit. Nothing in this method starts clamd
            // again.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("clamd"))
            {
                try { p.Kill(); } catch { }
            }
            System.Threading.Thread.Sleep(800);
            System.IO.Compression.ZipFile.ExtractToDirectory(tmp, dir, overwriteFiles: true);
            // The executable is searched for again because the zip may place it in a subfolder.
            // Config is saved only after it is found, so a failed extract keeps the old recorded
            // version and the next run tries again.
            var found = Directory.GetFiles(dir, "clamscan.exe", SearchOption.AllDirectories).FirstOrDefault();
            if (found is null) { Log.Write("engine-update: clamscan niet gevonden na uitpakken"); return false; }
            _cfg.EngineVersion = want; _cfg.EnginePath = found; _cfg.EngineDir = dir; _cfg.Save();
            Log.Write("Engine bijgewerkt naar " + want);
            return true;
        }
        catch (Exception ex) { Log.Write("engine update mislukt: " + ex.Message); return false; }
        finally { try { if (tmp != null) File.Delete(tmp); } catch { } }
    }

    /// <summary>Leest de versie uit de cvd-/cld-header: "ClamAV-VDB:dag maand jaar:VERSIE:..:handtekening:...".</summary>
    private static int ReadCvdVersion(string path)
    {
        try
        {
            // Returns 0 for a missing, unreadable or headerless file, which makes the caller
            // download whenever the remote version is positive.
            if (!File.Exists(path)) return 0;
            using var fs = File.OpenRead(path);
            var buf = new byte[512];
            var n = fs.Read(buf, 0, 512);
            var head = System.Text.Encoding.Latin1.GetString(buf, 0, n);
            if (!head.StartsWith("ClamAV-VDB:")) return 0;
            var parts = head.Split(':');
            // Example: "ClamAV-VDB:<date>:27000:..." splits into parts[0] the tag, parts[1] the
            // date and parts[2] = "27000".
            return parts.Length > 2 && int.TryParse(parts[2], out var ver) ? ver : 0;
        }
        catch { return 0; }
    }
}
