/*
 * Watches every folder returned by UserFolders.ScanRoots for bursts of file creates, writes and
 * renames, and treats a large enough burst within a 12-second window as ransomware activity. Loop
 * drives everything on a 3-second tick: it reloads the config, starts or stops the watchers by the
 * ransomware switch, and calls Evaluate. Watcher callbacks run on other threads and only enqueue
 * timestamped events, which Evaluate drains, trims to the window and puts back. On a strong
 * indicator, Evaluate asks the Restart Manager which processes hold the affected files open, ends
 * those IsKillable permits, then reports the detection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MelbeBex.Service
{
    /// <summary>
    /// Ransomware-/gedragsdetectie: via ReadDirectoryChangesW (FileSystemWatcher) op de
    /// gebruikersmappen. Treedt een burst van wijzigingen/renames (versleutelings-patroon)
    /// op in een korte tijd, dan wordt dit gemeld en worden bij een sterke indicator de
    /// vergrendelende processen beëindigd. Alleen welke bestanden aangeraakt
    /// worden op de server gemeld (meta) — nooit de bestandsinhoud.
    /// </summary>
    public sealed class BehaviorGuard
    {
        const int WindowSeconds = 12;
        /// <summary>
        /// Minimum number of events in the window before any pattern is checked; below it Evaluate
        /// returns without looking at renames or extensions.
        /// </summary>
        const int Threshold = 60;   // wijzigingen/renames in het venster

        // Bekende ransomware-extensies: sterke indicator binnen een burst.
        static readonly HashSet<string> RansomExt =
            new(StringComparer.OrdinalIgnoreCase)
            {
                ".encrypted", ".locked", ".crypto", ".enc", ".crypt",
                ".locky", ".wcry", ".wncry", ".cerber", ".zepto", ".odin",
                ".aesir", ".ezz", ".exx", ".ecc", ".krab", ".crab",
                ".lockbit", ".conti", ".ryk", ".ryuk", ".makop",
                ".phobos", ".djvu", ".cuba",
            };

        /// <summary>
        /// Filled from watcher callback threads and drained by Evaluate, hence the concurrent
        /// queue; each entry records arrival time, full path and whether it came from a rename.
        /// </summary>
        readonly ConcurrentQueue<(DateTime t, string path, bool renamed)> _events = new();
        readonly List<FileSystemWatcher> _watchers = new();
        readonly HashSet<string> _watched = new(StringComparer.OrdinalIgnoreCase);
        DateTime _lastAlarm = DateTime.MinValue;

        /// <summary>
        /// Long-running loop: controleert elke 3 s of de functie is ingeschakeld,
        /// beheert de watchers en evalueert de events. Fouten worden gelogd.
        /// </summary>
        public async Task Loop(System.Threading.CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var cfg = AgentConfig.Load();
                    // The switch counts as on when the ransomware key is absent; turning it off
                    // disposes all watchers and discards queued events.
                    if (cfg.Feature("ransomware", true)) { EnsureWatchers(); Evaluate(cfg); }
                    else StopWatchers();
                }
                catch (Exception ex)
                {
                    Log.Write("behavior-guard fout: " + ex.Message);
                }
                // Cancellation during the delay throws, which ends the loop so the watchers are
                // disposed below.
                try { await Task.Delay(3000, ct); } catch { break; }
            }
            StopWatchers();
        }

        void EnsureWatchers()
        {
            foreach (var root in UserFolders.ScanRoots())
            {
                if (_watched.Contains(root)) continue;
                // A root whose watcher cannot be created is not recorded in _watched, so it is
                // tried again on the next tick.
                try
                {
                    var fw = new FileSystemWatcher(root)
                    {
                        IncludeSubdirectories = true,
                        EnableRaisingEvents = true,
                        NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite | NotifyFilters.Size
                    };
                    // Created and Changed are handled alike; deletions are not subscribed, so they
                    // never count toward a burst.
                    fw.Changed += OnEv; fw.Created += OnEv;
                    fw.Renamed += OnRen;
                    _watchers.Add(fw); _watched.Add(root);
                }
                catch { }
            }
        }

        void StopWatchers()
        {
            foreach (var fw in _watchers) { try { fw.EnableRaisingEvents = false; fw.Dispose(); } catch { } }
            _watchers.Clear(); _watched.Clear();
            while (_events.TryDequeue(out _)) { }
        }

        void OnEv(object s, FileSystemEventArgs e) { if (e.FullPath is { Length: > 0 }) _events.Enqueue((DateTime.UtcNow, e.FullPath, false)); }
        void OnRen(object s, RenamedEventArgs e) { if (e.FullPath is { Length: > 0 }) _events.Enqueue((DateTime.UtcNow, e.FullPath, true)); }

        void Evaluate(AgentConfig cfg)
        {
            var since = DateTime.UtcNow.AddSeconds(-WindowSeconds);
            var recent = new List<(DateTime t, string path, bool renamed)>();
            // Drains everything, keeps events inside the window and requeues them, so the same
            // events count again on later ticks until they age out; queue order does not matter
            // because each event is filtered by its own timestamp.
            while (_events.TryDequeue(out var ev)) { if (ev.t >= since) recent.Add(ev); }
            foreach (var ev in recent) _events.Enqueue(ev);

            // This counts raw events, not distinct files, so repeated change notifications for one
            // file all add up.
            if (recent.Count < Threshold) return;

            int renames = recent.Count(e => e.renamed);
            // Path.GetExtension sees only the last extension, so report.docx.locked counts as
            // .locked; each distinct path counts once.
            int ranExt = recent.Select(e => e.path).Distinct()
                .Count(p => RansomExt.Contains(Path.GetExtension(p)));

            // Ransomware-patroon: minstens 3 bestanden met een ransomware-extensie,
            // veel renames, of een zeer grote burst. De throttle (30 s) voorkomt
            // herhaalde meldingen.
            bool strongRan = ranExt >= 3;
            // Any one of the three conditions is enough. Example: 70 events with 35 renames and no
            // known extension raise an alarm through the rename rule, but strongRan stays false,
            // so no process is ended and the report is a plain detection.
            bool isRansom = strongRan
                         || renames >= 30
                         || recent.Count >= 120;
            if (!isRansom) return;
            // A burst within 30 s of the previous alarm is dropped without logging; since the
            // window is 12 s, the events behind one alarm have aged out before the next can fire.
            if ((DateTime.UtcNow - _lastAlarm).TotalSeconds < 30) return;
            _lastAlarm = DateTime.UtcNow;

            var paths = recent.Select(e => e.path).Distinct().ToArray();
            Log.Write($"RANSOMWARE-GEDRAG: {recent.Count} wijzigingen in {WindowSeconds}s (renames={renames}, ransom-ext={ranExt}, sterk={strongRan})");

            // Bij een sterke indicator: vergrendelaars/daders zoeken en de processen direct beëindigen.
            bool stopped = false;
            // Processes are ended only for the known-extension indicator and when onAccessBlock is
            // not switched off. If any kill succeeds, stopped switches the report to the .Stopped
            // name and the quarantine action.
            if (strongRan && cfg.Feature("onAccessBlock", true))
            {
                foreach (var pid in FindLockers(paths))
                {
                    try
                    {
                        using var pr = Process.GetProcessById(pid);
                        // A process that exits in between makes GetProcessById or Kill throw, and
                        // the empty catch moves on to the next PID.
                        if (!IsKillable(pr)) continue;
                        var pname = pr.ProcessName;
                        pr.Kill();                       // beëindig het daderproces
                        stopped = true;
                        Log.Write($"RANSOMWARE GESTOPT: proces {pname} (pid {pid}) beëindigd");
                    }
                    catch { }
                }
            }

            // Melding naar Security (IxnoDex.Ransomware.MassFileChange) met het eerste pad — geen pop-up.
            DetectionReporter.ReportAsync(cfg, "IxnoDex.Ransomware.MassFileChange" + (stopped ? ".Stopped" : ""),
                paths.FirstOrDefault() ?? "(meerdere bestanden)", stopped ? "quarantine" : "detected", false);
        }

        // Nooit systeemprocessen of onze eigen onderdelen beëindigen.
        static bool IsKillable(Process p)
        {
            try
            {
                if (p.Id <= 4) return false; // System/Idle — nooit
                var n = p.ProcessName.ToLowerInvariant();
                // ProcessName carries no .exe suffix and was lowercased above, so entries must be
                // lowercase base names; any exception while reading the process makes it
                // unkillable.
                string[] never = { "system", "idle", "explorer", "svchost", "lsass", "csrss",
                                   "wininit", "services", "smss", "winlogon",
                                   "lordalin", "melbebex", "clamd" };
                return !Array.Exists(never, x => x == n);
            }
            catch { return false; }
        }

        // ── Restart Manager: vind processen die deze bestanden vergrendelen ─────────
        const int CCH_RM_MAX_APP_NAME = 255;
        const int CCH_RM_MAX_SVC_NAME = 63;

        struct RM_UNIQUE_PROCESS { public int dwProcessId; public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime; }

        /// <summary>
        /// Field order, sizes and Unicode string buffers must match the native RM_PROCESS_INFO
        /// exactly, or the array that RmGetList fills is misread.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct RM_PROCESS_INFO
        {
            public RM_UNIQUE_PROCESS Process;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_APP_NAME + 1)] public string strAppName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = CCH_RM_MAX_SVC_NAME + 1)] public string strServiceShortName;
            public int ApplicationType; public uint AppStatus; public uint TSSessionId;
            [MarshalAs(UnmanagedType.Bool)] public bool bRestartable;
        }

        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmStartSession(out uint pSessionHandle, int dwSessionFlags, string strSessionKey);
        [DllImport("rstrtmgr.dll")]
        static extern int RmEndSession(uint pSessionHandle);
        [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
        static extern int RmRegisterResources(uint pSessionHandle, uint nFiles, string[] rgsFilenames, uint nApplications, RM_UNIQUE_PROCESS[]? rgApplications, uint nServices, string[]? rgsServiceNames);
        [DllImport("rstrtmgr.dll")]
        static extern int RmGetList(uint dwSessionHandle, out uint pnProcInfoNeeded, ref uint pnProcInfo, [In, Out] RM_PROCESS_INFO[]? rgAffectedApps, ref uint lpdwRebootReasons);

        /// <summary>PID's van processen die één van de meegegeven bestanden vergrendelen (Restart Manager).</summary>
        static List<int> FindLockers(string[] paths)
        {
            var pids = new List<int>();
            // Only files that still exist can be queried, and at most 15 are registered, in order
            // of first appearance.
            var files = paths.Where(File.Exists).Distinct().Take(15).ToArray();
            if (files.Length == 0) return pids;
            try
            {
                if (RmStartSession(out var session, 0, Guid.NewGuid().ToString("N")) != 0) return pids;
                try
                {
                    if (RmRegisterResources(session, (uint)files.Length, files, 0, null, 0, null) != 0) return pids;
                    uint needed = 0, count = 0, reasons = 0;
                    RmGetList(session, out needed, ref count, null, ref reasons);
                    if (needed > 0)
                    {
                        var info = new RM_PROCESS_INFO[needed];
                        count = needed;
                        // The first call with a null buffer only reported the needed count; if
                        // more lockers appear before this second call, it returns an error and no
                        // PIDs are added.
                        if (RmGetList(session, out needed, ref count, info, ref reasons) == 0)
                            for (int i = 0; i < count; i++) pids.Add(info[i].Process.dwProcessId);
                    }
                }
                finally { RmEndSession(session); }
            }
            catch { }
            return pids.Distinct().ToList();
        }
    }
}
