using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MelbeBex.Service;

// Beheert een lokale clamd (engine uit de beheerkant) voor realtime scannen.
public sealed class ClamAvManager
{
    private readonly AgentConfig _cfg;
    public ClamAvManager(AgentConfig cfg) { _cfg = cfg; }

    // Database-map uit de config, anders de eigen data-map.
    private string DbDir
    {
        get => !string.IsNullOrEmpty(_cfg.DbDir) ? _cfg.DbDir : Path.Combine(AgentConfig.DataDir, "db");
    }
    private string ConfPath => Path.Combine(AgentConfig.DataDir, "clamd.conf");

    /// <summary>
    /// Counts clamd as alive if a TCP connect succeeds within 800 ms. A timeout gives false, and a
    /// refused connection surfaces as an exception that also gives false.
    /// </summary>
    public bool IsClamdAlive()
    {
        try
        {
            using var c = new TcpClient();
            return c.ConnectAsync("127.0.0.1", _cfg.RealtimePort).Wait(800) && c.Connected;
        }
        catch { return false; }
    }

    // Zoekt een ClamAV-tool (clamd.exe e.d.) in de engine-map uit de config of in de standaard installatiemap.
    public string? FindTool(string name)
    {
        var dirs = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrEmpty(_cfg.EngineDir)) dirs.Add(_cfg.EngineDir);
        // The engine directory from the config is searched before the default install directory.
        dirs.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "IxnoDex Security Free", "engine"));
        foreach (var d in dirs)
        {
            if (!Directory.Exists(d)) continue;
            // Searches recursively and takes the first match in whatever order GetFiles returns.
            var hit = Directory.GetFiles(d, name, SearchOption.AllDirectories).FirstOrDefault();
            if (hit != null) return hit;
        }
        return null;
    }

    private string BuildClamdConf()
    {
        // Both features count as on when the config does not mention them.
        bool pua = _cfg.Feature("pua", true), arch = _cfg.Feature("archiveScan", true);
        // Only the paths, the port and the two feature flags vary, so comparing the text in
        // ApplyConfig detects changes to them. ExcludePath takes a regex, so the data directory is
        // escaped to match its backslashes literally.
        var lines = new[] {
            $"LogFile \"{Path.Combine(AgentConfig.DataDir, "clamd.log")}\"",
            "LogTime yes", "LogFileMaxSize 5M",
            $"DatabaseDirectory \"{DbDir}\"",
            $"TCPSocket {_cfg.RealtimePort}", "TCPAddr 127.0.0.1",
            "MaxThreads 4", "MaxQueue 200", "StreamMaxLength 100M",
            "MaxFileSize 100M", "MaxScanSize 400M",
            "MaxRecursion 12",
            $"DetectPUA {(pua ? "yes" : "no")}", $"ScanArchive {(arch ? "yes" : "no")}",
            $"ExcludePath \"{Regex.Escape(AgentConfig.DataDir)}\"",
            "Foreground yes",
        };
        // Joined with CRLF and no trailing newline. This exact string is compared with the file on
        // disk.
        return string.Join("\r\n", lines);
    }

    private void WriteClamdConf()
    {
        // The database directory is created before clamd is pointed at it.
        Directory.CreateDirectory(DbDir);
        File.WriteAllText(ConfPath, BuildClamdConf());
    }

    // Past nieuwe PUA/archief-config toe: bij afwijking clamd herstarten (clamd kan deze instellingen
    // niet live wijzigen). Draait clamd niet, dan gewoon starten.
    public void ApplyConfig()
    {
        try
        {
            string newConf = BuildClamdConf();
            string? old = File.Exists(ConfPath) ? File.ReadAllText(ConfPath) : null;
            bool changed = newConf != old;
            // When clamd is down, EnsureClamd writes the new config itself, so the comparison does
            // not matter.
            if (!IsClamdAlive()) { EnsureClamd(); return; }
            if (changed)
            {
                Directory.CreateDirectory(DbDir);
                File.WriteAllText(ConfPath, newConf);
                // Kills every process named clamd, not only the one this class started.
                foreach (var p in Process.GetProcessesByName("clamd")) { try { p.Kill(); } catch { } }
                Thread.Sleep(500);
                EnsureClamd();
                Log.Write("clamd-config gewijzigd (PUA/archief) → clamd herstart");
            }
        }
        catch (Exception ex) { Log.Write("clamd ApplyConfig fout: " + ex.Message); }
    }

    /// <summary>
    /// Sends a reload to a running clamd. If the port does not answer within 1 s, it falls back to
    /// killing and restarting clamd.
    /// </summary>
    public void Reload()
    {
        try
        {
            using var c = new TcpClient();
            if (c.ConnectAsync("127.0.0.1", _cfg.RealtimePort).Wait(1000) && c.Connected)
            {
                var st = c.GetStream();
                // The z prefix selects clamd's null-terminated command form, hence the trailing
                // \0.
                var cmd = Encoding.ASCII.GetBytes("zRELOAD\0");
                st.Write(cmd, 0, cmd.Length);
                // The reply is not used; the read only waits up to 2 s for clamd to answer.
                c.ReceiveTimeout = 2000;
                try { var buf = new byte[64]; st.Read(buf, 0, buf.Length); } catch { }
                Log.Write("clamd RELOAD verstuurd (eigen/extra DB's)");
                return;
            }
        }
        catch { }
        // Geen bereikbare clamd: harde herstart, zodat nieuwe handtekeningen meteen geladen worden.
        try
        {
            foreach (var p in Process.GetProcessesByName("clamd")) { try { p.Kill(); } catch { } }
            Thread.Sleep(500);
            EnsureClamd();
        }
        catch (Exception ex) { Log.Write("clamd reload/herstart fout: " + ex.Message); }
    }

    /// <summary>
    /// Returns true at once if the port already answers. The started process is not kept; only the
    /// port is watched.
    /// </summary>
    public bool EnsureClamd()
    {
        if (IsClamdAlive()) return true;
        var clamdExe = FindTool("clamd.exe");
        if (clamdExe == null) { Log.Write("clamd.exe niet gevonden (engine niet geïnstalleerd?)"); return false; }
        try
        {
            // Verweesde clamd blokkeert de TCP-poort: opruimen.
            foreach (var p in Process.GetProcessesByName("clamd")) { try { p.Kill(); } catch { } }
            // The pause gives killed processes time to release the TCP port before the new clamd
            // binds it.
            Thread.Sleep(400);
            WriteClamdConf();
            var psi = new ProcessStartInfo(clamdExe, $"--config-file=\"{ConfPath}\"") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            Process.Start(psi);
            Log.Write("clamd gestart (database laden kan ~10-30s duren)...");
            // Polls every 750 ms and returns as soon as the port answers. For example, a 25 s
            // database load returns after about 25 s.
            var until = DateTime.UtcNow.AddSeconds(90);
            while (DateTime.UtcNow < until && !IsClamdAlive()) Thread.Sleep(750);
            // A final check after the deadline catches a start that finished during the last
            // sleep.
            if (IsClamdAlive()) { Log.Write($"clamd online op 127.0.0.1:{_cfg.RealtimePort}"); return true; }
            Log.Write("clamd kwam niet online binnen 90s");
            return false;
        }
        catch (Exception ex) { Log.Write("clamd starten mislukt: " + ex.Message); return false; }
    }
}
