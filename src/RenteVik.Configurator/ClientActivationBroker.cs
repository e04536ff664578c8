using System.Security.Principal;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;

/// <summary>
/// The headless "--activate-client &lt;user SID&gt; &lt;PAC port or 0&gt;" form: an elevated
/// configurator starts this copy as the desktop user, so the client is activated with that user's
/// token, and the client's process id comes back as the exit code.
/// </summary>
internal static class ClientActivationBroker
{
    public static async Task<int> Run(string userSid, int pacPort)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // Only the account the elevated copy named may activate; any other account is refused.
        InstallerElevation.CheckAccount(userSid, identity.User?.Value ?? "");
        // The recovery form is read because recovery launches hand in packages whose health
        // readback is incomplete.
        var installed = await new WindowsAppx().InspectForRecovery(CancellationToken.None);
        return OfficialClientActivation.Activate(installed, pacPort == 0 ? null : $"http://127.0.0.1:{pacPort}/proxy.pac");
    }
}
