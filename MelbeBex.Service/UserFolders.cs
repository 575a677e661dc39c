/*
 * Builds the lists of folders and files that scans start from. ProfileDirs finds user profiles
 * under the Users folder of the Windows drive, and ScanRoots, QuickScanFiles and MailRoots derive
 * per-profile paths from it, keeping only those that exist. FullScanRoots and NetworkRoots list
 * ready drives by type instead. File-system errors are swallowed, so callers get a shorter or
 * empty list rather than an exception.
 */
namespace MelbeBex.Service;

public static class UserFolders
{
    /// <summary>Alle gebruikersprofielen ex-systeem: C:\Users\* met een profielstructuur
    /// (Desktop/AppData), excl. Public/Default/All Users.</summary>
    public static List<string> ProfileDirs()
    {
        var result = new List<string>();
        var winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Users is looked up on the drive that holds Windows, e.g. D:\Windows gives D:\Users; C:\
        // is the fallback when no root is found.
        var usersRoot = Path.Combine(Path.GetPathRoot(winDir) ?? @"C:\", "Users");
        if (!Directory.Exists(usersRoot)) return result;
        foreach (var dir in Directory.GetDirectories(usersRoot))
        {
            var name = Path.GetFileName(dir);
            if (name.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Default User", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("All Users", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase))
                continue;
            // A folder only counts as a profile when it has Desktop or AppData, which filters out
            // plain folders without that structure.
            if (Directory.Exists(Path.Combine(dir, "Desktop")) ||
                Directory.Exists(Path.Combine(dir, "AppData")))
                result.Add(dir);
        }
        return result;
    }

    /// <summary>Belangrijkste persoonlijke mappen ("Snelle scan").</summary>
    public static List<string> ScanRoots()
    {
        var roots = new List<string>();
        foreach (var p in ProfileDirs())
            foreach (var sub in new[] { "Desktop", "Documents", "Downloads" })
            {
                var d = Path.Combine(p, sub);
                if (Directory.Exists(d)) roots.Add(d);
            }
        // Distinct uses the default ordinal, case-sensitive string equality.
        return roots.Distinct().ToList();
    }

    /// <summary>Snelle scan (exhaustief bestand-voor-bestand): ALLE bestanden in Bureaublad en
    /// Documenten, plus de bestanden in Downloads die de laatste <paramref name="recentDays"/>
    /// dagen aangepast zijn, voor elk gebruikersprofiel.</summary>
    public static List<string> QuickScanFiles(int recentDays = 30)
    {
        var files = new List<string>();
        // Local time; with the default of 30 days, a Downloads file written at or after now minus
        // 30 days is included, since the test below is >=.
        var cutoff = DateTime.Now.AddDays(-recentDays);

        foreach (var p in ProfileDirs())
        {
            // Bureaublad + Documenten: alles, ongeacht datum.
            foreach (var known in new[] { "Desktop", "Documents" })
                AddFiles(Path.Combine(p, known), null, files);

            // Downloads: alleen recent aangepaste bestanden.
            AddFiles(Path.Combine(p, "Downloads"), cutoff, files);
        }
        return files;
    }

    /// <summary>Voegt recursief alle bestanden onder <paramref name="dir"/> toe, optioneel
    /// alleen die sinds <paramref name="since"/> aangepast zijn.</summary>
    private static void AddFiles(string dir, DateTime? since, List<string> outp)
    {
        if (!Directory.Exists(dir)) return;
        // Depth-first walk with an explicit stack instead of recursion. Each directory and file is
        // guarded separately, so an unreadable folder or file is skipped and the rest is still
        // collected.
        var pending = new Stack<string>();
        pending.Push(dir);
        while (pending.Count > 0)
        {
            var current = pending.Pop();
            try
            {
                foreach (var f in Directory.EnumerateFiles(current))
                {
                    try { if (since is null || File.GetLastWriteTime(f) >= since.Value) outp.Add(f); }
                    catch { }
                }
            }
            catch { }
            // Subfolders are still pushed when listing the files of current failed, and the other
            // way round.
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(current)) pending.Push(sub);
            }
            catch { }
        }
    }

    /// <summary>Alle vaste (lokale) schijven (C:\, D:\, enz.); anders de systeemschijf.</summary>
    public static List<string> FullScanRoots()
    {
        var roots = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try { if (d.DriveType == DriveType.Fixed && d.IsReady) roots.Add(d.RootDirectory.FullName); }
                catch { }
            }
        }
        catch { }
        // Used when no fixed drive is ready or drive enumeration threw, so the list is never
        // empty.
        if (roots.Count == 0) roots.Add(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\");
        return roots.Distinct().ToList();
    }

    /// <summary>Gekoppelde netwerkschijven die gereed zijn.</summary>
    public static List<string> NetworkRoots()
    {
        var roots = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try { if (d.DriveType == DriveType.Network && d.IsReady) roots.Add(d.RootDirectory.FullName); }
                catch { }
            }
        }
        catch { }
        // May be empty; unlike FullScanRoots there is no fallback root.
        return roots.Distinct().ToList();
    }

    /// <summary>Mail-caches (Outlook-bijlagen) en Temp per gebruikersprofiel.</summary>
    public static List<string> MailRoots()
    {
        var roots = new List<string>();
        foreach (var p in ProfileDirs())
        {
            // Two attachment caches and the per-user Temp folder, each relative to the profile
            // root; folders that do not exist are dropped.
            foreach (var rel in new[] { @"AppData\Local\Microsoft\Windows\INetCache\Content.Outlook",
                                        @"AppData\Local\Microsoft\Olk\Attachments",
                                        @"AppData\Local\Temp" })
            {
                var d = Path.Combine(p, rel);
                if (Directory.Exists(d)) roots.Add(d);
            }
        }
        return roots.Distinct().ToList();
    }
}
