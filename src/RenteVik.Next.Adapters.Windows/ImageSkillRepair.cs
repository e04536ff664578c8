/*
 * Installs an image skill into a user profile by swapping two skill directories while holding a
 * lock file, and journals the swap so an interrupted one can be rolled back. Install first
 * finishes any leftover journal through RecoverLocked and checks the existing receipt's version.
 * It then lets the caller fill a staging directory and writes the journal before moving the old
 * targets into a backup folder and the staged ones into place. On failure, RecoverLocked puts back
 * the saved targets and the old receipt.
 */
using System.IO;
using System.Text.Json;

namespace RenteVik.Next.Adapters.Windows;

public static class ImageSkillRepair
{
    internal static string UpdateRoot(string profile) => Path.Combine(profile, "AppData/Local/RenteVik/Codex/skill-update");
    private static string BackupRoot(string profile, string id) => Path.Combine(profile, "AppData/Local/RenteVik/Codex/install-backups", "configurator-" + id);
    /// <summary>
    /// Uses the first 12 characters of the id, so the id must have at least 12 characters; an
    /// N-format Guid has 32.
    /// </summary>
    private static string PreparedRoot(string profile, string id) => Path.Combine(profile, ".tyi-" + id[..12]);
    internal static string[] Targets(string profile) => [
        Path.Combine(profile, ".agents/skills/rentevik-image"),
        Path.Combine(profile, ".codex/skills/rentevik-image")];
    /// <summary>
    /// Index 0 is the .agents target and index 1 the .codex target, matching the order in Targets.
    /// </summary>
    private static string Saved(string root, int index) => Path.Combine(root, index == 0 ? "agents-skill" : "codex-skill");
    private static FileStream Lease(string profile)
    {
        var updates = UpdateRoot(profile);
        ManagedPaths.RejectLinks(updates);
        Directory.CreateDirectory(updates);
        var path = Path.Combine(updates, "install.lock");
        ManagedPaths.RejectLinks(path);
        // FileShare.None makes a second open of the lock fail while this stream is alive, so the
        // lease lasts until the stream is disposed.
        return new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }
    public static void Recover(string profile) { using var lease = Lease(profile); RecoverLocked(profile); }

