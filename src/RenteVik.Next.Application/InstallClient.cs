/*
 * Decides whether to install or update a client and, if so, deploys a package and reads the
 * installation back. Execute runs a fixed sequence: inspect what is installed, refuse while the
 * client is active under the given home, run the optional preflight, and obtain a package from the
 * cache. It then repeats the installed-version and activity checks, because state can change while
 * the package is obtained. After the installer deploys, the inspector is polled until the
 * installed version reaches the package version. Outcomes returned before the cache is asked for a
 * package carry false as their third value, and later ones carry true.
 */
namespace RenteVik.Next.Application;

public sealed class InstallClient(IInstalledClient inspector,
    IVerifiedPackageCache cache, IClientInstaller installer, IProcessGuard guard,
    Func<CancellationToken, Task>? preflight = null)
{
    private readonly IInstalledClient _inspector = inspector;
    private readonly IVerifiedPackageCache _cache = cache;
    private readonly IClientInstaller _installer = installer;
    private readonly IProcessGuard _guard = guard;
    private readonly Func<CancellationToken, Task>? _preflight = preflight;

    public async Task<InstallOutcome> Execute(string home, bool explicitUpdate,
        IProgress<OperationProgress>? progress, CancellationToken cancellation)
    {
        progress?.Report(new OperationProgress("DetectInstalled"));
        var installed = await _inspector.Inspect(cancellation);
        // A present but unready client stops the operation before any other check, even when an
        // explicit update was requested.
        if (installed.Found && !installed.Ready) return new InstallOutcome(
            "INSTALLED_APP_UNHEALTHY", installed.Version, false);
        // With no client found, installation proceeds whether or not an update was requested;
        // explicitUpdate only matters when a client is already present.
        if (installed.Found && !explicitUpdate)
        {
            progress?.Report(new OperationProgress("InstalledDetected",
                InstalledVersion: installed.Version?.ToString()));
            return new InstallOutcome("ALREADY_INSTALLED", installed.Version, false);
        }
        // Any activity other than Absent blocks the install, so the client must exit first.
        if (_guard.Inspect(home) != ClientActivity.Absent)
            return new InstallOutcome("EXIT_REQUIRED_BEFORE_INSTALL",
                installed.Version, false);
        progress?.Report(new OperationProgress("InstallPreflight"));
        if (_preflight is not null) await _preflight(cancellation);
        var package = await _cache.Obtain(explicitUpdate, progress, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // A package no newer than the installed one ends the operation; for example, installed 2.1
        // and package 2.1 give NO_NEWER_PACKAGE.
        if (installed.Version is not null && package.Version <= installed.Version)
            return new InstallOutcome("NO_NEWER_PACKAGE",
                installed.Version, true);
        // Installed state and client activity are read again just before deploying, so an install
        // finished or a client started while the package was obtained stops the deployment.
        var latestInstalled = await _inspector.Inspect(cancellation);
        if (latestInstalled.Found && !latestInstalled.Ready)
            return new InstallOutcome("INSTALLED_APP_UNHEALTHY",
                latestInstalled.Version, true);
        if (latestInstalled.Version is not null &&
            latestInstalled.Version >= package.Version)
            return new InstallOutcome("NO_NEWER_PACKAGE",
                latestInstalled.Version, true);
        if (_guard.Inspect(home) != ClientActivity.Absent)
            return new InstallOutcome("EXIT_REQUIRED_BEFORE_INSTALL",
                latestInstalled.Version, true);
        progress?.Report(new OperationProgress("WindowsDeployment", null, null, false));
        await _installer.Deploy(package, progress);
        progress?.Report(new OperationProgress("VerifyInstalled", null, null, false));
        var verified = new InstalledClient(false, null, null, true);
        // Readback makes up to three attempts, waiting 800 ms before the second and third; neither
        // the waits nor the inspections use the caller's token, so cancellation after deployment
        // does not abandon verification.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0) await Task.Delay(800, CancellationToken.None);
            try { verified = await _inspector.Inspect(CancellationToken.None); }
            catch (IOException ex) when (ex.Message ==
                "INSTALLED_APP_DEPLOYMENT_PENDING" ||
                ex.Message == "INSTALLED_APP_FILES_MISSING")
            { if (attempt == 2) throw; continue; }
            progress?.Report(new OperationProgress("InstallationReadback",
                null, null, false, InstalledVersion: verified.Version?.ToString()));
            // Success needs readiness, a full health readback and a version at least the
            // package's; otherwise the loop retries and finally reports a mismatch with the last
            // version read.
            if (verified.Ready && verified.FullHealthReadback &&
                verified.Version >= package.Version)
                return new InstallOutcome("INSTALLED_VERIFIED",
                    verified.Version, true);
        }
        return new InstallOutcome("INSTALL_READBACK_MISMATCH",
            verified.Version, true);
    }
}
