using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenteVik.Next.Tools;

/// <summary>
/// One open snapshot of a rollout file: its lines are read from a single handle up to the length
/// fixed by a stamp, and the stamp travels inside cursors so later calls can refuse a file that was
/// replaced, truncated or rewritten.
/// </summary>
internal sealed class HistoryFile : IDisposable
{
    // A single record may not exceed the 32 MiB a page scans from its starting offset.
    private const int MaxRecordBytes = 32 * 1024 * 1024;
    private const int Window = 64 * 1024;
    private readonly FileStream stream;

    /// <summary>Length is the snapshot's end; Hash covers its first and last 64 KiB.</summary>
    public sealed record Stamp(long Length, string Hash);
    /// <summary>A record's byte range [Start, End); Gap names a line that could not be read.</summary>
    public sealed record Line(long Start, long End, string? Gap, JsonElement? Record);

    public HistoryFile(string file)
    {
        if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("LINK_HISTORY_FORBIDDEN");
        stream = new(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    }

    public Stamp Current { get { long length = stream.Length; return new(length, Fingerprint(length)); } }

    private string Fingerprint(long length)
    {
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[Window];
        foreach ((long from, long to) in new[] { (0L, Math.Min(length, Window)), (Math.Max(Window, length - Window), length) })
        {
            stream.Position = from;
            for (long at = from; at < to;) { int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, to - at)); if (n == 0) throw new InvalidDataException("HISTORY_SNAPSHOT_CHANGED"); hash.AppendData(buffer, 0, n); at += n; }
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>Reads the lines that start in [start, end), never past end.</summary>
    public IEnumerable<Line> Lines(long start, long end)
    {
        byte[] buffer = new byte[Window];
        using MemoryStream record = new();
        long lineStart = start;
        for (long at = start; at < end; )
        {
            stream.Position = at;
            int n = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, end - at));
            if (n == 0) throw new InvalidDataException("HISTORY_SNAPSHOT_CHANGED");
            for (int from = 0; from < n; )
            {
                int newline = Array.IndexOf(buffer, (byte)'\n', from, n - from);
                int to = newline < 0 ? n : newline + 1;
                record.Write(buffer, from, to - from);
                if (record.Length > MaxRecordBytes) throw new InvalidDataException("HISTORY_RECORD_TOO_LARGE");
                from = to;
                // A last line without a newline still ends at the snapshot's end.
                if (newline < 0 && at + n < end) continue;
                yield return Parse(lineStart, at + to, record.GetBuffer(), (int)record.Length);
                record.SetLength(0); lineStart = at + to;
            }
            at += n;
        }
    }

    private static Line Parse(long start, long end, byte[] bytes, int count)
    {
        string text = System.Text.Encoding.UTF8.GetString(bytes, 0, count).TrimStart('\uFEFF').TrimEnd('\r', '\n');
        if (string.IsNullOrWhiteSpace(text)) return new(start, end, null, null);
        try { using JsonDocument document = JsonDocument.Parse(text); return new(start, end, null, document.RootElement.Clone()); }
        catch (JsonException) { return new(start, end, "UNREADABLE_HISTORY_RECORD", null); }
    }

    /// <summary>
    /// Refuses a file that no longer holds the stamped snapshot, or whose offset no longer falls on
    /// a record boundary inside it.
    /// </summary>
    public void Validate(Stamp stamp, long offset)
    {
        if (stream.Length < stamp.Length || offset < 0 || offset > stamp.Length || Fingerprint(stamp.Length) != stamp.Hash) throw new InvalidDataException("HISTORY_SNAPSHOT_CHANGED");
        if (offset > 0 && offset < stamp.Length) { stream.Position = offset - 1; if (stream.ReadByte() != '\n') throw new InvalidDataException("HISTORY_SNAPSHOT_CHANGED"); }
    }

    public void Dispose() => stream.Dispose();
}
