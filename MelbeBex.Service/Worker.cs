/*
 * Runs a Windows background service that re-registers the agent, refreshes engine, definitions and
 * settings every 30 minutes, and keeps real-time protection and the block page in line with the
 * current config. The main loop and UI-triggered sync requests share one sync routine, and
 * `_syncLock` lets only one sync run at a time. Side loops run next to it: polling command files
 * from the UI, relaunching the tray app, and exchanging quarantine data with the portal. Scheduled
 * and manual scans both go through `LaunchScan`, whose busy flag lets only one scan run at once.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeBex.Service;

public sealed class Worker : BackgroundService
{
    /// <summary>
    /// Written to version.txt at startup and sent as `version` in every heartbeat.
    /// </summary>
    public const string ThisVersion = "0.5.15";

    /// <summary>
    /// Guards `_rt` and `_bp`, so a reconcile from the command loop and the shutdown in
    /// `ExecuteAsync` never start or stop them at the same time.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Holds at most one sync; `GuardedSync` takes it without waiting and skips the sync when it is
    /// already held.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);
    /// <summary>
    /// Replaced by a fresh load at the start of each sync, so changes on disk reach the next sync.
    /// </summary>
    private AgentConfig _cfg = AgentConfig.Load();
    private RealtimeManager? _rt;
    private BlockPageServer? _bp;
    /// <summary>
    /// Kept only in memory, so after a restart the scheduled scan may run again on the same day.
    /// </summary>
    private DateTime _lastScanDay = DateTime.MinValue;
    // Scan-schema (geleverd via /api/.../free/config, standaard = dagelijkse volledige scan)
    private bool _ssEnabled = true;
    /// <summary>
    /// The schedule fields are filled by `HeartbeatAsync` and never saved, so until the first
    /// successful heartbeat they keep these defaults.
    /// </summary>
    private string _ssFreq = "daily";
    private string _ssTime = "02:00";
    private int _ssDow = 1;
    private bool _ssFull = true;

    /// <summary>
    /// Set and cleared only through `Interlocked` calls in `LaunchScan`, because scheduled and
    /// UI-requested scans start on different threads.
    /// </summary>
    private int _scanBusy;   // 0/1 — voorkomt dubbele scan (automatisch vs. op verzoek)

    /// <summary>
    /// Start een scan op de achtergrond; haakt de echte voortgang aan StatusWriter zodat het
    /// UI en de systeemvakindicator lopen terwijl hij scant. Hetzelfde pad voor geplande en
    /// handmatige scans.
    /// </summary>
    private bool LaunchScan(ClamAvManager clam, bool full = false)
    {
        // The flag goes from 0 to 1 only if it was 0, so a second caller gets false and no scan is
        // queued.
        if (Interlocked.CompareExchange(ref _scanBusy, 1, 0) != 0) return false;  // er loopt al een scan
        _ = Task.Run(() =>
        {
            try
            {
                StatusWriter.WriteScanState(true);
                clam.EnsureClamd();                      // EICAR-detectie: daemon beschikbaar
                new ScanManager(_cfg, new ScanEngine(clam)).RunScan(full);
            }
            catch (Exception e) { Log.Write("scan-fout: " + e.Message); }
            finally
            {
                StatusWriter.WriteScanState(false);
                Interlocked.Exchange(ref _scanBusy, 0);
            }
        });
        // True means the scan was queued, not that it finished or succeeded.
        return true;
    }

    /// <summary>
    /// Starts the side loops, then syncs, waits 30 minutes and repeats until the service is
    /// stopped.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        Log.Write("IxnoDex Security service gestart (v" + ThisVersion + ")");
        try
        {
            // Failures creating the directory or writing the version file are ignored, so startup
            // goes on.
            Directory.CreateDirectory(AgentConfig.DataDir);
            File.WriteAllText(Path.Combine(AgentConfig.DataDir, "version.txt"), ThisVersion);
        }
        catch { }
        // Clears both status flags at startup, so a state left set by an earlier process does not
        // show as running.
        StatusWriter.WriteScanState(false);
        StatusWriter.WriteSyncState(false);

        // Achtergrond-loops die de sync niet blokkeren
        _ = Task.Run(() => CommandLoop(ct), ct);
        // These tasks are not awaited; each one ends on its own when the token is cancelled.
        _ = Task.Run(() => WatchdogLoop(ct), ct);
        _ = Task.Run(() => new UsbScanManager().Loop(ct), ct);
        _ = Task.Run(() => new RansomwareGuard().Loop(ct), ct);
        _ = Task.Run(() => QuarantineSyncLoop(ct), ct);
        _ = Task.Run(() => new BehaviorGuard().Loop(ct), ct);

        while (!ct.IsCancellationRequested)
        {
            await GuardedSync();
            // Cancelling the token throws out of the delay, which ends the loop and leads to the
            // shutdown below.
            try { await Task.Delay(TimeSpan.FromMinutes(30), ct); } catch { break; }
        }

        lock (_gate) { _rt?.Stop(); _bp?.Stop(); }
        Log.Write("service gestopt");
    }

    // Maakt de tray-app weer aan als de gebruiker hem afsluit (LocalSystem start geen GUI mee).
    // De app is single-instance, dus herhaald starten is onschadelijk.
    private async Task WatchdogLoop(CancellationToken ct)
    {
        string baseDir = AppContext.BaseDirectory;
        try
        {
            // Prefers the directory of the running executable and falls back to
            // `AppContext.BaseDirectory` when it cannot be read.
            string? p = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName;
            if (!string.IsNullOrEmpty(p)) baseDir = Path.GetDirectoryName(p) ?? baseDir;
        }
        catch { }
        string appExe = Path.Combine(baseDir, "MelbeBex.exe");

        while (!ct.IsCancellationRequested)
        {
            // Called every 15 seconds; failures are ignored so a single error does not end the
            // watchdog.
            try { UserSessionLauncher.EnsureRunning(appExe); } catch { }
            try { await Task.Delay(TimeSpan.FromSeconds(15), ct); } catch { break; }
        }
    }

    // Quarantaine-record naar de portal (kluisdata) + portal-verzoeken (herstel/verwijder)
    private async Task QuarantineSyncLoop(CancellationToken ct)
    {
        var q = new QuarantineManager();
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A new `HttpApi` is built on each pass, so it uses the `_cfg` that the latest
                // sync loaded.
                using var api = new HttpApi(_cfg);

                // A local function rather than a value, so the second post below rebuilds the list
                // after the commands have changed it.
                object Record() => new
                {
                    agentId = _cfg.AgentId,
                    items = q.List().Select(i => new
                    {
                        id = i.Id, original = i.Original, signature = i.Signature,
                        quarantinedAt = i.QuarantinedAt, sha256 = q.Sha256(i.Id)
                    }).ToList()
                };

                using var r = await api.PostJsonAsync("/api/antivirus/free/agents/quarantine-sync", Record());
                // Isolation changes only if the `isolate` feature is on and the reply has the
                // property, and it is switched on only for a JSON `true`.
                if (r != null && _cfg.Feature("isolate", true) &&
                    r.RootElement.TryGetProperty("isolate", out var iso))
                    IsolationManager.Apply(iso.ValueKind == JsonValueKind.True, _cfg);

                if (r != null && r.RootElement.TryGetProperty("commands", out var cmds) &&
                    cmds.ValueKind == JsonValueKind.Array && cmds.GetArrayLength() > 0)
                {
                    // Commands without an id are skipped; an op other than `restore` or `delete`
                    // counts as failed and is only logged.
                    foreach (var c in cmds.EnumerateArray())
                    {
                        string? id = c.TryGetProperty("id", out var i2) ? i2.GetString() : null;
                        string? op = c.TryGetProperty("op", out var o2) ? o2.GetString() : null;
                        if (string.IsNullOrEmpty(id)) continue;
                        bool ok = op == "restore" ? q.Restore(id) : op == "delete" ? q.Remove(id) : false;
                        Log.Write($"Remote quarantaine-actie: {op} {id} -> {(ok ? "ok" : "mislukt")}");
                    }
                    (await api.PostJsonAsync("/api/antivirus/free/agents/quarantine-sync", Record()))?.Dispose();
                }
            }
            catch (Exception e) { Log.Write("quarantaine-sync fout: " + e.Message); }
            // Any error in a pass is logged and the loop goes on after 30 seconds.
            try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch { break; }
        }
    }

    private async Task GuardedSync()
    {
        // A zero timeout means a sync already running makes this call return at once instead of
        // queueing a second sync.
        if (!await _syncLock.WaitAsync(0)) return;
        try { await SyncAsync(); }
        catch (Exception e) { Log.Write("sync-fout: " + e.Message); }
        finally { _syncLock.Release(); }
    }

    private async Task SyncAsync()
    {
        // Reloaded again after the heartbeat, so later steps see the config as stored, including
        // anything the heartbeat saved.
        _cfg = AgentConfig.Load();
        await HeartbeatAsync();
        _cfg = AgentConfig.Load();
        // When the self-update check returns true, the rest of this sync is skipped.
        if (await new SelfUpdateManager(_cfg).CheckAsync()) return;

        // The order matters: the engine and definitions are updated before `ApplyConfig`, and the
        // custom databases get the same `ClamAvManager` after that.
        var clam = new ClamAvManager(_cfg);
        var upd = new UpdateManager(_cfg);
        await upd.UpdateEngineAsync();
        await upd.UpdateDefinitionsAsync();
        clam.ApplyConfig();
        await upd.UpdateCustomDbsAsync(clam);
        await new BlocklistManager(_cfg).ApplyAsync();

        Reconcile(clam);
        TamperManager.Apply(_cfg.Feature("tamper", true));
        if (_cfg.Feature("defenderManage", true))
            DefenderManager.Harden(_cfg.EngineDir, QuarantineManager.Dir, AgentConfig.DataDir);

        // Last step, so a scheduled scan uses the definitions and settings just refreshed.
        MaybeScheduledScan(clam);
    }

    private void Reconcile(ClamAvManager clam)
    {
        lock (_gate)
        {
            // The pause flag file, set from the tray, turns real-time protection off even when the
            // feature is enabled.
            bool pauzeFlag = File.Exists(Path.Combine(AgentConfig.DataDir, "realtime-off.flag"));
            bool realtime = _cfg.Feature("realtime", true) && !pauzeFlag;
            if (realtime && (_rt == null || !_rt.Running))
            {
                // A stopped or missing manager is replaced by a new one; a running one only gets
                // the new config.
                _rt?.Stop(); _rt = new RealtimeManager(_cfg, new ScanEngine(clam)); _rt.Start();
            }
            else if (realtime) _rt!.UpdateConfig(_cfg);    // paden actueel houden
            else { _rt?.Stop(); _rt = null; }

            if (_cfg.BlockPage)
            {
                // Unlike the real-time manager, a running block page server is not given the new
                // config.
                if (_bp == null || !_bp.Running) { _bp = new BlockPageServer(_cfg); _bp.Start(); }
            }
            else { _bp?.Stop(); _bp = null; }
        }
    }

    private void MaybeScheduledScan(ClamAvManager clam)
    {
        // The scan runs only if both the feature flag and the portal schedule allow it.
        if (!_cfg.Feature("scheduledScan", true) || !_ssEnabled) return;
        var now = DateTime.Now;
        if (now.Date <= _lastScanDay) return;   // al geweest vandaag

        // Parses `HH:mm`; a part that is missing or not a number falls back to hour 2 or minute 0,
        // so "7" means 07:00 and "x:15" means 02:15.
        string[] hm = (_ssTime ?? "02:00").Split(':');
        int hh = hm.Length > 0 && int.TryParse(hm[0], out var h) ? h : 2;
        int mm = hm.Length > 1 && int.TryParse(hm[1], out var m) ? m : 0;
        // The check runs once per sync, so with the 30-minute loop the scan begins at the first
        // sync on or after the set time.
        if (now < now.Date.AddHours(hh).AddMinutes(mm)) return;      // nog niet gewenste tijd

        // Any frequency other than "weekly" is treated as daily.
        if (_ssFreq == "weekly")
        {
            // .NET: zo=0, ma=1..za=6 → omzetten naar zo=7
            int today = (int)now.DayOfWeek; if (today == 0) today = 7;
            // With Sunday moved to 7, `_ssDow` runs from Monday=1 to Sunday=7; for example, on a
            // Sunday with `_ssDow` 7 the scan goes ahead.
            if (today != _ssDow) return;
        }

        // Loopt er al een scan, dan blijft de dag open en probeert de volgende sync het opnieuw.
        if (!LaunchScan(clam, _ssFull)) return;
        // Set only after a successful launch, so at most one scheduled scan is started per day.
        _lastScanDay = now.Date;
        Log.Write($"Geplande scan ({(_ssFull ? "volledig" : "snel")}) om {_ssTime} gestart");
    }

    /// <summary>
    /// Polls the data directory every 2 seconds for request files from the UI and acts on each one.
    /// </summary>
    private async Task CommandLoop(CancellationToken ct)
    {
        bool lastOff = File.Exists(Path.Combine(AgentConfig.DataDir, "realtime-off.flag"));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                string reqFile = Path.Combine(AgentConfig.DataDir, "scan-request.json");
                if (File.Exists(reqFile))
                {
                    // "Volledige scan" als het verzoek scope=full bevat, anders de klassieke snelle smart-scan.
                    bool full = false;
                    // An unreadable or malformed request still starts a quick scan, because `full`
                    // stays false.
                    try
                    {
                        using var d = JsonDocument.Parse(File.ReadAllText(reqFile));
                        full = d.RootElement.TryGetProperty("scope", out var sc) && sc.GetString() == "full";
                    }
                    catch { }
                    try { File.Delete(reqFile); } catch { }
                    // The file is deleted before the launch, so if a scan is already running this
                    // request is dropped, not retried.
                    LaunchScan(new ClamAvManager(_cfg), full);
                }

                // Quarantaine-actie (herstellen / verwijderen) vanuit de UI
                string qFile = Path.Combine(AgentConfig.DataDir, "quarantine-action.json");
                // The file is read before it is deleted, so a failed read is logged by the outer
                // catch and leaves the file for the next pass.
                if (File.Exists(qFile))
                {
                    string json = File.ReadAllText(qFile);
                    try { File.Delete(qFile); } catch { }
                    HandleQuarantine(json);
                }

                // "Sync now" vanuit de UI: vernieuw definities + configuratie
                string syncFile = Path.Combine(AgentConfig.DataDir, "sync-request.json");
                if (File.Exists(syncFile))
                {
                    try { File.Delete(syncFile); } catch { }
                    StatusWriter.WriteSyncState(true);
                    try { await GuardedSync(); }
                    finally { StatusWriter.WriteSyncState(false); }
                }

                // Reconcile zodra de tray de pauze-status heeft veranderd
                bool off = File.Exists(Path.Combine(AgentConfig.DataDir, "realtime-off.flag"));
                // `lastOff` starts from the state at loop start, so a reconcile happens only when
                // the flag file appears or disappears.
                if (off != lastOff) { lastOff = off; Reconcile(new ClamAvManager(_cfg)); }
            }
            catch (Exception e) { Log.Write("command-fout: " + e.Message); }
            try { await Task.Delay(2000, ct); } catch { break; }
        }
    }

    /// <summary>
    /// Runs a quarantine action from the UI; errors are logged and not passed on.
    /// </summary>
    private void HandleQuarantine(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            string? op = doc.RootElement.TryGetProperty("op", out var o) ? o.GetString() : null;
            string? id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() : null;
            if (string.IsNullOrEmpty(id)) return;
            var q = new QuarantineManager();
            // Any op other than `restore`, including a missing one, removes the item.
            if (op == "restore") q.Restore(id);
            else q.Remove(id);
        }
        catch (Exception e) { Log.Write("quarantaine-actie fout: " + e.Message); }
    }

    /// <summary>
    /// Registers the agent and pulls the feature matrix, scan schedule and allowlist, applying each
    /// to `_cfg` or the schedule fields.
    /// </summary>
    private async Task HeartbeatAsync()
    {
        using var api = new HttpApi(_cfg);
        var body = new
        {
            agentId = _cfg.AgentId, email = _cfg.Email, name = _cfg.Name, edition = _cfg.Edition,
            hostname = Environment.MachineName, user = Environment.UserName,
            platform = "windows", os = Environment.OSVersion.VersionString,
            build = Environment.OSVersion.Version.ToString(), version = ThisVersion,
            installedAt = _cfg.InstalledAt,
            status = DefenderManager.Status()     // Windows Defender-status (for conflict-waarschuwing)
        };
        using var r = await api.PostJsonAsync("/api/antivirus/free/register-agent", body);
        // A null reply or an `ok` that is missing or false logs a failure and skips the matrix,
        // schedule and allowlist fetches for this sync.
        if (r == null || !r.RootElement.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        { Log.Write("Heartbeat MISLUKT"); return; }

        var reg = r.RootElement.GetProperty("registration");
        string? regId = reg.TryGetProperty("id", out var ri) ? ri.GetString() : null;
        string? edition = reg.TryGetProperty("edition", out var ei) ? ei.GetString() : _cfg.Edition;
        // Protection counts as active unless the reply sets `protectionActive` to false.
        bool protOn = !(reg.TryGetProperty("protectionActive", out var pa) && pa.ValueKind == JsonValueKind.False);
        Log.Write($"Heartbeat ok — reg={regId} editie={edition}{(protOn ? "" : " (licentie GESTOPT — bescherming uit)")}");

        bool dirty = false;
        // The stored values change only when the reply holds a non-empty value that differs, and
        // `dirty` marks that a save is needed.
        if (!string.IsNullOrEmpty(regId) && _cfg.RegId != regId) { _cfg.RegId = regId; dirty = true; }
        if (!string.IsNullOrEmpty(edition) && _cfg.Edition != edition) { _cfg.Edition = edition; dirty = true; }

        // Feature-matrix → lokale flags voor het opgeloste editie-niveau
        try
        {
            using var mx = await api.GetAsync("/api/antivirus/free/matrix");
            if (mx != null && mx.RootElement.TryGetProperty("matrix", out var matrix))
            {
                // A null edition is treated as "free"; "free" and "plus" keep their own column,
                // and every other value, including unknown ones, reads the "trial" column.
                string lvl = (edition ?? "free").ToLowerInvariant() switch
                {
                    "free" => "free", "plus" => "plus", "activeplus" or "trial" or "active" => "trial", _ => "trial"
                };
                var eff = new Dictionary<string, bool>();
                foreach (var prop in matrix.EnumerateObject())
                {
                    var arr = prop.Value;
                    // A boolean in the level's column wins; otherwise only a `true` in "trial"
                    // enables the feature, so `{"free":null,"trial":true}` at level "free" gives
                    // true.
                    bool on = (arr.TryGetProperty(lvl, out var lv) &&
                               (lv.ValueKind == JsonValueKind.True || lv.ValueKind == JsonValueKind.False))
                              ? lv.GetBoolean()
                              : arr.TryGetProperty("trial", out var tr) && tr.ValueKind == JsonValueKind.True;
                    eff[prop.Name] = protOn && on;   // beschermings-features uit bij verval-gestopte licentie
                }
                // Vervallen licentie: zet bescherming geforceerd uit. Afmelden blijft werken.
                if (!protOn) foreach (var k in eff.Keys.ToList()) eff[k] = false;
                // An empty matrix leaves the existing features, mail protection and block page
                // setting as they were.
                if (eff.Count > 0)
                {
                    _cfg.Features = eff;
                    // Features missing from the matrix count as off.
                    _cfg.MailProtect = eff.GetValueOrDefault("mailProtect");
                    _cfg.BlockPage = eff.GetValueOrDefault("blockPage");
                    dirty = true;
                }
            }
        }
        catch (Exception e) { Log.Write("matrix ophalen mislukt: " + e.Message); }

        // Portaalbeheerd scan-schema (geplande dagelijkse scan)
        try
        {
            using var fc = await api.GetAsync("/api/antivirus/free/config");
            if (fc != null && fc.RootElement.TryGetProperty("config", out var conf) &&
                conf.TryGetProperty("scheduledScan", out var ss))
            {
                // Each field falls back to its default when absent or of the wrong type; only an
                // explicit `false` disables the schedule and only "quick" selects a quick scan.
                _ssEnabled = !(ss.TryGetProperty("enabled", out var se) && se.ValueKind == JsonValueKind.False);
                _ssFreq = ss.TryGetProperty("frequency", out var sf) && sf.ValueKind == JsonValueKind.String ? sf.GetString() ?? "daily" : "daily";
                _ssTime = ss.TryGetProperty("time", out var st2) && st2.ValueKind == JsonValueKind.String ? st2.GetString() ?? "02:00" : "02:00";
                _ssDow = ss.TryGetProperty("dayOfWeek", out var sd) && sd.ValueKind == JsonValueKind.Number ? sd.GetInt32() : 1;
                _ssFull = !(ss.TryGetProperty("scope", out var scp) && scp.GetString() == "quick");   // anders standaard volledige scan
            }
        }
        catch (Exception e) { Log.Write("scan-config ophalen mislukt: " + e.Message); }

        // Portaalbeheerde witte lijst (getekende handtekeningen / SHA-256 / paden)
        try
        {
            using var al = await api.GetAsync("/api/antivirus/free/allowlist");
            if (al != null && al.RootElement.TryGetProperty("allowlist", out var lists))
            {
                // All three lists are replaced, and a list missing from the reply becomes empty.
                _cfg.AllowSignatures = StrList(lists, "signatures");
                _cfg.AllowHashes = StrList(lists, "hashes");
                _cfg.AllowPaths = StrList(lists, "paths");
                dirty = true;
            }
        }
        catch (Exception e) { Log.Write("allowlist ophalen mislukt: " + e.Message); }

        // Saved once at the end, so changes from the registration, matrix and allowlist land in
        // one write.
        if (dirty) _cfg.Save();
    }

    /// <summary>
    /// Returns only the non-empty strings of the named array, and an empty list when the property
    /// is missing or not an array.
    /// </summary>
    private static List<string> StrList(JsonElement lists, string name)
    {
        if (!lists.TryGetProperty(name, out var arr) || arr.ValueKind != JsonValueKind.Array)
            return new List<string>();
        return arr.EnumerateArray()
                  .Where(x => x.ValueKind == JsonValueKind.String)
                  .Select(x => x.GetString() ?? "")
                  .Where(s => s.Length > 0)
                  .ToList();
    }
}
