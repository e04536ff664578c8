/*
 * Declares immutable records for credential bindings, an adapter route plan and a plan request; a
 * request nests one route plan and an array of bindings.
 */
using System.Collections.Immutable;

namespace RenteVik.Next.Domain;

public sealed record CredentialBinding(
    string Reference,
    string Revision,
    string Account,
    string Group,
    bool Enabled,
    bool GroupVerified,
    bool ModelLimitsEnabled,
    ImmutableArray<string> AllowedModels);

/// <summary>
/// Unless a caller overrides them, a plan allows one outbound call per inbound call and turns off
/// automatic failover and continuation.
/// </summary>
public sealed record AdapterRoutePlan(
    RouteKind Kind,
    WireProtocol Protocol,
    string EngineId,
    string EngineVersion,
    string ContractVersion,
    string PolicyRevision,
    string RetryOwner = "codex",
    int MaximumOutboundPerInbound = 1,
    bool AutoFailover = false,
    bool AutoContinue = false);

public sealed record PlanRequest(
    string RunId,
    string GenerationId,
    string TargetHome,
    string CoreVersion,
    string ExpectedAccount,
    string CredentialRevision,
    ModelProfile Profile,
    AdapterRoutePlan Route,
    string Effort,
    RunPurpose Purpose,
    ImmutableArray<CredentialBinding> Credentials,
    string? ToolCredentialRef = null,
    string? ToolCredentialRevision = null);
