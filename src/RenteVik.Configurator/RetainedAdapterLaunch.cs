/*
 * Restarts local adapters for the active plan and for saved plan receipts, counting failed
 * receipts. Matches accepts a plan only if its target home and its provider's base_url in the
 * config agree with the plan. Start launches the active plan first, then reads each g-*.json
 * receipt in the plans directory and validates it before handing it to the start callback.
 * Recoverable receipt errors go to record and add to the returned count, while cancellation stops
 * the loop.
 */
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Tomlyn.Model;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;
public static class RetainedAdapterLaunch
{
    public static bool Matches(SavedPlan saved, string home, TomlTable config) =>
        saved.Adapter is not null && Path.GetFullPath(saved.Plan.TargetHome).Equals(Path.GetFullPath(home), StringComparison.OrdinalIgnoreCase) &&
        TomlValues.GetValueOrDefault(config, "model_providers") is TomlTable providers &&
        TomlValues.GetValueOrDefault(providers, saved.Plan.Profile.ProviderId) is TomlTable provider &&
        TomlValues.GetValueOrDefault(provider, "base_url") is string baseUrl &&
        baseUrl.TrimEnd('/') == saved.Adapter.Endpoint.ToString().TrimEnd('/');
    public static async Task<int> Start(string plans, string home, TomlTable config, SavedPlan active, Func<SavedPlan, CancellationToken, Task> start, Action<Exception> record, CancellationToken token, bool includeActive = true)
    {
        if (includeActive && active.Adapter is not null)
        {
            // A mismatch for the active plan aborts the whole launch, unlike receipts, which are
            // only counted.
            if (!Matches(active, home, config)) throw new IOException("ADAPTER_SCOPE_MISMATCH");
            await start(active, token);
        }
        var failures = 0;
        foreach (var path in Directory.EnumerateFiles(plans, "g-*.json"))
        {
            token.ThrowIfCancellationRequested();
            // Skips the active plan's own receipt and any receipt whose "RenteVik-" prefixed name
            // is listed in the active plan's provider aliases.
            if (Path.GetFileNameWithoutExtension(path) == active.Plan.GenerationId || active.ProviderAliases?.Contains("RenteVik-" + Path.GetFileNameWithoutExtension(path), StringComparer.Ordinal) == true) continue;
            try
            {
                ManagedPaths.RejectLinks(path);
                // Receipts over 4 MiB are refused before they are read.
                if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new IOException("PLAN_RECEIPT_LIMIT");
                var saved = JsonSerializer.Deserialize<SavedPlan>(File.ReadAllBytes(path)) ?? throw new IOException("PLAN_RECEIPT_INVALID");
                if (saved.Plan?.Profile is null || saved.Plan.Route is null || saved.Paths is null || string.IsNullOrWhiteSpace(saved.Plan.TargetHome)) throw new IOException("PLAN_RECEIPT_INVALID");
                // The generation id inside must equal the file name, so a renamed or copied
                // receipt is rejected.
                if (saved.Plan.GenerationId != Path.GetFileNameWithoutExtension(path)) throw new IOException("PLAN_RECEIPT_INVALID");
                // Plans that share the active provider or fail Matches are skipped without
                // counting as failures.
                if (saved.Plan.Profile.ProviderId == active.Plan.Profile.ProviderId || !Matches(saved, home, config)) continue;
                await start(saved, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception or System.Security.Cryptography.CryptographicException)
            {
                // Only the exception types listed above reach here, and any other type propagates.
                record(exception);
                failures++;
            }
        }
        return failures;
    }
}
