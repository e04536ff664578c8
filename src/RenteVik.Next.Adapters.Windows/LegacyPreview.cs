/*
 * Record types describing a preview of legacy settings: the chosen model and provider, per-model
 * profiles and warnings.
 */
using RenteVik.Next.Domain;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>Legacy model profile.</summary>
public sealed record LegacyModelCandidate
(
    string Id,
    string Name,
    int ContextWindow,
    int CompactAt,
    string[] Efforts,
    string DefaultEffort,
    string CredentialCategory,
    bool RequiresCapabilityReview
)
{
    /// <summary>
    /// Defaults to empty so callers can enumerate without null checks, and the two unmapped lists
    /// below behave the same way.
    /// </summary>
    public string[] UnmappedFields { get; init; } = [];
}

/// <summary>Legacy settings preview.</summary>
public sealed record LegacyPreview
(
    string Model,
    string ClaudeModel,
    string ProviderId,
    string SearchCredentialCategory,
    bool ImageSkillEnabled,
    LegacyModelCandidate[] Models,
    string[] Warnings
)
{
    public string[] UnmappedSettings { get; init; } = [];
    public string[] UnmappedRegistryFields { get; init; } = [];
}
