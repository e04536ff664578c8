/*
 * Reports image skill setup: ready unless a conflict was preserved, with an optional backup path.
 */
namespace RenteVik.Next.Adapters.Windows;

public sealed record ImageSkillSetupResult(
    RenteVik.Next.Application.FailureDetails? PreservedConflict = null,
    string? BackupDirectory = null)
{
    public bool SkillReady => PreservedConflict is null;
}
