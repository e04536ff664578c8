using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Sets up the image skill from the bundled payload: package-manifest.json names the package
/// version and the API base, and the rentevik-image folder beside it is the skill itself. The Key
/// is checked with a free model-list request, stored for the current user with DPAPI at the
/// credential path, and the skill is installed into both agent folders through ImageSkillRepair.
/// install-rentevik-image.ps1 is not run here; ImageUpdaterRepair runs it on Windows.
/// </summary>
public sealed class ImageSkillSupport(string skillDirectory, string userProfile, string credentialPath)
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenteVik.ImageSkill.Credential.v1");

    /// <summary>Where the installed skill looks for its Key unless its receipt names another path.</summary>
    public static string DefaultCredentialPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenteVik", "Codex", "rentevik-image.credential");

    /// <summary>
    /// A newer or unreadable installed copy, which the configurator keeps as a conflict, is refused
    /// here.
    /// </summary>
    public async Task Ensure(string apiKey, IProgress<OperationProgress> progress)
    {
        if ((await EnsureForConfigurator(apiKey, progress)).PreservedConflict is { } conflict) throw new OperationFailure(conflict);
    }

    public async Task<ImageSkillSetupResult> EnsureForConfigurator(string apiKey, IProgress<OperationProgress> progress)
    {
        var manifestPath = Path.Combine(skillDirectory, "package-manifest.json");
        ManagedPaths.RejectLinks(manifestPath);
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > 1_048_576) throw new IOException("RUNTIME_COMPONENT_MISSING");
        var manifest = JsonNode.Parse(File.ReadAllBytes(manifestPath)) as JsonObject;
        if (manifest?["package_version"]?.GetValue<string>() is not { } version || manifest["api_base"]?.GetValue<string>() is not { } apiBase) throw new InvalidDataException("IMAGE_SKILL_PACKAGE_INVALID");
        progress.Report(new("VerifyImageSkillKey"));
        await VerifyKey(new Uri(apiBase.TrimEnd('/') + "/models"), apiKey);
        progress.Report(new("SaveImageSkillCredential"));
        var plain = Encoding.UTF8.GetBytes(apiKey);
        try
        {
            var credential = Path.GetFullPath(credentialPath);
            Directory.CreateDirectory(Path.GetDirectoryName(credential)!);
            ImageSkillRepair.AtomicWrite(credential, ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            // The receipt tells the installed skill where its Key is.
            manifest["credential_path"] = credential;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
        progress.Report(new("InstallImageSkill"));
        try { return new(BackupDirectory: await ImageSkillRepair.Install(userProfile, version, prepared => Task.Run(() => Prepare(prepared, manifest)))); }
        // Install refuses these before it touches the profile, so the installed copy stays as it is.
        catch (InvalidDataException error) when (error.Message is "IMAGE_SKILL_NEWER_INSTALL_INVALID" or "IMAGE_SKILL_RECEIPT_INVALID")
        {
            return new(Failures.Describe(error, "ImageSkill", "InstallImageSkill"));
        }
    }

    /// <summary>
    /// Fills the prepared root as if it were the profile: the skill in both targets and the receipt
    /// in its update folder.
    /// </summary>
    private void Prepare(string prepared, JsonObject receipt)
    {
        foreach (var target in ImageSkillRepair.Targets(prepared)) Copy(Path.Combine(skillDirectory, "rentevik-image"), target);
        var updates = ImageSkillRepair.UpdateRoot(prepared);
        Directory.CreateDirectory(updates);
        ImageSkillRepair.AtomicWrite(Path.Combine(updates, "installed.json"), Encoding.UTF8.GetBytes(receipt.ToJsonString()));
    }

    private static void Copy(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var entry in Directory.EnumerateFileSystemEntries(source))
        {
            var destination = Path.Combine(target, Path.GetFileName(entry));
            if (Directory.Exists(entry)) Copy(entry, destination); else File.Copy(entry, destination);
        }
    }

    /// <summary>
    /// Lists the models the Key can see, which costs nothing, and needs one of the image models
    /// among them; no image is generated. Redirects are off so the Key only goes to this endpoint.
    /// </summary>
    private static async Task VerifyKey(Uri models, string apiKey)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(25), MaxResponseContentBufferSize = 2 * 1024 * 1024 };
        using var request = new HttpRequestMessage(HttpMethod.Get, models);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var response = await http.SendAsync(request);
        if (!response.IsSuccessStatusCode) throw Failure(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "IMAGE_SKILL_KEY_REJECTED" : "IMAGE_SKILL_KEY_CHECK_FAILED", (int)response.StatusCode);
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        if (!document.RootElement.GetProperty("data").EnumerateArray().Any(model => model.GetProperty("id").GetString() is "gpt-image-2" or "gpt-image-2-high" or "gpt-image-2.5"))
            throw Failure("IMAGE_SKILL_KEY_IMAGE_MISSING", (int)response.StatusCode);
    }

    private static OperationFailure Failure(string code, int status) => new(new FailureDetails(code, "ImageSkill", "VerifyKey", "DirectoryCheck", "0x00000000", status));
}
