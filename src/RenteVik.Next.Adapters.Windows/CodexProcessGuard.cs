using System.Diagnostics;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed partial class CodexProcessGuard(string? ownedRuntimeRoot = null, Func<int, bool>? ownedReadbackProcess = null) : IProcessGuard
{
    /// <summary>
    /// Returns Running as soon as any listed process is found that is not excluded. Any exception,
    /// such as access denied while reading MainModule, yields Unknown rather than a false
    /// Absent.
    /// </summary>
    public ClientActivity Inspect(string home)
    {
        // The result is discarded; the call only validates home and lets it throw before any
        // process is enumerated.
        _ = ManagedPaths.Home(home);
        try
        {
            foreach (var name in new[] { "Codex", "ChatGPT", "RenteVik.Manager", "RenteVik.Gateway", "RenteVik-Codex-Launcher" })
            {
                var processes = Process.GetProcessesByName(name);
                try
                {
                    foreach (var process in processes)
                    {
                        // Processes the caller identifies as its own readback helpers are ignored,
                        // so they never count as running.
                        if (ownedReadbackProcess?.Invoke(process.Id) == true) continue;
                        if (name == "RenteVik-Codex-Launcher")
                        {
                            var path = process.MainModule?.FileName;
                            if (path != null && IsOwnedLocalization(path)) continue;
                        }
                        return ClientActivity.Running;
                    }
                }
                finally
                {
                    // Every Process returned is disposed, including those left unvisited after an
                    // early return.
                    foreach (var process in processes) process.Dispose();
                }
            }
            return ClientActivity.Absent;
        }
        catch
        {
            return ClientActivity.Unknown;
        }
    }

    /// <summary>
    /// True for a localization launcher of this configurator: RenteVik-Codex-Launcher.exe at the top
    /// (bundled layout), in the localization folder (development layout) or in the components folder
    /// (the configurator's runtime layout) of a completed runtime-* folder under the owned runtime
    /// root. Any path error yields false.
    /// </summary>
    public bool IsOwnedLocalization(string path)
    {
        if (ownedRuntimeRoot is null || !Path.IsPathFullyQualified(path)) return false;
        try
        {
            var root = Path.GetFullPath(ownedRuntimeRoot);
            var full = Path.GetFullPath(path);
            ManagedPaths.RejectLinks(full);
            var parts = Path.GetRelativePath(root, full).Split(Path.DirectorySeparatorChar);
            // A path outside the root starts with ".." or a drive, never with "runtime-".
            return parts.Length is 2 or 3 && parts[0].StartsWith("runtime-", StringComparison.Ordinal)
                && (parts.Length == 2 || parts[1].Equals("localization", StringComparison.OrdinalIgnoreCase)
                    || parts[1].Equals("components", StringComparison.OrdinalIgnoreCase))
                && parts[^1].Equals("RenteVik-Codex-Launcher.exe", StringComparison.OrdinalIgnoreCase)
                && File.Exists(full) && File.Exists(Path.Combine(root, parts[0], "complete.json"));
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException) { return false; }
    }
}
