/*
 * Fixes the provider key and refuses a config that already defines that key when it is not in the
 * owned set.
 */
using Tomlyn.Model;

namespace RenteVik.Configurator;

/// <summary>Stable provider identity written to the Codex configuration.</summary>
public static class ProviderIdentity
{
    public const string Id = "rentevik";

    public static void RequireOwnedOrAbsent(
        TomlTable config, IReadOnlyCollection<string> owned)
    {
        // The owned check is ordinal, so an owned entry "Rentevik" does not cover "rentevik".
        if (config.GetValueOrDefault("model_providers") is TomlTable providers &&
            providers.ContainsKey(Id) &&
            !owned.Contains(Id, StringComparer.Ordinal))
        {
            throw new IOException("STABLE_PROVIDER_NOT_MANAGED");
        }
    }
}
