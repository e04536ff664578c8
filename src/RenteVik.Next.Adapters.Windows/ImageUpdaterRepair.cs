using System.Diagnostics;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Optional upkeep of the image skill's background updater for the current user: an install that
/// an interrupted run left in the profile is rolled back first, then on Windows the bundled
/// install-rentevik-image.ps1 registers the updater again. Returns whether the repair succeeded.
/// </summary>
public static class ImageUpdaterRepair
{
    public static async Task<bool> Run(string skillDirectory, CancellationToken token)
    {
        await Task.Run(() => ImageSkillRepair.Recover(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)), token);
        // The updater is a Windows background task; elsewhere the rollback is the whole repair.
        if (!OperatingSystem.IsWindows()) return true;
        var script = Path.Combine(skillDirectory, "install-rentevik-image.ps1");
        ManagedPaths.RejectLinks(script);
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", script, "-RepairUpdater" }) start.ArgumentList.Add(argument);
        using var process = Process.Start(start)!;
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        return process.ExitCode == 0;
    }
}
