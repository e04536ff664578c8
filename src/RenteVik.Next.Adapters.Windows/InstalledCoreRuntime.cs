/*
 * Prepares a per-version runtime directory from the installed application's core executables and
 * returns the path of the prepared codex.exe. Prepare works on a background task. It validates the
 * installation, locates exactly one core executable and checks that every listed component sits
 * beside it, then hands preparation to RuntimeComponents. File-system and Win32 failures are
 * rewrapped as OperationFailure with structured details, while cancellation passes through
 * unchanged.
 */
using System.ComponentModel;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Prepares an isolated runtime directory from one installed application version
/// </summary>
public sealed class InstalledCoreRuntime
{
    /// <summary>
    /// Each of these must exist beside the installed core, and the same list is given to
    /// RuntimeComponents.
    /// </summary>
    public static readonly string[] Components =
    [
        "codex.exe",
        "codex-code-mode-host.exe",
        "codex-windows-sandbox-setup.exe",
        "codex-command-runner.exe"
    ];

    /// <summary>
    /// Root folder under which each version gets its own subfolder, e.g. version 1.2.3 maps to
    /// destination\1.2.3.
    /// </summary>
    string destination;

    public InstalledCoreRuntime(string destination)
    {
        this.destination = destination;
    }

    public Task<string> Prepare(InstalledClient installed, CancellationToken cancellation)
    {
        // Because the token is also given to Task.Run, a token that is already cancelled cancels
        // the task before the body runs.
        return Task.Run(() =>
        {
            cancellation.ThrowIfCancellationRequested();
            if (!installed.Found || installed.Version is null)
                throw new IOException("CODEX_APP_NOT_INSTALLED");

            // SingleOrDefault yields null for no candidate and throws for more than one, so an
            // ambiguous install is never guessed at.
            string? core = WindowsAppx.CoreCandidates(installed).SingleOrDefault();
            if (core is null || !File.Exists(core))
                throw new IOException("INSTALLED_CORE_MISSING");

            string? directory = Path.GetDirectoryName(core);
            string target = Path.Combine(destination, installed.Version.ToString());

            // All components are checked before preparation starts, so an incomplete install fails
            // early with a single code.
            foreach (string name in Components)
            {
                string source = Path.Combine(directory!, name);
                if (!File.Exists(source))
                    throw new IOException("INSTALLED_CORE_COMPONENT_MISSING");
            }

            try
            {
                RuntimeComponents preparation = new(directory!, target, Components, Components);
                string prepared = preparation.Ensure();
                // Cancellation is checked again after Ensure, so a cancelled call does not return
                // a path.
                cancellation.ThrowIfCancellationRequested();
                return Path.Combine(prepared, "codex.exe");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception error)
                when (error is IOException || error is UnauthorizedAccessException || error is Win32Exception)
            {
                FailureDetails details = Failures.Describe
                (
                    error,
                    "InstalledCoreRuntime",
                    "PrepareCoreRuntime",
                    "CORE_RUNTIME_PREPARATION_FAILED",
                    "installed_app_package"
                );

                // A Win32 failure adds its native code, e.g. error 5 becomes "Win32_5".
                if (error is Win32Exception failure)
                    details = details with { NativeCode = "Win32_" + failure.NativeErrorCode.ToString() };

                throw new OperationFailure(details, error);
            }
        }, cancellation);
    }
}
