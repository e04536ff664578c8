/*
 * Pairs the generated config text with its catalog JSON text.
 */
namespace RenteVik.Next.Adapters.Codex;

public sealed record ConfigArtifacts(string Config, string Catalog);
