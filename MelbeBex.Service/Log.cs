/*
 * Appends timestamped lines to service.log under the data directory, letting one lock serialise
 * writers and swallowing every failure so a caller never sees an exception.
 */
namespace MelbeBex.Service;

public static class Log
{
    private static string LogPath => Path.Combine(AgentConfig.DataDir, "service.log");
    private static readonly object _lock = new();

    public static void Write(string msg)
    {
        try
        {
            Directory.CreateDirectory(AgentConfig.DataDir);
            lock (_lock)
            {
                File.AppendAllText(LogPath, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{Environment.NewLine}");
                var fi = new FileInfo(LogPath);
                // Past 2 MB the file keeps only its last 1000 lines; with 800 lines Math.Max gives
                // 0 and all stay.
                if (fi.Exists && fi.Length > 2_000_000)
                {
                    var lines = File.ReadAllLines(LogPath);
                    File.WriteAllLines(LogPath, lines[Math.Max(0, lines.Length - 1000)..]);
                }
            }
        }
        catch { /* logging mag nooit de service laten vallen */ }
    }
}
