/*
 * Checks that the active TOML configuration points into a managed generation directory and agrees
 * with a saved plan before handing back either the retained catalog text or the matching plan
 * file. ReadRetainedCatalog validates the catalog path and that generation's own plan.json.
 * FindActive works out a generation id from the provider name, then cross-checks the plans
 * directory entry against that generation's home, provider, catalog path, model and base URL. Each
 * returns null as soon as a check fails, and neither keeps state between calls.
 */
namespace RenteVik.Configurator;
using System.Text.Json;
using System.Text.RegularExpressions;
using Tomlyn.Model;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Domain;

/// <summary>Consented restoration of the previous local model catalog without rewriting the active profile.</summary>
public static partial class ProductRecovery
{
    /// <summary>
    /// Returns catalog text only when the configured path is exactly generations/g-&lt;32 lowercase
    /// hex&gt;/catalog.json under the managed home, and that generation's plan.json names the same
    /// home and provider.
    /// </summary>
    public static string? ReadRetainedCatalog(string home, TomlTable config)
    {
        if (TomlValues.GetValueOrDefault(config, "model_catalog_json") is not string value) return null;
        var retained = Path.GetFullPath(value);
        var generations = Path.Combine(ManagedPaths.Home(home), ".rentevik-next", "generations");
        // A path outside the generations directory yields leading ".." segments, and a nested path
        // yields more than two parts, so either fails the next check.
        var relative = Path.GetRelativePath(generations, retained).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (relative.Length != 2 || !Regex.IsMatch(relative[0], @"\Ag-[0-9a-f]{32}\z") || relative[1] != "catalog.json") return null;
        ManagedPaths.RejectLinks(retained);
        var plan = Path.Combine(generations, relative[0], "plan.json");
        ManagedPaths.RejectLinks(plan);
        // Both sizes are capped before anything is read: 16 MiB for the catalog and 4 MiB for the
        // plan.
        if (!File.Exists(retained) || !File.Exists(plan) || new FileInfo(retained).Length > 16 * 1024 * 1024 || new FileInfo(plan).Length > 4 * 1024 * 1024) return null;
        // A self-consistent catalog alone is not proof: it must be the current completed generation.
        var saved = JsonSerializer.Deserialize<DeploymentPlan>(File.ReadAllBytes(plan));
        if (saved is not { Profile: not null } || saved.GenerationId != relative[0] ||
            !Path.GetFullPath(saved.TargetHome).Equals(Path.GetFullPath(home), StringComparison.OrdinalIgnoreCase) ||
            TomlValues.GetValueOrDefault(config, "model_provider") is not string provider ||
            provider != saved.Profile.ProviderId) return null;
        return File.ReadAllText(retained);
    }

    /// <summary>
    /// Captures the generation id from provider names such as RenteVik-g-&lt;32 hex&gt;, whole
    /// string only.
    /// </summary>
    [GeneratedRegex("^RenteVik-(g-[0-9a-f]{32})$")]
    private static partial Regex ProviderId();

    /// <summary>Finds the saved plan that matches the active configuration and its retained catalog.</summary>
    public static (string File, SavedPlan Saved)? FindActive(string plans, string home, TomlTable config)
    {
        // Two provider forms resolve to a generation id: the literal "rentevik", whose id comes
        // from the catalog path, or "RenteVik-g-<32 hex>", whose id is embedded in the name.
        if (TomlValues.GetValueOrDefault(config, "model_provider") is not string provider) return null;
        var match = ProviderId().Match(provider);
        string id;
        if (provider == ProviderIdentity.Id)
        {
            if (TomlValues.GetValueOrDefault(config, "model_catalog_json") is not string retained) return null;
            var retainedParts = Path.GetRelativePath(Path.Combine(ManagedPaths.Home(home), ".rentevik-next", "generations"), Path.GetFullPath(retained))
                .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // The same path-shape rule as ReadRetainedCatalog, here used only to extract the id.
            if (retainedParts.Length != 2 || !Regex.IsMatch(retainedParts[0], @"\Ag-[0-9a-f]{32}\z") || retainedParts[1] != "catalog.json") return null;
            id = retainedParts[0];
        }
        else if (match.Success) id = match.Groups[1].Value;
        else return null;
        // The id is limited to g- followed by hex, so the file name cannot leave the plans
        // directory.
        var path = Path.Combine(plans, id + ".json");
        ManagedPaths.RejectLinks(path);
        if (!File.Exists(path) || new FileInfo(path).Length > 4 * 1024 * 1024) return null;
        try
        {
            var plan = JsonSerializer.Deserialize<SavedPlan>(File.ReadAllBytes(path));
            // The plan must carry a profile, paths and a runtime, and must repeat the resolved id,
            // the provider and the home.
            if (plan is not { Plan.Profile: not null, Paths: not null } ||
                string.IsNullOrWhiteSpace(plan.Runtime) ||
                plan.Plan.GenerationId != id ||
                plan.Plan.Profile.ProviderId != provider ||
                !Path.GetFullPath(plan.Plan.TargetHome).Equals(Path.GetFullPath(home), StringComparison.OrdinalIgnoreCase) ||
                TomlValues.GetValueOrDefault(config, "model") is not string model) return null;
            var generationPath = Path.Combine(ManagedPaths.Home(home), ".rentevik-next", "generations", plan.Plan.GenerationId, "catalog.json");
            // The configured catalog must be this generation's own catalog, not another
            // generation's.
            if (TomlValues.GetValueOrDefault(config, "model_catalog_json") is not string retainedPath || !Path.GetFullPath(retainedPath).Equals(generationPath, StringComparison.OrdinalIgnoreCase)) return null;
            if (model != plan.Plan.Profile.ModelId)
            {
                // A differing GPT model is accepted only without an adapter and
                // only when the retained catalog lists it as visible.
                if (plan.Adapter is not null || plan.Plan.NeedsAdapterHost ||
                    !plan.Plan.Profile.ModelId.StartsWith("gpt-", StringComparison.Ordinal) ||
                    !model.StartsWith("gpt-", StringComparison.Ordinal)) return null;
                ManagedPaths.RejectLinks(generationPath);
                if (!File.Exists(generationPath) || new FileInfo(generationPath).Length > 16 * 1024 * 1024) return null;
                using var catalog = JsonDocument.Parse(File.ReadAllBytes(generationPath));
                if (!catalog.RootElement.GetProperty("models").EnumerateArray().Any(m => m.GetProperty("slug").GetString() == model &&
                    m.TryGetProperty("visibility", out var visibility) && visibility.GetString() == "list")) return null;
            }
            if (TomlValues.GetValueOrDefault(config, "model_providers") is not TomlTable providers ||
                TomlValues.GetValueOrDefault(providers, plan.Plan.Profile.ProviderId) is not TomlTable providerTable ||
                TomlValues.GetValueOrDefault(providerTable, "base_url") is not string url ||
                url.TrimEnd('/') != (plan.Adapter?.Endpoint ?? plan.Plan.Profile.Endpoint).ToString().TrimEnd('/')) return null;
            return (path, plan);
        }
        catch (Exception error) when (error is JsonException or ArgumentException or NotSupportedException) { }
        return null;
    }
}
