/*
 * Maps each shipped model to the reviewed way it controls thinking, and turns that into level
 * entries in a JSON configuration object. A profile's vendor values are matched to harness level
 * names by position in Order. The catalog reads one embedded registry when the type is first used
 * and checks its revision and every profile. It then requires the profiles to cover every model in
 * ModelContextCatalog.
 */
using System.Collections.Immutable;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RenteVik.Configurator
{
    /// <summary>One model's reviewed thinking controls and strength vocabulary.</summary>
    public sealed record ModelReasoningSpec(string[] Models, string Control, JsonElement[] Values,
        string Source, string Note, string? Thinking = null)
    {
        /// <summary>Renders Codex's thinking levels; a single "low" level when this model has no 档位 selector.</summary>
        [JsonIgnore]
        public ImmutableArray<string> Efforts
        {
            get
            {
                // A model with no vendor values still gets one level, so callers can always index
                // the first element.
                if (Values.Length == 0) return ImmutableArray.Create("low");
                var aliases = new List<string>();
                // The level names depend on position, not on the vendor strings. For example,
                // Values ["minimal","high"] gives ["low","medium"]. Load caps Values at
                // Order.Length, so Take always gets as many names as there are values.
                aliases.AddRange(ModelReasoningCatalog.Order.Take(Values.Length));
                return ImmutableCollectionsMarshal.AsImmutableArray(aliases.ToArray());
            }
        }

        /// <summary>The harness's default thinking depth: heaviest level under budget controls,
        /// the lightest level otherwise.</summary>
        [JsonIgnore]
        public string DefaultEffort => Control switch
        {
            "budget" => Efforts[^1],
            _ => Efforts[0],
        };

        /// <summary>The thinking-strength row's explanation, in the vendors' own terms.</summary>
        [JsonIgnore]
        public string Caption => Control switch
        {
            "effort" => Values.Length > 1 ? $"{Values.Length} 档思考强度" : "固定思考档位",
            "budget" => $"{Values.Length} 档思考预算",
            "automatic" => "自动思考 · 无强度分档",
            "fixed-model" => "固定思考档位 · 由模型名选择",
            _ => "思考档位待核验",
        };

        public void Write(JsonObject entry)
        {
            // Pairs value i with Order[i]. For budget [2048, "default"] this gives low = a
            // 2,048-token cap and medium = the upstream default. Under budget, numbers become
            // token caps and anything else becomes the default text. Under other controls each
            // value must be a string, which Load guarantees for effort. Automatic and unverified
            // profiles have no values.
            entry["supported_reasoning_levels"] = new JsonArray(Values
                .Select((v, i) => (JsonNode)new JsonObject
                {
                    ["effort"] = ModelReasoningCatalog.Order[i],
                    ["description"] = Control == "budget"
                        ? (v.ValueKind == JsonValueKind.Number
                            ? $"思考预算上限 {v.GetInt32():N0} token（软件预设）"
                            : "使用上游默认思考预算（不附加限制）")
                        : "对应上游 " + v.GetString(),
                }).ToArray());
            // Keeps a default level already in the entry if it still names one of this model's
            // levels. Otherwise it falls back to DefaultEffort.
            var retained = entry["default_reasoning_level"]?.GetValue<string>();
            // A model with no values gets a JSON null default and no reasoning summaries.
            entry["default_reasoning_level"] = Values.Length == 0
                ? null
                : (retained != null && Efforts.Contains(retained) ? retained : DefaultEffort);
            entry["supports_reasoning_summaries"] = Values.Length != 0;
        }
    }

    public sealed record ModelAcceptance(bool Chat, bool Streaming, bool ToolRoundTrip,
        bool Images, string Reference, DateTimeOffset CheckedAt);

    /// <summary>
    /// Reviewed, per-model thinking-strength controls. Every shipped model has exactly one
    /// entry so its strength row reflects what the model actually accepts rather than
    /// generic defaults.
    /// </summary>
    public static class ModelReasoningCatalog
    {
        /// <summary>
        /// Must equal the Revision field in the embedded registry, or loading fails.
        /// </summary>
        public const string Revision = "reasoning-r1";
        /// <summary>
        /// Position in this array is the level name given to a profile's value at the same index.
        /// Its five entries set the upper limit on how many values a profile may have.
        /// </summary>
        public static readonly ImmutableArray<string> Order = ImmutableCollectionsMarshal.AsImmutableArray(
            new[] { "low", "medium", "high", "xhigh", "max" });

        /// <summary>Published thinking profile per model, keyed by model id.</summary>
        public static IReadOnlyDictionary<string, ModelReasoningSpec> All => models;

        public static ModelReasoningSpec? Find(string id) => models.GetValueOrDefault(id);

        private sealed record Registry(string Revision, string ReviewedAt, ModelReasoningSpec[] Profiles);

        private static ImmutableDictionary<string, ModelReasoningSpec> Load()
        {
            using var resource = typeof(ModelReasoningCatalog).Assembly.GetManifestResourceStream(
                    "RenteVik.Configurator.ModelReasoning.json")
                ?? throw new InvalidDataException("MODEL_REASONING_CATALOG_MISSING");
            var registry = JsonSerializer.Deserialize<Registry>(
                    resource,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("MODEL_REASONING_CATALOG_INVALID");
            if (registry.Revision != Revision) throw new InvalidDataException("MODEL_REASONING_CATALOG_INVALID");
            var builder = ImmutableDictionary.CreateBuilder<string, ModelReasoningSpec>(StringComparer.Ordinal);
            foreach (var profile in registry.Profiles)
            {
                // The control must be known. Effort and budget need at least one value, and
                // automatic and unverified need none. Values must be distinct by their ToString
                // text and fit within Order. The source must be an absolute https URI, and
                // Thinking must be absent, "enabled" or "adaptive".
                if (profile.Control is not ("effort" or "budget" or "automatic" or "unverified")
                    || profile.Values.Length > Order.Length
                    || (profile.Control is "effort" or "budget") != (profile.Values.Length != 0)
                    || !Uri.TryCreate(profile.Source, UriKind.Absolute, out var source)
                    || source.Scheme != Uri.UriSchemeHttps
                    || profile.Thinking is not (null or "enabled" or "adaptive")
                    || profile.Values.Select(v => v.ToString()).Distinct().Count() != profile.Values.Length)
                    throw new InvalidDataException("MODEL_REASONING_CATALOG_INVALID");
                if (profile.Control == "effort"
                    && profile.Values.Any(v => v.ValueKind != JsonValueKind.String
                        || v.GetString() is not ("minimal" or "low" or "max" or "medium"
                            or "high" or "xhigh" or "ultra")))
                    throw new InvalidDataException("MODEL_REASONING_CATALOG_INVALID");
                // Every value except a trailing string "default" must be an integer from 1 to
                // 262144. For example, [2048, 8192, "default"] passes, but ["default", 2048] fails
                // because "default" is not last.
                if (profile.Control == "budget"
                    && profile.Values.Where((v, i) => i != profile.Values.Length - 1
                            || v.ValueKind != JsonValueKind.String || v.GetString() != "default")
                        .Any(v => v.ValueKind != JsonValueKind.Number
                            || !v.TryGetInt32(out var budget) || budget is < 1 or > 262144))
                    throw new InvalidDataException("MODEL_REASONING_CATALOG_INVALID");
                // One profile may list several models. Each model must exist in
                // ModelContextCatalog and appear in only one profile.
                foreach (var id in profile.Models)
                    if (ModelContextCatalog.Find(id) == null || !builder.TryAdd(id, profile))
                        throw new InvalidDataException("MODEL_REASONING_CATALOG_INVALID");
            }
            // Every added id is known and unique. A count below the ModelContextCatalog total
            // therefore means some model has no profile.
            if (builder.Count != ModelContextCatalog.All.Count())
                throw new InvalidDataException("MODEL_REASONING_CATALOG_INCOMPLETE");
            return builder.ToImmutable();
        }

        /// <summary>
        /// Loads when the type is first used. A validation failure there surfaces as a
        /// TypeInitializationException.
        /// </summary>
        private static readonly ImmutableDictionary<string, ModelReasoningSpec> models = Load();
    }
}
