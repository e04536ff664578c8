/*
 * Loads the embedded model-modality JSON once, when the type is first used, and exposes it as a
 * read-only catalog. Load validates every entry and throws InvalidDataException on the first bad
 * one, so the catalog is never partially filled. The static models field holds the result, and
 * both All and Find read from it.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

namespace RenteVik.Configurator
{
    /// <summary>
    /// Reviewed multimodal input support per model.
    /// </summary>
    public static class ModelModalityCatalog
    {
        public const string ReviewedAt = "2026-10-05";

        /// <summary>
        /// Sorts by Id on every enumeration, so callers get a stable ordinal order that does not
        /// depend on how the dictionary stores its keys.
        /// </summary>
        public static IEnumerable<ModelModalitySpec> All => models.Values.OrderBy(m => m.Id, StringComparer.Ordinal);

        public static ModelModalitySpec? Find(string id) => models.GetValueOrDefault(id);

        private static ImmutableDictionary<string, ModelModalitySpec> Load()
        {
            using var stream = typeof(ModelModalityCatalog).Assembly.GetManifestResourceStream(
                    "RenteVik.Configurator.ModelModalities.json")
                ?? throw new InvalidDataException("MODEL_MODALITY_CATALOG_MISSING");
            var entries = JsonSerializer.Deserialize<ModelModalitySpec[]>(
                    stream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("MODEL_MODALITY_CATALOG_INVALID");
            // An ordinal comparer makes ids case-sensitive, so entries whose ids differ only by
            // letter case are kept separately.
            var builder = ImmutableDictionary.CreateBuilder<string, ModelModalitySpec>(StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                // Each entry is rejected if its id is unknown to ModelContextCatalog, its note is
                // blank, its source is not an absolute https URI, or its id has already been added
                // (TryAdd returns false).
                if (ModelContextCatalog.Find(entry.Id) == null
                    || string.IsNullOrWhiteSpace(entry.Note)
                    || !Uri.TryCreate(entry.Source, UriKind.Absolute, out var source)
                    || source.Scheme != Uri.UriSchemeHttps
                    || !builder.TryAdd(entry.Id, entry))
                    throw new InvalidDataException("MODEL_MODALITY_CATALOG_INVALID");
            }
            return builder.ToImmutable();
        }

        private static readonly ImmutableDictionary<string, ModelModalitySpec> models = Load();
    }
}
