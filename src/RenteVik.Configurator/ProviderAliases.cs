/*
 * Returns the keys in a Codex config's model_providers table that belong to plans recorded on this
 * machine. Two folders are scanned: the caller's plans folder, whose plan.json wraps the plan with
 * an optional binding, and the generations folder under home, which holds bare plans. Each plan
 * aimed at this home is tested against up to three provider ids. A provider counts only if its
 * URL, wire API, auth command, arguments and credential pointer all agree with the plan. A legacy
 * OpenAI entry is claimed by a separate exact-shape check, and a config without a model_providers
 * table gives an empty set.
 */
using Tomlyn;
using Tomlyn.Model;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
using RenteVik.Next.Adapters.Windows;
using System.Text.Json;

namespace RenteVik.Configurator;

/// <summary>Finds the provider aliases in a Codex configuration that recorded plans own.</summary>
public static class ProviderAliases
{
    /// <summary>
    /// legacyAuthOwned judges the auth command for matches that have no fixed expected command;
    /// when it is null, such matches never count.
    /// </summary>
    public static IReadOnlySet<string> Find(string? plans, string home, TomlTable config,
        Func<string, bool>? legacyAuthOwned = null)
    {
        // Ordinal set, so provider keys that differ only in case stay distinct.
        HashSet<string> found = new(StringComparer.Ordinal);
        if (config.GetValueOrDefault("model_providers") is not TomlTable providers)
        {
            return found;
        }
        // The caller's folder uses the envelope layout, while generations hold plan documents at
        // the root.
        ScanPlans(plans, true);
        ScanPlans(Path.Combine(home, ".rentevik-next", "generations"), false);
        // 1.x used an unqualified provider named OpenAI; match its exact shape.
        if (providers.GetValueOrDefault("OpenAI") is TomlTable legacy &&
            legacy.GetValueOrDefault("name") is "OpenAI" &&
            legacy.GetValueOrDefault("base_url") is string legacyUrl &&
            legacyUrl.TrimEnd('/') == "https://rentevik.example/v1" &&
            legacy.GetValueOrDefault("wire_api") is "responses" &&
            legacy.GetValueOrDefault("requires_openai_auth") is true &&
            !legacy.ContainsKey("env_key") &&
            !legacy.ContainsKey("auth") && !legacy.ContainsKey("experimental_bearer_token"))
        {
            found.Add("OpenAI");
        }
        return found;

        void ScanPlans(string? plans, bool envelope)
        {
            if (plans is null || !Directory.Exists(plans))
            {
                return;
            }
            // Any exception for a directory, from link rejection, verification, parsing or missing
            // fields, is swallowed by the empty catch and only that directory is skipped.
            foreach (string directory in Directory.GetDirectories(plans))
            {
                try
                {
                    ManagedPaths.RejectLinks(directory);
                    string document = Path.Combine(directory, "plan.json");
                    AdapterPlanStore.Verify(document);
                    TomlTable root = TomlContract.Document(document);
                    // In envelope mode the plan must sit under a plan table, and its absence
                    // throws, which skips the directory.
                    DeploymentPlan plan = TomlContract.Plan(envelope
                        ? root.GetValueOrDefault("plan") as TomlTable ?? throw new InvalidDataException()
                        : root);
                    if (envelope)
                    {
                        ConversationGeneration.AssertNoNestedReferences(root);
                    }
                    // Only envelopes carry a runtime binding; when present, its endpoint and local
                    // credential take precedence over the plan's.
                    AdapterRuntimeBinding? binding = envelope
                        ? AdapterPlanStore.ReadBinding(root.GetValueOrDefault("binding")) : null;
                    if (plan?.Profile is null ||
                        string.IsNullOrWhiteSpace(plan.TargetHome) ||
                        !Path.GetFullPath(plan.TargetHome).Equals(
                            Path.GetFullPath(home), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    const string CanonicalAuthCommand = @"C:\Program Files\RenteVik Next\RenteVik.Next.Commands.exe";
                    if (plan?.Profile is ModelProfile owned)
                    {
                        // Checks the plan's own id, then the stable id with the canonical command,
                        // then the stable id as rewritten to ProviderIdentity.Id, whose command the
                        // caller decides like the plan's own id.
                        AddIfOwned(plan.Profile.Id, plan);
                        // The canonical command is fixed here, so only the last check defers its
                        // command to legacyAuthOwned.
                        AddIfOwned(ProviderIdentity.Id, plan, CanonicalAuthCommand);
                        AddIfOwned(ProviderIdentity.Id,
                            plan with { Profile = owned with { Id = ProviderIdentity.Id } });
                    }

                    // Checks run in order: the provider table exists, then URL and wire API, then
                    // auth shape, then command, then credential and vault arguments, then
                    // forbidden keys; the first failure returns without adding.
                    void AddIfOwned(string id, DeploymentPlan plan, string? authCommand = null)
                    {
                        if (providers.GetValueOrDefault(id) is not TomlTable table)
                        {
                            return;
                        }
                        Uri endpoint = binding?.Endpoint ?? plan.Profile.Endpoint;
                        if (table.GetValueOrDefault("base_url") is not string raw ||
                            !Uri.TryCreate(raw, UriKind.Absolute, out Uri? actual) ||
                            actual.AbsoluteUri.TrimEnd('/') != endpoint.AbsoluteUri.TrimEnd('/') ||
                            table.GetValueOrDefault("wire_api") is not ("responses"))
                        {
                            return;
                        }
                        // args must have exactly four entries with "auth" first; args[1] is then
                        // compared as the vault, and args[2] and args[3] as reference and
                        // revision.
                        if (table.GetValueOrDefault("auth") is not TomlTable auth ||
                            auth.GetValueOrDefault("command") is not string command ||
                            auth.GetValueOrDefault("args") is not TomlArray { Count: 4 } args ||
                            args[0] is not "auth")
                        {
                            return;
                        }
                        if (authCommand is not null &&
                            !Path.GetFullPath(command).Equals(
                                Path.GetFullPath(authCommand), StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }
                        if (authCommand is null && legacyAuthOwned?.Invoke(command) != true)
                        {
                            return;
                        }
                        // When the binding supplies a local pointer, its reference and revision
                        // replace the plan's credential values.
                        CredentialPointer? local = binding?.Local;
                        string reference = local?.Reference ?? plan.Credential.Reference;
                        string revision = local?.Revision ?? plan.Credential.Revision;
                        if (args[2] is not string argRef || args[3] is not string argRev ||
                            argRef != reference || argRev != revision)
                        {
                            return;
                        }
                        // The vault argument is compared only when a binding supplies a local
                        // pointer.
                        if (local is not null && (args[1] is not string vault ||
                            !Path.GetFullPath(vault).Equals(
                                Path.GetFullPath(local.Vault), StringComparison.OrdinalIgnoreCase)))
                        {
                            return;
                        }
                        // A table that also sets env_key, a bearer token or requires_openai_auth =
                        // true is not claimed even when everything else matches.
                        if ((table.ContainsKey("env_key") ||
                            table.ContainsKey("experimental_bearer_token") ||
                            table.GetValueOrDefault("requires_openai_auth") is true))
                        {
                            return;
                        }
                        found.Add(id);
                    }
                }
                catch { }
            }
        }
    }
}
