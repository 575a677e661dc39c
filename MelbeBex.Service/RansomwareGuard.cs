namespace MelbeBex.Service;

/// <summary>
/// Actieve ransomware-vangst via canary-bestanden.
///
/// Een ransomware-versleuteling doorloopt de mappen en schrijft daarbij ook door
/// dit bestand. We plaatsen het dus in de mappen die doorgaans als eerste geraakt
/// worden (Desktop/Documenten per profiel) en vergelijken het met korte intervallen
/// met de vaste inhoud. Ieder afwijkend resultaat geldt als alarm: er bestaat geen
/// legitiem schrijfpatroon waarbij dit bestand verandert of verdwijnt.
/// </summary>
public sealed class RansomwareGuard
{
    private const string CanaryName = "IxnoDex-Beveiliging-NIET-VERWIJDEREN.txt";
    private const string CanaryContent =
        "IxnoDex Security ransomware-bescherming — dit bestand niet verwijderen of wijzigen.";

    // Canary-paden die we zelf hebben gezaaid, en paden waarvoor al alarm is gemeld.
    private readonly HashSet<string> _seeded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths that are already reported, so a canary that stays broken reports once rather than on
    /// every tick.
    /// </summary>
    private readonly HashSet<string> _alarmed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Controlelus (elke 8 s). Vangnet: foutjes mogen nooit de service raken.</summary>
    public async Task Loop(CancellationToken ct)
    {
        // A fresh config is read on every tick, so switching the feature on or off takes effect
        // within about 8 s.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var cfg = AgentConfig.Load();
                if (!cfg.Feature("ransomware", true))
                {
                    // With the feature off, canaries are removed and the state is cleared, so
                    // switching it back on does not raise a false alarm.
                    RemoveCanaries();
                }
                else
                {
                    Tick(cfg);
                }
            }
            catch (Exception ex) { Log.Write("ransomware-guard fout: " + ex.Message); }
            // A cancelled Delay throws; break ends the loop at once.
            try { await Task.Delay(8000, ct); } catch { break; }
        }
    }

    private IEnumerable<string> CanaryPaths()
    {
        // Per gebruikersprofiel de klassieke doelwit-mappen, alleen als ze bestaan.
        foreach (var prof in UserFolders.ProfileDirs())
            foreach (var sub in new[] { "Desktop", "Documents" })
            {
                var d = Path.Combine(prof, sub);
                if (Directory.Exists(d))
                    yield return Path.Combine(d, CanaryName);
            }
    }

    /// <summary>
    /// Only paths in _seeded raise an alarm; a path that is new or was never written only gets
    /// seeded.
    /// </summary>
    private void Tick(AgentConfig cfg)
    {
        foreach (var c in CanaryPaths())
        {
            try
            {
                var exists = File.Exists(c);
                string? content = null;
                if (exists)
                {
                    // A locked or unreadable canary is treated as changed.
                    try { content = File.ReadAllText(c); } catch { content = null; }
                }
                // Exact ordinal comparison of the full text; any change, including a line break or
                // an encoding mark, counts as tampering.
                var same = exists && content == CanaryContent;

                if (same)
                {
                    _seeded.Add(c);          // intact en van ons: referentie bevestigd
                    // Clearing the mark once the canary is intact again lets a later attack on the
                    // same path alarm anew.
                    _alarmed.Remove(c);      // herstelde canary mag een 2e alarm af laten gaan
                    continue;
                }

                // Afwezig, overschreven of versleuteld — dit bestand verandert nooit
                // buiten deze service om. Alleen melden als we hem zelf hebben gezaaid
                // en het nog niet eerder gemeld is; daarna opnieuw zaaien.
                if (_seeded.Contains(c) && !_alarmed.Contains(c))
                {
                    _alarmed.Add(c);
                    var staat = exists ? "gewijzigd/versleuteld" : "verwijderd";
                    Log.Write("RANSOMWARE-ALARM: canary " + staat + " → " + c);
                    DetectionReporter.ReportAsync(cfg,
                        "IxnoDex.Ransomware.CanaryTripwire", c, "detected", false);
                }

                // Seeding again even after an alarm keeps the tripwire armed for the next pass.
                Place(c);
            }
            catch { /* best effort per pad */ }
        }
    }

    private void Place(string c)
    {
        try
        {
            // Hidden is cleared first, since File.WriteAllText fails on a hidden file that it
            // overwrites.
            if (File.Exists(c)) { try { File.SetAttributes(c, FileAttributes.Normal); } catch { } }
            File.WriteAllText(c, CanaryContent);
            try { File.SetAttributes(c, FileAttributes.Hidden); } catch { }
            // A path is seeded only after a write that succeeded; a folder that cannot be written
            // never alarms.
            _seeded.Add(c);
        }
        catch { /* map niet te gebruiken → volgende controleslag opnieuw */ }
    }

    private void RemoveCanaries()
    {
        foreach (var c in CanaryPaths())
        {
            try
            {
                if (File.Exists(c))
                {
                    try { File.SetAttributes(c, FileAttributes.Normal); } catch { }
                    File.Delete(c);
                }
            }
            catch { }
        }
        _seeded.Clear();
        _alarmed.Clear();
    }
}
