/*
 * Holds the agent's settings and stores them as one indented JSON file in a fixed machine-wide
 * data folder. Property initializers supply defaults for anything the file leaves out. AllowList
 * and BehaviorGuard call Load again on each pass, so a Save from another part shows up on their
 * next read. Feature turns the Features map into on/off switches with a default chosen by the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelbeBex.Service
{
    public sealed class AgentConfig
    {
        public string ServerUrl { get; set; } = "https://rmm-server.example";
        public string AgentId { get; set; } = "";
        public string RegId { get; set; } = "";
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string Edition { get; set; } = "free";
        public string Version { get; set; } = "";
        public string EngineVersion { get; set; } = "";
        public string EnginePath { get; set; } = "";
        public string EngineDir { get; set; } = "";   // engine-install-map
        public string DbDir { get; set; } = ""; // NIET automatisch naar een vaste ProgramData-map defaulten.
        public int RealtimePort { get; set; } = 3310;
        public bool AllowInsecureTls { get; set; }
        /// <summary>
        /// Deserialization replaces this with a new dictionary that uses the default case-sensitive
        /// comparer, so keys must match the spelling callers pass to Feature.
        /// </summary>
        public Dictionary<string, bool> Features { get; set; } = new();

        public bool MailProtect { get; set; }   // scan maillogs
        public bool BlockPage { get; set; }     // hosts-blokkering naar 127.0.0.1 (blokkeerpagina) i.p.v. 0.0.0.0

        // Allowlist — bestanden/handtekeningen die de bewaking NIET mag blokkeren
        // (valse positieven / legitieme update-exes), en dus ook niet in quarantaine gaan.
        public List<string> AllowSignatures { get; set; } = new(); // ClamAV-handtekeningnamen (bv. Win.Trojan.PUA-123-1)
        /// <summary>
        /// Each entry is compared case-insensitively with the hex SHA-256 that AllowList computes
        /// from the file's full contents.
        /// </summary>
        public List<string> AllowHashes { get; set; } = new();     // SHA256 van een specifiek bestand
        public List<string> AllowPaths { get; set; } = new();      // pad-prefixen (map = alles daaronder), hoofdletterongevoelig

        public string InstalledAt { get; set; } = "";

        public static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "IxnoDex Security Free");
        public static readonly string ConfigPath = Path.Combine(DataDir, "config.json");
        /// <summary>
        /// Names are written in camelCase but read case-insensitively, so either casing in the file
        /// loads, and null properties are left out when writing.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Returns a fresh default instance in three cases: the file is missing, it can't be read
        /// or parsed (the exception is logged), or it holds JSON null. Callers therefore always get
        /// an object.
        /// </summary>
        public static AgentConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var c = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(ConfigPath), JsonOpts);
                    if (c != null) return c;
                }
            }
            catch (Exception ex) { Log.Write("config laden mislukt: " + ex.Message); }
            return new AgentConfig();
        }

        public void Save()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                // The whole file is overwritten, and errors are only logged, so callers cannot
                // tell whether the settings were stored.
                File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOpts));
            }
            catch (Exception ex) { Log.Write("config opslaan mislukt: " + ex.Message); }
        }

        /// <summary>
        /// A null Features map or an absent key yields dflt. Example: with webFilter set to false
        /// in the file, Feature of webFilter is false, while a name not listed returns true.
        /// </summary>
        public bool Feature(string name, bool dflt = true)
            => Features != null && Features.TryGetValue(name, out var v) ? v : dflt;
    }
}
