/*
 * Describes where runtime components live relative to the app directory. A bundle-layout.json
 * beside the app marks the bundled layout, where components sit in the app directory itself;
 * otherwise they sit in subfolders of a components directory. Source gives the folder to copy
 * from, Required lists slash-separated relative paths that must be present, and IncludedFiles
 * gives the explicit file list in the bundled case.
 */
using System.Reflection;

namespace RenteVik.Next.Adapters.Windows;

public sealed class RuntimeLayout
{
    private readonly string appDirectory;
    public RuntimeLayout(string appDirectory) { this.appDirectory = appDirectory; }
    /// <summary>
    /// Drops build metadata after '+', e.g. 1.2.3+abc gives 1.2.3; without the attribute the value
    /// is unavailable.
    /// </summary>
    public static string Version => typeof(RuntimeLayout).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).OfType<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "unavailable";
    /// <summary>
    /// A missing or null buildId gives unavailable, and without the layout file the build counts as
    /// development.
    /// </summary>
    public string BuildId { get { if (!Bundled) return "development"; using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(Path.Combine(appDirectory, "bundle-layout.json"))); return document.RootElement.TryGetProperty("buildId", out var value) ? value.GetString() ?? "unavailable" : "unavailable"; } }
    public bool Bundled => File.Exists(Path.Combine(appDirectory, "bundle-layout.json"));
    public string Source => Bundled ? appDirectory : Path.Combine(appDirectory, "components");
    public string Auth => Bundled ? "RenteVik.Next.Commands.exe" : "auth/RenteVik.Next.Commands.exe";
    public string Tools => Bundled ? "RenteVik.Next.Tools.exe" : "tools/RenteVik.Next.Tools.exe";
    public string Search => Bundled ? "RenteVik.Next.SearchTools.exe" : "search/RenteVik.Next.SearchTools.exe";
    public string Adapter => Bundled ? "rentevik-model-adapter.exe" : "model-adapter/rentevik-model-adapter.exe";
    /// <summary>
    /// Empty when bundled, so Path.Combine leaves names at the root: RenteVik-Codex-Launcher.exe
    /// when bundled, localization/RenteVik-Codex-Launcher.exe otherwise once backslashes become
    /// slashes.
    /// </summary>
    public string Localization => Bundled ? "" : "localization";
    public string ImageSkill => "payload/Skills";
    public string[] Required => new[] { Auth, Tools, Search, Adapter, Path.Combine(Localization, "RenteVik-Codex-Launcher.exe").Replace('\\', '/'), Path.Combine(Localization, "payload/Mihomo/mihomo.exe").Replace('\\', '/'), Path.Combine(Localization, "config/subscription.blob").Replace('\\', '/'), ImageSkill + "/install-rentevik-image.ps1", ImageSkill + "/package-manifest.json" };
    public IReadOnlyList<string>? IncludedFiles
    {
        get
        {
            if (!Bundled) return null;
            var bundleLayout = Path.Combine(appDirectory, "bundle-layout.json");
            ManagedPaths.RejectLinks(bundleLayout);
            if (new FileInfo(bundleLayout).Length > 1048576L) throw new InvalidDataException("BUNDLE_MANIFEST_LIMIT");
            using var document = System.Text.Json.JsonDocument.Parse(File.ReadAllBytes(bundleLayout));
            if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1) throw new InvalidDataException("BUNDLE_MANIFEST_VERSION");
            var values = document.RootElement.GetProperty("files").EnumerateArray().Select(e => e.GetProperty("path").GetString()!).ToList();
            // The layout file itself is added to the list; if the manifest already lists it, the
            // duplicate check below rejects the manifest.
            values.Add("bundle-layout.json");
            // At most 1000 paths including the layout file, with no two equal when case is
            // ignored.
            if (values.Count > 1000 || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count) throw new InvalidDataException("BUNDLE_MANIFEST_LIMIT");
            return values;
        }
    }
}
