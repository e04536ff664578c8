using System.Security.Principal;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// One launch of the installed client. prepare gives the localization to open it with, or null
/// for a direct launch; required runs first, for what must be up before the client starts.
/// </summary>
public sealed class WindowsClientLaunchSession(string executable, InstalledClient installed,
    Func<CancellationToken, Task<LocalizationState?>> prepare, Func<CancellationToken, Task>? required) : IClientLaunchSession, IDisposable
{
    private readonly ClientWindowObserver observer = new(OfficialClientActivation.RegisteredClient(installed).Executable!);
    private string? pacUrl;

    public async Task Prepare(CancellationToken cancellation)
    {
        if (required is not null) await required(cancellation);
        var state = await prepare(cancellation);
        // A localization that is not ready, or gives no valid PAC address, stops the launch with
        // its code before anything is activated.
        if (state is not null) await LocalizedClientLaunch.Run(_ => Task.FromResult(state), pac => Task.FromResult(pacUrl = pac), cancellation);
    }

    /// <summary>
    /// An elevated configurator does not activate the client with its own token: it runs its
    /// executable as the desktop user with "--activate-client &lt;user SID&gt; &lt;PAC port or
    /// 0&gt;", and that copy's exit code is the client's process id.
    /// </summary>
    public async Task<int> Activate(CancellationToken cancellation)
    {
        int pid;
        if (DesktopUserProcess.Elevated == true)
        {
            using var identity = WindowsIdentity.GetCurrent();
            pid = await DesktopUserProcess.Run(executable,
                ["--activate-client", identity.User!.Value, (pacUrl is null ? 0 : new Uri(pacUrl).Port).ToString()], cancellation);
            // Windows process ids are multiples of four, so the failure exit code 1 is never one.
            if (pid <= 1) throw new IOException("APPX_RECOVERY_LAUNCH_FAILED");
        }
        else pid = await Task.Run(() => OfficialClientActivation.Activate(installed, pacUrl), cancellation);
        observer.Track(pid);
        return pid;
    }

    public Task<ClientLaunchObservation> Observe(int processId, CancellationToken cancellation) =>
        Task.Run(() => observer.Read(processId), cancellation);

    public void Dispose() => observer.Dispose();
}
