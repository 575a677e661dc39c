/*
 * Builds and tears down an isolated world for each agent service test. Stage moves the real data
 * folder aside, points the current directory at a temporary folder laid out like a system drive,
 * copies the shipped server data, starts a ManagementServer on a free loopback port and writes the
 * agent config against it. Tests then edit served files, start and stop the Worker and poll logs
 * until a condition holds. Parallel tests are disabled because Stage changes process-wide state
 * such as PATH, the current directory and the shared data folder. FakeServer serves fixed bodies
 * for paths the ManagementServer does not answer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using MelbeBex.Service;
using MelbeBex.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelbeBex.Tests;

/// <summary>
/// One test's world: a fresh working folder that stands for the system drive (drivers/etc/hosts,
/// C:\Users\Tester\...), a copy of stubs/data served by the management stand-in, a config made by
/// --ensure-config, and the Windows program stand-ins first on PATH. The service's data folder is
/// set aside before and put back after.
/// </summary>
public sealed class Stage : IDisposable
{
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    public static readonly string Repo = FindRepo();
    /// <summary>
    /// Dispose moves the folder back from here to AgentConfig.DataDir.
    /// </summary>
    static readonly string Aside = AgentConfig.DataDir + ".test-aside";
    /// <summary>
    /// Field initializers run before the constructor body changes the current directory, so this
    /// keeps the caller's folder for Dispose.
    /// </summary>
    readonly string _home = Environment.CurrentDirectory;
    public readonly string Work = Directory.CreateTempSubdirectory("melbebex-").FullName;
    public readonly string Data, Url, Desktop;
    public readonly ManagementServer Server;
    Worker? _worker;

    static Stage()
    {
        // Runs once per process and puts stubs/bin ahead of the existing PATH, joined with the
        // Unix ':' separator, so its programs are found first.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Repo, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public Stage(bool engine = false)
    {
        // This must happen before anything writes into the data folder; the engine branch below
        // writes there.
        if (Directory.Exists(AgentConfig.DataDir)) Directory.Move(AgentConfig.DataDir, Aside);
        Environment.CurrentDirectory = Work;
        Directory.CreateDirectory(Path.Combine(Work, "drivers", "etc"));
        File.WriteAllText(HostsPath, "127.0.0.1 localhost\r\n");
        // On a Unix host "C:\" is an ordinary folder name, so the desktop ends up at
        // Work/C:\/Users/Tester/Desktop.
        Desktop = Path.Combine(Work, @"C:\", "Users", "Tester", "Desktop");
        foreach (var d in new[] { "Desktop", "Documents", "Downloads" }) Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(Desktop)!, d));
        Data = Path.Combine(Work, "serverdata");
        var shipped = Path.Combine(Repo, "stubs", "data");
        // Keeps each file's path relative to stubs/data; File.Copy without overwrite is fine
        // because Data is new.
        foreach (var f in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            var to = Path.Combine(Data, Path.GetRelativePath(shipped, f));
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(f, to);
        }
        // No scheduled scan unless a test asks for one; no engine unless a test needs clamd.
        Schedule("daily", "02:00", 1, false);
        if (!engine) Put("brilelia/clamav/manifest.json", "{\"db\":{}}");
        else
        {
            // clamd starts at once when its database folder already holds the signature file.
            Directory.CreateDirectory(Path.Combine(AgentConfig.DataDir, "db"));
            // Copies the served signature file into the agent's own db folder before any worker
            // starts.
            File.Copy(Path.Combine(Data, "brilelia/clamav/customdb/ixnodex.hdb"), Path.Combine(AgentConfig.DataDir, "db", "ixnodex.hdb"));
        }
        // The port is only reserved while FreePort runs, so another process could still take it
        // before the server binds.
        Url = "http://127.0.0.1:" + FreePort();
        Server = new ManagementServer(Url + "/", Data, Path.Combine(Repo, "stubs", "engine"));
        Server.Start();
        // Runs after Server.Start so the config points at a live URL; "free" is the tier that
        // Events and Matrix also use.
        ServiceInstaller.Run(new[] { "--ensure-config", Url, "free" });
    }

    static string FindRepo()
    {
        var d = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(d, "MelbeBex.sln"))) d = Path.GetDirectoryName(d)!;
        return d;
    }

    public static int FreePort()
    {
        // Port 0 lets the OS pick an unused port, which is read back and released.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    /// <summary>Writes a file into the stand-in's data folder.</summary>
    public void Put(string rel, string content)
    {
        var p = Path.Combine(Data, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, content);
    }

    /// <summary>
    /// Replaces the whole config.json, so each call also resets webProtection and forgets earlier
    /// schedules.
    /// </summary>
    public void Schedule(string frequency, string time, int dayOfWeek, bool enabled = true)
        => Put("config.json", new JsonObject
        {
            ["config"] = new JsonObject { ["scheduledScan"] = new JsonObject { ["enabled"] = enabled, ["frequency"] = frequency, ["time"] = time, ["dayOfWeek"] = dayOfWeek, ["scope"] = "quick" },
                ["webProtection"] = new JsonObject { ["blockPage"] = new JsonObject { ["supportEmail"] = "helpdesk@beheer.example" } } }
        }.ToJsonString());

    /// <summary>Changes one feature column of the served matrix.</summary>
    public void Matrix(string feature, bool on)
    {
        // Reads the currently served matrix, so changes from earlier calls remain; throws if the
        // "matrix" object is absent.
        var m = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "matrix.json")))!;
        // The free, plus and trial tiers all get the same value.
        m["matrix"]![feature] = new JsonObject { ["free"] = on, ["plus"] = on, ["trial"] = on };
        Put("matrix.json", m.ToJsonString());
    }

    public Worker StartWorker()
    {
        _worker = new Worker();
        _worker.StartAsync(CancellationToken.None).Wait();
        return _worker;
    }

    public void StopWorker()
    {
        if (_worker == null) return;
        // Stopping may take up to 20 seconds; failures and cancellation are swallowed so Dispose
        // can go on.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        try { _worker.StopAsync(cts.Token).Wait(); } catch { }
        _worker.Dispose();
        _worker = null;
    }

    /// <summary>"Sync now" from the app, repeated until a sync of its own has run through.</summary>
    public void SyncNow()
    {
        // One heartbeat first proves the service is running before its count is taken.
        Assert.True(WaitFor(() => ServiceLog.Contains("Heartbeat ok")));
        int before = Heartbeats;
        var req = Path.Combine(AgentConfig.DataDir, "sync-request.json");
        Assert.True(WaitFor(() =>
        {
            // The sync counts as busy while the app reports one running or while the request file
            // is still waiting to be picked up.
            bool busy = MelbeBex.App.AppData.SyncBusy() || File.Exists(req);
            // Example: before is 3; a request is written, busy stays true until it is consumed,
            // then heartbeat 4 is logged while idle and the wait succeeds.
            if (!busy && Heartbeats > before) return true;
            if (!busy) MelbeBex.App.AppData.RequestSync();
            return false;
        }, 60));
    }

    /// <summary>
    /// Split yields one more part than matches: two "Heartbeat ok" lines give three parts, so 2.
    /// </summary>
    static int Heartbeats => ServiceLog.Split("Heartbeat ok").Length - 1;

    public static bool WaitFor(Func<bool> cond, int seconds = 20)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < until) { if (cond()) return true; Thread.Sleep(200); }
        // A last check catches a condition that became true during the final sleep.
        return cond();
    }

    /// <summary>Reads a file that another thread may be writing; a missing file reads as "".</summary>
    public static string Read(string path)
    {
        try
        {
            // Sharing read, write and delete lets the open succeed while the service is writing or
            // replacing the file.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return new StreamReader(fs, Encoding.UTF8).ReadToEnd();
        }
        catch { return ""; }
    }

    public static string ServiceLog => Read(Path.Combine(AgentConfig.DataDir, "service.log"));
    public string HostCalls => Read(Path.Combine(Work, "host-calls.log"));
    public string HostsPath => Path.Combine(Work, "drivers", "etc", "hosts");
    public string Hosts => Read(HostsPath);

    public List<JsonNode> Posts(string path)
    {
        // Filters under the list's lock and returns a copy that callers can enumerate freely.
        lock (Server.Posts) return Server.Posts.Where(p => p.path == path).Select(p => p.body).ToList();
    }

    public List<JsonNode> Events => Posts("/api/antivirus/free/agents/event");

    public void Dispose()
    {
        StopWorker();
        Server.Dispose();
        // Kills every process named clamd on the machine, not only those started by this test.
        foreach (var p in Process.GetProcessesByName("clamd")) { try { p.Kill(); p.WaitForExit(5000); } catch { } }
        Environment.CurrentDirectory = _home;
        try { Directory.Delete(Work, true); } catch { }
        // The data folder is removed first because Directory.Move fails when the target already
        // exists.
        try { Directory.Delete(AgentConfig.DataDir, true); } catch { }
        if (Directory.Exists(Aside)) Directory.Move(Aside, AgentConfig.DataDir);
    }
}

/// <summary>A test's own server for answers that the stand-in never gives: fixed bodies by path, 404 else.</summary>
public sealed class FakeServer : IDisposable
{
    readonly HttpListener _l = new();
    public readonly string Url = "http://127.0.0.1:" + Stage.FreePort();

    public FakeServer(Dictionary<string, string> answers)
    {
        _l.Prefixes.Add(Url + "/");
        _l.Start();
        _ = Task.Run(async () =>
        {
            while (_l.IsListening)
            {
                HttpListenerContext ctx;
                // Closing the listener in Dispose makes GetContextAsync throw, which ends the
                // loop.
                try { ctx = await _l.GetContextAsync(); } catch { break; }
                // Matching uses only the path, so query strings are ignored; matched answers keep
                // the default status 200.
                if (answers.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body)) ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _l.Close();
}
