using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MelbeBex.Service;

/// <summary>
/// Reactieve netwerk-isolatie bij een bewezen infectie via gelabelde, verwijderbare
/// Windows-firewallregels en het firewallbeleid voor alle profielen.
/// Alleen op expliciet commando; idempotent.
/// </summary>
public static class IsolationManager
{
    private static readonly string[] RuleNames =
    {
        "IxnoDex-Isolation-RMM-Out", "IxnoDex-Isolation-RMM-In",
        "IxnoDex-Isolation-DNS-Udp", "IxnoDex-Isolation-DNS-Tcp", "IxnoDex-Isolation-DHCP",
    };
    private static bool? _state; // laatst toegepaste toestand (idempotent)

    public static void Apply(bool on, AgentConfig cfg)
    {
        // Only a change of state does work; a failed attempt leaves _state unchanged, so the same
        // command runs again in full.
        if (_state == on) return;
        try
        {
            // All labelled rules are deleted first, so switching on twice or switching off never
            // leaves stale allow rules behind.
            foreach (var n in RuleNames) Netsh($"advfirewall firewall delete rule name=\"{n}\"");
            if (on)
            {
                // Resolve the server before the block policy goes on, because afterwards the
                // lookup could already be blocked.
                var ips = ResolveRmm(cfg);
                var ok = Netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
                // With no IPv4 address resolved, only DNS and DHCP stay open and the management
                // server is unreachable.
                if (ips.Length > 0)
                {
                    var remote = string.Join(",", ips);
                    ok &= Netsh($"advfirewall firewall add rule name=\"IxnoDex-Isolation-RMM-Out\" dir=out action=allow remoteip={remote}");
                    ok &= Netsh($"advfirewall firewall add rule name=\"IxnoDex-Isolation-RMM-In\" dir=in action=allow remoteip={remote}");
                }
                ok &= Netsh("advfirewall firewall add rule name=\"IxnoDex-Isolation-DNS-Udp\" dir=out action=allow protocol=UDP remoteport=53");
                ok &= Netsh("advfirewall firewall add rule name=\"IxnoDex-Isolation-DNS-Tcp\" dir=out action=allow protocol=TCP remoteport=53");
                ok &= Netsh("advfirewall firewall add rule name=\"IxnoDex-Isolation-DHCP\" dir=out action=allow protocol=UDP remoteport=67");
                if (!ok) throw new InvalidOperationException("netsh weigerde een isolatie-opdracht");
                Log.Write("APPARAAT GEÏSOLEERD — alleen RMM (" + (ips.Length > 0 ? string.Join(",", ips) : "?") + ") + DNS toegestaan");
            }
            else
            {
                // Switching off restores the policy to block inbound and allow outbound for all
                // profiles.
                if (!Netsh("advfirewall set allprofiles firewallpolicy blockinbound,allowoutbound"))
                    throw new InvalidOperationException("netsh weigerde een isolatie-opdracht");
                Log.Write("Netwerk-isolatie opgeheven");
            }
            _state = on;
        }
        catch (Exception ex) { Log.Write("isolatie fout: " + ex.Message); }
    }

    /// <summary>
    /// IPv4 addresses of the ServerUrl host only; a bad URL or a failed lookup gives an empty
    /// array.
    /// </summary>
    private static string[] ResolveRmm(AgentConfig cfg)
    {
        try
        {
            var host = new Uri(cfg.ServerUrl).Host;
            return Dns.GetHostAddresses(host).Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString()).Distinct().ToArray();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// True only when netsh ran and exited with 0; the delete commands ignore the result, because
    /// deleting a rule that does not exist fails too.
    /// </summary>
    private static bool Netsh(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("netsh.exe", args)
            { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // Waits at most 8 s per call; a netsh that hangs keeps running while the next command
            // starts, and counts as failed.
            return p != null && p.WaitForExit(8000) && p.ExitCode == 0;
        }
        catch { return false; }
    }
}
