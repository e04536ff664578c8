/*
 * Creates or updates desktop shortcuts through the WScript.Shell COM object. It rewrites the main
 * shortcut to start the runtime launcher with --launch, deletes a launcher-owned copy of a second
 * shortcut, and adds a configurator shortcut only when none exists. Ensure returns null on
 * success, or a message when an existing main shortcut belongs to something else. MayReplace
 * decides that ownership, and RegisteredTarget reads the target of shortcuts whose target and
 * arguments are empty through Shell.Application. Each COM object is released in a finally block.
 */
using System.IO;
using System.Runtime.InteropServices;
using RenteVik.Next.Adapters.Windows;
namespace RenteVik.Configurator;
public static class DesktopEntries
{
    private const string OfficialApp = "OpenAI.Codex_2p2nqsd0c76g0!App";

    public static string Ensure(string desktop, string runtime, string officialExecutable,
        Func<string, bool> owns, string iconDirectory)
    {
        var launcher = Path.Combine(runtime, "RenteVik.Configurator.exe");
        // Both files are checked before any shortcut is touched, so a missing launcher leaves the
        // desktop unchanged.
        if (!File.Exists(launcher) || !File.Exists(officialExecutable))
            throw new IOException("STABLE_LAUNCHER_MISSING");
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException("SHORTCUT_UNAVAILABLE");
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            var shortcut = Path.Combine(desktop, "ChatGPT.lnk");
            ManagedPaths.RejectLinks(shortcut);
            // CreateShortcut loads an existing file at this path, so TargetPath and Arguments
            // below reflect what is on disk; for a new path both are empty.
            dynamic link = shell.CreateShortcut(shortcut);
            try
            {
                var target = (string)link.TargetPath;
                var args = (string)link.Arguments;
                // The extra Shell.Application lookup runs only for an existing shortcut with empty
                // target and arguments, which is the case MayReplace's last clause compares
                // against OfficialApp.
                var registered = File.Exists(shortcut) && target.Length == 0 && args.Length == 0
                    ? RegisteredTarget(shortcut) : null;
                // A foreign shortcut is left untouched and the early return also skips the second
                // and configurator shortcut handling below.
                if (File.Exists(shortcut) && !MayReplace(target, args, officialExecutable, owns, registered))
                    return "模型已配置；桌面已有其他 ChatGPT 快捷方式，请从配置器打开 Codex。";
                var icon = DesktopIcon.Extract(iconDirectory);
                link.TargetPath = launcher;
                link.Arguments = "--launch";
                link.WorkingDirectory = runtime;
                link.IconLocation = icon + ",0";
                link.Description = "打开 ChatGPT（Codex）";
                link.Save();
                DesktopIcon.RefreshShortcut(shortcut);
            }
            finally { Marshal.FinalReleaseComObject(link); }
            var official = Path.Combine(desktop, "elrinia Codex.lnk");
            ManagedPaths.RejectLinks(official);
            if (File.Exists(official))
            {
                dynamic officialLink = shell.CreateShortcut(official);
                bool stale;
                try
                {
                    // Only a shortcut pointing at a launcher-owned path with exactly --launch
                    // after trimming counts as stale, so other shortcuts with this name survive.
                    stale = owns((string)officialLink.TargetPath) && ((string)officialLink.Arguments).Trim() == "--launch";
                }
                finally { Marshal.FinalReleaseComObject(officialLink); }
                if (stale) File.Delete(official);
            }
            var config = Path.Combine(desktop, "elrinia Codex 配置器.lnk");
            ManagedPaths.RejectLinks(config);
            // An existing configurator shortcut is never overwritten, even if it points elsewhere.
            if (!File.Exists(config))
            {
                dynamic configLink = shell.CreateShortcut(config);
                try
                {
                    configLink.TargetPath = launcher; configLink.WorkingDirectory = runtime;
                    configLink.Description = "elrinia Codex 配置器"; configLink.Save();
                }
                finally { Marshal.FinalReleaseComObject(configLink); }
            }
            return null;
        }
        finally { Marshal.FinalReleaseComObject(shell); }
    }

    public static bool MayReplace(string? target, string? args, string officialExecutable,
        Func<string, bool> owns, string? registeredTarget = null)
    {
        // Since && binds tighter than ||, there are four alternatives. For example, target
        // explorer.exe with arguments wrapped in spaces and quotes around shell:AppsFolder\ plus
        // OfficialApp matches after trimming.
        return owns(target!) && args!.Trim() == "--launch" ||
            StringComparer.OrdinalIgnoreCase.Equals(target, officialExecutable) &&
                string.IsNullOrWhiteSpace(args) ||
            Path.GetFileName(target)!.Equals("explorer.exe", StringComparison.OrdinalIgnoreCase) &&
                args!.Trim().Trim('"').Equals("shell:AppsFolder\\" + OfficialApp,
                StringComparison.OrdinalIgnoreCase) ||
            target!.Length == 0 && args!.Length == 0 &&
            StringComparer.OrdinalIgnoreCase.Equals(registeredTarget, OfficialApp);
    }

    private static string? RegisteredTarget(string shortcut)
    {
        var type = Type.GetTypeFromProgID("Shell.Application");
        if (type is null) return null;
        dynamic app = Activator.CreateInstance(type)!;
        try
        {
            dynamic folder = app.NameSpace(Path.GetDirectoryName(shortcut))!;
            if (folder is null) return null;
            try
            {
                dynamic item = folder.ParseName(Path.GetFileName(shortcut))!;
                if (item is null) return null;
                // The as cast yields null when the property is missing or not a string, which
                // Ensure treats as no registered target.
                try { return item.ExtendedProperty("System.Link.TargetParsingPath") as string; }
                finally { Marshal.FinalReleaseComObject(item); }
            }
            finally { Marshal.FinalReleaseComObject(folder); }
        }
        finally { Marshal.FinalReleaseComObject(app); }
    }
}
