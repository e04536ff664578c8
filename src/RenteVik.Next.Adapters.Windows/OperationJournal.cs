/*
 * Keeps diagnostic events as one small JSON file each in a directory. Append validates the event,
 * drops its request id, sanitizes it and writes a new file whose name starts with a UTC timestamp.
 * Read loads the 500 files whose names sort last, so the newest ones, skips any that fail the same
 * checks, and returns them ordered by event time.
 */
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed class OperationJournal
{
    private readonly string directory;
    public OperationJournal(string directory) => this.directory = directory;

    /// <summary>
    /// Accepts 1 to 100 ASCII letters, digits or underscores; null or empty fails.
    /// </summary>
    private static bool Code(string? text) => text?.Length is > 0 and <= 100 && text.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    public void Append(DiagnosticEvent value)
    {
        // A null ElapsedMs passes, since only negative values are rejected.
        if (!Code(value.Stage) || !Code(value.Code) || value.ElapsedMs is < 0) throw new InvalidDataException("INVALID_OPERATION_RECORD");
        ManagedPaths.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        ManagedPaths.Restrict(directory);
        var data = JsonSerializer.SerializeToUtf8Bytes(DiagnosticArchive.Sanitize(value with { RequestId = null }));
        // The fixed-width timestamp makes ordinal name order chronological; CreateNew never
        // overwrites, and the GUID keeps two writes in the same tick apart.
        using var stream = new FileStream(Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMddHHmmssfffffff") + "-" + Guid.NewGuid().ToString("N") + ".json"), FileMode.CreateNew, FileAccess.Write, FileShare.Read);
        // Flush(true) pushes the bytes to disk before the file is closed.
        stream.Write(data); stream.Flush(true);
    }

    public IReadOnlyList<DiagnosticEvent> Read()
    {
        ManagedPaths.RejectLinks(directory);
        if (!Directory.Exists(directory)) return [];
        var values = new List<DiagnosticEvent>();
        foreach (var path in Directory.EnumerateFiles(directory, "*.json").OrderDescending(StringComparer.Ordinal).Take(500))
        {
            try
            {
                ManagedPaths.RejectLinks(path);
                // Files over 8 KiB are skipped unread.
                if (new FileInfo(path).Length > 8 * 1024) continue;
                // Unreadable or malformed files are dropped silently so one bad record cannot
                // block the rest.
                if (JsonSerializer.Deserialize<DiagnosticEvent>(File.ReadAllBytes(path)) is { } parsed && Code(parsed.Stage) && Code(parsed.Code) && parsed.ElapsedMs is null or >= 0) values.Add(DiagnosticArchive.Sanitize(parsed));
            }
            catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        }
        // The result is oldest first by the event's own Time, not by file name.
        return values.OrderBy(e => e.Time).ToArray();
    }
}
