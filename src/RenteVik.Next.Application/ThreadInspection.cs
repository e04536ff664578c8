/*
 * Immutable result of inspecting one thread: completeness, compaction counts, last model, snapshot
 * size and gaps.
 */
using System.Text.Json;

namespace RenteVik.Next.Application;

public sealed record ThreadInspection(
    string ThreadId,
    bool Complete,
    bool HasOpaqueCompaction,
    string? LastModel,
    int Compactions,
    int PlaintextSummaries,
    long SnapshotBytes,
    string[] Gaps);
