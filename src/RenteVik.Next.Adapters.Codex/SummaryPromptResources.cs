/*
 * Maps a summary prompt preset to an embedded markdown resource in this assembly and returns its
 * full text.
 */
namespace RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Domain;

public static class SummaryPromptResources
{
    /// <summary>
    /// Loads an embedded prompt preset, or returns null for Native.
    /// </summary>
    public static string? Read(SummaryPromptPreset preset)
    {
        // An undefined enum value is rejected rather than treated as Native.
        string? resource = preset switch
        {
            SummaryPromptPreset.Native => null,
            SummaryPromptPreset.EnhancedV1 => "RenteVik.Summary.First.md",
            SummaryPromptPreset.LongTaskV2 => "RenteVik.Summary.LongTask.md",
            _ => throw new InvalidDataException("SUMMARY_PRESET_INVALID"),
        };
        if (resource is null) return null;
        using var stream = typeof(SummaryPromptResources).Assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException("SUMMARY_PROMPT_RESOURCE_MISSING");
        using var reader = new StreamReader(stream);
        var text = reader.ReadToEnd();
        // An empty or whitespace-only resource counts as missing, so callers never receive blank
        // prompt text.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidDataException("SUMMARY_PROMPT_RESOURCE_MISSING");
        return text;
    }
}
