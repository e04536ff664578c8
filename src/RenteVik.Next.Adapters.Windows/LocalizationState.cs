/*
 * Record carrying a code, ready and retrying flags, and optional PacUrl.
 */
namespace RenteVik.Next.Adapters.Windows;
public sealed record LocalizationState(string Code, bool Ready, bool Retrying, string? PacUrl = null);
