/*
 * Guards an elevation round trip. The unelevated side builds a runas start request carrying an
 * expected account SID. The elevated instance checks its arguments and stops if its own account
 * SID differs. Malformed requests and account mismatches surface as IOException codes.
 */
namespace RenteVik.Next.Adapters.Windows;

using System.Diagnostics;
using System.IO;
using System.Security.Principal;

/// <summary>
/// Starts an elevated installer bound to the unelevated current Windows account
/// </summary>
public static class InstallerElevation
{
    public static void CheckAccount(string expected, string actual)
    {
        // The comparison is exact and ordinal, and a blank expected value always fails, so an
        // empty SID never counts as a match.
        if (string.IsNullOrWhiteSpace(expected) || !string.Equals(expected, actual, StringComparison.Ordinal))
            throw new IOException("ELEVATION_ACCOUNT_CHANGED");
    }

    public static void CheckArguments(string[] args)
    {
        if (!args.Contains("--expected-user-sid"))
            return;
        // Without the flag no check is made. With it, the arguments must be exactly the flag
        // followed by one value, and any extra or missing argument is rejected.
        if (args is not ["--expected-user-sid", var expected])
            throw new IOException("ELEVATION_ARGUMENTS_INVALID");

        using WindowsIdentity identity = WindowsIdentity.GetCurrent();
        CheckAccount(expected, identity.User?.Value ?? "");
    }

    public static ProcessStartInfo CreateRequest(string executable, string sid)
    {
        if (!Path.IsPathFullyQualified(executable) || string.IsNullOrEmpty(sid))
            throw new IOException("ELEVATION_REQUEST_INVALID");

        // The runas verb requires UseShellExecute, and it is what prompts for elevation.
        return new ProcessStartInfo(executable)
        {
            UseShellExecute = true,
            Verb = "runas",
            WorkingDirectory = Path.GetDirectoryName(executable),
            ArgumentList = { "--expected-user-sid", sid }
        };
    }
}
