/*
 * Starts the tray app in every active interactive session that has no process named MelbeBex yet.
 * EnsureRunning collects the session ids of running copies, enumerates sessions through
 * WTSEnumerateSessions and calls Launch for each active session except session 0. Launch takes the
 * session user's token, duplicates it as a primary token, builds that user's environment block and
 * calls CreateProcessAsUser. Native handles and buffers are released in finally blocks whether or
 * not the start succeeds.
 */
using System.Runtime.InteropServices;

namespace MelbeBex.Service;

/// <summary>
/// Start de tray-app (MelbeBex.exe) in de ingelogde gebruikerssessie.
/// Het service-model draait in Session 0; de app moet leven zolang de gebruiker
/// ingelogd is. We dupliceren het gebruikerstoken van de sessie.
/// </summary>
public static class UserSessionLauncher
{
    [DllImport("wtsapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern int WTSEnumerateSessions(nint hServer, int Reserved, int Version,
        out nint ppSessionInfo, out int pCount);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint p);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQueryUserToken(int SessionId, out nint phToken);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(nint hExistingToken, uint dwDesiredAccess,
        nint lpTokenAttributes, int ImpersonationLevel, int TokenType, out nint phNewToken);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool CreateEnvironmentBlock(out nint lpEnvironment, nint hToken, bool bInherit);

    [DllImport("userenv.dll", SetLastError = true)]
    private static extern bool DestroyEnvironmentBlock(nint lpEnvironment);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(nint h);

    /// <summary>
    /// Field order and types mirror the Win32 STARTUPINFOW layout, since the struct is passed by
    /// reference to native code; cb must hold its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb;
        public nint lpReserved, lpDesktop, lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessAsUser(nint hToken, string? appName, string? cmdLine,
        nint procAttrs, nint threadAttrs, bool inherit, uint flags, nint env, string? curDir,
        ref STARTUPINFO si, out PROCESS_INFORMATION pi);

    /// <summary>
    /// Member order gives WTSActive the value 0 and so on, matching the native state numbers that
    /// State is read from.
    /// </summary>
    private enum WTS_CONNECTSTATE_CLASS
    {
        WTSActive, WTSConnected, WTSConnectQuery, WTSShadow, WTSDisconnected, WTSIdle, WTSListen, WTSReset, WTSDown, WTSInit,
    }

    /// <summary>
    /// Read straight out of native memory, so the layout must match WTS_SESSION_INFO; its size is
    /// the stride between entries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct WTS_SESSION_INFO
    {
        public int SessionID;
        public nint pWinStationName;
        public WTS_CONNECTSTATE_CLASS State;
    }

    private const uint MAXIMUM_ALLOWED = 0x02000000;
    /// <summary>
    /// Needed because CreateEnvironmentBlock builds a Unicode block.
    /// </summary>
    private const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

    /// <summary>Watchdog-basis: start de tray-app in élke actieve Windows-sessie waarin hij
    /// (nog) niet draait (meerdere gelijktijdige gebruikers via console/RDP).</summary>
    public static void EnsureRunning(string exePath)
    {
        try
        {
            if (!File.Exists(exePath)) return;

            // Sessies waarin de tray-app al draait — niet dubbel starten.
            var mine = new HashSet<int>();
            // Matches by process name only; a running copy in a session marks that session as
            // covered.
            foreach (var p in System.Diagnostics.Process.GetProcessesByName("MelbeBex"))
            {
                try
                {
                    mine.Add(p.SessionId);
                }
                catch { } finally { p.Dispose(); }
            }
            // Version must be 1; a return value of 0 means the call failed.
            if (WTSEnumerateSessions(nint.Zero, 0, 1, out var plist, out var count) == 0)
                return;
            try
            {
                var stride = Marshal.SizeOf<WTS_SESSION_INFO>();
                for (int i = 0; i < count; i++)
                {
                    var si = Marshal.PtrToStructure<WTS_SESSION_INFO>(plist + i * stride);
                    // Session 0 is where services run and has no user desktop.
                    if (si.State == WTS_CONNECTSTATE_CLASS.WTSActive
                        && si.SessionID != 0 && !mine.Contains(si.SessionID))
                        Launch(si.SessionID, exePath);
                }
            }
            finally { WTSFreeMemory(plist); }
        }
        catch (Exception ex) { Log.Write("watchdog-fout: " + ex.Message); }
    }

    private static void Launch(int sessionId, string exePath)
    {
        nint userToken = nint.Zero, dup = nint.Zero, env = nint.Zero;
        try
        {
            // Fails when no user is logged on in the session.
            if (!WTSQueryUserToken(sessionId, out userToken)) { return; /* geen gebruiker */ }
            // CreateProcessAsUser needs a primary token, so the session token is duplicated into
            // one.
            if (!DuplicateTokenEx(userToken, MAXIMUM_ALLOWED, nint.Zero, 2 /*Impersonation*/, 1 /*Primary*/, out dup)) return;
            CreateEnvironmentBlock(out env, dup, false);

            var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>() };
            var dir = Path.GetDirectoryName(exePath) ?? "";
            // The exe folder becomes the working directory; the command line is null, so no
            // arguments are passed.
            var ok = CreateProcessAsUser(dup, exePath, null, nint.Zero, nint.Zero, false,
                                         CREATE_UNICODE_ENVIRONMENT, env, dir, ref si, out var pi);
            if (ok)
            {
                Log.Write($"tray-app (her)gestart in sessie {sessionId}");
                // Only the handles are closed; the new process keeps running.
                CloseHandle(pi.hProcess);
                CloseHandle(pi.hThread);
            }
            else
                Log.Write($"tray-app starten mislukt (sessie {sessionId}): Win32 err {Marshal.GetLastWin32Error()}");
        }
        finally
        {
            // Each resource is freed only if it was obtained, which also covers the early returns
            // above.
            if (env != nint.Zero) DestroyEnvironmentBlock(env);
            if (dup != nint.Zero) CloseHandle(dup);
            if (userToken != nint.Zero) CloseHandle(userToken);
        }
    }
}
