using System.Collections.Concurrent;

namespace MelbeBex.Service;

/// <summary>
/// Realtime bestandsbescherming: FileSystemWatchers op de scanmappen en (optioneel) de
/// mailmappen van alle gebruikers, met gedebouncede (file stabilization) on-write-scans.
/// </summary>
public sealed class RealtimeManager : IDisposable
{
    private AgentConfig _cfg;
    private readonly ScanEngine _engine;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly QuarantineManager _q = new();

    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly List<string> _mailRoots = new();
    private readonly HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Debounce map: every event pushes the time forward, so a file is scanned only after 1.5 s
    /// without any further event.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _seen = new();   // volledig pad → laatste wijziging

    // Bestandstypen die in mailbijlage-mappen worden gescand: uitvoerbare bestanden,
    // scripts, archieven, images en documenten.
    private static readonly HashSet<string> MailExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".com", ".scr", ".pif", ".bat", ".cmd", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh",
        ".ps1", ".psm1", ".hta", ".msi", ".msp", ".jar", ".lnk", ".reg",
        ".zip", ".rar", ".7z", ".gz", ".tar", ".cab", ".iso", ".img",
        ".doc", ".docm", ".dot", ".dotm", ".xls", ".xlsm", ".xlsb", ".xlt", ".xltm", ".ppt", ".pptm", ".pps", ".ppsm",
        ".rtf", ".pdf", ".one", ".pub", ".accdb", ".htm", ".html",
    };

    /// <summary>
    /// Unbounded per-path memory of macro reports, emptied only when the process restarts.
    /// </summary>
    private readonly HashSet<string> _macroSeen = new(StringComparer.OrdinalIgnoreCase);

    public bool Running => _loop != null;
    /// <summary>
    /// Checked and Detected are raised without Interlocked; only the Loop thread changes them.
    /// </summary>
    public int Checked;
    public int Detected;
    public DateTime Since = DateTime.UtcNow;

    public RealtimeManager(AgentConfig cfg, ScanEngine engine) { _cfg = cfg; _engine = engine; }
    /// <summary>Nieuwe configuratie gebruiken vanaf de volgende scan.</summary>
    public void UpdateConfig(AgentConfig cfg) { if (cfg != null) _cfg = cfg; }

    public void Start()
    {
        if (Running) return;
        // Mappen van alle gebruikers — niet alleen de account die de service start.
        AddTargets();
        _cts = new CancellationTokenSource();
        Since = DateTime.UtcNow;
        _loop = Task.Run(() => Loop(_cts.Token));
        Log.Write("Realtime actief voor alle gebruikers; bewaakt: " + string.Join(", ", _watched));
        StatusWriter.WriteRealtime(true, _cfg.RealtimePort, Since, Checked, Detected);
    }

    /// <summary>Bewaak (opnieuw) de scanmappen en, indien ingeschakeld, de mailmappen van iedere gebruiker. Idempotent.</summary>
    private void AddTargets()
    {
        foreach (var p in UserFolders.ScanRoots()) AddWatcher(p, false);
        // Mailbijlage-laag: bijlagen zijn vaak zip/rar/iso/docm.
        if (_cfg.MailProtect)
            foreach (var p in UserFolders.MailRoots()) AddWatcher(p, true);
    }

    private void AddWatcher(string target, bool isMail)
    {
        // Keyed on the root path, which makes a repeat call to AddTargets cheap and free of
        // duplicate watchers.
        if (_watched.Contains(target)) return;
        try
        {
            var w = new FileSystemWatcher(target) { IncludeSubdirectories = true, EnableRaisingEvents = true };
            // A change of attributes or security alone raises no event and so triggers no scan.
            w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
            w.Created += OnChanged; w.Changed += OnChanged; w.Renamed += OnRenamed;
            _watchers.Add(w); _watched.Add(target);
            if (isMail) _mailRoots.Add(target);
        }
        catch (Exception ex) { Log.Write("watcher mislukt (" + target + "): " + ex.Message); }
    }

    private void OnChanged(object s, FileSystemEventArgs e) { if (!string.IsNullOrEmpty(e.FullPath)) _seen[e.FullPath] = DateTime.UtcNow; }
    private void OnRenamed(object s, RenamedEventArgs e) { if (!string.IsNullOrEmpty(e.FullPath)) _seen[e.FullPath] = DateTime.UtcNow; }

    /// <summary>
    /// A prefix test on the mail root plus a separator, so a sibling folder whose name begins
    /// with a mail root does not count as mail.
    /// </summary>
    private bool IsMail(string path) { foreach (var r in _mailRoots) if (path.StartsWith(Path.EndsInDirectorySeparator(r) ? r : r + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true; return false; }

    private async Task Loop(CancellationToken ct)
    {
        var lastStatus = DateTime.UtcNow;
        var lastRefresh = DateTime.UtcNow;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(500, ct);
                var now = DateTime.UtcNow;
                foreach (var kv in _seen.ToArray())           // file-stabilization (debounce) ~1,5 s
                {
                    // Example: the last event at 10.0 s means a scan on the first tick at or after
                    // 11.5 s; ticks run every 500 ms.
                    if ((now - kv.Value).TotalMilliseconds < 1500) continue;
                    // The entry is removed before scanning; an event during the scan adds it back
                    // for one more pass.
                    _seen.TryRemove(kv.Key, out _);
                    ScanOne(kv.Key);
                }
                // The status is written at least every 30 s, so the counters on disk lag by up to
                // 30 s.
                if ((now - lastStatus).TotalSeconds >= 30) { StatusWriter.WriteRealtime(true, _cfg.RealtimePort, Since, Checked, Detected); lastStatus = now; }
                // Periodiek vernieuwen: nieuwe gebruikersprofielen krijgen een watcher zonder te herstarten.
                if ((now - lastRefresh).TotalSeconds >= 60)
                { lastRefresh = now; var before = _watched.Count; AddTargets(); if (_watched.Count > before) Log.Write($"Realtime: {_watched.Count - before} nieuwe profiel-map(pen) toegevoegd (nieuwe gebruiker)"); }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log.Write("realtime-lus fout: " + ex.Message); }
        }
    }

    private void ScanOne(string path)
    {
        try
        {
            if (!File.Exists(path)) return;
            var fi = new FileInfo(path);
            // Empty files are dropped at once; a file that is created and then filled gets a new
            // event and a new chance.
            if (fi.Length <= 0) return;
            var inMail = IsMail(path);
            // In mailbijlage-mappen alleen executables/archieven/documenten scannen.
            if (inMail && !MailExt.Contains(fi.Extension)) return;
            Checked++;
            var block = _cfg.Feature("onAccessBlock", true);

            // Office-macro's/VBA in documenten — een leveringsweg van ransomware. Signaal,
            // geen vonnis: legitiem gebruik van macro's bestaat, maar verdient een menselijke blik.
            if (_cfg.Feature("mailProtect", true) && MacroScanner.HasMacros(path))
            {
                bool first;
                // Add returns true only the first time, so each path is reported once for the life
                // of the process.
                lock (_macroSeen) first = _macroSeen.Add(path);
                if (first)
                {
                    var macroSig = inMail ? "IxnoDex.Heuristic.OfficeMacro.MailAttachment" : "IxnoDex.Heuristic.OfficeMacro";
                    Log.Write("Office-macro gedetecteerd: " + path + (inMail ? " [mailbijlage]" : ""));
                    // _macroSeen voorkomt herhaalde meldingen voor hetzelfde bestand.
                    DetectionReporter.ReportAsync(_cfg, macroSig, path, "detected", inMail);
                }
            }

            var r = _engine.ScanPath(path);
            foreach (var hit in r.Hits)
            {
                // Allowlist gaat vóór quarantaine: bewuste false-positives worden gelogd
                // maar nooit in quarantaine gezet.
                if (AllowList.IsAllowed(_cfg, hit.Path, hit.Signature))
                { Log.Write("Detectie overgeslagen (allowlist): " + hit.Signature + " -> " + hit.Path); continue; }
                Detected++;
                var action = "detected";
                if (block)
                {
                    var qid = _q.MoveToQuarantine(hit.Path, hit.Signature);
                    // When the move fails, the action falls back to "detected" and the file stays
                    // where it is.
                    action = qid != null ? "quarantine" : "detected";
                }
                Log.Write($"BEDREIGING: {hit.Signature} -> {hit.Path} ({action})" + (inMail ? " [mailbijlage]" : ""));
                DetectionReporter.ReportAsync(_cfg, hit.Signature, hit.Path, action, inMail);
            }
        }
        catch (Exception ex) { Log.Write("scan-een fout: " + ex.Message); }
    }

    public void Stop()
    {
        // The loop is awaited after the cancel, so a refresh or scan in progress never runs
        // alongside the clearing below or a loop of a later Start.
        try { _cts?.Cancel(); _loop?.Wait(); } catch { }
        // Watchers are disabled before Dispose, so no further events fill _seen during shutdown.
        foreach (var w in _watchers) { try { w.EnableRaisingEvents = false; w.Dispose(); } catch { } }
        // Clearing _watched lets a later Start build every watcher again; _seen and _macroSeen are
        // kept.
        _watchers.Clear(); _watched.Clear(); _mailRoots.Clear(); _loop = null;
        StatusWriter.WriteRealtime(false, _cfg.RealtimePort, Since, Checked, Detected);
        Log.Write("Realtime gestopt");
    }

    public void Dispose() => Stop();
}
