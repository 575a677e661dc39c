/*
 * Runs ClamAV scans through clamdscan and turns its output into hit lists, drives quick and full
 * scans with allowlist filtering, quarantine and reporting, and holds the service's install,
 * self-update, status-file and restart-policy helpers. ScanEngine starts clamdscan against the
 * clamd.conf in the data directory, parses FOUND lines, and returns a scanned count in which 0 and
 * -1 carry meaning for the caller. ScanManager picks roots or a file list, sends each ScanResult
 * through one handler, then writes scan-result.json through StatusWriter for the tray.
 * SelfUpdateManager accepts a manifest only when its RSA signature and both SHA-256 hashes match,
 * then leaves the exe swap to a detached cmd script. ServiceInstaller and TamperManager set up the
 * Windows service through sc.exe.
 */
namespace MelbeBex.Service;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Both scan methods need clamdscan.exe found by the ClamAV manager and clamd.conf present;
/// otherwise they return without starting a process.
/// </summary>
public sealed class ScanEngine(ClamAvManager clam)
{
    private readonly ClamAvManager _clam = clam;
    /// <summary>
    /// Recomputed on each access from DataDir, and its existence is checked before every scan.
    /// </summary>
    private string ConfPath => Path.Combine(AgentConfig.DataDir, "clamd.conf");
    // Exit code 2 with clamd unreachable means that the scan did not run.
    private bool DidNotRun(Process p) => p.ExitCode == 2 && !_clam.IsClamdAlive();

    // Scan een door ons opgegeven lijst bestanden (snelle scan)
    public ScanResult ScanFileList(List<string> files)
    {
        var hits = new List<ScanHit>();
        // A null or empty list returns an empty result with 0 scanned, before any tool lookup.
        if (files is not { Count: > 0 }) return new ScanResult(hits, 0);
        var scan = _clam.FindTool("clamdscan.exe");
        if (scan == null || !File.Exists(ConfPath)) return new ScanResult(hits, 0);
        // clamdscan reads the paths from this file in the data directory, one per line; the
        // finally block deletes it whether the scan succeeded or threw.
        var list = Path.Combine(AgentConfig.DataDir, "scan-filelist.txt");
        var ran = false;
        try
        {
            File.WriteAllLines(list, files);
            var psi = new ProcessStartInfo(scan, $"--config-file=\"{ConfPath}\" --infected --file-list=\"{list}\"")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi);
            // If the process did not start, no file counts as scanned.
            if (p == null) return new ScanResult(hits, 0);
            // Both pipes are drained concurrently before WaitForExit, because reading one
            // synchronously while the child blocks on a full buffer of the other could hang both
            // processes.
            var outT = p.StandardOutput.ReadToEndAsync(); var errT = p.StandardError.ReadToEndAsync();
            p.WaitForExit(); // scan van alle bestanden
            // stderr is appended after stdout so FOUND lines on either stream are parsed.
            var output = outT.GetAwaiter().GetResult() + "\n" + errT.GetAwaiter().GetResult();
            foreach (var line in output.Split('\n'))
            {
                // Example: "C:\a\b.exe: Some.Sig FOUND" gives path "C:\a\b.exe" and signature
                // "Some.Sig"; the drive colon is not followed by whitespace, so it does not split
                // the path.
                var m = Regex.Match(line, @"^(.*):\s+(.+)\s+FOUND\s*$");
                if (m.Success) hits.Add(new ScanHit(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim()));
            }
            // Hits parsed above are kept even when the scan is judged not to have run; only the
            // count drops to 0.
            ran = !DidNotRun(p);
        }
        catch (Exception ex) { Log.Write("scan-fout (lijst): " + ex.Message); }
        finally { try { File.Delete(list); } catch { } }
        // The scanned count is the number of listed files, not clamdscan's own count, and 0 when
        // the scan failed.
        return new ScanResult(hits, ran ? files.Count : 0);
    }

    public ScanResult ScanPath(string path)
    {
        var hits = new List<ScanHit>();
        var scanned = 0;
        var scan = _clam.FindTool("clamdscan.exe");
        // Unlike ScanFileList's 0, -1 here tells RunScan that the root was not scanned, so it
        // skips the file-count fallback.
        if (scan == null || !File.Exists(ConfPath)) return new ScanResult(hits, -1);
        try
        {
            var psi = new ProcessStartInfo(scan)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            // ArgumentList quotes each entry, so a path with spaces reaches clamdscan as one
            // argument.
            psi.ArgumentList.Add("--config-file=" + ConfPath);
            psi.ArgumentList.Add("--infected");
            // --multiscan lets clamd scan the tree with several threads.
            psi.ArgumentList.Add("--multiscan");
            psi.ArgumentList.Add(path);
            using var p = Process.Start(psi);
            if (p == null) return new ScanResult(hits, -1);
            var outT = p.StandardOutput.ReadToEndAsync(); var errT = p.StandardError.ReadToEndAsync();
            p.WaitForExit(); // volledige scan van alle bestanden, niet op tijd afbreken
            var output = outT.GetAwaiter().GetResult() + "\n" + errT.GetAwaiter().GetResult();
            foreach (var line in output.Split('\n'))
            {
                var m = Regex.Match(line, @"^(.*):\s+(.+)\s+FOUND\s*$");
                // The continue means a FOUND line is never also read as a summary line.
                if (m.Success) { hits.Add(new ScanHit(m.Groups[1].Value.Trim(), m.Groups[2].Value.Trim())); continue; }
                var f = Regex.Match(line, @"Scanned files:\s*(\d+)");
                // Every "Scanned files: N" line is added, so two summaries of 10 and 5 give 15.
                if (f.Success && int.TryParse(f.Groups[1].Value, out var n)) scanned += n;
            }
            // If clamdscan exited with 2 and clamd no longer answers, any parsed count is
            // discarded.
            if (DidNotRun(p)) scanned = -1;
        }
        catch (Exception ex) { Log.Write("scan-fout: " + ex.Message); scanned = -1; }
        // Scanned stays 0 when no summary line was parsed; the caller then falls back to counting
        // files itself. It is -1 when the scan did not run.
        return new ScanResult(hits, scanned);
    }
}

