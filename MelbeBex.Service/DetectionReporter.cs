/*
 * Sends one detection event per call to the management server. A mail attachment is reported by
 * file name only, and a file by its full path. The response is ignored, and every failure is
 * logged and swallowed, so callers need no try/catch.
 */
using System;
using System.Threading.Tasks;

namespace MelbeBex.Service;

// Meldt detecties (malware/mail) naar de centrale beheerkant.
public static class DetectionReporter
{
    /// <summary>
    /// For example, isMail true with C:\tmp\x.zip sends type and source "mail" and details
    /// "Mailbijlage: x.zip".
    /// </summary>
    public static async Task ReportAsync(AgentConfig cfg, string threatName, string targetPath, string action, bool isMail)
    {
        try
        {
            using var api = new HttpApi(cfg);
            await api.PostJsonAsync("/api/antivirus/free/agents/event", new
            {
                agentId = cfg.AgentId,
                type = isMail ? "mail" : "malware",
                name = threatName,
                details = isMail ? $"Mailbijlage: {System.IO.Path.GetFileName(targetPath)}" : targetPath,
                source = isMail ? "mail" : "file",
                severity = "high",
                action,
                device = Environment.MachineName,
                time = DateTime.UtcNow.ToString("o"),
                scanEngine = "ClamAV realtime",
            });
            Log.Write($"Detectie gemeld: [{(isMail ? "mail" : "malware")}] {threatName} ({action})");
        }
        catch (Exception ex) { Log.Write("detectie melden mislukt: " + ex.Message); }
    }
}
