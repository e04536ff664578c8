using System;
using System.IO;
using System.Text.Json;

namespace RenteVik.Next.Tools;

public sealed partial class ThreadStore
{
    /// <summary>
    /// Opens a cursor at the first record of the snapshot, or decodes the given one and resumes it
    /// only for the same thread, section and query and a file that still holds its snapshot.
    /// </summary>
    private static Cursor Start(HistoryFile snapshot, string threadId, string? cursor, string section, string query)
    {
        if (section is not ("messages" or "summaries" or "tool_outputs" or "visible")) throw new InvalidDataException("INVALID_HISTORY_SECTION");
        if (cursor is null) return new Cursor(1, threadId, snapshot.Current, 0, 0, section, query);
        Cursor? resumed;
        try { resumed = JsonSerializer.Deserialize<Cursor>(Convert.FromBase64String(cursor)); }
        catch (Exception error) when (error is FormatException or JsonException) { throw new InvalidDataException("INVALID_HISTORY_CURSOR"); }
        if (resumed is not { Version: 1, Snapshot: not null } || resumed.ThreadId != threadId || resumed.Section != section || resumed.Query != query || resumed.Offset < 0 || resumed.Offset > resumed.Snapshot.Length || resumed.TextOffset < 0) throw new InvalidDataException("INVALID_HISTORY_CURSOR");
        snapshot.Validate(resumed.Snapshot, resumed.Offset);
        return resumed;
    }
}
