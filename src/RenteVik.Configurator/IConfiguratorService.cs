namespace RenteVik.Configurator;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

/// <summary>
/// Progress report for a long step; Bytes, Total and BytesPerSecond stay null when the step has no
/// byte-level transfer to show.
/// </summary>
public sealed record ProductProgress(
    int Step,
    string Text,
    double? Fraction = null,
    bool CanCancel = true,
    long? Bytes = null,
    long? Total = null,
    double? BytesPerSecond = null);
public sealed record ProductApplyResult(
    string Model,
    long Milliseconds,
    string? Notice = null);
public sealed record ProductLaunchResult(
    string? Notice = null,
    bool Pending = false,
    ClientLaunchState State = default,
    string? Code = null);
/// <summary>
/// Checked separates a completed check from one that never ran, so null versions alone do not mean
/// the check succeeded.
/// </summary>
public sealed record ClientCheck(
    bool Installed,
    string? CurrentVersion,
    string? AvailableVersion,
    bool Checked)
{
    /// <summary>
    /// False whenever either version fails to parse or the client is not installed, so an
    /// unreadable version never offers an update; for example 1.2.0 installed and 1.10.0 available
    /// gives true because Version compares numerically.
    /// </summary>
    public bool UpdateAvailable => Installed &&
        Version.TryParse(CurrentVersion, out var current) &&
        Version.TryParse(AvailableVersion, out var available) &&
        available > current;
}

/// <summary>
/// Defaulted members let implementations without client management compile, with the recovery
/// launches failing through a faulted task rather than by throwing synchronously.
/// </summary>
public interface IConfiguratorService
{
    ProductModels Models { get; }
    bool Demonstration { get; }
    Task<ProductStatus> Inspect();
    /// <summary>
    /// Takes both keys in one call, so each save supplies the pair together.
    /// </summary>
    Task SaveKeys(string gpt, string auto, CancellationToken cancellation = default);
    Task<IReadOnlyList<ProductModel>> Discover(bool refresh);
    Task<ProductApplyResult> Apply(
        string model,
        AdvancedOptions options,
        IProgress<ProductProgress> progress,
        CancellationToken token);
    Task<ProductLaunchResult> Launch(
        IProgress<ProductProgress> progress,
        CancellationToken token);
    void RecordFailure(Exception error);
    Task<string> Export(Exception? error = null);
    AdvancedOptions ReadOptions();

    /// <summary>Repairs optional background work without blocking startup.</summary>
    Task MaintainOptional(CancellationToken token) => Task.CompletedTask;

    /// <summary>Asks the passive updater what version it would install, leaving the old client untouched.</summary>
    Task<ClientCheck> CheckClient(CancellationToken token) => Task.FromResult(new ClientCheck(true, null, null, true));

    /// <summary>Installs the client downloaded by a prior passive check, before app binding repair or runtime preparation.</summary>
    Task PrepareClient(bool update, IProgress<ProductProgress> progress, CancellationToken token) => Task.CompletedTask;

    /// <summary>Uses the same busy signal as the client updater, without taking its client file lock.</summary>
    Task<bool> IsClientOpen() => Task.FromResult(false);

    /// <summary>A retained launch obstacle that never repairs or opens the localized generation.</summary>
    Task<ProductLaunchResult> LaunchWithoutLocalization(IProgress<ProductProgress> progress, CancellationToken token) =>
        Task.FromException<ProductLaunchResult>(new IOException("APPX_RECOVERY_LAUNCH_UNAVAILABLE"));

    /// <summary>A consented repair when the visible confirmation cannot be proven safe enough to read.</summary>
    Task<ProductLaunchResult> LaunchForRecovery(CancellationToken token) =>
        Task.FromException<ProductLaunchResult>(new IOException("APPX_RECOVERY_LAUNCH_UNAVAILABLE"));

    /// <summary>A consented recovery that must verify the configured, clean ordinary default before opening it.</summary>
    Task<ProductLaunchResult> LaunchRecoveryWithoutLocalization(CancellationToken token) =>
        Task.FromException<ProductLaunchResult>(new IOException("APPX_RECOVERY_LAUNCH_UNAVAILABLE"));
}
