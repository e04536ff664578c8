/*
 * Reads two legacy JSON files into a migration preview, stores that preview as a draft candidate
 * file, and copies one legacy key into a new credential vault. Preview validates each registry
 * model and lists the field names it did not map, without their values. SaveDraft reuses an
 * existing draft whose bytes match the serialized preview; otherwise it writes a new one through
 * SaveCandidate. ImportDedicatedKey runs separately and needs an explicit, confirmed group.
 */
using System.Security.Cryptography;
using System.Text.Json;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
namespace RenteVik.Next.Adapters.Windows;

public static class LegacyMigration
{
    private static JsonDocument Read(string file)
    {
        ManagedPaths.RejectLinks(file);
        // The cap is 2 MiB (2 × 1024 × 1024 bytes), checked before any bytes are read.
        if (!File.Exists(file) || new FileInfo(file).Length > 2_097_152) throw new IOException("LEGACY_FILE_UNAVAILABLE");
        return JsonDocument.Parse(File.ReadAllBytes(file));
    }
    /// <summary>
    /// Returns the fallback when the key is missing or its value is not a JSON string.
    /// </summary>
    private static string Text(JsonElement value, string key, string fallback = "") => value.TryGetProperty(key, out var item) && item.ValueKind == JsonValueKind.String ? item.GetString()! : fallback;
    /// <summary>
    /// Distinct runs before unsafe names are replaced, so two bad names give the placeholder twice.
    /// A name stays only if it has 1 to 80 ASCII letters, digits, hyphens or underscores.
    /// </summary>
    private static string[] Unmapped(JsonElement value, params string[] mapped) => value.EnumerateObject().Select(p => p.Name).Where(name => !mapped.Contains(name, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).Select(name => name.Length is > 0 and <= 80 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') ? name : "unavailable_field_name").Order(StringComparer.Ordinal).ToArray();

    public static LegacyPreview Preview(string settingsFile, string registryFile)
    {
        using var settings = Read(settingsFile);
        using var registry = Read(registryFile);
        var models = new List<LegacyModelCandidate>();
        foreach (var m in registry.RootElement.GetProperty("models").EnumerateArray())
        {
            var id = Text(m, "id");
            if (!ProfileValidator.IsReference(id)) throw new InvalidDataException("INVALID_LEGACY_MODEL_ID");
            var context = m.GetProperty("contextWindow").GetInt32();
            var compact = m.GetProperty("compactAt").GetInt32();
            // For example, a context of 200000 with compactAt 180000 passes, but compactAt equal
            // to the context fails.
            if (context <= 0 || compact <= 0 || compact >= context) throw new InvalidDataException("INVALID_LEGACY_MODEL_BUDGET");
            var map = m.GetProperty("effortMap");
            var efforts = map.EnumerateObject().Select(p => p.Value.GetString()!).Distinct().ToArray();
            var defaultEffort = Text(m, "defaultEffort");
            // defaultEffort must be a key of effortMap, and its mapped value becomes the chosen
            // effort. Because that value is also in efforts, the check below validates it too.
            if (!map.TryGetProperty(defaultEffort, out var chosen)) throw new InvalidDataException("INVALID_LEGACY_EFFORT");
            var effort = chosen.GetString()!;
            if (efforts.Any(e => !ProfileValidator.IsReference(e))) throw new InvalidDataException("INVALID_LEGACY_EFFORT");
            models.Add(new(id, Text(m, "name", id), context, compact, efforts, effort, Text(m, "credentialGroup", "aggregate"), true) { UnmappedFields = Unmapped(m, "id", "name", "contextWindow", "compactAt", "effortMap", "defaultEffort", "credentialGroup") });
        }
        // Ids are compared by default string equality, so two entries with the same id reject the
        // whole registry.
        if (models.Select(m => m.Id).Distinct().Count() != models.Count) throw new InvalidDataException("AMBIGUOUS_LEGACY_MODELS");
        var s = settings.RootElement;
        // imageSkillEnabled counts as true when absent; a non-boolean value throws.
        return new LegacyPreview(Text(s, "model"), Text(s, "claudeModel"), Text(s, "codexProviderId"), Text(s, "searchCredentialGroup", "auto"), !s.TryGetProperty("imageSkillEnabled", out var image) || image.GetBoolean(), models.ToArray(),
        [
            "旧上下文和档位原样列入候选；不覆盖新配置，不自动标记兼容。",
            "旧 aggregate/auto 凭证不会导入或回退；必须明确指定实际单组凭证。",
            "MCP、Skills、个人配置及聊天历史保持原处；此预览不复制或修改它们。",
            "Claude 仍需独立配置/转换验收，不能靠本预览宣称已迁移完成。",
            "未映射字段仅列出名称，值仍在原文件；候选不会自动加入已验收模型或覆盖自定义配置。"
        ])
        { UnmappedSettings = Unmapped(s, "model", "claudeModel", "codexProviderId", "searchCredentialGroup", "imageSkillEnabled"), UnmappedRegistryFields = Unmapped(registry.RootElement, "models") };
    }
    public static string SaveDraft(string directory, LegacyPreview preview)
    {
        ManagedPaths.RejectLinks(directory);
        Directory.CreateDirectory(directory);
        ManagedPaths.Restrict(directory);
        var newBytes = JsonSerializer.SerializeToUtf8Bytes(preview);
        // Taking 1001 is enough to see that the limit is exceeded without enumerating every file.
        var existing = Directory.EnumerateFiles(directory, "candidate-*.json").Take(1001).ToArray();
        if (existing.Length > 1000) throw new IOException("MIGRATION_DRAFT_LIMIT");
        foreach (var file in existing)
        {
            ManagedPaths.RejectLinks(file);
            // Comparing lengths first avoids reading drafts that cannot match. A repeated save of
            // an identical preview returns the existing path.
            if (new FileInfo(file).Length == newBytes.Length && File.ReadAllBytes(file).AsSpan().SequenceEqual(newBytes)) return file;
        }
        var destination = Path.Combine(directory, "candidate-" + Guid.NewGuid().ToString("N") + ".json");
        SaveCandidate(destination, preview);
        return destination;
    }
    public static void SaveCandidate(string destination, LegacyPreview preview)
    {
        ManagedPaths.RejectLinks(destination);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(preview);
        // A repeated write of identical content succeeds without changes; different content at the
        // same path throws.
        if (File.Exists(destination))
        {
            if (!File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes)) throw new IOException("MIGRATION_CANDIDATE_CONFLICT");
            return;
        }
        var parent = Path.GetDirectoryName(Path.GetFullPath(destination))!;
        Directory.CreateDirectory(parent);
        ManagedPaths.Restrict(parent);
        // CreateNew throws if the file appeared after the check above, so it is never overwritten.
        using var fs = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        fs.Write(bytes);
        fs.Flush(true);
    }
    public static CredentialPointer ImportDedicatedKey(string legacyVault, string sourceField, string? modelId, string destinationVault, string reference, string revision, string account, string group, bool actualGroupConfirmed)
    {
        // Only these three fields are accepted, and "auto" cannot be used as a group.
        if (!actualGroupConfirmed || group == "auto" || sourceField is not ("gptKey" or "claudeKey" or "modelKeys")) throw new InvalidOperationException("EXPLICIT_DEDICATED_BINDING_REQUIRED");
        ManagedPaths.RejectLinks(legacyVault);
        ManagedPaths.RejectLinks(destinationVault);
        if (new FileInfo(legacyVault).Length > 2_097_152) throw new IOException("LEGACY_VAULT_LIMIT");
        // The vault is decrypted for the current Windows user, with fixed entropy bytes that must
        // match those used to protect it.
        var decrypted = ProtectedData.Unprotect(File.ReadAllBytes(legacyVault), System.Text.Encoding.UTF8.GetBytes("RenteVik.Manager.v1"), DataProtectionScope.CurrentUser);
        try
        {
            using var doc = JsonDocument.Parse(decrypted);
            var root = doc.RootElement;
            // modelKeys needs a model id to pick a nested entry. Other fields are read from the
            // top level, and a missing one becomes empty and fails the check below.
            var secret = sourceField == "modelKeys" ? root.GetProperty("modelKeys").GetProperty(modelId ?? throw new InvalidDataException("MODEL_ID_REQUIRED")).GetString() : Text(root, sourceField);
            if (string.IsNullOrWhiteSpace(secret)) throw new InvalidDataException("DEDICATED_KEY_MISSING");
            // An existing destination must already hold the same account, group and secret under
            // this reference and revision, so repeated imports are idempotent.
            if (File.Exists(destinationVault))
            {
                var existing = CredentialVault.ReadExact(destinationVault, reference, revision);
                if (existing.Account != account || existing.Group != group || existing.Secret != secret) throw new IOException("MIGRATION_VAULT_CONFLICT");
                existing.Secret = "";
            }
            else
            {
                CredentialVault.ImportNew(destinationVault, [new CredentialEntry { Reference = reference, Revision = revision, Account = account, Group = group, Secret = secret }]);
            }
            return new(destinationVault, reference, revision, account, group, true);
        }
        finally { CryptographicOperations.ZeroMemory(decrypted); }
    }
}
