namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// The client's crashes as Windows Error Reporting keeps them for the current user: one event for
/// each AppCrash report of Codex.exe or ChatGPT.exe, at the time the report was written.
/// </summary>
public static class ClientCrashDiagnostics
{
    public static Task<IEnumerable<DiagnosticEvent>> Collect() => Task.Run<IEnumerable<DiagnosticEvent>>(() =>
    {
        var reports = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "WER");
        try
        {
            // Archived and queued reports both count; the newest 20 bound the export.
            return new[] { "ReportArchive", "ReportQueue" }.Select(name => new DirectoryInfo(Path.Combine(reports, name))).Where(folder => folder.Exists)
                .SelectMany(folder => folder.EnumerateDirectories("AppCrash_*"))
                .Where(report => report.Name.StartsWith("AppCrash_Codex.exe_", StringComparison.OrdinalIgnoreCase) || report.Name.StartsWith("AppCrash_ChatGPT.exe_", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(report => report.LastWriteTimeUtc).Take(20)
                .Select(report => new DiagnosticEvent(new DateTimeOffset(report.LastWriteTimeUtc), "ClientCrash", "CLIENT_CRASH_REPORTED")).ToArray();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return []; }
    });
}
