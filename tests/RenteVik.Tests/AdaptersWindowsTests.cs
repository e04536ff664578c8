/*
 * Tests the Windows adapters that hold secrets and legacy settings: the credential vault file, the
 * per-reference revision pointers built on top of it, and the one-way migration of legacy
 * settings, model registry and protected key files. Each test works in its own fresh temp folder
 * from Folder. The other test classes reuse the helpers Entry and LegacyFiles. Error codes are
 * checked through exception messages. Refused operations are checked to leave existing files
 * byte-for-byte unchanged, or to create no file at all.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Tests;

public class AdaptersWindowsTests
{
    /// <summary>
    /// Returns a new, empty folder under the temp directory, named by a fresh GUID so that tests
    /// never share files; the folder is not removed here.
    /// </summary>
    internal static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "rentevik-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Builds a vault entry with a fixed account "local-user". Only reference, revision, secret and
    /// group vary, and group defaults to "group-a", which the read-back assertions compare against.
    /// </summary>
    internal static CredentialEntry Entry(string reference, string revision, string secret, string group = "group-a") =>
        new() { Reference = reference, Revision = revision, Account = "local-user", Group = group, Secret = secret };

    [Fact]
    public void Vault_ReadsOnlyTheExactRevisionAndIsNeverRewritten()
    {
        var vault = Path.Combine(Folder(), "keys.vault");
        CredentialVault.ImportNew(vault, [Entry("product/gpt", "r1", "sk-first-secret-000000000000"), Entry("product/auto", "r1", "sk-second-secret-00000000000")]);
        // The secret's prefix must not appear anywhere in the raw vault bytes read as UTF-8.
        Assert.DoesNotContain("sk-first", Encoding.UTF8.GetString(File.ReadAllBytes(vault)));
        var entry = CredentialVault.ReadExact(vault, "product/gpt", "r1");
        Assert.Equal(("local-user", "group-a", "sk-first-secret-000000000000"), (entry.Account, entry.Group, entry.Secret));
        // A lookup must match reference and revision together. A wrong revision of a known
        // reference and a known revision of an unknown reference fail with the same code.
        Assert.Equal("CREDENTIAL_REVISION_NOT_FOUND", Assert.Throws<InvalidDataException>(() => CredentialVault.ReadExact(vault, "product/gpt", "r2")).Message);
        Assert.Equal("CREDENTIAL_REVISION_NOT_FOUND", Assert.Throws<InvalidDataException>(() => CredentialVault.ReadExact(vault, "product/other", "r1")).Message);
        // Snapshot of the bytes, so the refused import below can be shown to leave the vault
        // untouched.
        var before = File.ReadAllBytes(vault);
        Assert.Equal("CREDENTIAL_VAULT_EXISTS", Assert.Throws<IOException>(() => CredentialVault.ImportNew(vault, [Entry("product/gpt", "r2", "sk-replaced-secret-0000000000")])).Message);
        Assert.Equal(before, File.ReadAllBytes(vault));
        // Two entries with the same reference and revision are rejected, and the target path must
        // still not exist afterwards.
        Assert.Equal("CREDENTIAL_ENTRY_INVALID", Assert.Throws<InvalidDataException>(() => CredentialVault.ImportNew(vault + "2", [Entry("a", "r1", "x"), Entry("a", "r1", "y")])).Message);
        Assert.False(File.Exists(vault + "2"));
    }

    [Fact]
    public void References_EachSaveIsANewRevisionAndOlderVaultsStayReadable()
    {
        var directory = Path.Combine(Folder(), "credentials");
        var references = new CredentialReferences(directory);
        // A fresh directory has no pointer, and Resolve returns null rather than throwing.
        Assert.Null(references.Resolve("product/gpt"));
        var first = references.Save("product/gpt", "local-user", "product-gpt", "sk-first-secret-000000000000", true);
        var second = references.SaveMany([new("product/gpt", "local-user", "product-gpt", "sk-second-secret-00000000000", true), new("product/auto", "local-user", "product-auto", "sk-auto-secret-0000000000000", false)]);
        // Saving an existing reference again, here through SaveMany, yields a different revision.
        Assert.NotEqual(first.Revision, second["product/gpt"].Revision);
        // A new CredentialReferences over the same directory resolves the latest save, so pointers
        // are read from disk and not from the first instance.
        Assert.Equal(second["product/gpt"], new CredentialReferences(directory).Resolve("product/gpt"));
        // The false passed last to SaveMany for product/auto comes back as GroupVerified false.
        Assert.False(new CredentialReferences(directory).Resolve("product/auto")!.GroupVerified);
        // The first pointer's vault still yields the first secret after the second save.
        Assert.Equal("sk-first-secret-000000000000", CredentialVault.ReadExact(first.Vault, "product/gpt", first.Revision).Secret);
        Assert.Equal("sk-second-secret-00000000000", CredentialVault.ReadExact(second["product/gpt"].Vault, "product/gpt", second["product/gpt"].Revision).Secret);
        // The second vault does not hold the first revision, so each pointer must be read through
        // its own vault path.
        Assert.Throws<InvalidDataException>(() => CredentialVault.ReadExact(second["product/gpt"].Vault, "product/gpt", first.Revision));
        // Saving another reference leaves the pointer for product/gpt as it was.
        references.Save("product/auto", "local-user", "product-auto", "sk-auto-secret-1111111111111", true);
        Assert.Equal(second["product/gpt"], references.Resolve("product/gpt"));
    }

    /// <summary>
    /// Writes a legacy settings file and model registry that mix mappable keys with unmappable
    /// ones. The settings also contain a key-like value that must never reach the preview or the
    /// candidate.
    /// </summary>
    internal static (string Settings, string Registry) LegacyFiles(string folder)
    {
        var settings = Path.Combine(folder, "settings.json");
        var registry = Path.Combine(folder, "models.json");
        File.WriteAllText(settings, """{"model":"deepseek-v4","claudeModel":"","codexProviderId":"rentevik","searchCredentialGroup":"search","gptKey":"sk-never-in-preview-00000000","theme":"dark"}""");
        File.WriteAllText(registry, """{"models":[{"id":"deepseek-v4","name":"DeepSeek","contextWindow":128000,"compactAt":100000,"effortMap":{"low":"low","mid":"medium","max":"high"},"defaultEffort":"mid","credentialGroup":"group-a","temperature":0.3,"bad name":1}],"version":2}""");
        return (settings, registry);
    }

    [Fact]
    public void LegacyMigration_PreviewListsCandidatesAndCandidateFileIsNeverOverwritten()
    {
        var folder = Folder();
        var (settings, registry) = LegacyFiles(folder);
        var preview = LegacyMigration.Preview(settings, registry);
        var model = Assert.Single(preview.Models);
        // The default effort "mid" is looked up in the effort map and becomes "medium". The
        // efforts are the map's values, and credentialGroup lands in CredentialCategory.
        Assert.Equal(("deepseek-v4", 128000, 100000, "medium", "group-a"), (model.Id, model.ContextWindow, model.CompactAt, model.DefaultEffort, model.CredentialCategory));
        Assert.Equal(["low", "medium", "high"], model.Efforts);
        // Unknown model keys are reported; a key containing a space is reported as
        // unavailable_field_name rather than by its own text.
        Assert.Equal(["temperature", "unavailable_field_name"], model.UnmappedFields);
        Assert.Equal(["gptKey", "theme"], preview.UnmappedSettings);
        Assert.Equal(["version"], preview.UnmappedRegistryFields);
        Assert.True(preview.ImageSkillEnabled);
        var candidate = Path.Combine(folder, "drafts", "candidate.json");
        // Saving the same preview twice is accepted; the second save meets identical content and
        // does not fail.
        LegacyMigration.SaveCandidate(candidate, preview);
        LegacyMigration.SaveCandidate(candidate, preview);
        Assert.DoesNotContain("sk-never", File.ReadAllText(candidate));
        // A preview that differs in any value is refused against the existing candidate instead of
        // overwriting it.
        Assert.Equal("MIGRATION_CANDIDATE_CONFLICT", Assert.Throws<IOException>(() => LegacyMigration.SaveCandidate(candidate, preview with { Model = "other" })).Message);
        // compactAt equal to contextWindow (100000 against 100000) is rejected as a budget error,
        // while 100000 below 128000 passed above.
        File.WriteAllText(registry, """{"models":[{"id":"deepseek-v4","contextWindow":100000,"compactAt":100000,"effortMap":{"low":"low"},"defaultEffort":"low"}]}""");
        Assert.Equal("INVALID_LEGACY_MODEL_BUDGET", Assert.Throws<InvalidDataException>(() => LegacyMigration.Preview(settings, registry)).Message);
    }

    [Fact]
    public void LegacyMigration_ImportsOnlyAnExplicitDedicatedKeyAndRepeatsIdempotently()
    {
        var folder = Folder();
        var legacy = Path.Combine(folder, "legacy.dat");
        // The legacy file is the JSON blob protected with DPAPI for the current user, using a
        // fixed entropy string; the import has to unprotect it with the same values.
        File.WriteAllBytes(legacy, ProtectedData.Protect(Encoding.UTF8.GetBytes("""{"gptKey":"sk-legacy-gpt-key-000000000000","modelKeys":{"deepseek-v4":"sk-legacy-model-key-0000000000"}}"""),
            Encoding.UTF8.GetBytes("RenteVik.Manager.v1"), DataProtectionScope.CurrentUser));
        var vault = Path.Combine(folder, "migrated.vault");
        // Picks the key under modelKeys for the model id, writes it into a new vault under the
        // given reference, revision, account and group, and returns the matching pointer.
        var pointer = LegacyMigration.ImportDedicatedKey(legacy, "modelKeys", "deepseek-v4", vault, "legacy/deepseek", "r1", "local-user", "group-a", true);
        Assert.Equal(new(vault, "legacy/deepseek", "r1", "local-user", "group-a", true), pointer);
        Assert.Equal("sk-legacy-model-key-0000000000", CredentialVault.ReadExact(vault, "legacy/deepseek", "r1").Secret);
        // Repeating the identical import succeeds against the vault it created.
        LegacyMigration.ImportDedicatedKey(legacy, "modelKeys", "deepseek-v4", vault, "legacy/deepseek", "r1", "local-user", "group-a", true);
        // Same reference and revision with a different group is reported as a conflict, not
        // written over.
        Assert.Equal("MIGRATION_VAULT_CONFLICT", Assert.Throws<IOException>(() => LegacyMigration.ImportDedicatedKey(legacy, "modelKeys", "deepseek-v4", vault, "legacy/deepseek", "r1", "local-user", "group-b", true)).Message);
        // The shared gptKey with no model id, bound to group "auto", is refused, and nothing is
        // created at the target path.
        Assert.Equal("EXPLICIT_DEDICATED_BINDING_REQUIRED", Assert.Throws<InvalidOperationException>(() => LegacyMigration.ImportDedicatedKey(legacy, "gptKey", null, vault + "2", "legacy/gpt", "r1", "local-user", "auto", true)).Message);
        Assert.False(File.Exists(vault + "2"));
    }
}
