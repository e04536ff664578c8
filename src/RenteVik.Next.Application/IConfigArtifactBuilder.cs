/*
 * Renders configuration from a plan and credentials; PlanRuntime and PrepareRuntime have default
 * bodies, so builders without an adapter host return no binding and prepare nothing.
 */
namespace RenteVik.Next.Application;

public interface IConfigArtifactBuilder
{
    RenderedConfiguration Build(
        FileSnapshot original,
        RenteVik.Next.Domain.DeploymentPlan plan,
        CoreCatalog core,
        CredentialPointer credential,
        string catalogPath,
        CredentialPointer? toolCredential = null,
        AdapterRuntimeBinding? adapter = null);

    AdapterRuntimeBinding? PlanRuntime(
        RenteVik.Next.Domain.DeploymentPlan plan,
        CredentialPointer credential) => null;

    void PrepareRuntime(ConfigurationPreview preview) { }
}
