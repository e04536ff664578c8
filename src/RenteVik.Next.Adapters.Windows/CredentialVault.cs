using System.Security.Cryptography;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>One stored Key with the reference, revision, account and group it is bound to.</summary>
public sealed class CredentialEntry
{
    public string Reference { get; set; } = "";
    public string Revision { get; set; } = "";
    public string Account { get; set; } = "";
    public string Group { get; set; } = "";
    public string Secret { get; set; } = "";
}

public sealed record CredentialSave(string Reference, string Account, string Group, string Secret, bool GroupVerified);

/// <summary>
/// A vault is one file of entries protected with DPAPI for the current user. It is written once and
/// never changed: a new Key goes into a new vault.
/// </summary>
public static class CredentialVault
{
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("RenteVik.Next.CredentialVault.v1");

    /// <summary>
    /// Returns the one entry with exactly this reference and revision; any other revision, a
    /// missing entry or a vault that does not decrypt for this user throws.
    /// </summary>
    public static CredentialEntry ReadExact(string vault, string reference, string revision)
    {
        ManagedPaths.RejectLinks(vault);
        // Caps the vault at 1 MiB before it is read into memory.
        if (!File.Exists(vault) || new FileInfo(vault).Length > 1_048_576) throw new IOException("CREDENTIAL_VAULT_UNAVAILABLE");
        var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(vault), Entropy, DataProtectionScope.CurrentUser);
        try
        {
            var entries = JsonSerializer.Deserialize<List<CredentialEntry>>(decrypted) ?? throw new InvalidDataException("CREDENTIAL_VAULT_INVALID");
            var found = entries.Where(e => e.Reference == reference && e.Revision == revision).ToArray();
            return found.Length == 1 ? found[0] : throw new InvalidDataException("CREDENTIAL_REVISION_NOT_FOUND");
        }
        finally { CryptographicOperations.ZeroMemory(decrypted); }
    }

    /// <summary>
    /// Creates a new vault; an existing file is never overwritten or merged into.
    /// </summary>
    public static void ImportNew(string vault, IEnumerable<CredentialEntry> entries)
    {
        var list = entries.ToList();
        // Every entry needs a reference, revision and Key, and a reference/revision pair appears
        // once, so ReadExact can never find two.
        if (list.Count == 0 || list.Any(e => string.IsNullOrWhiteSpace(e.Reference) || string.IsNullOrWhiteSpace(e.Revision) || string.IsNullOrWhiteSpace(e.Secret)) ||
            list.DistinctBy(e => (e.Reference, e.Revision)).Count() != list.Count)
            throw new InvalidDataException("CREDENTIAL_ENTRY_INVALID");
        ManagedPaths.RejectLinks(vault);
        if (File.Exists(vault)) throw new IOException("CREDENTIAL_VAULT_EXISTS");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(vault))!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(list);
        try
        {
            var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // CreateNew fails if another writer created the vault after the existence check.
            using var stream = new FileStream(vault, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.Write(protectedBytes); stream.Flush(true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
}

/// <summary>
/// Names the current vault, revision, account and group of each credential reference. Every save
/// writes a new vault under a new revision; vaults of earlier revisions stay, so a configuration
/// that still names one keeps working until it is replaced.
/// </summary>
public sealed class CredentialReferences(string directory) : ICredentialReferences
{
    private string Index => Path.Combine(directory, "references.json");

    public CredentialPointer? Resolve(string reference) => Read().GetValueOrDefault(reference);

    public CredentialPointer Save(string reference, string account, string group, string secret, bool groupVerified) =>
        SaveMany([new(reference, account, group, secret, groupVerified)])[reference];

    /// <summary>
    /// Stores all Keys in one new vault under one new revision, then points every reference at it
    /// in a single index write; references not saved here keep their pointers.
    /// </summary>
    public IReadOnlyDictionary<string, CredentialPointer> SaveMany(CredentialSave[] saves)
    {
        if (saves.Select(s => s.Reference).Distinct(StringComparer.Ordinal).Count() != saves.Length) throw new InvalidDataException("CREDENTIAL_ENTRY_INVALID");
        ManagedPaths.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        ManagedPaths.Restrict(directory);
        var revision = "r-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..12];
        var vault = Path.Combine(Path.GetFullPath(directory), revision + ".vault");
        var entries = saves.Select(s => new CredentialEntry { Reference = s.Reference, Revision = revision, Account = s.Account, Group = s.Group, Secret = s.Secret }).ToList();
        try { CredentialVault.ImportNew(vault, entries); }
        finally { foreach (var entry in entries) entry.Secret = ""; }
        var saved = saves.ToDictionary(s => s.Reference, s => new CredentialPointer(vault, s.Reference, revision, s.Account, s.Group, s.GroupVerified), StringComparer.Ordinal);
        var index = Read();
        foreach (var (reference, pointer) in saved) index[reference] = pointer;
        // Written beside the index and swapped in, so readers see the old or the new index whole.
        ImageSkillRepair.AtomicWrite(Index, JsonSerializer.SerializeToUtf8Bytes(index));
        return saved;
    }

    private Dictionary<string, CredentialPointer> Read()
    {
        ManagedPaths.RejectLinks(Index);
        if (!File.Exists(Index)) return new(StringComparer.Ordinal);
        if (new FileInfo(Index).Length > 1_048_576) throw new InvalidDataException("CREDENTIAL_INDEX_LIMIT");
        var index = JsonSerializer.Deserialize<Dictionary<string, CredentialPointer>>(File.ReadAllBytes(Index)) ?? throw new InvalidDataException("CREDENTIAL_INDEX_INVALID");
        return new(index, StringComparer.Ordinal);
    }
}
