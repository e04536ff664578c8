/*
 * Manages product API keys for two roles, "gpt" and "auto", together with a JSON receipt file that
 * records which model identifiers each saved key revision could read. Save, Ensure and Refresh
 * call the verifier for live directories and merge the results into the receipts. EnsureVision and
 * VerifiedModels only consult the stored receipts. Every read and write of the receipt file goes
 * through ReadReceipts and WriteReceipts. ProductLaunchCompatibility separately decides whether a
 * saved runtime plan on disk may still be launched.
 */
using RenteVik.Next.Adapters.Windows;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

/// <summary>Durable verification evidence for one model identifier directory.</summary>
public sealed record KeyDirectoryReceipt(
    string Role,
    string Revision,
    string[] Models,
    DateTimeOffset CheckedAt,
    int Version = 1);

/// <summary>Credentials capable of reading their complete model directory.</summary>
public sealed class ProductCredentials
{
    /// <summary>
    /// Resolves role keys such as "product/gpt" to pointers whose Revision ties a receipt to one
    /// stored key.
    /// </summary>
    private readonly CredentialReferences _references;
    /// <summary>
    /// Turns a resolved pointer into the secret that is handed to the verifier.
    /// </summary>
    private readonly Func<CredentialPointer, string> _read;
    private readonly ModelDirectoryVerifier _verifier;
    /// <summary>
    /// The receipt file is a JSON object keyed by role name.
    /// </summary>
    private readonly string _receiptFile;

    public ProductCredentials(CredentialReferences references, Func<CredentialPointer, string> read,
        ModelDirectoryVerifier verifier, string receiptFile)
    {
        _references = references;
        _read = read;
        _verifier = verifier;
        _receiptFile = receiptFile;
    }

    /// <summary>Validates and verifies one or both keys, then saves them with fresh directory receipts.</summary>
    public async Task Save(string? gpt, string? auto, CancellationToken cancellation = default)
    {
        // Trims both inputs and drops blank ones, so Save(" k1 ", null) leaves only ("gpt", "k1")
        // pending.
        var pending = new[] { ("gpt", gpt?.Trim()), ("auto", auto?.Trim()) }.Where(x => !string.IsNullOrWhiteSpace(x.Item2)).ToArray();
        if (pending.Length == 0) return;
        foreach (var (role, secret) in pending)
        {
            // Every key is validated before any network read, so one bad key aborts the call
            // before anything is verified or stored.
            var issue = CredentialInput.Error("local-user", secret, confirmed: true);
            if (issue is not null) throw new InvalidDataException(issue);
        }
        var directories = new Dictionary<string, string[]>();
        // All directories are read before anything is saved, so a failed read for either key
        // leaves stored keys and receipts untouched.
        foreach (var (role, secret) in pending) directories[role] = await _verifier.Read(secret!, role, cancellation);
        cancellation.ThrowIfCancellationRequested();
        // Saves all pending keys in one call; the returned map, keyed by "product/" plus role,
        // supplies the revisions for the receipts.
        var saved = _references.SaveMany(pending.Select(x => new CredentialSave(
            "product/" + x.Item1, "local-user", "product-" + x.Item1, x.Item2!, true)).ToArray());
        // Existing receipts are loaded and merged, so saving only one key keeps the other role's
        // receipt.
        var receipts = ReadReceipts();
        foreach (var (role, _) in pending) receipts[role] = new KeyDirectoryReceipt(
            role, saved["product/" + role].Revision, directories[role], DateTimeOffset.UtcNow);
        WriteReceipts(receipts);
    }

