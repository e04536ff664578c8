/*
 * Tests installing the image skill through the install-image-skill-stdin command and through
 * ImageSkillSupport, against the ImageGateway process shared by the whole test class. Skill builds
 * a copy of the skill data for one version, with a manifest pointing at that gateway. The tests
 * check that the skill lands in both the .agents and .codex folders of a per-test profile, and
 * that the key is stored encrypted with CurrentUser DPAPI and a fixed entropy string. They also
 * check that a broken install leaves the previous version and receipt in place. Finally, an older
 * package must neither replace a newer install nor report ready.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;

namespace RenteVik.Tests;

/// <summary>The stand-in gateway in stubs/image-gateway (built with the tests), started once for the class.</summary>
public sealed class ImageGateway : IDisposable
{
    /// <summary>
    /// The executable path includes the build configuration this test assembly was compiled with,
    /// so each configuration starts its matching gateway build. Standard output is redirected so
    /// that ApiBase can read it.
    /// </summary>
    readonly Process process = Process.Start(new ProcessStartInfo(AdaptersCodexTests.Repo("stubs", "image-gateway", "bin",
        typeof(ImageGateway).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration, "net10.0", "image-gateway")) { RedirectStandardOutput = true })!;
    /// <summary>
    /// Takes the first line the gateway writes to standard output as its API base. It is read once
    /// and then cached, so later calls do not wait on further output.
    /// </summary>
    public string ApiBase => apiBase ??= process.StandardOutput.ReadLine()!;
    string? apiBase;
    /// <summary>
    /// Kill stops the process. As a class fixture, this runs after all tests in the class.
    /// </summary>
    public void Dispose() { process.Kill(); process.Dispose(); }
}

/// <summary>Sets up the image skill from tests/RenteVik.Tests/data/image-skill into a profile folder made per test.</summary>
public class ImageSkillTests(ImageGateway gateway) : IClassFixture<ImageGateway>
{
    const string Key = "sk-image-skill-test-key-0000";
    /// <summary>
    /// Per-test profile root. The credential and receipt paths below sit under its AppData folder.
    /// </summary>
    readonly string profile = Directory.CreateTempSubdirectory("image-profile-").FullName;
    string Credential => Path.Combine(profile, "AppData", "Local", "RenteVik", "Codex", "rentevik-image.credential");
    string Receipt => Path.Combine(profile, "AppData", "Local", "RenteVik", "Codex", "skill-update", "installed.json");
    /// <summary>
    /// Reads the installed SKILL.md under the given top folder. Tests compare the two folders or
    /// check the version suffix.
    /// </summary>
    string Installed(string folder) => File.ReadAllText(Path.Combine(profile, folder, "skills", "rentevik-image", "SKILL.md"));

    /// <summary>A copy of the test skill at this version, its SKILL.md ending in the version, pointed at the stand-in gateway.</summary>
    string Skill(string version)
    {
        var data = AdaptersCodexTests.Repo("tests", "RenteVik.Tests", "data", "image-skill");
        var skill = Directory.CreateTempSubdirectory("image-skill-").FullName;
        foreach (var file in Directory.GetFiles(data, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(skill, Path.GetRelativePath(data, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Appends the version so the installed SKILL.md ends in it, which is how tests tell which
        // install is present.
        File.AppendAllText(Path.Combine(skill, "rentevik-image", "SKILL.md"), version);
        // The manifest carries the version being installed and the gateway's base address.
        File.WriteAllText(Path.Combine(skill, "package-manifest.json"), JsonSerializer.Serialize(new { package_version = version, api_base = gateway.ApiBase }));
        return skill;
    }

    ImageSkillSupport Support(string version) => new(Skill(version), profile, Credential);

    [Fact]
    public void Command_InstallsTheSkillWithItsProtectedKeyAndRefusesARejectedKey()
    {
        // The key goes in on standard input with a trailing newline. On success the command prints
        // one JSON status line and exits 0.
        var (code, output, _) = CommandsTests.Run(Key + "\n", "install-image-skill-stdin", Skill("2.0.0"), profile, Credential);
        Assert.Equal((0, "{\"status\":\"ready\",\"credentialVerified\":true,\"paidRequestMade\":false}"), (code, output.Trim()));
        Assert.Equal(Installed(".agents"), Installed(".codex"));
        var receipt = JsonNode.Parse(File.ReadAllText(Receipt))!;
        Assert.Equal(("2.0.0", Credential), (receipt["package_version"]!.GetValue<string>(), receipt["credential_path"]!.GetValue<string>()));
        var stored = File.ReadAllBytes(Credential);
        Assert.DoesNotContain(Key, Encoding.UTF8.GetString(stored));
        // Decrypting with the same entropy string and CurrentUser scope gives back the key, so the
        // file holds it encrypted for this user.
        Assert.Equal(Key, Encoding.UTF8.GetString(ProtectedData.Unprotect(stored, Encoding.UTF8.GetBytes("RenteVik.ImageSkill.Credential.v1"), DataProtectionScope.CurrentUser)));

        var other = Directory.CreateTempSubdirectory("image-profile-").FullName;
        (code, output, var error) = CommandsTests.Run("sk-short\n", "install-image-skill-stdin", Skill("2.0.0"), other, Path.Combine(other, "key.credential"));
        Assert.Equal((1, ""), (code, output));
        Assert.Equal(("IMAGE_SKILL_SETUP_FAILED", "IMAGE_SKILL_KEY_REJECTED"), (JsonNode.Parse(error)!["code"]!.GetValue<string>(), CommandsTests.TechnicalCode(error)));
        Assert.Empty(Directory.EnumerateFileSystemEntries(other));
    }

    [Fact]
    public async Task InterruptedInstall_IsRolledBackToTheCopyBeforeIt()
    {
        await Support("2.0.0").Ensure(Key, new Progress<OperationProgress>());
        // A file where the second target's parent folder belongs stops the install after the
        // first target has been replaced.
        Directory.Delete(Path.Combine(profile, ".codex"), true);
        Directory.CreateDirectory(Path.Combine(profile, ".codex"));
        File.WriteAllText(Path.Combine(profile, ".codex", "skills"), "");
        // The 2.1.0 install throws when it reaches the .codex target.
        await Assert.ThrowsAsync<IOException>(() => Support("2.1.0").Ensure(Key, new Progress<OperationProgress>()));
        // The first target and the receipt are back at 2.0.0, and no configurator-repair.json sits
        // next to the receipt.
        Assert.EndsWith("2.0.0", Installed(".agents"));
        Assert.Equal("2.0.0", JsonNode.Parse(File.ReadAllText(Receipt))!["package_version"]!.GetValue<string>());
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Receipt)!, "configurator-repair.json")));

        File.Delete(Path.Combine(profile, ".codex", "skills"));
        // Once the blocking file is gone, the same 2.1.0 install succeeds.
        await Support("2.1.0").Ensure(Key, new Progress<OperationProgress>());
        Assert.EndsWith("2.1.0", Installed(".codex"));
    }

    [Fact]
    public async Task NewerInstall_IsRefusedByTheCommandAndPreservedAsAConflictForTheConfigurator()
    {
        // EnsureForConfigurator reports through its result. SkillReady is true once 2.1.0 is
        // installed.
        Assert.True((await Support("2.1.0").EnsureForConfigurator(Key, new Progress<OperationProgress>())).SkillReady);
        // The plain Ensure path throws for an older package over a newer install.
        var refused = await Assert.ThrowsAsync<OperationFailure>(() => Support("2.0.0").Ensure(Key, new Progress<OperationProgress>()));
        Assert.Equal("IMAGE_SKILL_NEWER_INSTALL_INVALID", refused.Details.Code);

        // Given the same older package, the configurator path does not throw. It returns the
        // conflict code with SkillReady false and no backup folder, and both targets and the
        // receipt stay at 2.1.0.
        var result = await Support("2.0.0").EnsureForConfigurator(Key, new Progress<OperationProgress>());
        Assert.Equal(("IMAGE_SKILL_NEWER_INSTALL_INVALID", false, null), (result.PreservedConflict?.Code, result.SkillReady, result.BackupDirectory));
        Assert.EndsWith("2.1.0", Installed(".agents"));
        Assert.EndsWith("2.1.0", Installed(".codex"));
        Assert.Equal("2.1.0", JsonNode.Parse(File.ReadAllText(Receipt))!["package_version"]!.GetValue<string>());
    }
}