public sealed class ScanManager(AgentConfig cfg, ScanEngine engine)
{
    private readonly AgentConfig _cfg = cfg;
    private readonly ScanEngine _engine = engine;
    /// <summary>
    /// One quarantine manager is created per ScanManager and used for every hit in every scan.
    /// </summary>
    private readonly QuarantineManager _q = new();
    /// <summary>
    /// Blocks until all clamdscan runs finish; without an argument it runs the quick scan.
    /// </summary>
    public void RunScan(bool full = false)
    {
        var sw = Stopwatch.StartNew();
        int threats = 0, scanned = 0;
        // When the onAccessBlock feature is off, hits are only logged and reported with action
        // "detected".
        var autoBlock = _cfg.Feature("onAccessBlock", true);
        // This local handler is shared by both branches and updates the captured threats counter,
        // so allowlisted hits are neither counted nor reported.
        void Handle(ScanResult res)
        {
            foreach (var h in res.Hits)
            {
                if (AllowList.IsAllowed(_cfg, h.Path, h.Signature)) { Log.Write("Detectie overgeslagen (allowlist): " + h.Signature + " -> " + h.Path); continue; }
                threats++;
                var action = "detected";
                // A null result from MoveToQuarantine means the move failed, and the hit is then
                // reported as "detected" instead of "quarantine".
                if (autoBlock) action = _q.MoveToQuarantine(h.Path, h.Signature) != null ? "quarantine" : "detected";
                Log.Write($"BEDREIGING (scan): {h.Signature} -> {h.Path} ({action})");
                DetectionReporter.ReportAsync(_cfg, h.Signature, h.Path, action, false);
            }
        }
        if (full)
        {
            // Volledige scan: hele userprofile (Bureaublad, Documenten, Downloads, AppData) + alle
            // aangekoppelde mappen/schijven (lokaal en netwerk).
            var roots = UserFolders.FullScanRoots();
            if (_cfg.Feature("netShareScan", true)) roots.AddRange(UserFolders.NetworkRoots());
            // Roots that are exactly equal strings are scanned once.
            var unique = roots.Distinct().ToArray();
            Log.Write("Volledige scan gestart: " + string.Join(", ", unique));
            // Each root is scanned separately; when clamdscan reported no count, the files under
            // the root are counted by walking the tree instead. A root whose scan did not run
            // counts no files.
            foreach (var r in unique) { var res = _engine.ScanPath(r); scanned += res.Scanned > 0 ? res.Scanned : res.Scanned == 0 ? CountFiles(r) : 0; Handle(res); }
        }
        else
        {
            // Snelle scan: alleen de essentiele/vatbare mappen (Bureaublad/Documenten + recente Downloads).
            var files = UserFolders.QuickScanFiles(30);
            Log.Write($"Snelle scan gestart: {files.Count} bestand(en) (Bureaublad/Documenten + recente Downloads)");
            // The quick-scan count comes from ScanFileList: the list size on success, 0 on
            // failure.
            var res = _engine.ScanFileList(files); scanned = res.Scanned; Handle(res);
        }
        // The elapsed time also includes collecting the roots or the file list, since the
        // stopwatch started first.
        sw.Stop();
        // schrijf scan-resultaat zodat de tray "Laatste scan" kan tonen
        StatusWriter.WriteScanResult(scanned, threats, sw.ElapsedMilliseconds, full);
        Log.Write($"Scan klaar ({(full ? "volledig" : "snel")}): {scanned} bestand(en), {threats} detectie(s) in {sw.ElapsedMilliseconds} ms");
    }
    /// <summary>
    /// Walks the tree depth-first with an explicit stack, so deep trees do not grow the call stack;
    /// directories that cannot be listed are skipped and add 0.
    /// </summary>
    private static int CountFiles(string root)
    {
        int n = 0; var stack = new Stack<string>(); stack.Push(root);
        var ourData = AgentConfig.DataDir;
        while (stack.Count > 0)
        {
            var d = stack.Pop();
            // Everything under the agent's own data directory is excluded by a case-insensitive
            // prefix match; an empty DataDir turns the exclusion off.
            if (!string.IsNullOrEmpty(ourData) && d.StartsWith(ourData, StringComparison.OrdinalIgnoreCase)) continue;
            // Files and subdirectories are listed in separate try blocks, so a failure listing one
            // does not lose the other.
            try { foreach (var _ in Directory.EnumerateFiles(d)) n++; } catch { }
            try { foreach (var sub in Directory.EnumerateDirectories(d)) stack.Push(sub); } catch { }
        }
        return n;
    }
}

