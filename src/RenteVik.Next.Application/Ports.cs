/*
 * Declares the enums and interfaces through which the application layer reaches files, processes,
 * packages and the client; the Windows adapters implement some of them, such as WindowsAppx for
 * inspection and install and WindowsClientLaunchSession for launching.
 */
using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

/// <summary>
/// Absent is the only state that allows files under the client home to change; Unknown is refused
/// like Running.
/// </summary>
public enum ClientActivity { Absent, Running, Unknown }
public enum ClientLaunchState { WindowReady, Unknown, Exited, ObservationUnavailable, Canceled, Confirming, Failed }
public enum DeploymentStage { Staged, Ready, Activated, RolledBack }

public interface IHomeLease { IDisposable Acquire(string home); }
public interface IProcessGuard { ClientActivity Inspect(string home); }
public interface IDeploymentStore
{
    bool Matches(string home, FileSnapshot expected);
    void Stage(ConfigurationChange change);
    void Commit(ConfigurationChange change);
    ApplyOutcome Recover(string home, string generation, bool restore);
}
public interface IDeploymentHistory { string? FindRecoverable(string home); }
public interface IDeploymentCheckpoint { void Reached(string point); }
public interface IProfileLibrary { IReadOnlyList<ModelChoice> Models { get; } }
public interface ICredentialReferences { CredentialPointer? Resolve(string reference); }
public interface ICoreCatalogReader { Task<CoreCatalog> Read(CancellationToken cancellation); }
public interface IWorkspaceFiles
{
    FileSnapshot Capture(string home);
    string CatalogPath(string home, string generation);
}
public interface IConfigurationWorkflow { }
public interface IInstalledClient { Task<InstalledClient> Inspect(CancellationToken cancellation); }
public interface IVerifiedPackageCache
{
    Task<VerifiedPackage> Obtain(bool explicitUpdate, IProgress<OperationProgress>? progress, CancellationToken cancellation);
}
/// <summary>
/// The Windows implementation takes no cancellation and refuses a package that needs administrator
/// rights unless the process is elevated.
/// </summary>
public interface IClientInstaller { Task Deploy(VerifiedPackage package, IProgress<OperationProgress>? progress); }
public interface IClientLaunchSession
{
    /// <summary>
    /// In WindowsClientLaunchSession, Prepare must run first, since it records the PAC address that
    /// Activate passes on.
    /// </summary>
    Task Prepare(CancellationToken cancellation);
    Task<int> Activate(CancellationToken cancellation);
    /// <summary>
    /// The process id given here is the one Activate returned and began tracking.
    /// </summary>
    Task<ClientLaunchObservation> Observe(int processId, CancellationToken cancellation);
}
