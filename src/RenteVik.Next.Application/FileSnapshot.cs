/*
 * Pairs file bytes with an existence flag, and names each generation artifact.
 */
using System.Collections.Immutable;

namespace RenteVik.Next.Application;

public sealed record FileSnapshot(bool Exists, ImmutableArray<byte> Content);
public sealed record GenerationFile(string Name, ImmutableArray<byte> Content);
