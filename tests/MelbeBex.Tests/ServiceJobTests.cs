using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using MelbeBex.App;
using MelbeBex.Service;
using MelbeBex.Stubs;

namespace MelbeBex.Tests;

/// <summary>The service's jobs, through the Worker as the host runs it, against the stand-ins.</summary>
public class ServiceJobTests
{
    [Fact]
    public void Version_is_printed_and_ensure_config_keeps_an_existing_config()
    {
        using var s = new Stage();
        var before = AgentConfig.Load();
        var old = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try
        {
            Assert.Equal(0, ServiceInstaller.Run(new[] { "--version" }));
            Assert.Equal(0, ServiceInstaller.Run(new[] { "--ensure-config", "http://elders.example", "plus" }));
        }
        finally { Console.SetOut(old); }
        Assert.Equal("0.5.15", sw.ToString().Trim());
        var after = AgentConfig.Load();
        Assert.Equal((before.AgentId, s.Url, "free"), (after.AgentId, after.ServerUrl, after.Edition));
    }

    [Fact]
    public void Install_registers_the_service_and_uninstall_removes_it_with_its_hosts_blocks_and_firewall_rules()
    {
        using var s = new Stage();
        File.WriteAllText(s.HostsPath, "127.0.0.1 localhost\r\n# >>> IxnoDex Security blocklist >>>\r\n0.0.0.0 x.example\r\n# <<< IxnoDex Security blocklist <<<\r\n"
            + "# >>> IxnoDex Security ads >>>\r\n0.0.0.0 ads.example\r\n# <<< IxnoDex Security ads <<<\r\n");
        Assert.Equal(0, ServiceInstaller.Run(new[] { "--install" }));
        Assert.Equal(0, ServiceInstaller.Run(new[] { "--uninstall" }));
        // Only the user's localhost line may remain; both marked blocks are removed along with the
        // service.
        Assert.Equal("127.0.0.1 localhost\r\n", s.Hosts);
        foreach (var call in new[] { "sc.exe create MelbeBex binPath=", "sc.exe start MelbeBex", "sc.exe stop MelbeBex", "sc.exe delete MelbeBex",
                                     "netsh advfirewall firewall delete rule name=IxnoDex Security - Block OUT" })
            Assert.Contains(call, s.HostCalls);
    }

