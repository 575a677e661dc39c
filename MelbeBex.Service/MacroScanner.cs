using System.IO.Compression;

namespace MelbeBex.Service;

/// <summary>
/// Detecteert VBA-macro's in Office-documenten. Een macro is niet per se schadelijk, maar
/// is een veelgebruikte leveringsweg voor ransomware. IxnoDex meldt zulke documenten
/// in plaats van ze stil te laten passeren.
///
/// Bewust GEEN openxml-SDK-afhankelijkheid: ieder modern Office-bestand (.docm/.xlsm/…)
/// is een ZIP, en de aanwezigheid van een VBA-project volstaat voor de melding.
/// Dit is een signaal, geen vonnis.
/// </summary>
public static class MacroScanner
{
    // ZIP-gebaseerde bestandstypen waarin macro's kunnen zitten.
    private static readonly HashSet<string> ZipOffice = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docm", ".xlsm", ".pptm", ".dotm", ".xltm", ".potm", ".xlam", ".ppam",
        ".docx", ".xlsx", ".pptx", // horen geen macro's te bevatten — controleren loont
    };

    /// <summary>True als het bestand een VBA-project bevat.</summary>
    public static bool HasMacros(string path)
    {
        try
        {
            // The extension gate comes first, so a renamed document with another extension is
            // never checked.
            if (!ZipOffice.Contains(Path.GetExtension(path))) return false;
            var fi = new FileInfo(path);
            // Empty files and files above 80 MiB (83,886,080 bytes) count as macro-free without
            // being opened.
            if (!fi.Exists || fi.Length <= 0 || fi.Length > 80 * 1024 * 1024) return false;

            // Alleen de centrale directory lezen — geen volledige decompressie,
            // zodat dit ook door de realtime-watcher op elke document-wegschrijving kan.
            using var zip = ZipFile.OpenRead(path);
            // Any entry path ending in vbaProject.bin counts, whatever folder it sits in.
            foreach (var e in zip.Entries)
                if (e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase))
                    return true; // VBA-macro's ("vbaProjectupdate.bin" is geen macro → exacte suffix)
            // A file that cannot be opened as a ZIP, such as a locked or corrupt one, lands in the
            // catch and returns false.
            return false;
        }
        catch { return false; }
    }
}
