/*
 * Checks the rules beneath the service jobs by calling the classes directly, mostly on a Stage and
 * without a worker. The rules covered are allowlist matching, custom database names, hosts and
 * firewall blocklisting, the behaviour guard's thresholds, quarantine removal, macro detection and
 * the definitions count.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using MelbeBex.App;
using MelbeBex.Service;

namespace MelbeBex.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Allowlist_matches_by_signature_path_prefix_and_sha256_as_saved_on_disk()
    {
        using var s = new Stage();
        var f = Path.Combine(s.Desktop, "tool.exe");
        File.WriteAllText(f, "inhoud");
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("inhoud")));
        var stale = new AgentConfig { AllowSignatures = { "Sig.X" } };
        // The stale object lists Sig.X yet is refused, so IsAllowed matches against the config
        // saved on disk, not the one passed in.
        Assert.False(AllowList.IsAllowed(stale, f, "Sig.X"));
        foreach (var set in new Action<AgentConfig>[]
        {
            c => c.AllowSignatures = new() { "sig.x" },
            c => c.AllowPaths = new() { s.Desktop.ToUpperInvariant() },
            c => c.AllowHashes = new() { sha },
        })
        {
            // Each pass clears all three lists and sets a single rule: a lower-case signature, an
            // upper-case desktop path prefix or the upper-case hex hash of the file. Each rule
            // must allow tool.exe, while another file with another signature stays refused.
            var c = AgentConfig.Load();
            (c.AllowSignatures, c.AllowPaths, c.AllowHashes) = (new(), new(), new());
            set(c);
            c.Save();
            Assert.True(AllowList.IsAllowed(stale, f, "Sig.X"));
            Assert.False(AllowList.IsAllowed(stale, Path.Combine(s.Work, "ander.exe"), "Sig.Y"));
        }
    }

    [Fact]
    public async Task Custom_db_names_that_escape_the_db_folder_are_refused()
    {
        using var s = new Stage();
        // The fake server does serve a file under the escaping name, so only the name check keeps
        // ../buiten.hdb from landing in DataDir beside the db folder.
        using var fake = new FakeServer(new()
        {
            ["/brilelia/clamav/customdb/manifest.json"] = "{\"dbs\":[{\"file\":\"../buiten.hdb\"},{\"file\":\"binnen.hdb\"}]}",
            ["/brilelia/clamav/buiten.hdb"] = "x:1:Buiten",
            ["/brilelia/clamav/customdb/binnen.hdb"] = "y:1:Binnen",
        });
        var cfg = AgentConfig.Load();
        cfg.ServerUrl = fake.Url;
        await new UpdateManager(cfg).UpdateCustomDbsAsync(new ClamAvManager(cfg));
        Assert.True(File.Exists(Path.Combine(AgentConfig.DataDir, "db", "binnen.hdb")));
        Assert.False(File.Exists(Path.Combine(AgentConfig.DataDir, "buiten.hdb")));
    }

    [Fact]
    public async Task Blocklist_normalises_domains_and_replaces_only_its_marked_block()
    {
        using var s = new Stage();
        s.Put("blocklist.json", "{\"entries\":[{\"scope\":\"domain\",\"value\":\"HTTPS://Evil.Example:8443/pad?q=1\"},{\"value\":\" bad.example:8080/x \"},"
            + "{\"scope\":\"ip\",\"value\":\"198.51.100.0/24\"},{\"scope\":\"ip\",\"value\":\"1.2.3.4 & net stop\"}]}");
        s.Put("adfilter.json", "{\"enabled\":false,\"domains\":[\"ads.example\"]}");
        // User lines sit around and between the two marked blocks. Only the blocklist block may be
        // rewritten, and with the served ad filter disabled the ads block must go as well.
        File.WriteAllText(s.HostsPath, "127.0.0.2 intranet\r\n# >>> IxnoDex Security blocklist >>>\r\n0.0.0.0 oud.example\r\n"
            + "# <<< IxnoDex Security blocklist <<<\r\n127.0.0.3 nas\r\n# >>> IxnoDex Security ads >>>\r\n0.0.0.0 ads.example\r\n# <<< IxnoDex Security ads <<<\r\n");
        await new BlocklistManager(AgentConfig.Load()).ApplyAsync();
        var h = s.Hosts;
        foreach (var line in new[] { "127.0.0.2 intranet\r\n", "127.0.0.3 nas\r\n", "0.0.0.0 evil.example\r\n", "0.0.0.0 www.evil.example\r\n", "0.0.0.0 bad.example\r\n" })
            Assert.Contains(line, h);
        Assert.DoesNotContain("oud.example", h);
        Assert.DoesNotContain("ads", h);
        // The CIDR range reaches the firewall as a remoteip argument, while the IP value with a
        // command appended reaches no host call.
        Assert.Contains("remoteip=198.51.100.0/24\n", s.HostCalls);
        Assert.DoesNotContain("1.2.3.4", s.HostCalls);
    }

    [Fact]
    public void Behaviour_guard_alarms_on_many_renames_or_a_large_volume_but_not_on_a_plain_burst()
    {
        using var s = new Stage();
        var docs = Path.Combine(Path.GetDirectoryName(s.Desktop)!, "Documents");
        void Write(string prefix, int n) { for (int i = 0; i < n; i++) File.WriteAllText(Path.Combine(docs, prefix + i + ".txt"), "x"); }
        // Burst runs a fresh guard around one action and returns only the log written since it
        // began; the one-second sleep lets the guard start watching before the action.
        string Burst(Action act)
        {
            int from = Stage.ServiceLog.Length;
            using var cts = new CancellationTokenSource();
            var loop = Task.Run(() => new BehaviorGuard().Loop(cts.Token));
            Thread.Sleep(1000);
            act();
            Stage.WaitFor(() => Stage.ServiceLog[from..].Contains("RANSOMWARE-GEDRAG"), 5);
            cts.Cancel();
            loop.Wait(5000);
            return Stage.ServiceLog[from..];
        }
        Assert.DoesNotContain("RANSOMWARE-GEDRAG", Burst(() => Write("gewoon", 35)));
        // These files exist before the guard watches, so the next burst counts their 35 renames
        // and 15 new files, not their creation. Later, 70 plain writes must alarm on volume alone,
        // where 35 plain writes did not.
        Write("hernoem", 35);
        var renames = Burst(() =>
        {
            for (int i = 0; i < 35; i++) File.Move(Path.Combine(docs, $"hernoem{i}.txt"), Path.Combine(docs, $"hernoem{i}.doc"));
            Write("extra", 15);
        });
        Assert.Contains("renames=35, ransom-ext=0, sterk=False", renames);
        Assert.Contains("renames=0, ransom-ext=0, sterk=False", Burst(() => Write("veel", 70)));
    }

    [Fact]
    public void Quarantine_remove_takes_several_ids_and_refuses_none()
    {
        using var s = new Stage();
        var q = new QuarantineManager();
        var ids = Enumerable.Range(0, 3).Select(i =>
        {
            var f = Path.Combine(s.Desktop, $"f{i}.exe");
            File.WriteAllText(f, "x");
            return q.MoveToQuarantine(f, "Sig")!;
        }).ToArray();
        // Both comma-space and semicolon separate ids. A string made only of separators removes
        // nothing and returns false.
        Assert.True(q.Remove($"{ids[0]}, {ids[1]};{ids[2]}"));
        Assert.Empty(q.List());
        Assert.Empty(Directory.GetFiles(QuarantineManager.Dir));
        Assert.False(q.Remove(" ,; "));
    }

    [Fact]
    public void Macro_detection_needs_an_office_extension_and_a_vbaProject_bin_entry()
    {
        var dir = Directory.CreateTempSubdirectory("macro-").FullName;
        string Doc(string name, string entry)
        {
            var p = Path.Combine(dir, name);
            using var z = ZipFile.Open(p, ZipArchiveMode.Create);
            using (var w = new StreamWriter(z.CreateEntry(entry).Open())) w.Write("vba");
            return p;
        }
        try
        {
            // Case in the extension is ignored and the entry must be named exactly vbaProject.bin.
            // A .zip file is not treated as an Office file, and a .docm that is not a zip gives
            // false.
            Assert.True(MacroScanner.HasMacros(Doc("a.docm", "word/vbaProject.bin")));
            Assert.True(MacroScanner.HasMacros(Doc("b.XLSX", "xl/vbaProject.bin")));
            Assert.False(MacroScanner.HasMacros(Doc("c.docx", "word/vbaProjectupdate.bin")));
            Assert.False(MacroScanner.HasMacros(Doc("d.zip", "word/vbaProject.bin")));
            File.WriteAllText(Path.Combine(dir, "e.docm"), "geen zip");
            Assert.False(MacroScanner.HasMacros(Path.Combine(dir, "e.docm")));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void Definitions_count_adds_the_cvd_headers_and_skips_other_files()
    {
        using var s = new Stage();
        var db = Path.Combine(AgentConfig.DataDir, "db");
        Directory.CreateDirectory(db);
        // DefsCount gives -1 both for an empty db folder and for a cvd without a readable header.
        Assert.Equal(-1, AppData.DefsCount());
        File.WriteAllText(Path.Combine(db, "main.cvd"), "geen header");
        Assert.Equal(-1, AppData.DefsCount());
        // The count is the fourth colon-separated header field, here 2000 after version 27001;
        // adding the 6000 from main.cvd gives 8000.
        File.WriteAllText(Path.Combine(db, "daily.cvd"), "ClamAV-VDB:14 Dec 2026:27001:2000:63:x");
        Assert.Equal(2000, AppData.DefsCount());
        File.WriteAllText(Path.Combine(db, "main.cvd"), "ClamAV-VDB:01 Jan 2026:62:6000:90:x");
        Assert.Equal(8000, AppData.DefsCount());
    }
}
