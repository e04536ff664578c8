/*
 * Enumerations for run purpose, routing, wire protocol, compaction, evidence and capability state,
 * used by plan validation.
 */
namespace RenteVik.Next.Domain;

public enum RunPurpose { OfflineFixture, LiveProbe, AcceptedRuntime }
public enum RouteKind { DirectResponses, Adapted }
public enum WireProtocol { Responses, ChatCompletions, Gemini }
public enum CompactionPolicy { ClientSummary, Remote }
/// <summary>
/// Validation accepts only Live evidence for accepted runtime plans.
/// </summary>
public enum EvidenceLevel { Source, Offline, Live }
public enum CapabilityState { Unknown, Supported, Unsupported }
public enum SummaryPromptPreset { Native, EnhancedV1, LongTaskV2 }
