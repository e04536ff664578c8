using RenteVik.Next.Domain;

namespace RenteVik.Configurator;

/// <summary>
/// Web search either uses the GPT route's built-in search or always the product's own search tool.
/// </summary>
public enum SearchMode { NativeForGpt, ZaldaraOnly }

public sealed record AdvancedOptions(
    bool ClientSummary = false,
    SummaryPromptPreset Prompt = SummaryPromptPreset.Native,
    string VisionModel = VisionModels.Default,
    SearchMode Search = SearchMode.NativeForGpt)
{
    /// <summary>
    /// Returns the same instance so a caller can chain it; any failure throws instead.
    /// </summary>
    public AdvancedOptions Validate()
    {
        if (!Enum.IsDefined(Prompt)) throw new InvalidDataException("SUMMARY_PRESET_INVALID");
        // A summary prompt other than Native is only allowed when client-side summary is enabled.
        if (!ClientSummary && Prompt != SummaryPromptPreset.Native)
            throw new InvalidDataException("SUMMARY_PROMPT_REQUIRES_CLIENT");
        if (!VisionModels.IsSupported(VisionModel)) throw new InvalidDataException("VISION_MODEL_UNSUPPORTED");
        if (!Enum.IsDefined(Search)) throw new InvalidDataException("SEARCH_MODE_INVALID");
        return this;
    }
}
