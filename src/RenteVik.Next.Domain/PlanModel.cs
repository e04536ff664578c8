/*
 * Immutable records describe a deployment plan and its validation result; the plan carries the run
 * identity, model profile, adapter route and credentials, and optional vision and runtime-policy
 * settings are set through init.
 */
using System.Collections.Immutable;
using System.Text.Json;
namespace RenteVik.Next.Domain;
/// <summary>
/// NeedsAdapterHost is true only for an Adapted route kind.
/// </summary>
public sealed record DeploymentPlan(string RunId, string GenerationId, string TargetHome, string CoreVersion, ModelProfile Profile, AdapterRoutePlan Route, string Effort, RunPurpose Purpose, CredentialBinding Credential, CredentialBinding ToolCredential, bool AggregateCredentialsAllowed = false, bool ImplicitCredentialFallbackAllowed = false) { public bool NeedsAdapterHost => Route.Kind == RouteKind.Adapted; public AuxiliaryVisionPlan? Vision { get; init; } public ModelRuntimePolicy? ModelPolicy { get; init; } }
public sealed record AuxiliaryVisionPlan(string ModelId, string Revision = "aux-vision-r1");
public sealed record ValidationIssue(string Code, string Message);
/// <summary>
/// Success needs a non-null plan and no issues, so a plan returned with even one issue counts as a
/// failure.
/// </summary>
public sealed record PlanResult(DeploymentPlan? Plan, ImmutableArray<ValidationIssue> Issues) { public bool Success => Plan is not null && Issues.IsEmpty; }
public sealed record ModelRuntimePolicy(string ModelId, string Revision, string Control, JsonElement[] Values, string Thinking);
