using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Placeholder until the image skill issue writes the setup: only the shape that
/// RenteVik.Next.Commands calls, so the command program builds; Ensure refuses, and the
/// install-image-skill-stdin command reports IMAGE_SKILL_SETUP_FAILED.
/// </summary>
public sealed class ImageSkillSupport(string skillDirectory, string userProfile, string credentialPath)
{
    public Task Ensure(string apiKey, IProgress<OperationProgress> progress) => throw new NotSupportedException("IMAGE_SKILL_SETUP_UNAVAILABLE");
}