    /// <summary>
    /// Requires both keys to exist and re-reads a role's directory only when its receipt cannot be
    /// trusted. It then throws unless the model's own role lists the model id.
    /// </summary>
    public async Task Ensure(ProductModel model, CancellationToken cancellation, bool setup = false)
    {
        var receipts = ReadReceipts();
        var changed = false;
        foreach (var role in new[] { "gpt", "auto" })
        {
            var reference = _references.Resolve("product/" + role) ?? throw new InvalidOperationException(
                role.ToUpperInvariant() + "_KEY_REQUIRED");
            // Re-verifies when any of these holds: the receipt is missing or malformed; its
            // revision differs from the current key; the model belongs to this role but is not
            // listed. In setup mode, a receipt dated in the future or older than 15 minutes also
            // triggers it, so a receipt checked 20 minutes ago is re-read.
            if (!receipts.TryGetValue(role, out var receipt) || receipt is null || receipt.Version != 1 ||
                receipt.Role != role || receipt.Revision != reference.Revision || receipt.Models is null ||
                (model.KeyRole == role && !receipt.Models.Contains(model.Id, StringComparer.Ordinal)) ||
                setup && (receipt.CheckedAt > DateTimeOffset.UtcNow || DateTimeOffset.UtcNow - receipt.CheckedAt > TimeSpan.FromMinutes(15)))
            {
                var verified = await _verifier.Read(_read(reference), role, cancellation);
                receipts[role] = new KeyDirectoryReceipt(role, reference.Revision, verified, DateTimeOffset.UtcNow);
                changed = true;
            }
            // Role validation runs on cached receipts as well as fresh ones.
            ModelDirectoryVerifier.ValidateRole(role, receipts[role].Models);
        }
        // The file is rewritten only when some receipt was re-read.
        if (changed) WriteReceipts(receipts);
        // Checked after re-verification, so a fresh directory that still lacks the model fails
        // here.
        if (!receipts[model.KeyRole].Models.Contains(model.Id, StringComparer.Ordinal))
            throw new InvalidOperationException(model.KeyRole.ToUpperInvariant() + "_KEY_MODEL_UNAVAILABLE");
    }

    /// <summary>Re-reads the auto key's model directory and records it.</summary>
    public Task<string[]> RefreshAuto(CancellationToken cancellation = default) => Refresh("auto", cancellation);

    /// <summary>
    /// Always performs a live read, whatever the receipts say, then stores the result for that
    /// role.
    /// </summary>
    public async Task<string[]> Refresh(string role, CancellationToken cancellation = default)
    {
        if (role is not ("gpt" or "auto")) throw new ArgumentException("KEY_ROLE_INVALID");
        var pointer = _references.Resolve("product/" + role) ?? throw new InvalidOperationException(
            role.ToUpperInvariant() + "_KEY_REQUIRED");
        var models = await _verifier.Read(_read(pointer), role, cancellation);
        // Receipts are loaded after the network read, which keeps the other role's receipt in the
        // merge.
        var receipts = ReadReceipts();
        receipts[role] = new KeyDirectoryReceipt(role, pointer.Revision, models, DateTimeOffset.UtcNow);
        WriteReceipts(receipts);
        return models;
    }

    /// <summary>
    /// Makes no network call and only checks that the stored auto receipt matches the current auto
    /// key revision and lists the model.
    /// </summary>
    public void EnsureVision(string model)
    {
        var reference = _references.Resolve("product/auto");
        var receipts = ReadReceipts();
        if (reference is null || !receipts.TryGetValue("auto", out var receipt) || receipt.Revision != reference.Revision ||
            !receipt.Models.Contains(model, StringComparer.Ordinal))
            throw new InvalidOperationException("VISION_MODEL_UNAVAILABLE");
    }

    /// <summary>
    /// Uses the same receipt checks as Ensure, but never re-reads a directory; the spread returns a
    /// new array rather than the stored one.
    /// </summary>
    public string[] VerifiedModels(string role)
    {
        var reference = _references.Resolve("product/" + role);
        var receipts = ReadReceipts();
        if (reference is null || !receipts.TryGetValue(role, out var receipt) || receipt is null ||
            receipt.Version != 1 || receipt.Role != role || receipt.Revision != reference.Revision ||
            receipt.Models is null)
            throw new InvalidOperationException(role.ToUpperInvariant() + "_KEY_DIRECTORY_REQUIRED");
        ModelDirectoryVerifier.ValidateRole(role, receipt.Models);
        return [.. receipt.Models];
    }

    private Dictionary<string, KeyDirectoryReceipt> ReadReceipts()
    {
        ManagedPaths.RejectLinks(_receiptFile);
        // A missing file, a file over 4 MiB (4,194,304 bytes) or malformed JSON reads as an empty
        // map, which makes Ensure re-verify both roles.
        if (!File.Exists(_receiptFile) || new FileInfo(_receiptFile).Length > 4_194_304)
            return [];
        try { return JsonSerializer.Deserialize<Dictionary<string, KeyDirectoryReceipt>>(File.ReadAllBytes(_receiptFile)) ?? []; }
        catch (JsonException) { return []; }
    }

