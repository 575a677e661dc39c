using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using MelbeBex.App;
using MelbeBex.Service;

namespace MelbeBex.Tests;

/// <summary>The jobs that need the engine: the engine stand-in over Debian's ClamAV, served as engine.zip.</summary>
public class EngineJobTests
{
    static Stage Online(Action<Stage>? before = null)
    {
        var s = new Stage(engine: true);
        before?.Invoke(s);
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => Stage.ServiceLog.Contains("clamd online"), 60));
        return s;
    }

    [Fact]
    public async Task Engine_update_unpacks_the_engine_and_clamd_starts_from_the_written_conf_and_refuses_a_zip_with_another_sha256()
    {
        using var s = Online();
        var c = AgentConfig.Load();
        Assert.Equal("1.4-stand-in", c.EngineVersion);
        Assert.True(File.Exists(Path.Combine(c.EngineDir, "clamd.exe")));
        var conf = File.ReadAllText(Path.Combine(AgentConfig.DataDir, "clamd.conf"));
        Assert.Contains("TCPSocket 3310\r\nTCPAddr 127.0.0.1\r\n", conf);
        using var tcp = new TcpClient("127.0.0.1", c.RealtimePort);
        // zPING\0 is clamd's null-terminated PING command; a PONG reply shows clamd is listening
        // on the realtime port.
        tcp.GetStream().Write("zPING\0"u8);
        var buf = new byte[16];
        Assert.StartsWith("PONG", Encoding.ASCII.GetString(buf, 0, tcp.GetStream().Read(buf)));
        s.Put("brilelia/clamav/manifest.json", "{\"engine\":{\"version\":\"1.5\",\"sha256\":\"00\"},\"db\":{}}");
        Assert.False(await new UpdateManager(AgentConfig.Load()).UpdateEngineAsync());
        Assert.Equal("1.4-stand-in", AgentConfig.Load().EngineVersion);
        Assert.Contains("Engine-update GEWEIGERD", Stage.ServiceLog);
    }

    [Fact]
    public void An_engine_installed_before_the_update_mechanism_is_recognised_and_found()
    {
        using var s = Online(s =>
        {
            // The engine is copied into the install folder inside the hook, before the worker
            // starts, so the service must find it without an engine update.
            var dir = Path.Combine(s.Work, "IxnoDex Security Free", "engine");
            Directory.CreateDirectory(dir);
            foreach (var f in Directory.GetFiles(Path.Combine(Stage.Repo, "stubs", "engine"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
        });
        var c = AgentConfig.Load();
        Assert.Equal(("1.4-stand-in", ""), (c.EngineVersion, c.EngineDir));
    }

    [Fact]
    public void Realtime_protection_quarantines_and_reports_an_eicar_file()
    {
        using var s = Online();
        Assert.True(Stage.WaitFor(AppData.RealtimeActive));
        var f = Path.Combine(s.Desktop, "eicar.com");
        File.WriteAllText(f, Stage.Eicar);
        Assert.True(Stage.WaitFor(() => s.Events.Any(e => (string?)e["action"] == "quarantine" && (string?)e["details"] == f)));
        Assert.False(File.Exists(f));
        var item = Assert.Single(AppData.Quarantine());
        Assert.Equal(f, item.Original);
        Assert.StartsWith("IxnoDex.Test.EICAR", item.Signature);
    }

    [Fact]
    public void Quick_scan_requested_by_the_app_writes_the_result_it_reads_and_a_scan_without_clamd_counts_no_files()
    {
        using var s = Online(s =>
        {
            // Realtime is switched off so that the EICAR file is left for the scan to find.
            s.Matrix("realtime", false);
            File.WriteAllText(Path.Combine(s.Desktop, "eicar.com"), Stage.Eicar);
        });
        // Only a result stamped after t0 ends the wait, so an older scan-result.json cannot
        // satisfy it.
        var t0 = DateTime.UtcNow;
        AppData.RequestScan();
        Assert.True(Stage.WaitFor(() => AppData.ReadJson("scan-result.json") is { } r && r.GetProperty("scannedAt").GetDateTime() > t0, 30));
        var res = AppData.ReadJson("scan-result.json")!.Value;
        Assert.Equal(1, res.GetProperty("threats").GetInt32());
        Assert.True(res.GetProperty("filesScanned").GetInt32() >= 1);
        Assert.False(File.Exists(Path.Combine(s.Desktop, "eicar.com")));
        Assert.Single(AppData.Quarantine());
        s.StopWorker();
        // With the worker stopped and every process named clamd killed, the quick scan and the
        // full scan must each finish within 30000 ms and count zero files, even though the desktop
        // holds a new file.
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("clamd")) { p.Kill(); p.WaitForExit(5000); }
        File.WriteAllText(Path.Combine(s.Desktop, "notitie.txt"), "hallo");
        var cfg = AgentConfig.Load();
        foreach (var full in new[] { false, true })
        {
            Assert.True(Task.Run(() => new ScanManager(cfg, new ScanEngine(new ClamAvManager(cfg))).RunScan(full)).Wait(30000));
            Assert.Equal(0, AppData.ReadJson("scan-result.json")!.Value.GetProperty("filesScanned").GetInt32());
        }
    }

    [Fact]
    public void An_allowed_hit_is_neither_quarantined_nor_reported()
    {
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(Stage.Eicar))).ToLowerInvariant();
        // The allowlist is served with the lower-case hex SHA-256 of the EICAR text, so the hit is
        // only logged as skipped, and the file stays in place, unreported and out of quarantine.
        using var s = Online(s => s.Put("allowlist.json", "{\"allowlist\":{\"hashes\":[\"" + sha + "\"]}}"));
        Assert.True(Stage.WaitFor(AppData.RealtimeActive));
        var f = Path.Combine(s.Desktop, "eicar.com");
        File.WriteAllText(f, Stage.Eicar);
        Assert.True(Stage.WaitFor(() => Stage.ServiceLog.Contains("Detectie overgeslagen (allowlist)")));
        Assert.True(File.Exists(f));
        Assert.Empty(s.Events);
        Assert.Empty(AppData.Quarantine());
    }
}
