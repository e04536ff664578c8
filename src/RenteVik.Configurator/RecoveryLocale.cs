/*
 * Stages the adjusted text in a restricted state folder and swaps it in only if the live file
 * still matches the bytes first read, calling assertExited before reading and again before
 * swapping. When EnsureChineseLocale leaves the text unchanged, nothing is written.
 */
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Configurator;

/// <summary>Ensures the Codex configuration uses the Chinese locale, changing no other file.</summary>
public static class RecoveryLocale
{
    public static void Ensure(string home, Action assertExited)
    {
        assertExited();
        string document = Path.Combine(home, "config.toml");
        ManagedPaths.RejectLinks(document);
        // Files over 4 MiB are refused before they are read.
        if (File.Exists(document) && new FileInfo(document).Length > 4 * 1048576)
        {
            throw new IOException("RECOVERY_CONFIG_LIMIT");
        }
        bool existed = File.Exists(document);
        byte[] before = existed ? File.ReadAllBytes(document) : [];
        // The BOM is stripped before planning, and the staged text is written without one.
        string read = System.Text.Encoding.UTF8.GetString(before).TrimStart('\uFEFF');
        string next = CodexConfigPlanner.EnsureChineseLocale(read);
        if (next == read)
        {
            return;
        }
        Directory.CreateDirectory(home);
        string state = Path.Combine(ManagedPaths.State(home), "locale");
        Directory.CreateDirectory(state);
        ManagedPaths.Restrict(state);
        string stage = Path.Combine(state, Guid.NewGuid().ToString("N") + ".next");
        using (FileStream stream = new(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            stream.Write(System.Text.Encoding.UTF8.GetBytes(next));
            stream.Flush(true);
        }
        // The exit check and byte comparison repeat after staging, so a change made in the
        // meantime aborts instead of being overwritten.
        assertExited();
        ManagedPaths.RejectLinks(document);
        if (File.Exists(document) != existed ||
            (existed && !File.ReadAllBytes(document).AsSpan().SequenceEqual(before)))
        {
            throw new IOException("CONFIG_DRIFT_BEFORE_STAGE");
        }
        if (existed)
        {
            // File.Replace keeps the old file as a backup in the state folder, while a config that
            // did not exist is simply moved into place.
            File.Replace(stage, document,
                Path.Combine(state, Guid.NewGuid().ToString("N") + ".toml"));
        }
        else
        {
            File.Move(stage, document);
        }
        // The read-back must match the planned text exactly, or the call throws after the swap.
        if (File.ReadAllText(document) != next)
        {
            throw new IOException("RECOVERY_LOCALE_READBACK_FAILED");
        }
    }
}