    [Fact]
    public void Sync_registers_and_takes_the_features_of_its_edition_column_and_the_allowlist()
    {
        using var s = new Stage();
        var m = JsonNode.Parse(File.ReadAllText(Path.Combine(s.Data, "matrix.json")))!;
        m["matrix"]!["pua"] = new JsonObject { ["free"] = false, ["plus"] = true, ["trial"] = true };
        s.Put("matrix.json", m.ToJsonString());
        // Four backslashes in the C# text become two in the JSON and one in the value, giving the
        // path C:\Werk\.
        s.Put("allowlist.json", "{\"allowlist\":{\"signatures\":[\"Sig.A\"],\"hashes\":[\"ab12\"],\"paths\":[\"C:\\\\Werk\\\\\"]}}");
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => AgentConfig.Load().RegId != ""));
        var c = AgentConfig.Load();
        Assert.Equal(ManagementServer.RegIdOf(c.AgentId), c.RegId);
        Assert.False(c.Features["pua"]);
        Assert.True(c.Features["realtime"] && c.BlockPage && c.MailProtect);
        Assert.Equal(new[] { "Sig.A", "ab12", @"C:\Werk\" }, c.AllowSignatures.Concat(c.AllowHashes).Concat(c.AllowPaths));
        // The pair 15 and 16 follows from the one feature of 16 that this matrix turns off for
        // free.
        Assert.Equal((15, 16), AppData.FeatureCounts());
    }

    [Fact]
    public void A_stopped_licence_turns_every_feature_off()
    {
        using var s = new Stage();
        // Registration answers with protectionActive false. The config is saved with the fake URL
        // before the worker starts, so the worker's first registration goes to the fake server.
        using var fake = new FakeServer(new()
        {
            ["/api/antivirus/free/register-agent"] = "{\"ok\":true,\"registration\":{\"id\":\"r-1\",\"edition\":\"free\",\"protectionActive\":false}}",
            ["/api/antivirus/free/matrix"] = File.ReadAllText(Path.Combine(s.Data, "matrix.json")),
        });
        var cfg = AgentConfig.Load();
        cfg.ServerUrl = fake.Url;
        cfg.Save();
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => AgentConfig.Load().Features.Count == 16));
        Assert.All(AgentConfig.Load().Features.Values, Assert.False);
        Assert.Contains("licentie GESTOPT", Stage.ServiceLog);
    }

    [Fact]
    public void Scheduled_scan_runs_at_its_time_and_writes_the_result_the_app_reads()
    {
        using var s = new Stage();
        // 00:00 lies at or before any time of day the test runs, so the daily slot is already due
        // when the worker starts.
        s.Schedule("daily", "00:00", 1);
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => AppData.ReadJson("scan-result.json")?.TryGetProperty("scannedAt", out _) == true));
        Assert.Contains("Geplande scan (snel) om 00:00 gestart", Stage.ServiceLog);
    }

    [Fact]
    public void Weekly_schedule_maps_sunday_to_seven_and_runs_only_on_its_day()
    {
        // DayOfWeek gives Sunday as 0, which is mapped to 7 so that days run from 1 for Monday to
        // 7. today % 7 + 1 is then tomorrow, for example 7 gives 1 and 3 gives 4.
        int today = (int)DateTime.Now.DayOfWeek;
        if (today == 0) today = 7;
        foreach (var (day, runs) in new[] { (today % 7 + 1, false), (today, true) })
        {
            using var s = new Stage();
            s.Schedule("weekly", "00:00", day);
            s.StartWorker();
            s.SyncNow();
            // Each case uses a fresh Stage. Tomorrow's schedule must log no planned scan within a
            // wait of 1, and today's must log one within a wait of 20.
            Assert.Equal(runs, Stage.WaitFor(() => Stage.ServiceLog.Contains("Geplande scan"), runs ? 20 : 1));
        }
    }

    [Fact]
    public void Web_filter_and_ad_filter_block_in_the_hosts_file_and_ips_go_to_the_firewall()
    {
        using var s = new Stage();
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => s.Hosts.Contains("tracker.example")));
        var h = s.Hosts;
        Assert.StartsWith("127.0.0.1 localhost\r\n", h);
        foreach (var line in new[] { "127.0.0.1 malware.example\r\n", "127.0.0.1 www.phishing.example\r\n", "# >>> IxnoDex Security ads >>>\r\n127.0.0.1 ads.example\r\n" })
            Assert.Contains(line, h);
        Assert.Contains("netsh advfirewall firewall add rule name=IxnoDex Security - Block OUT dir=out action=block remoteip=203.0.113.7", s.HostCalls);
    }

    [Fact]
    public void Block_page_is_served_and_an_unblock_request_is_forwarded()
    {
        using var s = new Stage();
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => Stage.ServiceLog.Contains("Blokpagina-server actief")));
        using var http = new HttpClient();
        string page = "";
        Assert.True(Stage.WaitFor(() =>
        {
            var req = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1/pad");
            req.Headers.Host = "malware.example";
            page = http.Send(req).Content.ReadAsStringAsync().Result;
            return page.Contains("helpdesk@beheer.example");
        }));
        Assert.Contains("Deze website is geblokkeerd", page);
        Assert.Contains("<div class=\"url\">malware.example</div>", page);
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["url"] = "http://malware.example/pad", ["reason"] = "nodig voor werk" });
        var confirm = http.PostAsync("http://127.0.0.1/__unblock", form).Result.Content.ReadAsStringAsync().Result;
        Assert.Contains("Deblokkering aangevraagd", confirm);
        var u = Assert.Single(s.Posts("/api/antivirus/free/agents/unblock-request"));
        Assert.Equal(("http://malware.example/pad", "nodig voor werk"), ((string?)u["domain"], (string?)u["reason"]));
    }

    [Fact]
    public void Isolation_is_switched_on_and_off_by_the_portal_and_tried_again_after_netsh_refused_it()
    {
        using var s = new Stage();
        s.Put("isolate.flag", "");
        var path = Environment.GetEnvironmentVariable("PATH");
        var refusing = Directory.CreateDirectory(Path.Combine(s.Work, "refusing")).FullName;
        File.WriteAllText(Path.Combine(refusing, "netsh.exe"), "#!/bin/sh\nexit 1\n");
        File.SetUnixFileMode(Path.Combine(refusing, "netsh.exe"), UnixFileMode.UserRead | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", refusing + ":" + path);
        try
        {
            s.StartWorker();
            Assert.True(Stage.WaitFor(() => Stage.ServiceLog.Contains("isolatie fout")));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        s.StopWorker();
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => s.HostCalls.Contains("firewallpolicy blockinbound,blockoutbound")));
        Assert.Contains("name=IxnoDex-Isolation-RMM-Out dir=out action=allow remoteip=127.0.0.1", s.HostCalls);
        s.StopWorker();
        // Without the flag, a restart must set the policy back to allowing outbound traffic.
        File.Delete(Path.Combine(s.Data, "isolate.flag"));
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => s.HostCalls.Contains("firewallpolicy blockinbound,allowoutbound")));
    }

    [Fact]
    public void Tamper_protection_follows_the_matrix_on_sync_now()
    {
        using var s = new Stage();
        s.Matrix("tamper", false);
        s.StartWorker();
        // With tamper off, a failure command with reset= 0 must appear. After tamper is switched
        // on, SyncNow must set restarts after 5000, 10000 and 30000 ms with a reset of 86400 s,
        // and this is checked without a wait.
        Assert.True(Stage.WaitFor(() => s.HostCalls.Contains("sc.exe failure MelbeBex reset= 0 actions=")));
        s.Matrix("tamper", true);
        s.SyncNow();
        Assert.Contains("sc.exe failure MelbeBex reset= 86400 actions= restart/5000/restart/10000/restart/30000", s.HostCalls);
    }

    [Fact]
    public void Self_update_refuses_a_manifest_without_a_valid_signature()
    {
        using var s = new Stage();
        s.Put("brilelia/freeapp/manifest.json", "{\"svcVersion\":\"0.6.0\",\"svcSha256\":\"00\",\"appSha256\":\"00\",\"sig\":\"AAAA\"}");
        s.Put("brilelia/freeapp/LordaLin.exe", "nieuw");
        s.StartWorker();
        // The test takes the line Realtime actief as the point by which the refusal of the
        // unsigned update has been logged; no update folder may exist.
        Assert.True(Stage.WaitFor(() => Stage.ServiceLog.Contains("Realtime actief")));
        Assert.Contains("Self-update GEWEIGERD", Stage.ServiceLog);
        Assert.False(Directory.Exists(Path.Combine(AgentConfig.DataDir, "update")));
    }

    [Fact]
    public void Realtime_pause_flag_from_the_app_stops_and_restarts_protection()
    {
        using var s = new Stage();
        s.StartWorker();
        Assert.True(Stage.WaitFor(AppData.RealtimeActive));
        File.WriteAllText(Path.Combine(s.Desktop, "notitie.txt"), "hallo");
        // The pause gives realtime time to check notitie.txt, so RealtimeChecked is at least 1.
        // Pausing must turn ServerOnline false, and resuming must bring protection back.
        Thread.Sleep(2500);
        AppData.SetRealtime(false);
        Assert.True(Stage.WaitFor(() => !AppData.ServerOnline()));
        Assert.False(AppData.RealtimeActive());
        Assert.True(AppData.RealtimeChecked() >= 1);
        AppData.SetRealtime(true);
        Assert.True(Stage.WaitFor(AppData.RealtimeActive));
    }

    [Fact]
    public void Ransomware_canary_that_is_changed_raises_an_alarm()
    {
        using var s = new Stage();
        s.StartWorker();
        var canary = Path.Combine(s.Desktop, "IxnoDex-Beveiliging-NIET-VERWIJDEREN.txt");
        Assert.True(Stage.WaitFor(() => File.Exists(canary)));
        Thread.Sleep(500);
        File.WriteAllText(canary, "versleuteld");
        Assert.True(Stage.WaitFor(() => s.Events.Any(e => (string?)e["name"] == "IxnoDex.Ransomware.CanaryTripwire"), 25));
    }

    [Fact]
    public void Behaviour_guard_reports_a_burst_with_ransomware_extensions()
    {
        using var s = new Stage();
        s.StartWorker();
        Assert.True(Stage.WaitFor(AppData.RealtimeActive));
        // Three of the 40 files end in .locked, and the burst must raise MassFileChange with
        // sterk=True.
        for (int i = 0; i < 40; i++) File.WriteAllText(Path.Combine(s.Desktop, $"bestand{i}" + (i < 3 ? ".locked" : ".txt")), "x");
        Assert.True(Stage.WaitFor(() => s.Events.Any(e => (string?)e["name"] == "IxnoDex.Ransomware.MassFileChange")));
        Assert.Contains("sterk=True", Stage.ServiceLog);
    }

    /// <summary>
    /// Quarantines two desktop files directly, before any worker runs, and returns their paths and
    /// vault ids.
    /// </summary>
    static (string a, string b, string ida, string idb) QuarantineTwo(Stage s)
    {
        string a = Path.Combine(s.Desktop, "a.exe"), b = Path.Combine(s.Desktop, "b.exe");
        File.WriteAllText(a, "inhoud a");
        File.WriteAllText(b, "inhoud b");
        var q = new QuarantineManager();
        return (a, b, q.MoveToQuarantine(a, "Sig.A")!, q.MoveToQuarantine(b, "Sig.B")!);
    }

    [Fact]
    public void Quarantine_restore_and_delete_from_the_app()
    {
        using var s = new Stage();
        var (a, b, ida, idb) = QuarantineTwo(s);
        s.StartWorker();
        Assert.Equal(new[] { "Sig.A", "Sig.B" }, AppData.Quarantine().Select(i => i.Signature).Order());
        // Restore must bring back the original contents of a and delete must remove b, leaving the
        // vault folder empty.
        AppData.QuarantineAction("restore", ida);
        Assert.True(Stage.WaitFor(() => File.Exists(a)));
        AppData.QuarantineAction("delete", idb);
        Assert.True(Stage.WaitFor(() => AppData.Quarantine().Count == 0));
        Assert.Equal("inhoud a", File.ReadAllText(a));
        Assert.False(File.Exists(b));
        Assert.Empty(Directory.GetFiles(QuarantineManager.Dir));
    }

    [Fact]
    public void Vault_is_synced_to_the_portal_and_portal_commands_are_carried_out()
    {
        using var s = new Stage();
        var (a, b, ida, idb) = QuarantineTwo(s);
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("inhoud a"))).ToLowerInvariant();
        s.Put("commands.json", $"[{{\"id\":\"{ida}\",\"op\":\"restore\"}},{{\"id\":\"{idb}\",\"op\":\"delete\"}}]");
        s.StartWorker();
        const string sync = "/api/antivirus/free/agents/quarantine-sync";
        Assert.True(Stage.WaitFor(() => s.Posts(sync).Count >= 2));
        var first = s.Posts(sync)[0]["items"]!.AsArray();
        Assert.Equal(2, first.Count);
        // Each item carries its id, the lower-case hex SHA-256 of the original contents and the
        // original path.
        Assert.Contains(first, i => (string?)i!["id"] == ida && (string?)i["sha256"] == sha && (string?)i["original"] == a);
        Assert.Empty(s.Posts(sync)[1]["items"]!.AsArray());
        Assert.True(File.Exists(a));
        Assert.False(File.Exists(b));
        Assert.Empty(Directory.GetFiles(QuarantineManager.Dir));
    }

    /// <summary>
    /// Builds a cvd whose 512-character header holds the version and the signature count, followed
    /// by a tail that tells the copies apart.
    /// </summary>
    static string Cvd(int version, int count, string tail) => $"ClamAV-VDB:14 Dec 2026 10-00 +0000:{version}:{count}:63:x:y:1765706400".PadRight(512) + tail;

    [Fact]
    public void Definitions_update_fetches_a_newer_cvd_and_leaves_an_equal_one()
    {
        using var s = new Stage();
        var local = Path.Combine(AgentConfig.DataDir, "db", "daily.cvd");
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        // Local version 27000 against the announced 27001 must make the worker fetch the served
        // file, giving a count of 1000. A changed file under the same version 27001 must then be
        // left alone.
        File.WriteAllText(local, Cvd(27000, 900, "oud"));
        s.Put("brilelia/clamav/manifest.json", "{\"db\":{\"daily\":{\"version\":27001}}}");
        s.Put("brilelia/clamav/db/daily.cvd", Cvd(27001, 1000, "nieuw"));
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => Stage.Read(local).EndsWith("nieuw")));
        Assert.Equal(1000, AppData.DefsCount());
        s.Put("brilelia/clamav/db/daily.cvd", Cvd(27001, 1000, "anders"));
        s.SyncNow();
        Assert.EndsWith("nieuw", Stage.Read(local));
    }

    [Fact]
    public void Custom_signature_files_are_synced_and_removed_when_dropped_from_the_manifest()
    {
        using var s = new Stage();
        var served = Path.Combine(s.Data, "brilelia", "clamav", "customdb", "ixnodex.hdb");
        var local = Path.Combine(AgentConfig.DataDir, "db", "ixnodex.hdb");
        s.StartWorker();
        Assert.True(Stage.WaitFor(() => Stage.Read(local) == File.ReadAllText(served)));
        File.Delete(served);
        s.SyncNow();
        Assert.False(File.Exists(local));
        Assert.Contains("Eigen/extra DB verwijderd: ixnodex.hdb", Stage.ServiceLog);
    }
}