    private void WriteReceipts(Dictionary<string, KeyDirectoryReceipt> receipts)
    {
        ManagedPaths.RejectLinks(_receiptFile);
        Directory.CreateDirectory(Path.GetDirectoryName(_receiptFile)!);
        ManagedPaths.Restrict(Path.GetDirectoryName(_receiptFile));
        // A uniquely named sibling file and CreateNew keep two writers from sharing the same
        // temporary file.
        var temporary = _receiptFile + ".next-" + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, receipts);
            // The data reaches disk before the swap, so readers see either the whole old file or
            // the whole new one.
            stream.Flush(flushToDisk: true);
        }
        if (File.Exists(_receiptFile)) File.Replace(temporary, _receiptFile, null);
        else File.Move(temporary, _receiptFile);
    }
}

/// <summary>Compatibility rules for runtime pairs already recorded on disk.</summary>
public static class ProductLaunchCompatibility
{
    public const int CurrentContract = 1;

    /// <summary>
    /// Matches by prefix, so any build string that starts with one of the listed prefixes counts as
    /// known.
    /// </summary>
    public static bool KnownBuild(string? build) => build is not null &&
        new[]
        {
            "configurator-0.6.11-r23-", "configurator-0.6.12-r24-",
            "configurator-0.6.13-r25-", "configurator-0.6.14-r26-",
            "configurator-0.6.15-r27-"
        }.Any(build.StartsWith);

    /// <summary>Accepts the current, known old-build, or safe catalog-only transition runtime.</summary>
    public static bool Accepts(SavedPlan? saved, string runtimeRoot)
    {
        try
        {
            // Contract 1 is accepted as it is; contract 0 only with a known build; any other value
            // is rejected.
            if (saved?.Paths is null || saved.Plan?.Profile is null ||
                (saved.LaunchContract != CurrentContract &&
                 (saved.LaunchContract != 0 || !KnownBuild(saved.Build)))) return false;
            // The trailing separator means a runtime under the root matches, but a sibling folder
            // whose name merely starts with the root's name does not.
            var root = Path.GetFullPath(runtimeRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var runtime = Path.GetFullPath(saved.Runtime);
            if (!runtime.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                !Path.GetFileName(runtime).StartsWith("runtime-", StringComparison.Ordinal)) return false;
            var completion = Path.Combine(runtime, "complete.json");
            ManagedPaths.RejectLinks(completion);
            if (!File.Exists(completion) || new FileInfo(completion).Length > 1_048_576) return false;
            using var doc = JsonDocument.Parse(File.ReadAllBytes(completion));
            // GetProperty throws when a property is absent, and the catch below turns that into a
            // false result.
            if (doc.RootElement.GetProperty("Version").GetInt32() != 1) return false;
            // Plans with an adapter also require a layout ledger whose adapterBuild matches the
            // expected value.
            if (saved.Adapter is not null)
            {
                var layout = Path.Combine(runtime, "product-layout.json");
                ManagedPaths.RejectLinks(layout);
                if (!File.Exists(layout) || new FileInfo(layout).Length > 1_048_576) return false;
                using var ledger = JsonDocument.Parse(File.ReadAllBytes(layout));
                if (ledger.RootElement.GetProperty("adapterBuild").GetString() !=
                    "model-catalog-r1") return false;
            }
            var required = new List<string> { saved.Paths.Auth };
            if (saved.Adapter is not null) required.Add(saved.Paths.Adapter);
            return required.All(relative =>
            {
                // Each required file must resolve inside the runtime folder, exist, and appear in
                // complete.json's Files with the same path and size. Backslashes count as slashes,
                // so "a\\b.json" of 120 bytes matches an entry "a/b.json" with Size 120.
                var file = Path.GetFullPath(Path.Combine(runtime, relative));
                ManagedPaths.RejectLinks(file);
                return file.StartsWith(runtime + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                       File.Exists(file) &&
                       doc.RootElement.GetProperty("Files").EnumerateArray().Any(x =>
                           x.GetProperty("Path").GetString()?.Replace('\\', '/') == relative.Replace('\\', '/') &&
                           x.GetProperty("Size").GetInt64() == new FileInfo(file).Length);
            });
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
            or KeyNotFoundException or ArgumentException or InvalidOperationException) { return false; }
    }
}
