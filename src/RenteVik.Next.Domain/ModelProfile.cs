using System;
using System.Collections.Immutable;

namespace RenteVik.Next.Domain
{
    /// <summary>Signed evidence for a model, endpoint, and physical Core version.</summary>
    /// <param name="Capability">The capability covered by this evidence.</param>
    /// <param name="State">The observed state.</param>
    /// <param name="Level">The attestation level.</param>
    /// <param name="ModelId">The model ID.</param>
    /// <param name="EndpointId">The endpoint ID.</param>
    /// <param name="CoreVersion">The physical Core version.</param>
    /// <param name="Reference">The signed artifact reference.</param>
    public sealed record CapabilityEvidence(string Capability, CapabilityState State, EvidenceLevel Level, string ModelId, string EndpointId, string CoreVersion, string Reference);
    /// <summary>The active, non-secret profile for one model endpoint.</summary>
    /// <param name="Id">The profile ID.</param>
    /// <param name="Revision">The immutable revision.</param>
    /// <param name="ModelId">The model ID.</param>
    /// <param name="DisplayName">The user-facing model name.</param>
    /// <param name="EndpointId">The endpoint profile ID.</param>
    /// <param name="Endpoint">The endpoint URL.</param>
    /// <param name="ProviderId">The provider profile ID.</param>
    /// <param name="ProviderName">The provider name.</param>
    /// <param name="CredentialRef">The credential reference ID.</param>
    /// <param name="ExpectedGroup">The provider group required by the credential.</param>
    /// <param name="ContextWindow">The maximum context window.</param>
    /// <param name="AutoCompactLimit">The automatic compaction threshold.</param>
    /// <param name="OutputReserve">The reserved output tokens.</param>
    /// <param name="Efforts">The supported reasoning efforts.</param>
    /// <param name="DefaultEffort">The selected effort.</param>
    /// <param name="Compaction">The compaction policy.</param>
    /// <param name="Evidence">The observed evidence.</param>
    public sealed record ModelProfile(string Id, string Revision, string ModelId, string DisplayName, string EndpointId, Uri Endpoint, string ProviderId, string ProviderName, string CredentialRef, string ExpectedGroup, int ContextWindow, int AutoCompactLimit, int OutputReserve, ImmutableArray<string> Efforts, string DefaultEffort, CompactionPolicy Compaction, ImmutableArray<CapabilityEvidence> Evidence)
    {
        /// <summary>Whether native image input is observed.</summary>
        public bool NativeImages { get; init; }

        /// <summary>The exact summary prompt preset.</summary>
        public SummaryPromptPreset? SummaryPrompt { get; init; }
    }
}
