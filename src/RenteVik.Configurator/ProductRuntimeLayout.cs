/*
 * Describes an installed product directory through fixed relative component paths, lists of files
 * that must exist, and the product-layout.json manifest. BuildId, LocalizationFiles and
 * IncludedFiles each parse the manifest again through Read, so nothing is cached and each value
 * reflects the file at the moment it is read. LocalizationFiles only filters the manifest's path
 * strings. IncludedFiles also checks each listed file on disk for path shape, links and exact byte
 * size before returning the list.
 */
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;

/// <summary>Runtime layout described by the product-layout.json manifest (schema version 1).</summary>
public sealed class ProductRuntimeLayout
{
    /// <summary>
    /// Base directory that the manifest path and every IncludedFiles entry are combined with.
    /// </summary>
    private string root;

    public ProductRuntimeLayout(string directory)
    {
        root = directory;
        // Component paths are fixed relative forward-slash strings rather than manifest values,
        // and Required and LocalizationRequired build their entries from them by interpolation.
        Paths = new RuntimePaths(
        "components/RenteVik.Next.Commands.exe", "components/RenteVik.Next.Tools.exe",
        "components/RenteVik.Next.SearchTools.exe", "components/rentevik-model-adapter.exe",
        "components", "components/payload/Skills");
    }

    public string Source => root;
    private string Manifest => Path.Combine(root, "product-layout.json");
    public RuntimePaths Paths { get; }

    public string BuildId
    {
        get
        {
            using JsonDocument document = Read();
            // GetProperty throws KeyNotFoundException when buildId is absent, and a JSON null
            // comes back as null despite the null-forgiving operator.
            return document.RootElement.GetProperty("buildId").GetString()!;
        }
    }

    private JsonDocument Read()
    {
        ManagedPaths.RejectLinks(this.Manifest);
        // A missing manifest and one over 1 MiB (1,048,576 bytes) both report
        // RUNTIME_COMPONENT_MISSING, and the cap bounds what ReadAllBytes loads into memory.
        if (!File.Exists(this.Manifest) || new FileInfo(this.Manifest).Length > 1048576)
        {
            throw new IOException("RUNTIME_COMPONENT_MISSING");
        }
        return JsonDocument.Parse(File.ReadAllBytes(this.Manifest));
    }

    /// <summary>Files that must be present in the runtime layout.</summary>
    public string[] Required =>
    [
        "RenteVik.Configurator.exe", Paths.Auth, Paths.Tools, Paths.Search, Paths.Adapter,
        $"{Paths.Localization}/RenteVik-Codex-Launcher.exe",
        $"{Paths.Localization}/payload/Mihomo/mihomo.exe",
        $"{Paths.Localization}/config/subscription.blob",
        $"{Paths.ImageSkill}/install-rentevik-image.ps1",
        $"{Paths.ImageSkill}/package-manifest.json"
    ];

    /// <summary>
    /// These entries pass the LocalizationFiles filter even when they sit deeper than one folder
    /// level, such as the payload and licenses files.
    /// </summary>
    public string[] LocalizationRequired =>
    [
        $"{Paths.Localization}/RenteVik-Codex-Launcher.exe",
        $"{Paths.Localization}/RenteVik-Codex-Launcher.dll",
        $"{Paths.Localization}/RenteVik-Codex-Launcher.deps.json",
        $"{Paths.Localization}/RenteVik-Codex-Launcher.runtimeconfig.json",
        $"{Paths.Localization}/payload/Mihomo/mihomo.exe",
        $"{Paths.Localization}/config/subscription.blob",
        $"{Paths.Localization}/licenses/Mihomo-LICENSE.txt"
    ];

    public IReadOnlyList<string> LocalizationFiles
    {
        get
        {
            using JsonDocument document = Read();
            if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            {
                throw new IOException("BUNDLE_MANIFEST_VERSION");
            }
            // A manifest path is kept if it is listed in LocalizationRequired, or if it sits
            // directly in the localization folder with a .dll or .json extension (case-sensitive).
            // With the folder "components", "components/a.dll" is kept, while
            // "components/payload/b.dll" (a slash after the prefix) and "components/c.exe" are
            // dropped.
            return document.RootElement.GetProperty("files").EnumerateArray()
                .Select(x => x.GetProperty("path").GetString()!)
                .Where(p => LocalizationRequired.Contains(p) || (p.StartsWith(Paths.Localization + "/", StringComparison.Ordinal) &&
                    !p[(Paths.Localization.Length + 1)..].Contains('/') &&
                    Path.GetExtension(p) is ".dll" or ".json"))
                .ToArray();
        }
    }

    public IReadOnlyList<string> IncludedFiles
    {
        get
        {
            using JsonDocument document = Read();
            if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            {
                throw new InvalidDataException("BUNDLE_MANIFEST_VERSION");
            }

            List<string> collected = [];
            foreach (JsonElement entry in document.RootElement.GetProperty("files").EnumerateArray())
            {
                string relative = entry.GetProperty("path").GetString()!;
                // Both separators are split on, so rooted paths and paths with an empty, "." or
                // ".." segment such as "a//b" or "../x" are rejected before being combined with
                // root.
                if (Path.IsPathRooted(relative) || relative.Split('/', '\\')
                    .Any(part => part is ""or "."or".."))
                {
                    throw new InvalidDataException("RUNTIME_MANIFEST_PATH_INVALID");
                }
                string path = Path.Combine(this.root, relative);
                ManagedPaths.RejectLinks(path);
                // The size must equal the manifest's bytes value exactly, so a file of any other
                // length fails the same way as an absent one.
                if (!File.Exists(path) || new FileInfo(path).Length != entry.GetProperty("bytes").GetInt64())
                {
                    throw new IOException("RUNTIME_COMPONENT_MISSING");
                }
                collected.Add(relative);
            }
            // The manifest itself is returned with the files it lists, and it counts toward the
            // limit and the duplicate check below.
            collected.Add("product-layout.json");
            // More than 1000 entries fail, and so do two paths equal when case is ignored: "A.dll"
            // and "a.dll" together throw.
            if (collected.Count > 1000 ||
                collected.Distinct(StringComparer.OrdinalIgnoreCase).Count() != collected.Count)
            {
                throw new InvalidDataException("BUNDLE_MANIFEST_LIMIT");
            }
            return collected;
        }
    }
}
