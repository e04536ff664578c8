/*
 * Keeps the list of selectable models. The constructor seeds fixed GPT entries and tuned non-GPT
 * entries, and AddDiscovered appends filtered ids as entries that are neither native nor
 * optimized. UseCatalog swaps the verified catalog and rebuilds the discovered entries so they
 * take its metadata, while ReplaceDiscovered swaps the discovered ids themselves. ResolveMetadata
 * turns a model into a ModelChoice after RequireContext checks it, and reads native models' limits
 * from a JSON catalog string.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

public sealed class ProductModels
{
    /// <summary>
    /// Null means no permission list was given, so GptPermission returns null rather than false.
    /// </summary>
    private HashSet<string>? gptPermissions;
    private VerifiedModelCatalog? catalog;

    public void UseGptPermissions(IEnumerable<string>? ids)
        => gptPermissions = ids?.ToHashSet(StringComparer.Ordinal);

    public bool? GptPermission(string id)
        => gptPermissions?.Contains(id);

    public void UseCatalog(VerifiedModelCatalog? next)
    {
        // The catalog must be set before AddDiscovered runs, because AddDiscovered reads it. The
        // ids are captured first so the same discovered set is rebuilt against the new catalog.
        catalog = next;
        var discovered = models
            .Where(m => !m.Native && !m.Optimized)
            .Select(m => m.Id)
            .ToArray();
        // Removal must come first because AddDiscovered skips any id already present.
        models.RemoveAll(m => !m.Native && !m.Optimized);
        AddDiscovered(discovered);
    }

    public void ReplaceDiscovered(IEnumerable<string> ids)
    {
        models.RemoveAll(m => !m.Native && !m.Optimized);
        AddDiscovered(ids);
    }

    private readonly List<ProductModel> models = [];
    public IReadOnlyList<ProductModel> All => models;

    public ProductModels()
    {
        // Each GPT entry copies the first tuned profile and replaces only its Id and Name.
        var optimized = new TunedProfiles().Models;
        foreach (var (id, name) in new[] {
            ("gpt-6-astra", "GPT-6-Astra"),
            ("gpt-6.1-sol", "GPT-6.1-Sol"),
            ("gpt-5.6-sol", "GPT-5.6-Sol"),
            ("gpt-5.6-terra", "GPT-5.6-Terra"),
            ("gpt-5.5", "GPT-5.5")
        })
            models.Add(new(id, name, "GPT", true, false, optimized[0] with { Id = id, Name = name }));
        (string Id, string Family)[] optimizedFamilies = [
            ("deepseek-v4.1-flash", "DeepSeek"),
            ("glm-5.3-flash", "GLM"),
            ("gemini-3.8-flash", "Gemini"),
            ("grok-4.6", "Grok")];
        for (var i = 0; i < optimizedFamilies.Length; i++)
        {
            var (id, family) = optimizedFamilies[i];
            // Single throws if a listed id is missing from the tuned profiles or appears more than
            // once.
            var source = optimized.Single(m => m.Id == id);
            models.Add(new(id, source.Name, family, false, true, source));
        }
    }

    /// <summary>
    /// Throws unless exactly one entry has this id.
    /// </summary>
    public ProductModel Get(string id) => models.Single(m => m.Id == id);

    public static readonly string[] Families = ["GPT", "DeepSeek", "GLM", "Gemini", "Grok"];

    public static string FamilyOf(string id)
    {
        // Matching ignores case, so "GLM-5" maps to "GLM". "glm5" lacks the hyphen and gets the
        // fallback label.
        var lower = id.ToLowerInvariant();
        return lower.StartsWith("gpt-") ? "GPT"
            : lower.StartsWith("deepseek") ? "DeepSeek"
            : lower.StartsWith("glm-") ? "GLM"
            : lower.StartsWith("gemini") ? "Gemini"
            : lower.StartsWith("grok") ? "Grok" : "其他模型";
    }

    /// <summary>
    /// Requires a valid reference with none of the listed words, compared case-insensitively, so
    /// "gpt-image-1" is rejected by "image".
    /// </summary>
    public static bool IsConversation(string id)
        => RenteVik.Next.Domain.ProfileValidator.IsReference(id)
            && !new[] { "claude", "image", "imagen", "embedding", "rerank", "whisper", "tts", "audio", "video", "sora", "veo", "dall-e", "moderation" }
                .Any(word => id.Contains(word, StringComparison.OrdinalIgnoreCase));

    public void AddDiscovered(IEnumerable<string> ids)
    {
        // The 500 cap applies before existing ids are skipped, so skipped ids still count toward
        // it.
        foreach (var id in ids.Where(IsConversation).Distinct().Take(500))
        {
            if (models.Any(m => m.Id == id)) continue;
            var family = FamilyOf(id);
            // GPT entries come only from the constructor's fixed list.
            if (family == "GPT") continue;
            var online = catalog?.Find(id);
            // A verified catalog entry takes precedence over the static catalogs. With no context
            // found, the window and compaction limit become 0.
            var context = online?.Context ?? ModelContextCatalog.Find(id);
            var reasoning = online?.Reasoning ?? ModelReasoningCatalog.Find(id);
            var choice = new ModelChoice(
                id,
                id,
                "product/auto",
                "product-auto",
                context?.ContextWindow ?? 0,
                context?.CompactAt ?? 0,
                online is not null
                    ? $"{context!.Evidence}; {online.Revision}; {context.Source}; {context.Note}"
                    : context?.Description ?? "context-unverified")
            {
                Efforts = reasoning?.Efforts ?? ["low"],
                DefaultEffort = reasoning?.DefaultEffort ?? "low",
                OutputReserve = context?.OutputReserve ?? 0,
                ImagesTested = false,
                ImagesDeclared = online?.Images ?? ModelModalityCatalog.Find(id)?.Images ?? false,
                Route = new(RenteVik.Next.Domain.RouteKind.Adapted, RenteVik.Next.Domain.WireProtocol.ChatCompletions,
                    "ccswitch-chat", "0.1.1", "1", online is null ? "strict-r3" : "catalog-r1", "codex")
            };
            models.Add(new(id, id, family, false, false, choice) { Online = online });
        }
    }

    public static ModelChoice ResolveMetadata(ProductModel model, string coreCatalog)
    {
        RequireContext(model);
        // Only native models read the bundled JSON. All other models return their stored choice.
        if (!model.Native) return model.Choice;
        var root = JsonNode.Parse(coreCatalog);
        // The catalog may be a top-level array or an object with a "models" array.
        var catalog = root as JsonArray ?? root?["models"] as JsonArray
            ?? throw new InvalidDataException("INVALID_BUNDLED_CATALOG");
        var raw = catalog.OfType<JsonObject>()
            .FirstOrDefault(m => m["slug"]?.GetValue<string>() == model.Id)
            ?? throw new InvalidDataException("MODEL_METADATA_UNAVAILABLE");
        var window = (raw["context_window"] ?? throw new InvalidDataException("MODEL_METADATA_UNAVAILABLE")).GetValue<int>();
        // Without an explicit limit, compaction starts at 85% of the window. For a window of
        // 200000 that is 170000, so OutputReserve becomes 30000 (at least 1).
        var compact = raw["auto_compact_token_limit"]?.GetValue<int>() ?? (int)(window * 0.85);
        var efforts = raw["supported_reasoning_levels"] is JsonArray levels
            ? levels.OfType<JsonObject>().Select(e => e["effort"]!.GetValue<string>()).ToImmutableArray()
            : model.Choice.Efforts;
        var def = raw["default_reasoning_level"]?.GetValue<string>() ?? "low";
        // A default that is not among the supported efforts falls back to the first listed effort.
        if (!efforts.Contains(def)) def = efforts[0];
        return model.Choice with
        {
            ContextWindow = window,
            CompactAt = compact,
            OutputReserve = Math.Max(1, window - compact),
            Efforts = efforts,
            DefaultEffort = def
        };
    }

    public static void RequireContext(ProductModel model)
    {
        // A catalog entry that exists but is not ready blocks use.
        if (model.Online is { Ready: false })
            throw new InvalidDataException("MODEL_CATALOG_NOT_READY");
        // Discovered models need either a verified catalog entry or a static context entry.
        if (!model.Native && !model.Optimized && model.Online is null &&
            ModelContextCatalog.Find(model.Id) is null)
            throw new InvalidDataException("MODEL_CONTEXT_UNVERIFIED");
    }
}
