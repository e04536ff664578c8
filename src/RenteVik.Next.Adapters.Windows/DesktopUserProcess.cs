using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Whether this process runs elevated, and a way to run a program with the desktop user's own
/// unelevated token, the token of the shell that owns the desktop.
/// </summary>
public static class DesktopUserProcess
{
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr window, out int processId);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int type, out IntPtr duplicate);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessWithTokenW(IntPtr token, uint logon, string? application, StringBuilder commandLine,
        uint creation, IntPtr environment, string? directory, ref StartupInfo startup, out ProcessInformation information);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(SafeWaitHandle process, out int exitCode);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    /// <summary>Mirrors the native STARTUPINFOW layout; every field but Size stays zero.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int Size;
        public IntPtr Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public IntPtr Reserved3, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation
    {
        public IntPtr Process, Thread;
        public int ProcessId, ThreadId;
    }

    private sealed class ProcessExit : WaitHandle
    {
        public ProcessExit(IntPtr process) => SafeWaitHandle = new SafeWaitHandle(process, true);
    }

    /// <summary>
    /// With UAC only an elevated token holds the Administrators group; null when it cannot be told,
    /// as outside Windows.
    /// </summary>
    public static bool? Elevated
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return null;
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>
    /// Starts the program with the shell's token and returns its exit code. Any native failure,
    /// such as no shell window, becomes APPX_RECOVERY_LAUNCH_UNAVAILABLE with the Win32 error
    /// inside.
    /// </summary>
    public static async Task<int> Run(string executable, IEnumerable<string> arguments, CancellationToken cancellation)
    {
        IntPtr shell = IntPtr.Zero, token = IntPtr.Zero, primary = IntPtr.Zero;
        ProcessInformation information;
        try
        {
            GetWindowThreadProcessId(GetShellWindow(), out int owner);
            // PROCESS_QUERY_INFORMATION, then TOKEN_DUPLICATE; the copy is a primary token with
            // TOKEN_QUERY, TOKEN_DUPLICATE, TOKEN_ASSIGN_PRIMARY, TOKEN_ADJUST_DEFAULT and
            // TOKEN_ADJUST_SESSIONID at SecurityImpersonation.
            if (owner == 0 || (shell = OpenProcess(0x0400, false, owner)) == IntPtr.Zero || !OpenProcessToken(shell, 0x0002, out token)
                || !DuplicateTokenEx(token, 0x018B, IntPtr.Zero, 2, 1, out primary))
                throw new IOException("APPX_RECOVERY_LAUNCH_UNAVAILABLE", new Win32Exception());
            var command = new StringBuilder("\"" + executable + "\"");
            foreach (var argument in arguments) command.Append(' ').Append(argument);
            var startup = new StartupInfo { Size = Marshal.SizeOf<StartupInfo>() };
            if (!CreateProcessWithTokenW(primary, 0, executable, command, 0, IntPtr.Zero, Path.GetDirectoryName(executable), ref startup, out information))
                throw new IOException("APPX_RECOVERY_LAUNCH_UNAVAILABLE", new Win32Exception());
        }
        finally
        {
            foreach (var handle in new[] { shell, token, primary }) if (handle != IntPtr.Zero) CloseHandle(handle);
        }
        CloseHandle(information.Thread);
        using var exit = new ProcessExit(information.Process);
        // A cancel stops the wait only; the started program finishes on its own.
        if (await Task.Run(() => WaitHandle.WaitAny([exit, cancellation.WaitHandle]), CancellationToken.None) == 1)
            cancellation.ThrowIfCancellationRequested();
        if (!GetExitCodeProcess(exit.SafeWaitHandle, out int code)) throw new IOException("APPX_RECOVERY_LAUNCH_UNAVAILABLE", new Win32Exception());
        return code;
    }
}