public sealed class SelfUpdateManager
{
    // Ingebakken releasesleutel (publieke RSA-SHA256) - verifieert het ondertekende auto-update manifest.
    private const string UpdatePublicKeyXml = "<RSAKeyValue><Modulus>qp1CxsGP4V1cHvg5LPftTJ1XJ83WzOYytoXlTM0yBbAxK9D3WeXjSfWsHv7TxSJcLqNLH0/p7PztC5reTXMvnCdWyclKTWpaR1+QDsFQrW710X2qwzewaeJVjd8+EpX/cb1zolQn227g4wR+Cb0dQ02KRgbcBttS5C/TMNUQ94fTKGSQ0JLXYGQZt9kGTfxv750Ct/x7dRkF4eB9QPOh0q8Gs/B86nqwKRcBZ0RWcEvF8oBDnKk18ItBqFpUWIoS7QVmgfbQ29WXJo2i8+5rOP9wQ3U0+BoYxzrU/jXRRd1gig1ZgoD0C3tsPYXvPYjCZtgSkRajrMPxrSBkhSTm0Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    private readonly AgentConfig _cfg;
    /// <summary>
    /// Returns false on an empty signature, invalid base64, or any exception while loading the key
    /// or verifying, so a malformed manifest is treated like an unsigned one.
    /// </summary>
    private static bool VerifySig(string canon, string sigB64)
    {
        if (string.IsNullOrEmpty(sigB64)) return false;
        try { using var rsa = RSA.Create(); rsa.FromXmlString(UpdatePublicKeyXml); return rsa.VerifyData(Encoding.UTF8.GetBytes(canon), Convert.FromBase64String(sigB64), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
        catch { return false; }
    }
    /// <summary>
    /// Lowercase hex, compared case-insensitively with the manifest values.
    /// </summary>
    private static string Sha256Hex(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
    public SelfUpdateManager(AgentConfig cfg) => _cfg = cfg;
    /// <summary>
    /// Returns true only after both new executables are written and the helper script is launched;
    /// a missing field, the same version, a failed download, or a signature or hash mismatch
    /// returns false before anything is replaced.
    /// </summary>
    public async Task<bool> CheckAsync()
    {
        using var api = new HttpApi(_cfg);
        try
        {
            using var doc = await api.GetAsync("/brilelia/freeapp/manifest.json"); if (doc == null) return false;
            if (!doc.RootElement.TryGetProperty("svcVersion", out var wv)) return false;
            // Only equality with ThisVersion stops the update; versions are not compared by order.
            var want = wv.GetString(); if (string.IsNullOrEmpty(want)) return false; if (want == Worker.ThisVersion) return false;
            // Verifieer release-handtekening + verwachte hashes; weiger onbedoelde/aangepaste updates.
            var svcSha = doc.RootElement.TryGetProperty("svcSha256", out var svcEl) ? (svcEl.GetString() ?? "") : "";
            var appSha = doc.RootElement.TryGetProperty("appSha256", out var appEl) ? (appEl.GetString() ?? "") : "";
            var sig = doc.RootElement.TryGetProperty("sig", out var sigEl) ? (sigEl.GetString() ?? "") : "";
            // The signed text joins the version and both hashes with "|", e.g. "2.1|ab12|cd34", so
            // a change to any of them breaks the signature; missing hash fields become empty
            // strings inside it.
            var canon = $"{want}|{svcSha}|{appSha}";
            if (!VerifySig(canon, sig)) { Log.Write("Self-update GEWEIGERD: ongeldige of ontbrekende handtekening op manifest."); return false; }
            Log.Write("Service-update beschikbaar (geldig ondertekend): " + Worker.ThisVersion + " -> " + want);
            var updDir = Path.Combine(AgentConfig.DataDir, "update"); Directory.CreateDirectory(updDir);
            // service-exe
            var svcBytes = await api.GetBytesAsync("/brilelia/freeapp/LordaLin.exe");
            if (svcBytes == null || svcBytes.Length == 0) { Log.Write("service-exe download mislukt"); return false; }
            // The service bytes must match the signed hash before anything is written to disk.
            if (!string.Equals(Sha256Hex(svcBytes), svcSha, StringComparison.OrdinalIgnoreCase)) { Log.Write("Self-update GEWEIGERD: SHA-256 van service-exe komt niet overeen met het manifest."); return false; }
            // New binaries are staged as .new files in the update folder; the running exes stay
            // untouched until the script copies over them.
            var svcNew = Path.Combine(updDir, "LordaLin.exe.new"); File.WriteAllBytes(svcNew, svcBytes);
            // app-exe: download + hash VOORAF verifiëren, zodat de helper bij mismatch GEEN
            // kaal app.exe wegschrijft (een app-downgrade zonder service-update).
            byte[]? appBytes = await api.GetBytesAsync("/brilelia/freeapp/MelbeBex.exe");
            if (appBytes == null || appBytes.Length == 0 || !string.Equals(Sha256Hex(appBytes), appSha, StringComparison.OrdinalIgnoreCase)) { Log.Write("Self-update GEWEIGERD: SHA-256 van app-exe komt niet overeen of ontbreekt."); return false; }
            var appNew = Path.Combine(updDir, "MelbeBex.exe.new");
            File.WriteAllBytes(appNew, appBytes);
            // Windows kan een bestand van een lopend proces niet overschrijven -> helper-script:
            // stop service, kill app, vervang exes, start service.
            var curSvc = Environment.ProcessPath ?? "";
            var dir = Path.GetDirectoryName(curSvc) ?? "";
            var cmd = Path.Combine(updDir, "apply-update.cmd");
            var log = Path.Combine(updDir, "update.log");
            var svcDest = Path.Combine(dir, "LordaLin.exe");
            var appDest = Path.Combine(dir, "MelbeBex.exe");
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine($"set \"LOG={log}\"");
            sb.AppendLine($"echo [%date% %time%] update {Worker.ThisVersion} -^> {want} >> \"%LOG%\"");
            // The two-second pause lets this method return and log before the service is stopped.
            sb.AppendLine("timeout /t 2 /nobreak >nul");
            sb.AppendLine($"sc stop {ServiceInstaller.ServiceName} >> \"%LOG%\" 2>&1");
            // Polls sc query once a second for STOPPED and stops waiting after 30 attempts, then
            // continues the update anyway.
            sb.AppendLine("set /a t=0");
            sb.AppendLine(":waitstop");
            sb.AppendLine($"sc query {ServiceInstaller.ServiceName} | find \"STOPPED\" >nul && goto stopped");
            sb.AppendLine("set /a t+=1");
            sb.AppendLine("if %t% geq 30 goto stopped");
            sb.AppendLine("timeout /t 1 /nobreak >nul");
            sb.AppendLine("goto waitstop");
            sb.AppendLine(":stopped");
            // The tray app is force-killed so its exe is no longer locked.
            sb.AppendLine($"taskkill /im MelbeBex.exe /f >> \"%LOG%\" 2>&1");
            sb.AppendLine("timeout /t 1 /nobreak >nul");
            // swap service-exe
            sb.AppendLine("set /a c=0");
            sb.AppendLine(":copysvc");
            // The copy is retried up to 12 times, a second apart, while the file stays locked;
            // after the last attempt the script moves on and still restarts the service.
            sb.AppendLine($"copy /y \"{svcNew}\" \"{svcDest}\" >> \"%LOG%\" 2>&1 && goto svcok");
            sb.AppendLine("set /a c+=1");
            sb.AppendLine("if %c% geq 12 goto svcok");
            sb.AppendLine("timeout /t 1 /nobreak >nul");
            sb.AppendLine("goto copysvc");
            sb.AppendLine(":svcok");
            // swap app-exe (indien aanwezig)
            if (appNew != null)
            {
                sb.AppendLine("set /a d=0");
                sb.AppendLine(":copyapp");
                // The app is killed again on each retry in case it started again in between.
                sb.AppendLine($"taskkill /im MelbeBex.exe /f >nul 2>&1");
                sb.AppendLine($"copy /y \"{appNew}\" \"{appDest}\" >> \"%LOG%\" 2>&1 && goto appok");
                sb.AppendLine("set /a d+=1");
                sb.AppendLine("if %d% geq 12 goto appok");
                sb.AppendLine("timeout /t 1 /nobreak >nul");
                sb.AppendLine("goto copyapp");
                sb.AppendLine(":appok");
            }
            // The service is started whether or not the copies succeeded; results appear only in
            // update.log.
            sb.AppendLine($"sc start {ServiceInstaller.ServiceName} >> \"%LOG%\" 2>&1");
            sb.AppendLine("echo [%date% %time%] klaar >> \"%LOG%\"");
            File.WriteAllText(cmd, sb.ToString());
            // cmd.exe runs detached, so the script outlives this process, which it stops.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + cmd + "\"") { UseShellExecute = true, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden });
            Log.Write($"Service-update helper gestart ({Worker.ThisVersion} -> {want}); service stopt zo voor vervanging.");
            return true;
        }
        catch (Exception e) { Log.Write("self-update mislukt: " + e.Message); return false; }
    }
}

public static class ServiceInstaller
{
    public const string ServiceName = "MelbeBex";
    public const string DisplayName = "IxnoDex Security Free";
    /// <summary>
    /// Only the first argument selects the action; no argument or an unknown one returns 1, and the
    /// handled ones return 0.
    /// </summary>
    public static int Run(string[] args)
    {
        var a = args.Length > 0 ? args[0] : "";
        switch (a)
        {
            case "--version":
                Console.WriteLine(Worker.ThisVersion);
                return 0;
            case "--ensure-config":
                // --ensure-config takes an optional server URL and edition as the next two
                // arguments.
                EnsureConfig(args.Length > 1 ? args[1] : null, args.Length > 2 ? args[2] : null);
                return 0;
            case "--install":
                return Install();
            case "--uninstall":
                // The service is stopped before it is deleted, so it is not left running while
                // marked for deletion; Cleanup then undoes the agent's system changes.
                Sc("stop " + ServiceName);
                Sc("delete " + ServiceName);
                Cleanup();
                Console.WriteLine("Service verwijderd + opgeschoond."); return 0;
            default:
                return 1;
        }
    }

    // Maak config.json aan als die nog niet bestaat.
    private static void EnsureConfig(string? serverUrl, string? edition)
    {
        try
        {
            // An existing config file is never overwritten, so running this again keeps the agent
            // ID.
            if (File.Exists(AgentConfig.ConfigPath)) return;
            // A null or whitespace URL falls back to the built-in default.
            var url = string.IsNullOrWhiteSpace(serverUrl) ? "https://beheer.example" : serverUrl;
            // The agent ID is a fixed prefix plus a GUID in "N" format (32 hex digits, no dashes);
            // InstalledAt uses the round-trip "o" UTC format.
            var cfg = new AgentConfig
            {
                ServerUrl = url,
                Edition = string.IsNullOrWhiteSpace(edition) ? "free" : edition,
                AgentId = "brilelia-" + Guid.NewGuid().ToString("N"),
                InstalledAt = DateTime.UtcNow.ToString("o"),
            };
            cfg.Save();
            Console.WriteLine("config.json aangemaakt (agentId " + cfg.AgentId + ")");
        }
        catch (Exception ex) { Console.WriteLine("config aanmaken mislukt: " + ex.Message); }
    }
    /// <summary>
    /// Each step has its own try, so one failure does not stop the rest, and errors are swallowed.
    /// </summary>
    private static void Cleanup()
    {
        // Stop clamd
        try { foreach (var p in Process.GetProcessesByName("clamd")) { try { p.Kill(); } catch { } } } catch { }
        // Redirects uit hosts-file verwijderen
        try
        {
            var hosts = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
            if (File.Exists(hosts))
            {
                var t = File.ReadAllText(hosts);
                // The lazy .*? with Singleline removes from each start marker to the nearest end
                // marker across lines, so every block of both kinds goes and text between blocks
                // stays.
                foreach (var (s, e) in new[] { ("# >>> IxnoDex Security blocklist >>>", "# <<< IxnoDex Security blocklist <<<"), ("# >>> IxnoDex Security ads >>>", "# <<< IxnoDex Security ads <<<") })
                    t = Regex.Replace(t, Regex.Escape(s) + ".*?" + Regex.Escape(e), "", RegexOptions.Singleline);
                // Trailing whitespace left by removed blocks is trimmed, and one CRLF ends the
                // file.
                File.WriteAllText(hosts, t.TrimEnd() + "\r\n");
            }
        }
        catch { }
        // Firewall-regels verwijderen
        Netsh(@"advfirewall firewall delete rule name=""IxnoDex Security - Block OUT""");
        Netsh(@"advfirewall firewall delete rule name=""IxnoDex Security - Block IN""");
        // HTTPS-binding 443 + block-page certificaat (HTTPS-blokkering) uit LocalMachine\My
        try { CertHelper.Unbind443(); } catch { }
        // Removes every certificate in LocalMachine\My whose subject equals the block-page name
        // exactly.
        try { using var st = new X509Store(StoreName.My, StoreLocation.LocalMachine); st.Open(OpenFlags.ReadWrite); foreach (var old in st.Certificates) if (old.Subject == "CN=ITGarteFen Security Blokkering") st.Remove(old); st.Close(); } catch { }
    }
    /// <summary>
    /// Registers the current executable as an auto-start service; sc results are not checked, so
    /// this always returns 0.
    /// </summary>
    private static int Install()
    {
        var exe = Environment.ProcessPath ?? "";
        Sc($"create {ServiceName} binPath= \"{exe}\" start= auto DisplayName= \"{DisplayName}\"");
        Sc($"description {ServiceName} \"IxnoDex Security Free - antivirusservice (ClamAV-motor).\"");
        // Restarts after 5 s, 5 s, then 15 s on failure; the failure count resets after 86400 s
        // (one day).
        Sc($"failure {ServiceName} reset= 86400 actions= restart/5000/restart/5000/restart/15000");
        Sc($"start {ServiceName}");
        Console.WriteLine("Service geinstalleerd + gestart."); return 0;
    }
    /// <summary>
    /// Waits at most 15 s per sc.exe call; if the call hangs, the process keeps running and the
    /// next step goes ahead.
    /// </summary>
    private static void Sc(string args)
    {
        try { var psi = new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true }; Process.Start(psi)?.WaitForExit(15000); }
        catch (Exception ex) { Console.WriteLine("sc.exe fout: " + ex.Message); }
    }
    /// <summary>
    /// Works like Sc, but its failures are silent.
    /// </summary>
    private static void Netsh(string args)
    {
        try { var psi = new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true }; Process.Start(psi)?.WaitForExit(15000); }
        catch { }
    }
}

// Schrijft realtime- en scan-resultaat-status naar de gedeelde data-map,
// zodat de tray-app ze kan tonen.
public static class StatusWriter
{
    /// <summary>
    /// Overwrites realtime-status.json on each call; "checked" needs the @ because it is a C#
    /// keyword, and the JSON names follow AgentConfig.JsonOpts.
    /// </summary>
    public static void WriteRealtime(bool running, int port, DateTime since, int checkedCount, int detected)
    {
        try
        {
            var status = new { running, since = since.ToString("o"), port, @checked = checkedCount, detected, engine = "ClamAV realtime", updated = DateTime.UtcNow.ToString("o") };
            File.WriteAllText(Path.Combine(AgentConfig.DataDir, "realtime-status.json"), JsonSerializer.Serialize(status, AgentConfig.JsonOpts));
        }
        catch { }
    }
    public static void WriteScanState(bool running) => WriteState("scan-state.json", running);
    public static void WriteSyncState(bool running) => WriteState("sync-state.json", running);
    /// <summary>
    /// Builds the JSON by hand, e.g. {"running":true,"ts":"…"}; write errors are ignored, so the
    /// tray may show a stale state.
    /// </summary>
    private static void WriteState(string file, bool running)
    {
        try { File.WriteAllText(Path.Combine(AgentConfig.DataDir, file), "{\"running\":" + (running ? "true" : "false") + ",\"ts\":\"" + DateTime.UtcNow.ToString("o") + "\"}"); } catch { }
    }
    /// <summary>
    /// filesScanned is 0 after a failed quick scan; scope is "full" or "quick".
    /// </summary>
    public static void WriteScanResult(int filesScanned, int threats, long durationMs, bool full)
    {
        try
        {
            var r = new { scannedAt = DateTime.UtcNow.ToString("o"), filesScanned, threats, durationMs, scanner = "ClamAV", scope = full ? "full" : "quick" };
            File.WriteAllText(Path.Combine(AgentConfig.DataDir, "scan-result.json"), JsonSerializer.Serialize(r, AgentConfig.JsonOpts));
        }
        catch { }
    }
}

// Tamper-protection (kill-resistance): verzekert automatisch herstart van de service
// na onverwacht beeindigen (kill / crash).
public static class TamperManager
{
    /// <summary>
    /// These hold the last applied setting, so repeated calls with the same value skip sc.exe,
    /// while the first call always runs.
    /// </summary>
    private static bool _applied, _lastOn;
    public static void Apply(bool on)
    {
        try
        {
            // The flags are set before sc runs and whatever its outcome, since Run swallows
            // errors, so a failed change is not retried for the same value.
            if (_applied && _lastOn == on) return; _applied = true; _lastOn = on;
            var svc = ServiceInstaller.ServiceName;
            if (on)
            {
                // herstart-acties: 5s / 10s / 30s, reset na 1 dag zonder crash
                Run("failure " + svc + " reset= 86400 actions= restart/5000/restart/10000/restart/30000");
                Log.Write("Tamper-protection AAN: service herstart automatisch na kill/crash");
            }
            else
            {
                // reset= 0 with empty actions clears the recovery actions; either branch replaces
                // the failure settings that Install configured.
                Run("failure " + svc + " reset= 0 actions= \"\"");
                Log.Write("Tamper-protection UIT");
            }
        }
        catch (Exception ex) { Log.Write("tamper toepassen fout: " + ex.Message); }
    }
    /// <summary>
    /// Waits at most 5 s, against the 15 s in ServiceInstaller.Sc, and ignores all errors.
    /// </summary>
    private static void Run(string args)
    {
        try { var psi = new ProcessStartInfo("sc.exe", args) { UseShellExecute = false, CreateNoWindow = true }; using var p = Process.Start(psi); p?.WaitForExit(5000); } catch { }
    }
}
