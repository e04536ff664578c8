/*
 * Checks whether the configured client executable is running in the current session with a visible
 * top-level window. It can also hold a handle to a launched process so that its exit code can be
 * read later. Read scans processes by name, confirms the full path and session, then enumerates
 * windows. If nothing matches, it falls back to the tracked process's exit state.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

[SupportedOSPlatform("windows")]
public sealed class ClientWindowObserver(string executable) : IDisposable
{
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindow callback, IntPtr state);
    private delegate bool EnumWindow(IntPtr window, IntPtr state);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);
    private string executable = executable;
    /// <summary>
    /// This handle is replaced on each Track call and released by Dispose.
    /// </summary>
    private Process activated;

    /// <summary>
    /// Paths are normalised with GetFullPath and compared case-insensitively, so relative or
    /// differently cased paths to the same file still match.
    /// </summary>
    public static bool Matches(string expected, string actual, int expectedSession, int actualSession) =>
        expectedSession == actualSession &&
        Path.GetFullPath(expected).Equals(Path.GetFullPath(actual), StringComparison.OrdinalIgnoreCase);

    /// <summary>Keep a launch-owned handle for unmanaged no-early-exit launchers.</summary>
    public void Track(int pid)
    {
        activated?.Dispose();
        // Reading Handle opens the process handle now, while the process still exists, so later
        // exit checks have a handle to query. A process that cannot be opened leaves nothing
        // tracked.
        try { activated = Process.GetProcessById(pid); _ = activated.Handle; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        { activated = null; }
    }

    public ClientLaunchObservation Read(int pid = 0)
    {
        using var current = Process.GetCurrentProcess();
        var session = current.SessionId;
        var ownerMatched = false;
        var sessionKnown = true;
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(this.executable)))
        using (process)
        {
            try
            {
                if (process.SessionId != session) continue;
                var file = process.MainModule?.FileName;
                // A missing module path means the process's identity could not be checked, so the
                // scan reports the session state as not fully known.
                if (file is null) { sessionKnown = false; continue; }
                if (!Matches(this.executable, file, session, process.SessionId)) continue;
                ownerMatched = true;
                var found = false;
                // Returning false stops enumeration at the first visible window owned by this
                // process.
                EnumWindows((window, _) =>
                {
                    GetWindowThreadProcessId(window, out var owner);
                    if (owner != process.Id || !IsWindowVisible(window)) return true;
                    found = true;
                    return false;
                }, IntPtr.Zero);
                if (!found) continue;
                return new(true, true, true, process.Id, null);
            }
            catch (Exception error) when (error is InvalidOperationException or Win32Exception) { sessionKnown = false; }
        }
        int? exit = null;
        // An exit code is reported only when the tracked process has already ended.
        try { if (activated?.HasExited == true) exit = activated.ExitCode; }
        catch (InvalidOperationException) { }
        // The pid argument is only echoed back, and values of zero or below become null.
        return new(false, ownerMatched, sessionKnown, pid <= 0 ? null : pid, exit);
    }

    public void Dispose() => activated?.Dispose();
}
