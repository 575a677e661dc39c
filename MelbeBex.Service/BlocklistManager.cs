/*
 * Pulls two lists from the server through HttpApi and writes each into its own marker-delimited
 * block in the Windows hosts file, leaving the rest of the file in place so each run replaces its
 * block. The security blocklist is split by scope: IP entries become one inbound and one outbound
 * firewall block rule via netsh, and the other entries are reduced to host names for the hosts
 * block. The ad/tracker list comes from an agent-specific endpoint and is capped at 12000 domains.
 * A disabled feature writes an empty list, which removes that block or those rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MelbeBex.Service
{
    /// <summary>
    /// Webfilter: haalt gecentraliseerde domein-/IP-blocklist op en past die lokaal toe via
    /// hosts-bestand (→ 0.0.0.0 / 127.0.0.1) + Windows-firewallregels. Browser-onafhankelijk.
    /// </summary>
    public sealed class BlocklistManager
    {
        readonly AgentConfig _cfg;
        /// <summary>
        /// BlockPage, the feature switches and AgentId are read from this instance as given, not
        /// reloaded from disk.
        /// </summary>
        public BlocklistManager(AgentConfig cfg) { _cfg = cfg; }
        static string HostsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

        /// <summary>
        /// Old blocks are found by these exact markers, so changing them would leave earlier blocks
        /// behind in the hosts file.
        /// </summary>
        const string WebBeg = "# >>> IxnoDex Security blocklist >>>", WebEnd = "# <<< IxnoDex Security blocklist <<<";
        const string AdBeg = "# >>> IxnoDex Security ads >>>", AdEnd = "# <<< IxnoDex Security ads <<<";

        public async Task ApplyAsync()
        {
            using var api = new HttpApi(_cfg);
            // ── Webfilter security-blocklist ──
            if (_cfg.Feature("webFilter", true))
            {
                try
                {
                    // A null response leaves the existing hosts block and firewall rules
                    // unchanged.
                    using var doc = await api.GetAsync("/api/antivirus/blocklist");
                    if (doc != null && doc.RootElement.TryGetProperty("entries", out var entries))
                    {
                        var domains = new List<string>(); var ips = new List<string>();
                        foreach (var e in entries.EnumerateArray())
                        {
                            var scope = e.TryGetProperty("scope", out var s) ? s.GetString() : "";
                            var val = e.TryGetProperty("value", out var v) ? v.GetString() : null;
                            if (string.IsNullOrEmpty(val)) continue;
                            // Only an exact, case-sensitive scope of ip goes to the firewall; any
                            // other or missing scope is treated as a domain.
                            if (scope == "ip") ips.Add(val); else domains.Add(val);
                        }
                        // Entries that BlockDomain cannot reduce to a host come back null and are
                        // dropped here.
                        ApplyHosts(WebBeg, WebEnd, domains.Select(BlockDomain).Where(d => d != null).Select(d => d!).Distinct().ToList());
                        ApplyFirewall(ips);
                    }
                }
                catch (Exception ex) { Log.Write("blocklist mislukt: " + ex.Message); }
            }
            else { ApplyHosts(WebBeg, WebEnd, new List<string>()); ApplyFirewall(new List<string>()); }

            // ── AD-FILTER (ad-/tracker-domeinen) ──
            try
            {
                using var doc = await api.GetAsync($"/api/antivirus/free/agents/{Uri.EscapeDataString(_cfg.AgentId)}/adfilter");
                if (doc != null)
                {
                    // enabled must be a JSON boolean; any other kind makes GetBoolean throw, which
                    // is logged and leaves the ad block unchanged.
                    bool adFilterOn = doc.RootElement.TryGetProperty("enabled", out var en) && en.GetBoolean();
                    var doms = new List<string>();
                    if (adFilterOn && doc.RootElement.TryGetProperty("domains", out var ds))
                        foreach (var d in ds.EnumerateArray()) { var x = d.GetString(); if (!string.IsNullOrWhiteSpace(x)) doms.Add(x.Trim().ToLowerInvariant()); }
                    // The cap is applied before duplicates are removed, so repeats still take up
                    // places among the 12000.
                    if (doms.Count > 12000) doms = doms.Take(12000).ToList();
                    ApplyHosts(AdBeg, AdEnd, adFilterOn ? doms.Distinct().ToList() : new List<string>());
                }
            }
            catch (Exception ex) { Log.Write("adfilter mislukt: " + ex.Message); }
        }

        static string? BlockDomain(string val)
        {
            try
            {
                val = val.Trim();
                if (val.Contains("://")) val = new Uri(val).Host;
                val = val.Split('/')[0].Split(':')[0];
                return string.IsNullOrWhiteSpace(val) ? null : val.ToLowerInvariant();
            }
            catch { return null; }
        }

        // Schrijft een beheerd blok in het hosts-bestand (bv. webfilter of adfilter-blok).
        void ApplyHosts(string beg, string end, List<string> domains)
        {
            try
            {
                string ip = _cfg.BlockPage ? "127.0.0.1" : "0.0.0.0";
                string existing = File.Exists(HostsFile) ? File.ReadAllText(HostsFile) : "";
                // Removes every existing block between these markers, matched lazily across lines.
                // The trim then places the new block right after the remaining text.
                existing = Regex.Replace(existing, Regex.Escape(beg) + ".*?" + Regex.Escape(end), "", RegexOptions.Singleline).TrimEnd();
                var sb = new StringBuilder(existing);
                // An empty list only removes the block, which is how turning a filter off takes
                // effect.
                if (domains.Count > 0)
                {
                    sb.Append("\r\n").Append(beg).Append("\r\n");
                    foreach (var d in domains)
                    {
                        if (!IsHostsName(d)) continue;
                        sb.Append(ip).Append(' ').Append(d).Append("\r\n");
                        if (!d.StartsWith("www.")) sb.Append(ip).Append(" www.").Append(d).Append("\r\n");
                    }
                    sb.Append(end).Append("\r\n");
                }
                // TrimStart avoids a leading line break when the hosts file had no other content.
                var finalText = sb.ToString().TrimStart();
                // Retry (hosts-bestand kan kort vergrendeld zijn).
                for (int attempt = 0; attempt < 6; attempt++)
                {
                    // Up to 6 tries with 350 ms pauses, about 2 s in all. If every try fails, the
                    // file is left unchanged and the last error is logged below.
                    try { File.WriteAllText(HostsFile, finalText); break; }
                    catch when (attempt < 5) { System.Threading.Thread.Sleep(350); }
                }
                // DNS-cache flushen zodat nieuwe/verwijderde domeinen DIRECT effect hebben.
                try { var fl = new ProcessStartInfo("ipconfig", "/flushdns") { UseShellExecute = false, CreateNoWindow = true }; using var p = Process.Start(fl); p?.WaitForExit(5000); } catch { }
            }
            catch (Exception ex) { Log.Write("hosts bijwerken mislukt: " + ex.Message); }
        }

        // Eén hostnaam per regel: geen witruimte, stuurtekens of commentaartekens.
        static bool IsHostsName(string d)
            => !string.IsNullOrEmpty(d) && !d.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '#');

        void ApplyFirewall(List<string> ips)
        {
            try
            {
                // Verwijder vorige IxnoDex-regels
                Netsh("advfirewall firewall delete rule name=\"IxnoDex Security - Block OUT\"");
                Netsh("advfirewall firewall delete rule name=\"IxnoDex Security - Block IN\"");
                // Keeps only entries made of hex digits, colons, dots, slashes and hyphens (IPv4,
                // IPv6, CIDR or range forms), which are then joined with commas into one remoteip
                // list.
                var distinct = ips.Where(x => !string.IsNullOrWhiteSpace(x) && Regex.IsMatch(x, @"^[0-9A-Fa-f:./\-]+$")).Distinct().ToList();
                // With no valid addresses both rules stay deleted, so turning the web filter off
                // clears them.
                if (distinct.Count > 0)
                {
                    var target = string.Join(",", distinct);
                    Netsh("advfirewall firewall add rule name=\"IxnoDex Security - Block OUT\" dir=out action=block remoteip=" + target);
                    Netsh("advfirewall firewall add rule name=\"IxnoDex Security - Block IN\" dir=in action=block remoteip=" + target);
                }
            }
            catch (Exception ex) { Log.Write("firewall bijwerken mislukt: " + ex.Message); }
        }

        static void Netsh(string args)
        {
            try
            {
                var psi = new ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
                using var p = Process.Start(psi); p?.WaitForExit(15000);
            }
            catch { }
        }
    }
}
