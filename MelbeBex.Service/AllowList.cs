using System;
using System.IO;
using System.Security.Cryptography;
using System.Linq;

namespace MelbeBex.Service
{
    /// <summary>Allowlist-check: returneert true als het bestand/handtekening niet mag worden geblokkeerd.
    /// Gebruikt de live config (altijd uit schijf gelezen) zodat wijzigingen direct
    /// meetellen voor alle onderdelen.</summary>
    public static class AllowList
    {
        /// <summary>
        /// Any exception makes this return false, so a failure counts as "not allowed" and blocking
        /// goes ahead.
        /// </summary>
        public static bool IsAllowed(AgentConfig cfgMaybeStale, string path, string signature)
        {
            try
            {
                // Lees de config ALTIJD vers van schijf;
                // valt terug op de meegegeven config als het laden mislukt.
                AgentConfig cfg;
                // Load already catches its own errors and returns defaults, so this fallback only
                // runs if Load itself throws. A corrupt file therefore yields empty lists, not the
                // passed-in ones.
                try { cfg = AgentConfig.Load(); } catch { cfg = cfgMaybeStale; }
                // 1) Handtekening (valse positieven van een type-detectie)
                if (cfg.AllowSignatures != null && cfg.AllowSignatures.Count > 0
                    && cfg.AllowSignatures.Any(s => !string.IsNullOrEmpty(s) && string.Equals(s, signature, StringComparison.OrdinalIgnoreCase)))
                    return true;

                // 2) Pad-prefix (werkmap van een app)
                if (cfg.AllowPaths != null && cfg.AllowPaths.Count > 0
                    && cfg.AllowPaths.Any(p => !string.IsNullOrEmpty(p) && path.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
                    return true;

                // 3) SHA256 (specifiek bestand)
                if (cfg.AllowHashes != null && cfg.AllowHashes.Count > 0)
                {
                    // Hashing happens last because it reads the whole file. The cheaper signature
                    // and path checks short-circuit first.
                    var h = Sha256(path);
                    // Sha256 returns lowercase hex. The comparison ignores case, so uppercase
                    // entries in AllowHashes still match.
                    if (h != null && cfg.AllowHashes.Any(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase)))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns null when the file cannot be opened, for example when it is locked or deleted,
        /// so such files never match a hash.
        /// </summary>
        static string? Sha256(string path)
        {
            try
            {
                using var fs = File.OpenRead(path);
                using var sha = SHA256.Create();
                return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            }
            catch { return null; }
        }
    }
}
