/*
 * Tests the Windows package adapters against real files in temp folders: finding the core
 * executable in an installed package, reading the package registration, deploying a package, and
 * preparing and observing a launch. WindowsAppx takes delegates for the package query and for
 * deployment, so each test feeds it scripted JSON or results in place of system commands.
 * Manifests, package folders and archives are built here with matching identity and version, so
 * each test's one deviation is the thing under check. The last test checks which launcher paths
 * the process guard claims as its own.
 */
using System.IO.Compression;
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;
using static RenteVik.Tests.AdaptersWindowsTests;

namespace RenteVik.Tests;

public class ClientManagementTests
{
    /// <summary>
    /// Version written into every built manifest and expected back from inspection.
    /// </summary>
    private static readonly Version Installed = new(26, 1, 2, 0);

    /// <summary>
    /// Builds a manifest with the official publisher and an entry point under app. With services
    /// set, it adds the capability that makes deployment demand elevation.
    /// </summary>
    private static string Manifest(string version = "26.1.2.0", bool services = false) =>
        "<Package xmlns=\"http://schemas.microsoft.com/appx/manifest/foundation/windows10\">" +
        $"<Identity Name=\"OpenAI.Codex\" Publisher=\"{CodexMsixVerifier.OfficialPublisher}\" Version=\"{version}\" ProcessorArchitecture=\"x64\"/>" +
        // The entry point is written with a forward slash, which ResolveTarget accepts beside a
        // backslash and which is a separator on every system the tests run on.
        "<Applications><Application Id=\"App\" Executable=\"app/Codex.exe\"/></Applications>" +
        (services ? "<Capabilities><Capability Name=\"packagedServices\"/></Capabilities>" : "") + "</Package>";

    /// <summary>An installed package folder: manifest, app\Codex.exe and its core.</summary>
    private static string Package()
    {
        var folder = Folder();
        // Creates app and app/resources so that the entry point and the core beside it both exist.
        Directory.CreateDirectory(Path.Combine(folder, "app", "resources"));
        File.WriteAllText(Path.Combine(folder, "AppxManifest.xml"), Manifest());
        File.WriteAllText(Path.Combine(folder, "app", "Codex.exe"), "client");
        File.WriteAllText(Path.Combine(folder, "app", "resources", "codex.exe"), "core");
        return folder;
    }

    /// <summary>What the Windows package query prints for the registered packages.</summary>
    private static string Query(string folder, string version = "26.1.2.0", string status = "Ok", string publisher = CodexMsixVerifier.OfficialPublisher, bool staged = false, int count = 1) =>
        JsonSerializer.Serialize(Enumerable.Repeat(new { Location = folder, Version = version, Architecture = "X64", Publisher = publisher, Status = status, Staged = staged }, count));

