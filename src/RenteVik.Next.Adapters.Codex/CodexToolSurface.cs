/*
 * Lists two tool surfaces; the configuration builder passes Native into its catalog policy.
 */
namespace RenteVik.Next.Adapters.Codex;

public enum CodexToolSurface { Native, CodeMode }
