/*
 * Builds the configurator's rendered configuration and model catalog, and keeps a signed online
 * model catalog cached on disk. ProductConfiguration.Build reads the existing config text and
 * refuses legacy files that have an active profile. It hands the rest to ConfigArtifactBuilder,
 * then edits the rendered TOML syntax tree and JSON model list: it carries over the user's
 * reasoning-effort keys, merges core and retained models, sets which models are listed, and writes
 * context, modality and reasoning metadata. PreservedConversationHistory decides whether
 * conversation bindings still need preserving and runs an inspect-then-commit step.
 * OnlineModelCatalog expects Load to verify the cache first, then Refresh to fetch, verify and
 * atomically replace it, reporting expected I/O, data and network failures through Notice.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Threading.Channels;
using RenteVik.Configurator.Updates;
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Adapters.ModelAdapter;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace RenteVik.Configurator;

/// <summary>
/// Each path is relative and is only resolved against the runtime directory inside Build, where
/// Auth, Tools and Search are combined with it.
/// </summary>
public sealed record RuntimePaths(string Auth, string Tools, string Search, string Adapter, string Localization, string ImageSkill)
{
    public static RuntimePaths From(RuntimeLayout layout) => new(layout.Auth, layout.Tools, layout.Search, layout.Adapter, layout.Localization, layout.ImageSkill);
}

public static class PreservedConversationHistory
{
    public static async Task<int> Apply(Func<CancellationToken, Task<string[]>> inspect, Func<int, Task> commit, CancellationToken token)
    {
        var ids = await inspect(token);
        // Cancellation is checked between the two steps, so a cancel during inspection stops
        // before commit; commit itself gets no token and runs to completion once started.
        token.ThrowIfCancellationRequested();
        await commit(ids.Length);
        return ids.Length;
    }

    /// <summary>
    /// Ready needs the rentevik provider and either the saved preserve flag or a legacy receipt.
    /// </summary>
    public static bool Ready(SavedPlan saved, Func<bool> legacyReceiptExists)
        => saved.Plan.Profile.ProviderId == ProviderIdentity.Id
           && (saved.PreserveConversationBindings || legacyReceiptExists());

    /// <summary>
    /// Once the preserve flag is saved, Apply is no longer needed, even when Ready would fall back
    /// to the legacy receipt.
    /// </summary>
    public static bool RequiresApply(SavedPlan saved) => !saved.PreserveConversationBindings;

    /// <summary>
    /// Zero preserved sessions yields null, so callers show no notice at all rather than a zero
    /// count.
    /// </summary>
    public static string? Notice(int count)
        => count == 0 ? null
           : $"已保留 {count} 个未归档旧会话，未更改其提供方。需要接着处理旧任务时，请新建会话，粘贴旧会话链接并说明继续任务；新会话可读取历史进度。";
}

public static class ProductConfiguration
{
    /// <summary>
    /// Falls back to the profile default when the key is missing, is not a string, or names an
    /// effort the profile does not offer; for example a saved "ultra" on a profile without it gives
    /// DefaultEffort.
    /// </summary>
    public static string EffectiveEffort(TomlTable config, ModelProfile profile)
        => TomlValues.GetValueOrDefault(config, "model_reasoning_effort") is string effort &&
           profile.Efforts.Contains(effort) ? effort : profile.DefaultEffort;

    /// <summary>
    /// Only a non-empty string value for the top-level profile key blocks; an empty string or a
    /// non-string value passes, and the text is returned unchanged.
    /// </summary>
    public static string PrepareLegacy(string text)
    {
        var model = Toml.ToModel(text);
        if (model.TryGetValue("profile", out var active) && active is string s && s.Length > 0)
            throw new InvalidDataException("ACTIVE_PROFILE_REQUIRES_EXPLICIT_MIGRATION");
        return text;
    }

    public static RenderedConfiguration Build(FileSnapshot original, DeploymentPlan plan, CoreCatalog core,
        CredentialPointer credential, CredentialPointer tools, string catalogPath,
        string runtime, RuntimePaths paths, AdapterRuntimeBinding adapter, Func<string, string, bool> owns,
        string? retainedCatalog = null, IReadOnlyCollection<string>? providerAliases = null,
        IReadOnlyCollection<string>? availableGptModels = null, SearchMode searchMode = SearchMode.NativeForGpt)
    {
        // A missing file is treated as empty text, so the renderer starts from nothing.
        var text = original.Exists ? Encoding.UTF8.GetString(original.Content.AsSpan()) : "";
        var prepared = PrepareLegacy(text);
        var protectedSource = new FileSnapshot(original.Exists, System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(Encoding.UTF8.GetBytes(prepared)));
        var rendered = new ConfigArtifactBuilder(Path.Combine(runtime, paths.Auth), Path.Combine(runtime, paths.Tools), Path.Combine(runtime, paths.Search), owns)
            .Build(protectedSource, plan, core, credential, catalogPath, tools, adapter);
        var rendererAst = Tomlyn.Toml.Parse(rendered.Config);
        var preparedModel = Toml.ToModel(prepared);
        // The text is given a trailing newline before parsing so the last key-value node is
        // newline-terminated when it is moved into the rendered tree.
        var originalAst = Tomlyn.Toml.Parse(prepared.EndsWith('\n') ? prepared : prepared + '\n');
        foreach (var key in new[] { "model_reasoning_effort", "plan_mode_reasoning_effort" })
        {
            // Each node's key text is reparsed as "key = 0" so quoted and bare spellings of the
            // same key compare equal; the renderer's own effort line is dropped first.
            var old = rendererAst.KeyValues.FirstOrDefault(n => TomlValues.GetValueOrDefault(Toml.ToModel(n.Key + " = 0\n"), key) is long);
            if (old is not null) rendererAst.KeyValues.RemoveChild(old);
            // A null length (no policy and no catalog entry) is not equal to 0, so the user's
            // value is still carried over; only an explicit empty values list blocks it.
            if ((plan.ModelPolicy?.Values ?? ModelReasoningCatalog.Find(plan.Profile.ModelId)?.Values)?.Length != 0
                && preparedModel.TryGetValue(key, out var value) && value is string effort && plan.Profile.Efforts.Contains(effort))
            {
                // Single relies on the prepared text holding exactly one such top-level key, which
                // the TryGetValue check above implies; the user's own line, as written, replaces
                // the renderer's.
                var source = originalAst.KeyValues.Single(n => TomlValues.GetValueOrDefault(Toml.ToModel(n.Key + " = 0\n"), key) is long);
                originalAst.KeyValues.RemoveChild(source);
                rendererAst.KeyValues.Add(source);
            }
        }
        var catalog = JsonNode.Parse(rendered.Catalog)!.AsObject();
        var models = catalog["models"]!.AsArray();
        var coreDocument = JsonNode.Parse(core.Json);
        // The core JSON may be a bare array or an object holding a models array; anything else
        // leaves coreModels null and skips the core-based steps.
        var coreModels = (coreDocument as JsonArray) ?? coreDocument?["models"] as JsonArray;
        if (plan.Profile.ModelId.StartsWith("gpt-", StringComparison.Ordinal) && coreModels is not null)
        {
            // Single throws unless the selected model appears exactly once in core and, below, in
            // the rendered catalog.
            var chosen = coreModels.OfType<JsonObject>().Single(e => e["slug"]?.GetValue<string>() == plan.Profile.ModelId).DeepClone()!.AsObject();
            chosen["visibility"] = "list";
            chosen["display_name"] = plan.Profile.DisplayName;
            chosen["prefer_websockets"] = false;
            chosen["supports_search_tool"] = false;
            var target = models.OfType<JsonObject>().Single(e => e["slug"]?.GetValue<string>() == plan.Profile.ModelId);
            models[models.IndexOf(target)] = chosen;
        }
        var retained = retainedCatalog is null ? null : JsonNode.Parse(retainedCatalog)?["models"] as JsonArray;
        // Core is merged before the retained catalog, so when both carry a slug the core entry
        // wins and the retained one is skipped as already present.
        foreach (var source in new[] { coreModels, retained }.OfType<JsonArray>())
        foreach (var candidate in source.OfType<JsonObject>())
        {
            var slug = candidate["slug"]?.GetValue<string>();
            if (slug is null) continue;
            var existing = models.OfType<JsonObject>().FirstOrDefault(e => e["slug"]?.GetValue<string>() == slug);
            if (existing is not null)
            {
                // ReferenceEquals tells the core source from the retained one; only core gpt-
                // entries other than the selected model overwrite the rendered entry, as hidden.
                if (ReferenceEquals(source, coreModels) && slug.StartsWith("gpt-", StringComparison.Ordinal) && slug != plan.Profile.ModelId)
                {
                    var hidden = candidate.DeepClone()!.AsObject();
                    hidden["visibility"] = "hide";
                    models[models.IndexOf(existing)] = hidden;
                }
                continue;
            }
            // Models missing from the rendered catalog are appended but kept hidden, so they stay
            // known without being offered.
            var appended = candidate.DeepClone()!.AsObject();
            appended["visibility"] = "hide";
            models.Add(appended);
        }
        // Extra gpt- models are listed only for a gpt- selection without an adapter host, and only
        // when the caller supplied the available-models list.
        if (plan.Profile.ModelId.StartsWith("gpt-", StringComparison.Ordinal) && !plan.NeedsAdapterHost
            && coreModels is not null && availableGptModels is not null)
        {
            foreach (var coreModel in coreModels.OfType<JsonObject>())
            {
                var id = coreModel["slug"]?.GetValue<string>();
                // A model is skipped if it is the selected one, not gpt-, not a conversation
                // model, hidden in core, marked unsupported in the API, or absent from the
                // available list.
                if (id is null || id == plan.Profile.ModelId || !id.StartsWith("gpt-", StringComparison.Ordinal)
                    || !ProductModels.IsConversation(id)
                    || coreModel["visibility"]?.GetValue<string>() == "hide"
                    || coreModel["supported_in_api"]?.GetValue<bool>() == false
                    || !availableGptModels.Contains(id, StringComparer.Ordinal)) continue;
                var selectable = coreModel.DeepClone()!.AsObject();
                // Product direction: expose every supported plan model publicly.
                selectable["visibility"] = "list";
                selectable["prefer_websockets"] = false;
                selectable["supports_search_tool"] = false;
                // Single assumes the earlier core merge already placed this slug in the catalog.
                var target = models.OfType<JsonObject>().Single(e => e["slug"]?.GetValue<string>() == id);
                models[models.IndexOf(target)] = selectable;
            }
        }
        foreach (var model in models.OfType<JsonObject>())
        {
            var slug = model["slug"]?.GetValue<string>();
            if (slug is null) continue;
            // The selected model is skipped here because its reasoning metadata comes from the
            // spec written below.
            if (slug != plan.Profile.ModelId)
            {
                ModelContextCatalog.Find(slug)?.Write(model);
                ModelModalityCatalog.Find(slug)?.Write(model);
            }
        }
        // An explicit plan policy takes precedence over the built-in reasoning catalog; with
        // neither, no reasoning metadata is written.
        var spec = plan.ModelPolicy is { } policy
            ? new ModelReasoningSpec([policy.ModelId], policy.Control, policy.Values, "https://rentevik.example", policy.Revision, policy.Thinking)
            : ModelReasoningCatalog.Find(plan.Profile.ModelId);
        if (spec is not null)
            spec.Write(models.OfType<JsonObject>().Single(e => e["slug"]?.GetValue<string>() == plan.Profile.ModelId));
        // Search policy runs on the final TOML text with the finished model list; provider
        // aliasing is applied afterwards and only when aliases were given.
        var config = ProductSearchPolicy.Apply(rendererAst.ToString()!, models, plan, searchMode);
        if (providerAliases is { Count: > 0 })
            config = CodexConfigPlanner.AliasProviderRoutes(config, plan.Profile.ProviderId, providerAliases);
        return new RenderedConfiguration(config, catalog.ToJsonString());
    }
}

/// <summary>Catalogs are optional enrichments, never a precondition for the
/// already-tested bootstrap catalog. Feed or signature outages therefore notify
/// without creating a persistent "update required" state.</summary>
public sealed class OnlineModelCatalog
{
    private string root;
    private Func<HttpClient>? createClient;
    private string? pinnedPublicKey, currentVersion;
    private Func<DateTimeOffset>? clock;
    /// <summary>
    /// Single fixed cache file under root; Refresh writes its temporary files beside it so the
    /// final replace stays in one directory.
    /// </summary>
    private string Cache => Path.Combine(root, "model-catalog.signed.json");
    public VerifiedModelCatalog? Current { get; private set; }
    public string? Notice { get; private set; }
    public OnlineModelCatalog(string root, Func<HttpClient>? createClient = null, string? publicKey = null,
        string? currentVersion = null, Func<DateTimeOffset>? clock = null)
    { this.root = root; this.createClient = createClient; pinnedPublicKey = publicKey; this.currentVersion = currentVersion; this.clock = clock; }

    /// <summary>
    /// Serialises Refresh calls so throttling, download and file replacement never overlap.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Defaults to the minimum value, so the first Refresh always passes the throttle.
    /// </summary>
    private DateTimeOffset lastAttempt;
    private DateTimeOffset Now => clock?.Invoke() ?? DateTimeOffset.UtcNow;
    /// <summary>
    /// Injected key, version and clock override the built-in trust values; the download flag
    /// separates verifying a cached file from a fresh download.
    /// </summary>
    private VerifiedModelCatalog Verify(byte[] data, bool download) =>
        ModelCatalogTrust.Verify(data,
            pinnedPublicKey ?? UpdateTrust.PublicKey,
            currentVersion ?? UpdateTrust.CurrentVersion,
            Now,
            download);
    public void Load()
    {
        try
        {
            // Links are rejected before the existence and size checks so the cache path cannot
            // resolve elsewhere.
            ManagedPaths.RejectLinks(Cache);
            if (!File.Exists(Cache)) return;
            // The size is checked before the whole file is read into memory.
            if (new FileInfo(Cache).Length > ModelCatalogTrust.MaximumBytes) throw new InvalidDataException("MODEL_CATALOG_INVALID");
            Current = Verify(File.ReadAllBytes(Cache), download: false);
            // An expired catalog stays Current; only a notice is raised while an update is
            // attempted.
            if (Current.Release.ExpiresAt <= Now) Notice = "模型资料已过期，正在尝试更新；现有配置保持可用。";
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException)
        { Notice = "本地模型资料无法校验，暂用内置资料；可刷新重试。"; }
    }

    /// <summary>Fetch and atomically persist a newer signed catalog. Clients are
    /// injectable for deterministic tests and call <see cref="HttpClient.Dispose"/>
    /// so Windows sockets are returned promptly.</summary>
    public async Task Refresh(bool force = false, CancellationToken cancellation = default)
    {
        // WaitAsync sits outside the try, so a cancelled wait never releases a slot it did not
        // take.
        await gate.WaitAsync(cancellation);
        try
        {
        // The attempt time is stamped before fetching, so a failed attempt also suppresses retries
        // for six hours unless force is set.
        if (!force && Now - lastAttempt < TimeSpan.FromHours(6)) return;
        lastAttempt = Now;
        // The linked source adds an eight-second limit on top of the caller's token; the catch
        // below tells the two apart.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        using var http = createClient?.Invoke() ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(ModelCatalogTrust.Feed, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        response.EnsureSuccessStatusCode();
        // A declared length over the cap is rejected early; a missing length does not match the
        // pattern and falls through to the streaming check.
        if (response.Content.Headers.ContentLength is > ModelCatalogTrust.MaximumBytes) throw new InvalidDataException("MODEL_CATALOG_INVALID");
        using var buffer = new MemoryStream();
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        var chunk = new byte[16 * 1024]; int read;
        while ((read = await input.ReadAsync(chunk, deadline.Token)) > 0)
        {
            // The cap is enforced while streaming too, since the header may be absent or wrong.
            if (buffer.Length + read > ModelCatalogTrust.MaximumBytes) throw new InvalidDataException("MODEL_CATALOG_INVALID");
            buffer.Write(chunk, 0, read);
        }
        var verified = Verify(buffer.ToArray(), download: true);
        ModelCatalogTrust.RequireSuccessor(Current, verified);
        ManagedPaths.RejectLinks(Cache); Directory.CreateDirectory(root); ManagedPaths.Restrict(root);
        // A unique temporary name with CreateNew refuses to overwrite, and Flush(true) writes to
        // disk before the swap.
        var temp = Cache + ".next-" + Guid.NewGuid().ToString("N");
        using (var file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        { file.Write(verified.Envelope); file.Flush(true); }
        // File.Replace needs an existing destination, so a first download is moved into place
        // instead.
        if (File.Exists(Cache)) File.Replace(temp, Cache, null); else File.Move(temp, Cache);
        // State is updated only after the verified envelope has been persisted.
        Current = verified; Notice = null;
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        { Notice = "模型资料同步超时，继续使用已验证的本地资料。"; }
        catch (Exception e) when (e is IOException or InvalidDataException or HttpRequestException or UnauthorizedAccessException)
        { Notice = e.Message == "MODEL_CATALOG_REQUIRES_UPDATE" ? "新模型需要更新配置器；现有模型资料已保留。" : "模型资料同步未成功，继续使用已验证的本地资料；可刷新重试。"; }
        finally { gate.Release(); }
    }
}
