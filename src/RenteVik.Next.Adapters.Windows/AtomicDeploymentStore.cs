/*
 * Stages a new config.toml into a per-generation directory, swaps it into the home, and can later
 * finish or roll back a swap that was interrupted. Stage writes the generation files,
 * next-config.toml and a journal at stage Staged. Commit moves that journal to Ready, swaps the
 * file, marks it Activated and then writes active.json in the state directory. FindRecoverable and
 * Recover read journals and compare the live config.toml with the journal's Original and Next
 * bytes to tell which side of the swap the home is on. An optional checkpoint sink is told a named
 * point after each step.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed class AtomicDeploymentStore(IDeploymentCheckpoint? checkpoint = null) : IDeploymentStore, IDeploymentHistory
{
    private IDeploymentCheckpoint? checkpointSink = checkpoint;

    /// <summary>
    /// Reports a progress name to the checkpoint sink, and does nothing when no sink was given.
    /// </summary>
    private void At(string point) => checkpointSink?.Reached(point);

    /// <summary>
    /// Returns the one generation whose journal belongs to this home, is not rolled back, and whose
    /// Next bytes equal the live config.toml. Zero matches or several matches both throw.
    /// </summary>
    public string FindRecoverable(string home)
    {
        string root = ManagedPaths.Home(home);
        string generations = Path.Combine(root, ".rentevik-next", "generations");
        ManagedPaths.RejectLinks(generations);
        if (!Directory.Exists(generations)) throw new IOException("NO_CURRENT_DEPLOYMENT");
        FileSnapshot actual = Capture(home);
        var matches = new List<string>();
        // Only the 200 highest names in descending ordinal order are examined.
        foreach (string generationDirectory in Directory.EnumerateDirectories(generations).OrderDescending(StringComparer.Ordinal).Take(200))
        {
            ManagedPaths.RejectLinks(generationDirectory);
            string file = Path.Combine(generationDirectory, "journal.json");
            ManagedPaths.RejectLinks(file);
            // Journals that are missing or larger than 8 MiB are skipped, and journals whose JSON
            // cannot be parsed are ignored by the catch below.
            if (!File.Exists(file) || new FileInfo(file).Length > 8 * 1024 * 1024) continue;
            try
            {
                Journal journal = Load(generationDirectory);
                // The journal's generation must equal its directory name, so a journal copied into
                // another directory does not match. When config.toml is absent, no journal can
                // match.
                if (journal.Home == root && journal.Generation == Path.GetFileName(generationDirectory) &&
                    journal.Stage != DeploymentStage.RolledBack && actual.Exists &&
                    actual.Content.AsSpan().SequenceEqual(journal.Next))
                    matches.Add(journal.Generation);
            }
            catch (JsonException)
            {
            }
        }

        return matches.Count == 1 ? matches[0] : throw new IOException(matches.Count == 0 ? "NO_MATCHING_RECOVERY_JOURNAL" : "AMBIGUOUS_RECOVERY_JOURNAL");
    }

    /// <summary>
    /// Captures config.toml. A missing file gives Exists false with empty content, so Exists is
    /// what tells a missing file from an empty one.
    /// </summary>
    public static FileSnapshot Capture(string home)
    {
        var file = Path.Combine(ManagedPaths.Home(home), "config.toml");
        ManagedPaths.RejectLinks(file);
        return File.Exists(file) ? new(true, ImmutableArray.Create(File.ReadAllBytes(file))) : new(false, ImmutableArray<byte>.Empty);
    }
    public bool Matches(string home, FileSnapshot expected)
    {
        FileSnapshot actual = Capture(home);
        return actual.Exists == expected.Exists && actual.Content.AsSpan().SequenceEqual(expected.Content.AsSpan());
    }
    public void Stage(ConfigurationChange change)
    {
        string[] reserved = ["next-config.toml", "journal.json", "replaced-config.toml"];
        // Names are compared without regard to case, so "A.txt" and "a.txt" count as duplicates.
        // The reserved names would collide with files this store writes into the same directory.
        if (change.Files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != change.Files.Length ||
            change.Files.Any(f => reserved.Contains(f.Name, StringComparer.OrdinalIgnoreCase)))
            throw new InvalidDataException("RESERVED_OR_DUPLICATE_GENERATION_FILE");
        var directory = ManagedPaths.Generation(change.Home, change.Generation);
        // Staging refuses an existing generation, so it never writes into another generation's
        // files.
        if (Directory.Exists(directory)) throw new IOException("GENERATION_EXISTS");
        Directory.CreateDirectory(directory); ManagedPaths.Restrict(directory); At("generation-created");
        foreach (GenerationFile each in change.Files)
        {
            // Each name must be a bare file name made only of ASCII letters, digits, '-', '_' and
            // '.'. The names "", "." and ".." are rejected.
            if (Path.GetFileName(each.Name) != each.Name || each.Name is "" or "." or ".." ||
                each.Name.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_' or '.')))
                throw new InvalidDataException("INVALID_GENERATION_FILE");
            WriteNew(Path.Combine(directory, each.Name), each.Content.AsSpan()); At("generation-file-written");
        }
        WriteNew(Path.Combine(directory, "next-config.toml"), change.NextConfig.AsSpan()); At("config-staged");
        // The journal is written last. Recover treats a directory without a journal as staging
        // that never reached commit.
        SaveJournal(directory, new(ManagedPaths.Home(change.Home), change.Generation, change.Original.Exists,
            change.Original.Content.ToArray(), change.NextConfig.ToArray(), DeploymentStage.Staged));
        At("journal-staged");
    }
    public void Commit(ConfigurationChange change)
    {
        var directory = ManagedPaths.Generation(change.Home, change.Generation);
        Journal journal = Load(directory);
        // Commit proceeds only if the journal is still Staged, describes exactly this change, and
        // the live config still equals the Original the change was built from.
        if (journal.Stage != DeploymentStage.Staged || journal.Home != ManagedPaths.Home(change.Home) || journal.Generation != change.Generation ||
            journal.OriginalExists != change.Original.Exists || !journal.Original.AsSpan().SequenceEqual(change.Original.Content.AsSpan()) ||
            !journal.Next.AsSpan().SequenceEqual(change.NextConfig.AsSpan()) || !Matches(change.Home, change.Original))
            throw new IOException("COMMIT_OWNERSHIP_MISMATCH");
        // Ready is saved before the swap, so an interruption from here on leaves a journal that
        // FindRecoverable and Recover can act on.
        SaveJournal(directory, journal with { Stage = DeploymentStage.Ready }); At("journal-ready");
        // The second check narrows the window in which another writer could change config.toml
        // between the journal write and the swap.
        if (!Matches(change.Home, change.Original)) throw new IOException("CONFIG_DRIFT_AT_COMMIT");
        Activate(change.Home, journal.Next, journal.OriginalExists, Path.Combine(directory, "replaced-config.toml")); At("config-activated");
        // After the swap, replaced-config.toml holds whatever was actually displaced. If it
        // differs from Original, something else replaced the file in between, and the throw leaves
        // the journal at Ready.
        if (journal.OriginalExists && !File.ReadAllBytes(Path.Combine(directory, "replaced-config.toml")).AsSpan().SequenceEqual(journal.Original))
            throw new IOException("CONCURRENT_REPLACE_BACKUP_PRESERVED");
        SaveJournal(directory, journal with { Stage = DeploymentStage.Activated }); At("journal-committed");
        WriteReplace(Path.Combine(ManagedPaths.State(change.Home), "active.json"),
            JsonSerializer.SerializeToUtf8Bytes(new { generation = change.Generation })); At("marker-written");
    }
    /// <summary>
    /// With restore set, the Original is put back. Otherwise the commit is completed forward, and
    /// that is the only path that returns true.
    /// </summary>
    public ApplyOutcome Recover(string home, string generation, bool restore)
    {
        var directory = ManagedPaths.Generation(home, generation);
        var journalFile = Path.Combine(directory, "journal.json");
        if (!File.Exists(journalFile)) return new(false, "UNACTIVATED_STAGING_RETAINED");
        Journal journal = Load(directory);
        if (journal.Home != ManagedPaths.Home(home) || journal.Generation != generation) throw new IOException("JOURNAL_SCOPE_MISMATCH");
        FileSnapshot current = Capture(home);
        // A live config equal to the Original means the swap never happened, so there is nothing
        // to undo or finish.
        if (current.Exists == journal.OriginalExists && current.Content.AsSpan().SequenceEqual(journal.Original))
            return new(false, "ORIGINAL_CONFIG_INTACT");
        // A config that matches neither Original nor Next was edited outside this store and is
        // left as it is.
        if (!current.Exists || !current.Content.AsSpan().SequenceEqual(journal.Next)) return new(false, "EXTERNAL_EDIT_RECOVERY_BLOCKED");
        var backup = Path.Combine(directory, "replaced-config.toml");
        if (journal.OriginalExists && File.Exists(backup) && !File.ReadAllBytes(backup).AsSpan().SequenceEqual(journal.Original))
            return new(false, "CONCURRENT_REPLACE_BACKUP_PRESERVED");
        if (restore)
        {
            // When an original existed, it is swapped back and the displaced Next file is kept as
            // a restored-from backup. When none existed, the new file is moved into the generation
            // directory rather than deleted.
            if (journal.OriginalExists) Activate(home, journal.Original, true, Path.Combine(directory, "restored-from-" + Guid.NewGuid().ToString("N") + ".toml"));
            else { var live = Path.Combine(ManagedPaths.Home(home), "config.toml"); ManagedPaths.RejectLinks(live); File.Move(live, Path.Combine(directory, "removed-new-config-" + Guid.NewGuid().ToString("N") + ".toml")); }
            SaveJournal(directory, journal with { Stage = DeploymentStage.RolledBack });
            WriteReplace(Path.Combine(ManagedPaths.State(home), "active.json"), JsonSerializer.SerializeToUtf8Bytes(new { generation = (string?)null, rolledBackFrom = generation }));
            return new(false, "ORIGINAL_CONFIG_RESTORED");
        }
        // Completing forward records Activated and points active.json at this generation, as
        // Commit would have done.
        SaveJournal(directory, journal with { Stage = DeploymentStage.Activated });
        WriteReplace(Path.Combine(ManagedPaths.State(home), "active.json"), JsonSerializer.SerializeToUtf8Bytes(new { generation }));
        return new(true, "COMMIT_RECOVERED_LAUNCH_PENDING");
    }
    /// <summary>
    /// A journal whose JSON is the literal null deserializes to null and is rejected as
    /// INVALID_JOURNAL.
    /// </summary>
    private static Journal Load(string directory) => JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(Path.Combine(directory, "journal.json"))) ?? throw new InvalidDataException("INVALID_JOURNAL");
    private static void SaveJournal(string directory, Journal journal) => WriteReplace(Path.Combine(directory, "journal.json"), JsonSerializer.SerializeToUtf8Bytes(journal));
    private static void WriteNew(string file, ReadOnlySpan<byte> bytes)
    {
        // CreateNew fails if the file already exists, and Flush(true) forces the bytes to disk
        // before the file is used.
        using var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        stream.Write(bytes); stream.Flush(true);
    }
    private static void WriteReplace(string file, ReadOnlySpan<byte> bytes)
    {
        ManagedPaths.RejectLinks(file);
        // The temporary file sits beside its target, so the Replace or Move stays within one
        // directory.
        var temporary = file + ".next-" + Guid.NewGuid().ToString("N");
        WriteNew(temporary, bytes); if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
    }
    private static void Activate(string home, byte[] bytes, bool existed, string backup)
    {
        var destination = Path.Combine(ManagedPaths.Home(home), "config.toml"); ManagedPaths.RejectLinks(destination);
        // The new bytes are written fully to a temporary file in the state directory before they
        // replace config.toml. File.Replace keeps the displaced file at the given backup path.
        var temporary = Path.Combine(ManagedPaths.State(home), "activate-" + Guid.NewGuid().ToString("N") + ".toml");
        WriteNew(temporary, bytes);
        if (existed) File.Replace(temporary, destination, backup); else File.Move(temporary, destination);
    }
    /// <summary>
    /// Stage only moves Staged, Ready, Activated, with RolledBack set by Recover. Original and Next
    /// hold full config bytes.
    /// </summary>
    private sealed record Journal(string Home, string Generation, bool OriginalExists, byte[] Original, byte[] Next, DeploymentStage Stage);
}
