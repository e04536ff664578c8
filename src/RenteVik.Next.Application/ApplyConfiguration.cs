/*
 * Applies a staged configuration change to one home, but only while a lease on that home is held
 * and the process guard reports no client activity. Before staging, the stored configuration must
 * still match the original snapshot. The optional runtime preparation and the staging step then
 * run, and both checks are repeated before committing. Recover takes the same lease and activity
 * gate before handing off to the store.
 */
using System.Collections.Immutable;
using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

public sealed record ConfigurationChange(
    string Home,
    string Generation,
    FileSnapshot Original,
    ImmutableArray<byte> NextConfig,
    ImmutableArray<GenerationFile> Files);

public sealed record ApplyOutcome(bool Committed, string Code);

public sealed class ApplyConfiguration(
    IHomeLease lease, IProcessGuard guard, IDeploymentStore store)
{
    public ApplyOutcome Execute(ConfigurationChange change, Action? prepareRuntime = null)
    {
        // The lease is disposed when the method returns, so every early return and the commit all
        // happen under it.
        using var _ = lease.Acquire(change.Home);
        var activity = guard.Inspect(change.Home);
        if (activity is not ClientActivity.Absent)
        {
            // Any activity other than Absent or Running is reported as unknown ownership, so
            // uncertain states also block the change.
            return new(false, activity == ClientActivity.Running
                ? "CLIENT_RUNNING" : "PROCESS_OWNERSHIP_UNKNOWN");
        }
        if (!store.Matches(change.Home, change.Original))
            return new(false, "CONFIG_DRIFT_BEFORE_STAGE");
        prepareRuntime?.Invoke();
        store.Stage(change);
        // Preparation and staging take time, so the client could have started or the configuration
        // changed meanwhile. Both checks are therefore repeated.
        activity = guard.Inspect(change.Home);
        if (activity is not ClientActivity.Absent)
            return new(false, "CLIENT_RESTARTED_DURING_PREPARE");
        if (!store.Matches(change.Home, change.Original))
            return new(false, "CONFIG_DRIFT_AFTER_STAGE");
        store.Commit(change);
        return new(true, "CONFIG_COMMITTED_LAUNCH_PENDING");
    }

    public ApplyOutcome Recover(string home, string generation, bool restore)
    {
        using var _ = lease.Acquire(home);
        // Recovery refuses unless the guard positively reports Absent.
        if (guard.Inspect(home) is not ClientActivity.Absent)
            return new(false, "CLIENT_NOT_CONFIRMED_EXITED");
        return store.Recover(home, generation, restore);
    }
}
