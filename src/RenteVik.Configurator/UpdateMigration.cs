using RenteVik.Next.Application;
namespace RenteVik.Configurator;
/// <summary>Re-applies the current configuration after an update when the installation requires it.</summary>
public static class UpdateMigration
{
    public static async Task ApplyCurrent(IConfiguratorService service,IProgress<ProductProgress> progress,CancellationToken token)
    {
        // Order matters: a missing configuration or applied model returns quietly, and the
        // running-client check only applies once an apply is actually needed.
        var status=await service.Inspect();
        if(!status.Configured||status.AppliedModel is null) return; // no prior configuration at all
        if(!status.RequiresApply) return;
        if(status.Running) throw new InvalidOperationException("CLIENT_RUNNING");
        await service.Apply(status.AppliedModel,service.ReadOptions(),progress,token);
    }
}
