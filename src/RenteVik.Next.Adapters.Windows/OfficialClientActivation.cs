/*
 * Finds the package's AppxManifest.xml from the installed client's executable path, checks the
 * manifest's identity against the expected name, publisher and the installed version, and picks
 * one manifest Application entry whose executable and bundled resources exist. RegisteredClient
 * uses that choice only to replace the client's executable path. Activate turns it into an
 * application user model ID and launches it through the shell's COM activation manager, optionally
 * passing a proxy PAC URL, and returns the new process id. ResolveTarget takes the manifest text
 * and an optional existence check, so it can resolve without touching the disk.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public static partial class OfficialClientActivation
{
    public static InstalledClient RegisteredClient(InstalledClient installed)
    {
        if (!installed.Ready) throw new IOException("INSTALLED_APP_FILES_MISSING");
        string parent = Path.GetDirectoryName(installed.Executable) ?? "";
        // A client at C:\pkg\app\Codex.exe gives parent C:\pkg\app, so the package root is C:\pkg;
        // a client at C:\pkg\Codex.exe gives C:\pkg directly.
        string package = Path.GetFileName(parent).Equals("app", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(parent)! : parent;
        string manifest = Path.Combine(package, "AppxManifest.xml");
        // Manifests over 1 MiB are refused before the whole file is read into memory.
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1024 * 1024) throw new IOException("APPX_ACTIVATION_MANIFEST_INVALID");
        return installed with { Executable = ResolveTarget(File.ReadAllText(manifest), package, installed).Executable };
    }

    public static int Activate(InstalledClient installed, string? pacUrl = null)
    {
        if (!installed.Ready) throw new IOException("INSTALLED_APP_FILES_MISSING");
        if (pacUrl is not null && !LocalizationSupport.IsPacUrl(pacUrl)) throw new IOException("LOCALIZATION_PAC_UNAVAILABLE");
        string parent = Path.GetDirectoryName(installed.Executable) ?? "";
        string package = Path.GetFileName(parent).Equals("app", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(parent)! : parent;
        string manifest = Path.Combine(package, "AppxManifest.xml");
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1024 * 1024) throw new IOException("APPX_ACTIVATION_MANIFEST_INVALID");
        var id = ResolveApplication(File.ReadAllText(manifest), package, installed);
        var manager = (IApplicationActivationManager)new ApplicationActivationManager();
        try
        {
            // PreserveSig makes the call return the HRESULT instead of throwing, so any negative
            // value is a failure and is reported in hex; with no PAC URL an empty argument string
            // is passed.
            int result = manager.ActivateApplication(id, pacUrl is null ? "" : $"--proxy-pac-url={pacUrl}", 0, out uint pid);
            if (result < 0) throw new OperationFailure(new FailureDetails("APPX_RECOVERY_LAUNCH_FAILED", "WindowsAppx", "RecoveryLaunch", "ActivateApplication", $"0x{result:X8}"));
            // The checked cast throws OverflowException if the process id exceeds int.MaxValue
            // rather than returning a negative id.
            return checked((int)pid);
        }
        finally { Marshal.ReleaseComObject(manager); }
    }

    public static string ResolveApplication(string manifest, string package, InstalledClient installed, Func<string, bool>? exists = null)
        => ResolveTarget(manifest, package, installed, exists).ApplicationId;

    public static Target ResolveTarget(string manifest, string package, InstalledClient installed, Func<string, bool>? exists = null)
    {
        // XML parse errors, ambiguous matches and bad paths all surface as the single
        // APPX_ACTIVATION_MANIFEST_INVALID code.
        try
        {
            var xml = XDocument.Parse(manifest);
            XNamespace ns = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";
            var identity = xml.Root?.Element(ns + "Identity");
            // A missing Identity element or attribute yields null and fails the check, as does a
            // version that differs from the installed one.
            if ((string?)identity?.Attribute("Name") != "OpenAI.Codex"
                || (string?)identity?.Attribute("Publisher") != "CN=50BDFD77-8903-4850-9FFE-6E8522F64D5B"
                || !Version.TryParse((string?)identity?.Attribute("Version"), out var version)
                || version != installed.Version) throw new IOException("INSTALLED_APP_IDENTITY_MISMATCH");
            exists ??= File.Exists;
            var applications = xml.Root?.Element(ns + "Applications")?.Elements(ns + "Application")
                .Where(app =>
                {
                    string? executable = ((string?)app.Attribute("Executable"))?.Replace('\\', '/');
                    // Only these four relative paths are accepted, compared case-insensitively
                    // after backslashes become slashes, so no entry can point outside the package.
                    if (!new[] { "app/Codex.exe", "Codex.exe", "app/ChatGPT.exe", "ChatGPT.exe" }.Contains(executable, StringComparer.OrdinalIgnoreCase)) return false;
                    string entrypoint = Path.GetFullPath(Path.Combine(package, executable!));
                    // An entry counts only if both its executable and resources/codex.exe beside
                    // it exist.
                    return exists(entrypoint) && exists(Path.Combine(Path.GetDirectoryName(entrypoint)!, "resources", "codex.exe"));
                }).ToArray() ?? [];
            // Prefers the candidate whose full path equals the installed executable, otherwise the
            // sole candidate; two or more candidates with no exact match make SingleOrDefault
            // throw, and zero candidates leave id null.
            var match = applications.SingleOrDefault(app =>
                string.Equals(Path.GetFullPath(Path.Combine(package, (string?)app.Attribute("Executable")!)), Path.GetFullPath(installed.Executable), StringComparison.OrdinalIgnoreCase)) ?? applications.SingleOrDefault();
            string? id = (string?)match?.Attribute("Id");
            // The id must start with a letter and have at most 64 letters, digits or dots.
            if (id is null || !Regex.IsMatch(id, @"\A[A-Za-z][A-Za-z0-9.]{0,63}\z"))
                throw new IOException("APPX_ACTIVATION_MANIFEST_INVALID");
            // The application user model ID is the fixed package family name, "!", then the
            // manifest's application id.
            return new($"OpenAI.Codex_2p2nqsd0c76g0!{id}", Path.GetFullPath(Path.Combine(package, (string)match!.Attribute("Executable")!)));
        }
        catch (Exception ex) when (ex is XmlException or InvalidOperationException or ArgumentException) { throw new IOException("APPX_ACTIVATION_MANIFEST_INVALID"); }
    }

    public sealed record Target(string ApplicationId, string Executable);

    /// <summary>The shell's activation manager (CLSID_ApplicationActivationManager).</summary>
    [ComImport, Guid("45BA127D-10A8-46EA-8AB7-56EA9078943C")]
    private class ApplicationActivationManager { }

    /// <summary>
    /// The interface derives directly from IUnknown, so ActivateApplication must stay the first
    /// declared method to match its slot in the vtable.
    /// </summary>
    [ComImport, Guid("2E941141-7F97-4756-BA1D-9DECDE894A3D"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IApplicationActivationManager
    {
        [PreserveSig]
        int ActivateApplication([MarshalAs(UnmanagedType.LPWStr)] string appUserModelId,
            [MarshalAs(UnmanagedType.LPWStr)] string arguments, int options, out uint processId);
    }
}