    /// <summary>
    /// Writes a minimal package archive with a manifest, a block map and an empty signature, inside
    /// its own fresh folder.
    /// </summary>
    private static string Msix(bool services = false)
    {
        var path = Path.Combine(Folder(), "Codex.msix");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in new[] { ("AppxManifest.xml", Manifest(services: services)), ("AppxBlockMap.xml", "<BlockMap/>"), ("AppxSignature.p7x", "") })
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }

    [Fact]
    public async Task CoreCandidates_AreTheCoresBesideTheEntryPoints()
    {
        var folder = Package();
        var installed = new InstalledClient(true, Installed, Path.Combine(folder, "app", "Codex.exe"));
        // Only the core in resources under the entry point's folder is a candidate.
        Assert.Equal([Path.Combine(folder, "app", "resources", "codex.exe")], WindowsAppx.CoreCandidates(installed));
        // Fills resources with every required component, each file holding its own name, so the
        // prepared copy can be identified by its content.
        foreach (var name in InstalledCoreRuntime.Components) File.WriteAllText(Path.Combine(folder, "app", "resources", name), name);
        var core = await new InstalledCoreRuntime(Path.Combine(Folder(), "core-runtime")).Prepare(installed, default);
        // The returned path is the prepared core, which reads back as the "codex.exe" text written
        // above.
        Assert.Equal("codex.exe", File.ReadAllText(core));
        // A second core at the package root makes the install ambiguous, and nothing is prepared.
        Directory.CreateDirectory(Path.Combine(folder, "resources"));
        File.WriteAllText(Path.Combine(folder, "resources", "codex.exe"), "core");
        // The core under the package root now counts as well, making two candidates.
        Assert.Equal(2, WindowsAppx.CoreCandidates(installed).Count());
        await Assert.ThrowsAsync<InvalidOperationException>(() => new InstalledCoreRuntime(Folder()).Prepare(installed, default));
        // No entry point means no candidates.
        Assert.Empty(WindowsAppx.CoreCandidates(installed with { Executable = null }));
    }

    [Fact]
    public async Task Inspect_ReadsTheRegisteredPackageFolder()
    {
        var folder = Package();
        var events = new List<DiagnosticEvent>();
        // The query delegate reports one registered package at the built folder.
        var appx = new WindowsAppx(_ => Task.FromResult(Query(folder)));
        appx.Inspected += events.Add;
        Assert.Equal(new InstalledClient(true, Installed, Path.Combine(folder, "app", "Codex.exe")), await appx.Inspect(default));
        // Inspection raises a diagnostic event carrying the package status, a confirmed health and
        // the version.
        Assert.Equal(("INSTALLED_APP_FOUND", "Ok", "CONFIRMED", "26.1.2.0"), (events[0].Code, events[0].PackageStatus, events[0].PackageHealth, events[0].CoreVersion));
        // A package Windows reports unhealthy is not configured, but it can be opened for recovery.
        var unhealthy = new WindowsAppx(_ => Task.FromResult(Query(folder, status: "Modified")));
        unhealthy.Inspected += events.Add;
        Assert.Equal("INSTALLED_APP_HEALTH_UNCONFIRMED", (await Assert.ThrowsAsync<IOException>(() => unhealthy.Inspect(default))).Message);
        Assert.Equal("INSTALLED_APP_HEALTH_UNCONFIRMED", events[^1].Code);
        // InspectForRecovery accepts the same package but reports that full health was not read
        // back.
        var recovery = await unhealthy.InspectForRecovery(default);
        Assert.True(recovery.Ready);
        Assert.False(recovery.FullHealthReadback);
        // An empty list means not installed, rather than an error.
        Assert.False((await new WindowsAppx(_ => Task.FromResult("[]")).Inspect(default)).Found);
    }

    [Fact]
    public async Task Inspect_RefusesForeignPendingIncompleteAndUnreadablePackages()
    {
        var folder = Package();
        // Runs inspection on the given query output and returns the message of the IOException it
        // must throw.
        async Task<string> Refused(string json) =>
            (await Assert.ThrowsAsync<IOException>(() => new WindowsAppx(_ => Task.FromResult(json)).Inspect(default))).Message;
        Assert.Equal("INSTALLED_APP_IDENTITY_MISMATCH", await Refused(Query(folder, publisher: "CN=Someone Else")));
        Assert.Equal("INSTALLED_APP_IDENTITY_MISMATCH", await Refused(Query(folder, version: "26.1.3.0")));
        // Two registrations, or one still staged, count as a deployment in progress.
        Assert.Equal("INSTALLED_APP_DEPLOYMENT_PENDING", await Refused(Query(folder, count: 2)));
        Assert.Equal("INSTALLED_APP_DEPLOYMENT_PENDING", await Refused(Query(folder, staged: true)));
        // Output that is not JSON is reported as invalid inspection.
        Assert.Equal("APPX_INSPECTION_INVALID", await Refused("Get-AppxPackage : failed"));
        // Removing the core makes the package incomplete.
        File.Delete(Path.Combine(folder, "app", "resources", "codex.exe"));
        Assert.Equal("INSTALLED_APP_FILES_MISSING", await Refused(Query(folder)));
        // The query never completes; with a 50 ms limit, inspection gives up with a timeout code.
        var silent = new WindowsAppx(_ => new TaskCompletionSource<string>().Task, null, TimeSpan.FromMilliseconds(50));
        Assert.Equal("APPX_INSPECTION_TIMEOUT", (await Assert.ThrowsAsync<IOException>(() => silent.Inspect(default))).Message);
    }

    /// <summary>The client is not running; the real guard would also see cores other tests start.</summary>
    private sealed class Exited : IProcessGuard { public ClientActivity Inspect(string home) => ClientActivity.Absent; }

    [Fact]
    public async Task InstallClient_DeploysTheCachedPackageAndReadsItBack()
    {
        var folder = Package();
        var package = Msix();
        var deployed = new List<string>();
        // The query reports nothing until the deploy delegate has run and then reports the built
        // package, so read-back can only succeed after deployment.
        var appx = new WindowsAppx(_ => Task.FromResult(deployed.Count == 0 ? "[]" : Query(folder)), path => { deployed.Add(path); return Task.FromResult(""); });
        using var http = new HttpClient();
        // The cache is pointed at the folder that already holds the built archive.
        var cache = new PackageCache(Path.GetDirectoryName(package)!, http, [], CodexMsixVerifier.ReadIdentity);
        var outcome = await new InstallClient(appx, cache, appx, new Exited()).Execute(Folder(), false, null, default);
        Assert.Equal(new InstallOutcome("INSTALLED_VERIFIED", Installed, true), outcome);
        // Exactly the cached archive path was handed to deployment.
        Assert.Equal([package], deployed);
    }

    [Fact]
    public async Task Deploy_ReportsWindowsFailuresAndAsksForElevation()
    {
        // The deploy delegate returns an error value as text. It comes back as an OperationFailure
        // carrying the mapped code, with the raw value kept in DeploymentHResults.
        var inUse = new WindowsAppx(null, _ => Task.FromResult("0x80073D02"));
        var failure = await Assert.ThrowsAsync<OperationFailure>(() => inUse.Deploy(new(Msix(), Installed, true), null));
        Assert.Equal(("APPX_FILES_IN_USE", "0x80073D02"), (failure.Details.Code, failure.Details.DeploymentHResults));
        // A package with services needs an elevated process, and Windows is not asked at all.
        var calls = 0;
        // calls counts deploy attempts, so the assertion below shows the elevation check comes
        // first.
        var services = new WindowsAppx(null, _ => { calls++; return Task.FromResult(""); });
        Assert.Equal("APPX_ADMIN_REQUIRED", (await Assert.ThrowsAsync<IOException>(() => services.Deploy(new(Msix(services: true), Installed, true), null))).Message);
        Assert.Equal(0, calls);
    }

    [Fact]
    public async Task LaunchSession_PreparesBeforeActivatingAndObservesTheClient()
    {
        var installed = new InstalledClient(true, Installed, Path.Combine(Package(), "app", "Codex.exe"));
        var calls = new List<string>();
        var events = new List<string>();
        // The localization step reports not ready, and calls records that the required step runs
        // before localization.
        using var refused = new WindowsClientLaunchSession("/configurator", installed,
            _ => { calls.Add("localization"); return Task.FromResult<LocalizationState?>(new("LOCALIZATION_CONNECTION_NOT_READY", false, false)); },
            _ => { calls.Add("required"); return Task.CompletedTask; });
        // The failure surfaces as an IOException with the localization code, after a
        // failed-preparation event.
        var error = await Assert.ThrowsAsync<IOException>(() => new LaunchConfiguredClient().Execute(refused, e => events.Add(e.Code), default));
        Assert.Equal("LOCALIZATION_CONNECTION_NOT_READY", error.Message);
        Assert.Equal(["required", "localization"], calls);
        Assert.Equal(["LAUNCH_PREPARING", "LAUNCH_PREPARING_FAILED"], events);
        // Localization reports ready but with a proxy script the session cannot use, and Prepare
        // refuses it.
        using var foreign = new WindowsClientLaunchSession("/configurator", installed,
            _ => Task.FromResult<LocalizationState?>(new("LOCALIZATION_READY", true, false, "http://192.0.2.1:7890/proxy.pac")), null);
        Assert.Equal("LOCALIZATION_PAC_UNAVAILABLE", (await Assert.ThrowsAsync<IOException>(() => foreign.Prepare(default))).Message);
        // A client with no process yet is observable and not ready; the activated id is echoed.
        Assert.Equal(new ClientLaunchObservation(false, false, true, 4242), await refused.Observe(4242, default));
    }

    [Fact]
    public void ProcessGuard_OwnsOnlyLaunchersOfItsCompletedRuntimes()
    {
        var parent = Folder();
        var root = Path.Combine(parent, "runtime");
        // Creates an empty file at the given path under the runtime root, creating its folders
        // first.
        string File(params string[] parts)
        {
            var path = Path.Combine([root, .. parts]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            System.IO.File.WriteAllText(path, "");
            return path;
        }
        // Marks runtime-1 as completed; runtime-2 gets no marker.
        File("runtime-1", "complete.json");
        var guard = new CodexProcessGuard(root);
        // A launcher is owned at the completed runtime's root and in its components folder.
        Assert.True(guard.IsOwnedLocalization(File("runtime-1", "RenteVik-Codex-Launcher.exe")));
        Assert.True(guard.IsOwnedLocalization(File("runtime-1", "components", "RenteVik-Codex-Launcher.exe")));
        Assert.False(guard.IsOwnedLocalization(File("runtime-2", "RenteVik-Codex-Launcher.exe")));
        // A launcher in any other subfolder, such as tools, is not owned.
        Assert.False(guard.IsOwnedLocalization(File("runtime-1", "tools", "RenteVik-Codex-Launcher.exe")));
        Assert.False(guard.IsOwnedLocalization(File("runtime-1", "Other.exe")));
        // A path whose file does not exist is not owned.
        Assert.False(guard.IsOwnedLocalization(Path.Combine(root, "runtime-1", "components", "missing", "RenteVik-Codex-Launcher.exe")));
        // A symbolic link to a completed runtime does not carry ownership through it.
        Directory.CreateSymbolicLink(Path.Combine(root, "runtime-3"), Path.Combine(root, "runtime-1"));
        Assert.False(guard.IsOwnedLocalization(Path.Combine(root, "runtime-3", "RenteVik-Codex-Launcher.exe")));
        // A guard rooted elsewhere, or one with no root, owns nothing here.
        Assert.False(new CodexProcessGuard(root + "-old").IsOwnedLocalization(Path.Combine(root, "runtime-1", "RenteVik-Codex-Launcher.exe")));
        Assert.False(new CodexProcessGuard().IsOwnedLocalization(Path.Combine(root, "runtime-1", "RenteVik-Codex-Launcher.exe")));
    }
}
