/*
 * Declares two immutable record types for diagnostic data: a snapshot of versions, identifiers,
 * settings and events, and a comparison of a cache request with an earlier one in which every
 * field may be absent.
 */
namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// The last three parameters default to null, so callers may omit them. Record equality compares
/// Events by reference, so two snapshots holding equal but distinct event lists are not equal.
/// </summary>
public sealed record DiagnosticSnapshot(
    string ManagerVersion,
    string CoreVersion,
    string Generation,
    string Model,
    string EndpointId,
    string CredentialRef,
    string CredentialRevision,
    string Route,
    string Policy,
    IReadOnlyList<DiagnosticEvent> Events,
    string? BuildId = null,
    string? Compaction = null,
    string? SummaryPrompt = null);

/// <summary>
/// The property: target places each JSON name on the generated property, so System.Text.Json reads
/// and writes these camelCase names. Every field defaults to null, so a partial comparison can be
/// built.
/// </summary>
public sealed record CacheRequestComparison(
    [property: System.Text.Json.Serialization.JsonPropertyName("status")] string? Status = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("previousRequestId")] string? PreviousRequestId = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("elapsedMs")] int? ElapsedMs = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("inputPrefixItems")] int? InputPrefixItems = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("previousInputItems")] int? PreviousInputItems = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("inputInstructionsChanged")] bool? InputInstructionsChanged = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("inputToolsChanged")] bool? InputToolsChanged = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("messagePrefixItems")] int? MessagePrefixItems = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("previousMessageItems")] int? PreviousMessageItems = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("systemChanged")] bool? SystemChanged = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("systemPrefixBytesLowerBound")] int? SystemPrefixBytesLowerBound = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("toolsChanged")] bool? ToolsChanged = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("toolOrderOnly")] bool? ToolOrderOnly = null,
    [property: System.Text.Json.Serialization.JsonPropertyName("parametersChanged")] bool? ParametersChanged = null);
