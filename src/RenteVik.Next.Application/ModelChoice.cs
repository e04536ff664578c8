/*
 * Immutable records that describe a model choice, credential pointers and rendered configuration
 * output; ModelChoice pairs a model's identity and context limits with init-only settings that
 * carry defaults unless overridden.
 */
using System.Collections.Immutable;
using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

public sealed record ModelChoice(string Id, string Name, string CredentialRef, string Group, int ContextWindow, int CompactAt, string WindowEvidence, bool Gpt = false)
{
    public ImmutableArray<string> Efforts { get; init; } = ["low"];
    /// <summary>
    /// The default matches the only entry in the default Efforts list.
    /// </summary>
    public string DefaultEffort { get; init; } = "low";
    public int OutputReserve { get; init; } = 19000;
    public bool ImagesTested { get; init; }
    public bool ImagesDeclared { get; init; }
    /// <summary>
    /// True when image support was either tested or declared; one of the two is enough.
    /// </summary>
    public bool SupportsImages => ImagesTested || ImagesDeclared;
    /// <summary>
    /// Unless set, each choice gets its own new plan for direct Responses routing.
    /// </summary>
    public AdapterRoutePlan Route { get; init; } = new(RouteKind.DirectResponses, WireProtocol.Responses, "none", "none", "1", "r1", "codex", 1, false, false);
}
public sealed record CredentialPointer(string Vault, string Reference, string Revision, string Account, string Group, bool GroupVerified);
public sealed record CoreCatalog(string Executable, string Version, string Json);
public sealed record RenderedConfiguration(string Config, string Catalog);
public sealed record ConfigurationPreview(DeploymentPlan Plan, ConfigurationChange Change, string Summary, CoreCatalog Core);
