using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// The client's Windows package for the current user: what is registered, where its files are,
/// and its installation. Windows answers through the package cmdlets of Windows PowerShell; the
/// answer is a JSON list that the rest of the class reads as plain data.
/// </summary>
public sealed class WindowsAppx(Func<CancellationToken, Task<string>>? query = null,
    Func<string, Task<string>>? deploy = null, TimeSpan? timeout = null) : IInstalledClient, IClientInstaller
{
    private const string QueryScript = "$p=@(Get-AppxPackage -Name 'OpenAI.Codex' | ForEach-Object { [ordered]@{Location=$_.InstallLocation;Version=[string]$_.Version;Architecture=[string]$_.Architecture;Publisher=$_.Publisher;Status=[string]$_.Status;Staged=[bool]$_.IsPartiallyStaged} }); ConvertTo-Json -InputObject $p -Compress";
    // A failed deployment prints only its HRESULT, for example 0x80073D02; success prints nothing.
    private const string DeployScript = "try { Add-AppxPackage -Path $env:RENTEVIK_APPX_PACKAGE -ErrorAction Stop } catch { [Console]::Out.Write(('0x{0:X8}' -f $_.Exception.HResult)) }";
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };
    private readonly Func<CancellationToken, Task<string>> query = query ?? (cancellation => PowerShell(QueryScript, null, cancellation));
    private readonly Func<string, Task<string>> deploy = deploy ?? (package => PowerShell(DeployScript, package, CancellationToken.None));
    private readonly TimeSpan timeout = timeout ?? TimeSpan.FromSeconds(30);

    /// <summary>Raised once per inspection with its outcome code, found or failed.</summary>
    public event Action<DiagnosticEvent>? Inspected;

    public Task<InstalledClient> Inspect(CancellationToken cancellation) => Read(false, cancellation);

    /// <summary>
    /// Like Inspect, but a package whose files are complete counts as ready even when Windows
    /// reports it unhealthy, so that it can be opened for Windows to finish or repair it.
    /// </summary>
    public Task<InstalledClient> InspectForRecovery(CancellationToken cancellation) => Read(true, cancellation);

    /// <summary>
    /// Refuses, before anything is downloaded, a system the client's package cannot install on:
    /// the same 64-bit Windows 10 19041 rule that package verification applies.
    /// </summary>
    public Task Preflight(CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041) || !Environment.Is64BitOperatingSystem)
            throw new IOException("WINDOWS_PLATFORM_UNSUPPORTED");
        return Task.CompletedTask;
    }

    public async Task Deploy(VerifiedPackage package, IProgress<OperationProgress>? progress)
    {
        // Windows installs a package that declares services only from an elevated process; the
        // downloaded package stays in the cache for the elevated retry.
        if (CodexMsixVerifier.RequiresAdministrator(package.Path) && DesktopUserProcess.Elevated != true)
            throw new IOException("APPX_ADMIN_REQUIRED");
        var result = (await deploy(package.Path)).Trim();
        if (result.Length == 0) return;
        // 0x80073D02 is ERROR_PACKAGES_IN_USE: a file of the installed package is still open.
        throw new OperationFailure(new FailureDetails(result == "0x80073D02" ? "APPX_FILES_IN_USE" : "APPX_DEPLOYMENT_FAILED",
            "WindowsAppx", "Deploy", "AddAppxPackage", result, DeploymentHResults: result));
    }

    /// <summary>
    /// The core executables beside the client's entry points: resources\codex.exe under the
    /// package's app folder and under its root. Only existing files are returned, so more than one
    /// means an ambiguous install.
    /// </summary>
    public static IEnumerable<string> CoreCandidates(InstalledClient installed)
    {
        if (!installed.Ready) return [];
        string parent = Path.GetDirectoryName(installed.Executable) ?? "";
        string package = Path.GetFileName(parent).Equals("app", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(parent)! : parent;
        return new[] { Path.Combine(package, "app", "resources", "codex.exe"), Path.Combine(package, "resources", "codex.exe") }.Where(File.Exists).ToArray();
    }

    private async Task<InstalledClient> Read(bool recovery, CancellationToken cancellation)
    {
        string code = "";
        Package? package = null;
        InstalledClient? result = null;
        try
        {
            string json;
            using (var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                limit.CancelAfter(timeout);
                try { json = await query(limit.Token).WaitAsync(limit.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { throw new IOException("APPX_INSPECTION_TIMEOUT"); }
            }
            Package[] packages;
            try { packages = JsonSerializer.Deserialize<Package[]>(json, Options) ?? throw new JsonException(); }
            catch (JsonException) { throw new IOException("APPX_INSPECTION_INVALID"); }
            package = packages.FirstOrDefault();
            result = Read(packages, recovery);
            code = result.Found ? "INSTALLED_APP_FOUND" : "INSTALLED_APP_NOT_FOUND";
            return result;
        }
        catch (Exception error) { code = Failures.Describe(error, "WindowsAppx", "Inspect").Code; throw; }
        finally
        {
            // As with launch records, a failing recorder never changes the inspection's result.
            try
            {
                Inspected?.Invoke(new DiagnosticEvent(DateTimeOffset.UtcNow, recovery ? "InspectForRecovery" : "Inspect", code,
                    CoreVersion: result?.Version?.ToString(), PackageStatus: package?.Status,
                    PackageHealth: result is { Found: true } ? result.FullHealthReadback ? "CONFIRMED" : "UNCONFIRMED" : null));
            }
            catch { }
        }
    }

    private static InstalledClient Read(Package[] packages, bool recovery)
    {
        if (packages.Length == 0) return new(false, null, null);
        var package = packages[0];
        // Two registered versions, or one still partly staged, mean Windows is between the steps of
        // an install or update.
        if (packages.Length > 1 || package.Staged) throw new IOException("INSTALLED_APP_DEPLOYMENT_PENDING");
        if (package.Publisher != CodexMsixVerifier.OfficialPublisher || !string.Equals(package.Architecture, "x64", StringComparison.OrdinalIgnoreCase))
            throw new IOException("INSTALLED_APP_IDENTITY_MISMATCH");
        if (!Version.TryParse(package.Version, out var version) || package.Location is null || !Path.IsPathFullyQualified(package.Location))
            throw new IOException("APPX_INSPECTION_INVALID");
        // Only a package on the drive Windows itself is on is supported.
        string system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "";
        if (!package.Location.StartsWith(system, StringComparison.OrdinalIgnoreCase)) throw new IOException("INSTALLED_APP_LOCATION_UNSUPPORTED");
        string manifest = Path.Combine(package.Location, "AppxManifest.xml");
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1024 * 1024) throw new IOException("INSTALLED_APP_FILES_MISSING");
        string executable;
        // The manifest must name this package and version and an entry point whose executable and
        // core both exist; without such an entry the files are counted as missing.
        try { executable = OfficialClientActivation.ResolveTarget(File.ReadAllText(manifest), package.Location, new(true, version, Path.Combine(package.Location, "app", "Codex.exe"))).Executable; }
        catch (IOException error) when (error.Message == "APPX_ACTIVATION_MANIFEST_INVALID") { throw new IOException("INSTALLED_APP_FILES_MISSING"); }
        // An empty status means Windows did not report the package's health at all.
        bool healthy = package.Status == "Ok";
        if (!healthy && !string.IsNullOrEmpty(package.Status) && !recovery) throw new IOException("INSTALLED_APP_HEALTH_UNCONFIRMED");
        return new(true, version, executable, healthy);
    }

    private static async Task<string> PowerShell(string script, string? package, CancellationToken cancellation)
    {
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8
        };
        foreach (var argument in new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-Command", "[Console]::OutputEncoding=[Text.Encoding]::UTF8;" + script })
            start.ArgumentList.Add(argument);
        // The package path travels in the environment, so no quoting of it reaches the script.
        if (package is not null) start.Environment["RENTEVIK_APPX_PACKAGE"] = package;
        using var process = Process.Start(start) ?? throw new IOException("APPX_INSPECTION_INVALID");
        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(cancellation);
            await process.WaitForExitAsync(cancellation);
            return output;
        }
        catch (OperationCanceledException) { process.Kill(true); throw; }
    }

    private sealed record Package(string? Location, string? Version, string? Architecture, string? Publisher, string? Status, bool Staged);
}
