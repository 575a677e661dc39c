/*
 * Reads Windows Defender status and applies one-time settings through PowerShell child processes.
 * Status runs Get-MpComputerStatus, projects six fields to short keys as compressed JSON, and maps
 * them into a dictionary with present=true; any failure or empty output gives null. Harden turns
 * on PUA protection and adds the given folders as exclusions, at most once per process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MelbeBex.Service;

// Windows Defender: status uitlezen en versterken (PUA-bescherming aan + eigen mappen uitgesloten).
public static class DefenderManager
{
    /// <summary>
    /// Set before the script runs, so even an attempt that fails is not repeated while this process
    /// lives.
    /// </summary>
    private static bool _hardened;

    public static Dictionary<string, object?>? Status()
    {
        // Asks for compact JSON with fixed short keys so that GetValue can read them back.
        var txt = RunPs("$s=Get-MpComputerStatus -ErrorAction Stop; [pscustomobject]@{ rt=[bool]$s.RealTimeProtectionEnabled; amEnabled=[bool]$s.AMServiceEnabled; sigAge=[int]$s.AntivirusSignatureAge; sigVer=[string]$s.AntivirusSignatureVersion; tamper=[bool]$s.IsTamperProtected; nis=[bool]$s.NISEnabled } | ConvertTo-Json -Compress");
        // Output is empty when PowerShell could not start, threw an error, or printed nothing.
        if (string.IsNullOrWhiteSpace(txt)) return null;
        try
        {
            using var doc = JsonDocument.Parse(txt);
            var r = doc.RootElement;
            // A key that is missing from the JSON maps to null.
            return new Dictionary<string, object?> {
                ["rt"] = GetValue("rt", r), ["amEnabled"] = GetValue("amEnabled", r), ["sigAge"] = GetValue("sigAge", r),
                ["sigVer"] = GetValue("sigVer", r), ["tamper"] = GetValue("tamper", r), ["nis"] = GetValue("nis", r),
                ["present"] = true,
            };
        }
        catch { return null; }
    }

    public static void Harden(string? engineDir, string quarantineDir, string dataDir)
    {
        if (_hardened) return;
        _hardened = true;
        var sb = new StringBuilder();
        // Each cmdlet runs in its own try/catch, so one refused setting does not stop the rest.
        sb.Append("try { Set-MpPreference -PUAProtection Enabled -ErrorAction Stop } catch {}; ");
        // Null or empty folders are skipped. Single quotes are doubled for PowerShell
        // single-quoted strings, so C:\it's becomes 'C:\it''s'.
        foreach (var p in new[] { engineDir, quarantineDir, dataDir })
            if (!string.IsNullOrEmpty(p)) sb.Append($"try {{ Add-MpPreference -ExclusionPath '{p.Replace("'", "''")}' -ErrorAction Stop }} catch {{}}; ");
        RunPs(sb.ToString());
        Log.Write("Defender versterkt: PUA-bescherming aan + ITGarteFen-mappen uitgesloten (indien Tamper Protection toestaat)");
    }

    private static string RunPs(string script)
    {
        try
        {
            // Double quotes in the script are escaped with a backslash so that the whole script
            // reaches -Command as one argument.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using var p = Process.Start(psi); if (p == null) return "";
            // Stdout is read to the end before waiting, so the child can't block on a full output
            // pipe. Stderr is not redirected.
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(20000);
            return o.Trim();
        }
        catch { return ""; }
    }

    private static object? GetValue(string n, JsonElement r)
    {
        if (!r.TryGetProperty(n, out var v)) return null;
        // Numbers that don't fit an Int64, such as 1.5, give null. Strings are kept as they are,
        // and any other kind gives null.
        return v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, JsonValueKind.Number => v.TryGetInt64(out var l) ? l : null, JsonValueKind.String => v.GetString(), _ => null };
    }
}
