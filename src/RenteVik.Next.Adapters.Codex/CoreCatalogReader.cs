/*
 * Locates a runnable Codex executable among candidate paths and reads its bundled model catalog.
 * Read combines the configured candidates with any installed ones, drops case-insensitive
 * duplicates and skips missing files. For each remaining file it calls Run twice, once for
 * "--version" and once for "debug models --bundled". The first candidate whose output passes
 * CatalogWriter.Template is returned. If every candidate fails, the last recorded failure is
 * thrown, tagged with that candidate's position and any observed version. Run either delegates to
 * an injected executor or launches the process in a dedicated home, with a 20-second limit and an
 * output cap.
 */
namespace RenteVik.Next.Adapters.Codex;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using RenteVik.Next.Application;

public sealed class CoreCatalogReader : ICoreCatalogReader
{
    /// <summary>
    /// Evaluated afresh on each Read, ahead of any installed candidates.
    /// </summary>
    readonly Func<IReadOnlyList<string>> candidates;
    readonly string inspectionHome;
    readonly Func<CancellationToken, Task<IReadOnlyList<string>>>? installedCandidates;
    /// <summary>
    /// When set, this replaces process launching entirely. The home directory, timeout, exit-code
    /// check and size limit then do not apply.
    /// </summary>
    readonly Func<string, string[], CancellationToken, Task<string>>? execute;
    /// <summary>
    /// Combined with the candidate's position to form a source id, for example "core_candidate_3".
    /// </summary>
    readonly string sourcePrefix;

    public CoreCatalogReader(Func<IReadOnlyList<string>> candidates, string inspectionHome, Func<CancellationToken, Task<IReadOnlyList<string>>>? installedCandidates = null, Func<string, string[], CancellationToken, Task<string>>? execute = null, string sourcePrefix = "core_candidate")
    {
        this.candidates = candidates;
        this.inspectionHome = inspectionHome;
        this.installedCandidates = installedCandidates;
        this.execute = execute;
        this.sourcePrefix = sourcePrefix;
    }

    async Task<string> Run(string executable, string[] arguments, CancellationToken cancellation)
    {
        if (execute is not null) return await execute(executable, arguments, cancellation);
        Directory.CreateDirectory(inspectionHome);
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = inspectionHome };
        // The child runs against the inspection home, and without the API key variables inherited
        // from this process.
        start.Environment["CODEX_HOME"] = inspectionHome;
        start.Environment.Remove("OPENAI_API_KEY");
        start.Environment.Remove("CODEX_API_KEY");
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process? started;
        try { started = Process.Start(start); }
        catch (Win32Exception error)
        {
            // Known Win32 start errors map to specific failure codes; any other code becomes
            // CORE_START_FAILED.
            string code = error.NativeErrorCode switch
            {
                2 or 3 => "CORE_EXECUTABLE_MISSING",
                5 => "CORE_EXECUTION_DENIED",
                193 or 216 => "CORE_EXECUTABLE_FORMAT_INVALID",
                126 or 14001 => "CORE_DEPENDENCY_MISSING",
                740 => "CORE_REQUIRES_ELEVATION",
                _ => "CORE_START_FAILED",
            };
            throw new OperationFailure(Describe(error, code), error);
        }
        // A start that returns no process is reported as a start failure.
        using var process = started ?? throw new IOException("CORE_START_FAILED");
        // Both pipes are drained before waiting, so a child that fills stdout or stderr cannot
        // stall while its exit is awaited.
        var output = process.StandardOutput.ReadToEndAsync(cancellation);
        var errors = process.StandardError.ReadToEndAsync(cancellation);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        // The linked source fires on caller cancellation or after 20 seconds, whichever comes
        // first.
        deadline.CancelAfter(TimeSpan.FromSeconds(20));
        try { await process.WaitForExitAsync(deadline.Token); }
        catch (OperationCanceledException)
        {
            // The process is killed either way. Caller cancellation surfaces as cancellation,
            // while expiry of the 20-second limit becomes a timeout error.
            if (!process.HasExited) process.Kill();
            cancellation.ThrowIfCancellationRequested();
            throw new IOException("CORE_INSPECTION_TIMEOUT");
        }
        var text = await output;
        await errors;
        if (process.ExitCode != 0)
            throw new OperationFailure(new FailureDetails("CORE_INSPECTION_FAILED", "CoreInspector", "InspectCore", "ProcessExit", "unavailable", null, "Exit_0x" + ((uint)process.ExitCode).ToString("X8"), null, null, null, null), null);
        // The limit is 16 * 1024 * 1024 = 16,777,216 characters of decoded output.
        if (text.Length > 16 * 1024 * 1024) throw new InvalidDataException("CATALOG_LIMIT");
        return text;
    }

    public async Task<CoreCatalog> Read(CancellationToken cancellation)
    {
        IReadOnlyList<string> executables = candidates();
        if (installedCandidates is not null) executables = executables.Concat(await installedCandidates(cancellation)).ToArray();
        FailureDetails? failure = null;
        string? observedVersion = null;
        int index = 0;
        // The index counts every distinct candidate, including missing files, so a source id
        // reflects the candidate's position in the combined list.
        foreach (var executable in executables.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellation.ThrowIfCancellationRequested();
            index++;
            if (!File.Exists(executable)) continue;
            try
            {
                // Prefixed output is trimmed. For example, "codex-cli 0.5.0\n" becomes "0.5.0".
                var version = (await Run(executable, ["--version"], cancellation)).Trim().Replace("codex-cli ", "");
                // A version must start with a letter or digit and be at most 70 characters drawn
                // from letters, digits, '.', '-' and '+'; anything else is reported as
                // "unavailable".
                if (!Regex.IsMatch(version, "\\A[A-Za-z0-9][A-Za-z0-9.\\-+]{0,69}\\z")) version = "unavailable";
                // Recorded before the catalog call, so a failure after a successful version probe
                // can still report it.
                observedVersion = version;
                var json = await Run(executable, ["debug", "models", "--bundled"], cancellation);
                CatalogWriter.Template(json);
                return new CoreCatalog(executable, version, json);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or Win32Exception or UnauthorizedAccessException)
            {
                // Only these four exception types move on to the next candidate; any other
                // exception leaves Read at once. A later failure replaces an earlier one.
                failure = Describe(error) with { SourceId = sourcePrefix + "_" + index.ToString() };
            }
        }
        if (failure is not null)
            throw new OperationFailure(failure with { NativeCode = failure.NativeCode ?? (observedVersion is null ? null : "detected_" + observedVersion) }, null);
        // Reached when no candidate file existed at all.
        throw new InvalidOperationException("CORE_NOT_FOUND");
    }

    static FailureDetails Describe(Exception error, string? code = null)
    {
        var details = Failures.Describe(error, "CoreInspector", "InspectCore", code, null);
        // Win32 errors also carry their numeric code, for example "Win32_5".
        return error is Win32Exception native ? details with { NativeCode = "Win32_" + native.NativeErrorCode.ToString() } : details;
    }
}
