namespace MelbeBex.Service;

/// <summary>Pollt aansluiting van verwisselbare media (USB-sticks, externe schijven) en
/// start dan — indien functie "usbScan" aanstaat — een scan van de nieuwe schijf.
/// Alleen DriveType.Removable; CD/DVD en netwerkschijven worden genegeerd. Nooit
/// meerdere scans tegelijk (Busy-vlag).</summary>
public sealed class UsbScanManager
{
    private readonly HashSet<string> _seen = new(StringComparer.OrdinalIgnoreCase);
    private bool _first = true;
    private readonly QuarantineManager _q = new();

    public async Task Loop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cfg = AgentConfig.Load();
                var now = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (var d in DriveInfo.GetDrives())
                        if (d.DriveType == DriveType.Removable && d.IsReady) now.Add(d.RootDirectory.FullName);
                }
                catch { }
                if (!_first && cfg.Feature("usbScan", true))
                {
                    // A drive that could not be scanned yet is not recorded as seen, so the next
                    // poll tries it again.
                    foreach (var root in now.ToList())
                        if (!_seen.Contains(root) && !ScanDrive(cfg, root))
                            now.Remove(root);
                }
                _seen.Clear();
                foreach (var r in now) _seen.Add(r);
                _first = false;
            }
            catch (Exception ex) { Log.Write("usb-scan fout: " + ex.Message); }
            try { await Task.Delay(5000, ct); } catch { break; }
        }
    }

    private int _busy;

    private bool ScanDrive(AgentConfig cfg, string root)
    {
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return false; // er loopt al een scan
        _ = Task.Run(() =>
        {
            try
            {
                Log.Write("USB/media gedetecteerd: " + root + " — scan gestart");
                var clam = new ClamAvManager(cfg);
                clam.EnsureClamd();
                var block = cfg.Feature("onAccessBlock", true);
                var engine = new ScanEngine(clam);
                var threats = 0;
                var res = engine.ScanPath(root);
                foreach (var h in res.Hits)
                {
                    threats++;
                    var action = "detected";
                    if (block)
                        action = _q.MoveToQuarantine(h.Path, h.Signature) is null ? "detected" : "quarantine";
                    Log.Write($"BEDREIGING (USB): {h.Signature} -> {h.Path} ({action})");
                    DetectionReporter.ReportAsync(cfg, h.Signature, h.Path, action, false);
                }
                Log.Write($"USB-scan klaar: {root} — {threats} detectie(s)");
            }
            catch (Exception ex) { Log.Write("usb-scan-run fout: " + ex.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
        return true;
    }
}