    public static async Task<string> Install(string profile, string version, Func<string, Task> prepare)
    {
        using var lease = Lease(profile); RecoverLocked(profile);
        var receipt = Path.Combine(UpdateRoot(profile), "installed.json");
        ManagedPaths.RejectLinks(receipt);
        // Stops before any change if the receipt is over 1 MiB, either version fails to parse, or
        // the installed version is newer. For example, installed 2.1 with supplied 2.0 throws,
        // while equal versions go on.
        if (File.Exists(receipt)) { if (new FileInfo(receipt).Length > 1_048_576) throw new InvalidDataException("IMAGE_SKILL_RECEIPT_INVALID"); using var document = JsonDocument.Parse(File.ReadAllBytes(receipt)); var installed = document.RootElement.GetProperty("package_version").GetString(); if (!Version.TryParse(installed, out var installedVersion) || !Version.TryParse(version, out var supplied)) throw new InvalidDataException("IMAGE_SKILL_RECEIPT_INVALID"); if (installedVersion > supplied) throw new InvalidDataException("IMAGE_SKILL_NEWER_INSTALL_INVALID"); }
        var id = Guid.NewGuid().ToString("N"); var backup = BackupRoot(profile, id); ManagedPaths.RejectLinks(backup); Directory.CreateDirectory(backup); ManagedPaths.Restrict(backup);
        var prepared = PreparedRoot(profile, id); ManagedPaths.RejectLinks(prepared); if (Directory.Exists(prepared) || File.Exists(prepared)) throw new IOException("IMAGE_SKILL_STAGE_EXISTS"); Directory.CreateDirectory(prepared); ManagedPaths.Restrict(prepared);
        try { await prepare(prepared); } catch { ArchivePrepared(prepared, backup); throw; }
        // Targets(prepared) applies the profile layout to the staging root, so the caller must
        // build both skill directories and the receipt there.
        var targets = Targets(profile); var source = Targets(prepared);
        foreach (var path in targets.Concat(source)) RejectTreeLinks(path);
        var pending = Path.Combine(UpdateRoot(prepared), "installed.json"); ManagedPaths.RejectLinks(pending);
        using (var document = JsonDocument.Parse(File.ReadAllBytes(pending))) if (document.RootElement.GetProperty("package_version").GetString() != version) throw new InvalidDataException("IMAGE_SKILL_PACKAGE_INVALID");
        // Written before any move, so recovery can tell a saved original apart from a target that
        // never existed.
        var journal = new Journal(id, targets.Select(Directory.Exists).ToArray(), File.Exists(receipt));
        if (journal.ReceiptExisted) File.Copy(receipt, Path.Combine(backup, "installed-before.json"));
        var journalFile = Path.Combine(UpdateRoot(profile), "configurator-repair.json"); ManagedPaths.RejectLinks(journalFile);
        AtomicWrite(journalFile, JsonSerializer.SerializeToUtf8Bytes(journal));
        try
        {
            for (var i = 0; i < targets.Length; i++)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(targets[i])!);
                if (journal.Existed[i]) Directory.Move(targets[i], Saved(backup, i));
                Directory.Move(source[i], targets[i]);
            }
            // The journal is removed only after the receipt is written, and its presence in the
            // finally block decides whether staging is archived or kept.
            AtomicWrite(receipt, File.ReadAllBytes(pending)); File.Delete(journalFile); return backup;
        }
        catch { RecoverLocked(profile); throw; }
        finally { if (!File.Exists(journalFile)) ArchivePrepared(prepared, backup); }
    }
    private sealed record Journal(string Id, bool[] Existed, bool ReceiptExisted);
    /// <summary>
    /// Callers must hold the lease. It does nothing when there is no journal.
    /// </summary>
    private static void RecoverLocked(string profile)
    {
        var root = UpdateRoot(profile); var journalFile = Path.Combine(root, "configurator-repair.json"); ManagedPaths.RejectLinks(journalFile); if (!File.Exists(journalFile)) return;
        if (new FileInfo(journalFile).Length > 4096) throw new InvalidDataException("IMAGE_SKILL_RECOVERY_INVALID");
        var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(journalFile)) ?? throw new InvalidDataException("IMAGE_SKILL_RECOVERY_INVALID");
        if (!Guid.TryParseExact(journal.Id, "N", out _) || journal.Existed.Length != 2) throw new InvalidDataException("IMAGE_SKILL_RECOVERY_INVALID");
        var backup = BackupRoot(profile, journal.Id); ManagedPaths.RejectLinks(backup);
        var targets = Targets(profile);
        var prepared = PreparedRoot(profile, journal.Id); var sources = Targets(prepared);
        for (var i = 0; i < targets.Length; i++)
        {
            var saved = Saved(backup, i);
            RejectTreeLinks(saved); RejectTreeLinks(targets[i]); ManagedPaths.RejectLinks(sources[i]);
            // Restores a target whose original was saved, or clears a target that had no original
            // once its staged copy has gone. For example, with Existed false and the source
            // already moved, the new directory is set aside as incomplete.
            if (Directory.Exists(saved) || (!journal.Existed[i] && !Directory.Exists(sources[i])))
            {
                if (Directory.Exists(targets[i])) Directory.Move(targets[i], Path.Combine(backup, "incomplete-" + i + "-" + Guid.NewGuid().ToString("N")));
                if (Directory.Exists(saved)) Directory.Move(saved, targets[i]);
            }
        }
        var receipt = Path.Combine(UpdateRoot(profile), "installed.json"); ManagedPaths.RejectLinks(receipt);
        var receiptBackup = Path.Combine(backup, "installed-before.json"); ManagedPaths.RejectLinks(receiptBackup);
        // Restores the pre-install receipt, or moves aside any receipt the failed install wrote.
        if (journal.ReceiptExisted) AtomicWrite(receipt, File.ReadAllBytes(receiptBackup));
        else if (File.Exists(receipt)) File.Move(receipt, Path.Combine(backup, "incomplete-receipt-" + Guid.NewGuid().ToString("N") + ".json"));
        File.Delete(journalFile); ArchivePrepared(prepared, backup);
    }
    private static void ArchivePrepared(string prepared, string backup)
    {
        if (!Directory.Exists(prepared)) return;
        // Move failures are ignored, so a leftover staging directory does not block install or
        // recovery.
        try { Directory.Move(prepared, Path.Combine(backup, "prepared-profile")); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    private static void RejectTreeLinks(string root){
        ManagedPaths.RejectLinks(root);
        if (!Directory.Exists(root)) return;
        foreach (var child in Directory.EnumerateFileSystemEntries(root))
        {
            ManagedPaths.RejectLinks(child);
            if (Directory.Exists(child)) RejectTreeLinks(child);
        }
    }
    internal static void AtomicWrite(string path, byte[] bytes)
    {
        // Flush(true) pushes the bytes to disk before File.Replace or File.Move swaps the temp
        // file in.
        ManagedPaths.RejectLinks(path); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
    }
}
