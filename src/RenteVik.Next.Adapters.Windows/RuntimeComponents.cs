/*
 * Provisions a private copy of a runtime bundle. It snapshots the source tree into sorted entries
 * of relative path, size and write time. It then either reuses an existing runtime-* folder under
 * the destination whose manifest and bytes match, or copies everything into a fresh folder and
 * writes complete.json last. Reserve picks the folder and fills entries, and Ensure calls it
 * before copying; ready, provisioned and entries carry that state between calls. OwnsCommand reads
 * the same layout and manifests to decide whether a file in an older runtime folder is the same
 * component in the current one.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenteVik.Next.Adapters.Windows;

public sealed class RuntimeComponents
{
    private readonly string source;
    private readonly string destination;
    private readonly string[]? required;
    private readonly IReadOnlyList<string>? includedFiles;
    /// <summary>
    /// Cached result of Reserve; while it is set, Reserve returns it without rescanning the source.
    /// </summary>
    private string? ready;
    /// <summary>
    /// True only once the folder in ready holds a complete, matching copy, so Ensure can return it
    /// without copying.
    /// </summary>
    private bool provisioned;
    /// <summary>
    /// Snapshot from the latest Reserve; Ensure copies exactly these files and stores them as the
    /// manifest.
    /// </summary>
    private Entry[] entries;

    public RuntimeComponents(string source, string destination, string[]? required = null, IReadOnlyList<string>? includedFiles = null) { this.source = source; this.destination = destination; this.required = required; this.includedFiles = includedFiles; entries = Array.Empty<Entry>(); }
    public string Reserve()
    {
        if (ready is not null) return ready; ManagedPaths.RejectLinks(source); ManagedPaths.RejectLinks(destination);
        if (!Directory.Exists(source)) throw new IOException("RUNTIME_COMPONENT_MISSING");
        // Entries are sorted ordinally so they compare element by element with a stored manifest
        // whatever the enumeration order was.
        entries = (includedFiles is null ? EnumerateFiles(source) : includedFiles.Select(OwnedSource)).Select(file => { ManagedPaths.RejectLinks(file); var info = new FileInfo(file); return new Entry(Path.GetRelativePath(source, file), info.Length, info.LastWriteTimeUtc.Ticks); }).OrderBy(e => e.Path, StringComparer.Ordinal).ToArray();
        // The bundle must hold 1 to 1000 files and at most 536870912 bytes (512 MiB) in total, so
        // an empty source is rejected as well.
        if (entries.Length is > 1000 or 0 || entries.Sum(e => e.Size) > 536870912L) throw new IOException("RUNTIME_BUNDLE_LIMIT");
        // Entry paths use the platform separator, so backslashes become slashes before matching
        // required names such as tools/RenteVik.Next.Tools.exe.
        if (required is not null && required.Any(name => !entries.Any(e => e.Path.Replace('\\', '/') == name))) throw new IOException("RUNTIME_COMPONENT_MISSING");
        // Folder names start with a yyyyMMddHHmmss UTC stamp, so descending ordinal order visits
        // the newest folders first; only 50 are checked.
        var candidates = Directory.Exists(destination) ? Directory.EnumerateDirectories(destination, "runtime-*").OrderDescending(StringComparer.Ordinal).Take(50) : Array.Empty<string>();
        foreach (var candidate in candidates)
        {
            // A folder without complete.json is skipped, which covers copies Ensure never
            // finished, since the manifest is written last.
            ManagedPaths.RejectLinks(candidate); var manifest = Path.Combine(candidate, "complete.json"); ManagedPaths.RejectLinks(manifest); if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1048576L) continue;
            try
            {
                var prior = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(manifest));
                // Reuse needs the same entry list, compared by record value including write-time
                // ticks, and byte-identical file contents.
                if (prior is not null && prior.Version == 1 && prior.Files.SequenceEqual(entries) && entries.All(e => SameFile(Path.Combine(source, e.Path), Path.Combine(candidate, e.Path))))
                {
                    provisioned = true; return ready = candidate;
                }
            }
            catch (JsonException) { }
        }
        // With no match a new unique name of the form runtime-<stamp>-<32 hex digits> is returned;
        // no folder is created here.
        return ready = Path.Combine(destination, "runtime-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N"));
    }

    private string OwnedSource(string relative)
    {
        // Listed names must stay inside source: rooted paths and any empty, . or .. segment are
        // refused, e.g. a//b or ../x.
        if (Path.IsPathRooted(relative) || relative.Split('/', '\\').Any(p => p is "" or "." or "..")) throw new InvalidDataException("RUNTIME_MANIFEST_PATH_INVALID");
        var candidate = Path.GetFullPath(Path.Combine(source, relative)); ManagedPaths.RejectLinks(candidate); return candidate;
    }

    public string Ensure()
    {
        var staging = Reserve(); if (provisioned) return staging;
        ManagedPaths.RejectLinks(destination); Directory.CreateDirectory(destination); ManagedPaths.Restrict(destination);
        // Opening provision.lock with FileShare.None lets only one process provision at a time,
        // and a concurrent opener gets an IOException. The lock is held until Ensure returns.
        using var gate = new FileStream(Path.Combine(destination, "provision.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Reserve hands out fresh names, so an existing folder means a collision and copying into
        // it is refused.
        if (Directory.Exists(staging)) throw new IOException("RUNTIME_STAGING_ALREADY_EXISTS");
        // The reservation is dropped while copying, so a failed copy leaves the next Ensure a new
        // name instead of its own partial folder.
        Directory.CreateDirectory(staging); ready = null;
        foreach (var entry in entries)
        {
            var mirror = Path.Combine(staging, entry.Path); Directory.CreateDirectory(Path.GetDirectoryName(mirror)!);
            using var input = new FileStream(Path.Combine(source, entry.Path), FileMode.Open, FileAccess.Read, FileShare.Read);
            // CreateNew fails if the file already exists, and Flush(true) pushes the data to disk
            // before the manifest can claim completeness.
            using var output = new FileStream(mirror, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output); output.Flush(true);
            // A source file whose length changed since Reserve took its snapshot aborts the copy.
            if (output.Length != entry.Size) throw new IOException("RUNTIME_SOURCE_CHANGED");
        }
        // Writing complete.json only after every file is copied is what makes this folder reusable
        // by later Reserve calls.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(new Manifest(1, entries));
        using var manifest = new FileStream(Path.Combine(staging, "complete.json"), FileMode.CreateNew, FileAccess.Write, FileShare.None);
        manifest.Write(manifestBytes); manifest.Flush(true);
        provisioned = true; return ready = staging;
    }

    private static bool SameFile(string sourceFile, string targetFile)
    {
        ManagedPaths.RejectLinks(targetFile);
        if (!File.Exists(targetFile)) return false;
        using var left = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        using var right = new FileStream(targetFile, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (left.Length != right.Length) return false;
        var a = new byte[65536]; var b = new byte[65536];
        while (left.Position < left.Length)
        {
            // Each chunk reads from the target exactly as many bytes as the source read returned,
            // so both streams stay at the same position even on short reads.
            var count = left.Read(a);
            right.ReadExactly(b.AsSpan(0, count));
            if (!a.AsSpan(0, count).SequenceEqual(b.AsSpan(0, count))) return false;
        }
        return true;
    }

    /// <summary>
    /// Example: previous destination\runtime-A\tools\x.exe and next &lt;Reserve()&gt;\tools\x.exe
    /// give owner 9 and component tools\x.exe. The result is true only if runtime-A's manifest
    /// lists that path with the previous file's current size. The method calls Reserve, so a first
    /// call may scan the whole source. Any I/O, access, JSON or argument failure yields false.
    /// </summary>
    public bool OwnsCommand(string previous, string next)
    {
        try
        {
            var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var prior = Path.GetFullPath(previous); var fullNext = Path.GetFullPath(next);
            if (!prior.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !fullNext.StartsWith(Path.GetFullPath(Reserve()) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return false;
            ManagedPaths.RejectLinks(prior);
            var relative = Path.GetRelativePath(destination, prior);
            // IndexOf is -1 for a file directly in destination, which is refused along with
            // folders not named runtime-*.
            var owner = relative.IndexOf(Path.DirectorySeparatorChar); if (owner <= 0 || !relative.StartsWith("runtime-", StringComparison.Ordinal)) return false;
            var component = relative[(owner + 1)..]; if (component != Path.GetRelativePath(Reserve(), fullNext)) return false;
            var manifest = Path.Combine(destination, relative[..owner], "complete.json"); ManagedPaths.RejectLinks(manifest); if (!File.Exists(manifest) || new FileInfo(manifest).Length > 1048576L) return false;
            var value = JsonSerializer.Deserialize<Manifest>(File.ReadAllBytes(manifest));
            return value is not null && value.Version == 1 && File.Exists(prior) && value.Files.Any(e => e.Path == component && e.Size == new FileInfo(prior).Length);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Lazy depth-first walk that yields only files and checks each entry for links before
    /// descending into it.
    /// </summary>
    private static IEnumerable<string> EnumerateFiles(string directory)
    {
        ManagedPaths.RejectLinks(directory);
        foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
        {
            ManagedPaths.RejectLinks(entry);
            if (Directory.Exists(entry)) foreach (var file in EnumerateFiles(entry)) yield return file;
            else yield return entry;
        }
    }

    private sealed record Entry(string Path, long Size, long Modified);
    private sealed record Manifest(int Version, Entry[] Files);
}
