/*
 * Decides which models can act as the vision model: a model qualifies if the modality catalog
 * marks it image-capable or it is in the fixed list. NeedsBridge prefers the verified catalog
 * entry. Choices always lists Default first.
 */
namespace RenteVik.Configurator;

public static class VisionModels
{
    public const string Default = "qwen3.8-flash";

    public static bool IsSupported(string? id)
        => id is not null && (ModelModalityCatalog.Find(id)?.Images == true
            || id is "gemini-3.8-flash" or "grok-4.6" or "deepseek-v4.1-flash" or "glm-5.3-flash");

    /// <summary>
    /// Unknown models, with no entry in either catalog, return false.
    /// </summary>
    public static bool NeedsBridge(ProductModel model) => model.Online is {} online
        ? !online.Images
        : ModelModalityCatalog.Find(model.Id) is { Images: false };

    /// <summary>
    /// Candidates are Default, the current selection and non-native supported models. Unsupported
    /// ids are dropped and the rest are sorted by id.
    /// </summary>
    public static string[] Choices(ProductModels? models, string? selected)
        => new[] { Default, selected }.Concat(models?.All
                .Where(m => !m.Native && IsSupported(m.Id))
                .Select(m => m.Id) ?? [])
            .Where(IsSupported).Distinct(StringComparer.Ordinal)
            .OrderBy(id => id == Default ? 0 : 1).ThenBy(id => id).ToArray();
}
