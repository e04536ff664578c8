/*
 * Signs release manifests with a new P-256 key for each test and checks UpdateTrust.Verify, the
 * caching, skip and snooze rules of UpdateNotice, and UpdateTransaction's backup and restore. It
 * also checks configuration checkpoints, all on folders made by the tests. Install builds the
 * installation layout that ValidateInstallation reads, and UpdateWorkerTests reuse it.
 * UpdateWorkerTests point XDG_DATA_HOME and CODEX_HOME at new folders and restore them in Dispose.
 * Job writes what the worker expects to find before it runs: a backup, a configuration checkpoint,
 * job.json, and pending.json pointing at the task.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenteVik.Configurator.Updates;

namespace RenteVik.Tests;

/// <summary>Signed release feed, update notices and the file transaction, each on files made here.</summary>
public sealed class UpdatesTests
{
    /// <summary>
    /// Each test gets its own key, and Pem exports only its public half as SPKI PEM.
    /// </summary>
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private string Pem => key.ExportSubjectPublicKeyInfoPem();

    /// <summary>
    /// A release that passes every feed rule: an https URL on the allowed host and path, a
    /// 64-hex-digit hash and a size within the limit. Only the version varies.
    /// </summary>
    internal static UpdateRelease Release(string version) => new(1, UpdateTrust.Product, "stable", "windows-x64", version,
        "https://download.updates.example/codex-configurator/stable/setup-" + version + ".exe", 131_000_000, new string('a', 64),
        "新版说明", 19041, 1, new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero));

    private byte[] Sign(object release, ECDsa? signer = null)
    {
        // The payload is serialized with UpdateTrust.Json, and those exact bytes are signed with
        // ECDSA over SHA-256.
        var payload = JsonSerializer.SerializeToUtf8Bytes(release, UpdateTrust.Json);
        // The envelope carries the payload and the signature, each base64-encoded. The signer
        // defaults to the test's key.
        return JsonSerializer.SerializeToUtf8Bytes(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String((signer ?? key).SignData(payload, HashAlgorithmName.SHA256)) });
    }

    /// <summary>
    /// Returns the message of whatever exception is thrown; the test fails if nothing is thrown.
    /// </summary>
    private static string Code(Action action) => Assert.ThrowsAny<Exception>(action).Message;

    /// <summary>An installation as the setup leaves it: marker, uninstaller and a program folder with its layout manifest.</summary>
    internal static string Install(string root, string version)
    {
        var program = Path.Combine(root, "程序文件");
        Directory.CreateDirectory(program);
        File.WriteAllText(Path.Combine(root, "安装信息.ini"), $"[Install]\nProduct=RenteVik.Codex.Configurator\nLocation={root}\n");
        File.WriteAllText(Path.Combine(root, "卸载天屿云链配置器.exe"), "uninstaller");
        var executable = "configurator " + version;
        // The executable's content includes the version, so a restore can be checked by reading
        // the file.
        File.WriteAllText(Path.Combine(program, "RenteVik.Configurator.exe"), executable);
        // The manifest records the executable's size; "configurator 1.0.0" is 18 ASCII characters,
        // so its length equals its byte count. ValidateInstallation returns this userVersion.
        File.WriteAllText(Path.Combine(program, "product-layout.json"), JsonSerializer.Serialize(new
        {
            schemaVersion = 1, kind = "configurator-user", userVersion = version, buildId = "test",
            files = new[] { new { path = "RenteVik.Configurator.exe", bytes = executable.Length } }
        }));
        return root;
    }

    [Fact]
    public void Verify_AcceptsOnlyAReleaseSignedByTheGivenKey()
    {
        var envelope = Sign(Release("2.0.0"));
        var update = UpdateTrust.Verify(envelope, Pem);
        Assert.Equal(Release("2.0.0"), update.Release);
        // The envelope is kept byte for byte as it arrived.
        Assert.Equal(envelope, update.Envelope);

        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A valid envelope checked against another key's public key is refused.
        Assert.Equal("UPDATE_SIGNATURE_INVALID", Code(() => UpdateTrust.Verify(envelope, other.ExportSubjectPublicKeyInfoPem())));
        var signed = JsonDocument.Parse(envelope).RootElement;
        // A different payload paired with the original signature.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(Release("9.0.0"), UpdateTrust.Json)),
            signature = signed.GetProperty("signature").GetString()
        });
        Assert.Equal("UPDATE_SIGNATURE_INVALID", Code(() => UpdateTrust.Verify(tampered, Pem)));
    }

    [Fact]
    public void Verify_RefusesSignedReleasesOutsideTheFeedRules()
    {
        var good = Release("2.0.0");
        // Plain http is refused, and so is another host with the same path.
        Assert.Equal("UPDATE_URL_INVALID", Code(() => UpdateTrust.Verify(Sign(good with { Url = "http://download.updates.example/codex-configurator/a.exe" }), Pem)));
        Assert.Equal("UPDATE_URL_INVALID", Code(() => UpdateTrust.Verify(Sign(good with { Url = "https://elsewhere.example/codex-configurator/a.exe" }), Pem)));
        // Each of these releases changes one field and is properly signed, yet each must break a
        // manifest rule.
        foreach (var release in new[] { good with { Product = "Other" }, good with { Platform = "windows-arm64" }, good with { UpdaterProtocol = 2 },
            good with { Bytes = UpdateTrust.MaximumPackageBytes + 1 }, good with { Sha256 = "not-hex" }, good with { Version = "2.0" } })
            Assert.Equal("UPDATE_MANIFEST_INVALID", Code(() => UpdateTrust.Verify(Sign(release), Pem)));
        // An envelope one byte over MaximumManifestBytes is refused with the manifest code; its
        // bytes are all zero.
        Assert.Equal("UPDATE_MANIFEST_INVALID", Code(() => UpdateTrust.Verify(new byte[UpdateTrust.MaximumManifestBytes + 1], Pem)));
    }

    [Fact]
    public async Task Notice_OffersOnlyNewerReleases_AndHonoursSkipAndSnooze()
    {
        var notices = new UpdateNotice(AdaptersWindowsTests.Folder());
        var now = new DateTimeOffset(2026, 12, 10, 8, 0, 0, TimeSpan.Zero);
        var published = "2.0.0";
        // The fetch ignores its argument and returns whatever `published` names at call time,
        // signed with the test key.
        Task<SignedUpdate?> Check(string current, DateTimeOffset at, int windowsBuild = 22631) => notices.Check(
            _ => Task.FromResult(new SignedUpdate(Release(published), Sign(Release(published)))), Pem, current, at, windowsBuild, default);

        // The first check fetches and offers 2.0.0 to 1.0.0.
        Assert.Equal("2.0.0", (await Check("1.0.0", now))!.Release.Version);
        // Within six hours the verified cache answers; it is offered only to an older configurator on
        // a Windows build the release supports.
        Assert.Null(await Check("2.0.0", now.AddHours(1)));
        Assert.Null(await Check("1.0.0", now.AddHours(1), 19000));

        notices.Skip("2.0.0");
        // After 2.0.0 is skipped, a check two hours later offers nothing.
        Assert.Null(await Check("1.0.0", now.AddHours(2)));
        published = "2.0.1";
        // Seven hours on, past the six-hour cache, the feed is read again and the new 2.0.1 is
        // offered despite the skip of 2.0.0.
        Assert.Equal("2.0.1", (await Check("1.0.0", now.AddHours(7)))!.Release.Version);

        notices.Snooze(now.AddHours(8));
        // After the snooze call, a check one hour later is silent, while one 25 hours after the
        // snooze time offers 2.0.1 again.
        Assert.Null(await Check("1.0.0", now.AddHours(9)));
        Assert.Equal("2.0.1", (await Check("1.0.0", now.AddHours(33)))!.Release.Version);
    }

    [Fact]
    public void Transaction_RestoresTheBackedUpInstallation()
    {
        var installation = Install(AdaptersWindowsTests.Folder(), "1.0.0");
        var backup = Path.Combine(AdaptersWindowsTests.Folder(), "backup");
        // The receipt lists program-folder files before root files, with forward-slash relative
        // paths.
        var receipt = UpdateTransaction.Backup(installation, backup);
        Assert.Equal(["程序文件/RenteVik.Configurator.exe", "程序文件/product-layout.json", "安装信息.ini", "卸载天屿云链配置器.exe"], receipt.Files);
        // A second backup into the same folder never mixes with the first.
        Assert.ThrowsAny<IOException>(() => UpdateTransaction.Backup(installation, backup));

        // Overwrites the files in place with version 2.0.0.
        Install(installation, "2.0.0");
        UpdateTransaction.Restore(backup, receipt);
        // The restore brings back the version recorded in the layout manifest and the executable
        // content.
        Assert.Equal("1.0.0", UpdateFiles.ValidateInstallation(installation));
        Assert.Equal("configurator 1.0.0", File.ReadAllText(Path.Combine(installation, "程序文件", "RenteVik.Configurator.exe")));
    }

    [Fact]
    public void Transaction_RefusesABackupThatDoesNotMatchItsReceipt()
    {
        var installation = Install(AdaptersWindowsTests.Folder(), "1.0.0");
        var backup = Path.Combine(AdaptersWindowsTests.Folder(), "backup");
        var receipt = UpdateTransaction.Backup(installation, backup);
        Install(installation, "2.0.0");

        // A receipt may not add a file the backed-up layout does not declare, even one lying in the backup.
        File.WriteAllText(Path.Combine(backup, "程序文件", "extra.dll"), "extra");
        // The receipt names an extra file that is present in the backup but not in the backed-up
        // layout.
        Assert.Equal("UPDATE_BACKUP_INVALID", Code(() => UpdateTransaction.Restore(backup, receipt with { Files = [.. receipt.Files, "程序文件/extra.dll"] })));
        // Here a file in the receipt is replaced with one the layout does not declare.
        Assert.Equal("UPDATE_BACKUP_INVALID", Code(() => UpdateTransaction.Restore(backup, receipt with { Files = [.. receipt.Files[..3], "other.exe"] })));
        // Here the receipt's version differs from the backup.
        Assert.Equal("UPDATE_BACKUP_INVALID", Code(() => UpdateTransaction.Restore(backup, receipt with { Version = "2.0.0" })));
        File.Delete(Path.Combine(backup, "卸载天屿云链配置器.exe"));
        // A file missing from the backup gets its own code, different from the mismatch code.
        Assert.Equal("UPDATE_BACKUP_INCOMPLETE", Code(() => UpdateTransaction.Restore(backup, receipt)));
        // None of the refused restores changed the installation.
        Assert.Equal("2.0.0", UpdateFiles.ValidateInstallation(installation));
    }

    [Fact]
    public void Checkpoint_RestoresCapturedFiles_AndRemovesOnesThatDidNotExist()
    {
        var root = AdaptersWindowsTests.Folder();
        var home = AdaptersWindowsTests.Folder();
        var file = Path.Combine(root, "checkpoint.json");
        File.WriteAllText(Path.Combine(root, "state.json"), "{\"before\":true}");
        // The checkpoint records state.json's content and the fact that config.toml does not exist
        // in home.
        UpdateConfigurationCheckpoint.Capture(file, root, home);
        File.WriteAllText(Path.Combine(root, "state.json"), "{\"after\":true}");
        File.WriteAllText(Path.Combine(home, "config.toml"), "model = \"after\"\n");

        // Restoring with a different home than the one captured is refused.
        Assert.Equal("UPDATE_CONFIGURATION_SCOPE_CHANGED", Code(() => UpdateConfigurationCheckpoint.Restore(file, root, AdaptersWindowsTests.Folder())));
        UpdateConfigurationCheckpoint.Restore(file, root, home);
        Assert.Equal("{\"before\":true}", File.ReadAllText(Path.Combine(root, "state.json")));
        // A file that did not exist at capture time is removed by the restore.
        Assert.False(File.Exists(Path.Combine(home, "config.toml")));
    }
}

/// <summary>
/// The collection turns off parallel runs, because the worker tests change process-wide environment
/// variables.
/// </summary>
[CollectionDefinition(nameof(UpdateRoot), DisableParallelization = true)]
public sealed class UpdateRoot;

/// <summary>
/// The worker's decisions on jobs under a real update root: the per-user data folder and CODEX_HOME
/// point at folders made for each test, so these tests run alone.
/// </summary>
[Collection(nameof(UpdateRoot))]
public sealed class UpdateWorkerTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so these are the values before the tests
    /// change them.
    /// </summary>
    private readonly string? data = Environment.GetEnvironmentVariable("XDG_DATA_HOME"), codex = Environment.GetEnvironmentVariable("CODEX_HOME");
    private readonly string installation = AdaptersWindowsTests.Folder();
    /// <summary>
    /// The progress reports have no handler attached.
    /// </summary>
    private readonly Progress<string> progress = new();

    public UpdateWorkerTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", AdaptersWindowsTests.Folder());
        Environment.SetEnvironmentVariable("CODEX_HOME", AdaptersWindowsTests.Folder());
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        Environment.SetEnvironmentVariable("CODEX_HOME", codex);
    }

    private static string Config => Path.Combine(UpdateConfigurationCheckpoint.CodexHome, "config.toml");

    /// <summary>
    /// Writes the model into the config file; the tests later look for this value to see which
    /// configuration came back.
    /// </summary>
    private static void Configure(string model) => File.WriteAllText(Config, $"model_provider = \"rentevik\"\nmodel = \"{model}\"\n");

    /// <summary>What Start and StartRollback leave before the worker runs: backup, configuration, job and pending.json.</summary>
    private string Job(string phase, string previous, string version, string mode = "update", string? source = null)
    {
        // A new task folder holds the backup, the checkpoint and the job, in that order, matching
        // what the worker reads.
        var task = UpdateFiles.NewTask();
        UpdateTransaction.Backup(installation, Path.Combine(task, "backup"));
        UpdateConfigurationCheckpoint.Capture(Path.Combine(task, "configuration-before.json"), UpdateConfigurationCheckpoint.ProductRoot, UpdateConfigurationCheckpoint.CodexHome);
        // No process has this id, so the job's parent counts as exited.
        UpdateFiles.Write(Path.Combine(task, "job.json"), new UpdateJob(installation, previous, version, int.MaxValue, 0, phase, Mode: mode, SourceTask: source));
        // pending.json points at the newest task; later Job calls replace it.
        UpdateFiles.Write(Path.Combine(UpdateFiles.Root, "pending.json"), new PendingUpdate(task));
        return task;
    }

    [Fact]
    public async Task Recover_RestoresAnInterruptedInstall_AndLeavesAnUntouchedOneAsItIs()
    {
        UpdatesTests.Install(installation, "0.9.0");
        Configure("before");
        // The backup and checkpoint describe 0.9.0 and "before", and the changes made after them
        // stand for an install cut off midway.
        var task = Job("installing", "0.9.0", "1.0.0");
        UpdatesTests.Install(installation, "1.0.0");
        Configure("during");

        // Recovery picks up the pending task, puts back both the files and the configuration, and
        // marks the job failed.
        Assert.Equal(task, (await new UpdateWorker().RecoverAsync(progress)).TaskName);
        Assert.Equal("0.9.0", UpdateFiles.ValidateInstallation(installation));
        Assert.Contains("\"before\"", File.ReadAllText(Config));
        Assert.Equal("failed", UpdateWorker.ReadJob(task).Phase);

        // In the prepared phase nothing has been installed yet, so recovery leaves the 1.0.0 files
        // alone and only marks the job failed.
        var prepared = Job("prepared", "0.9.0", "1.0.0");
        UpdatesTests.Install(installation, "1.0.0");
        await new UpdateWorker().RecoverAsync(progress);
        Assert.Equal("1.0.0", UpdateFiles.ValidateInstallation(installation));
        Assert.Equal("failed", UpdateWorker.ReadJob(prepared).Phase);
    }

    [Fact]
    public void Migration_StaysPendingUntilItSucceeds_ThenTheUpdateCanBeRolledBack()
    {
        UpdatesTests.Install(installation, "0.9.0");
        // A migrating job whose target is the running version.
        var task = Job("migrating", "0.9.0", UpdateTrust.CurrentVersion);
        Assert.Equal(task, UpdateWorker.MigrationTask());
        // A failed migration moves the job to configurationPending, and the same task is still
        // offered for migration.
        UpdateWorker.FinishMigration(task, false);
        Assert.Equal("configurationPending", UpdateWorker.ReadJob(task).Phase);
        Assert.Equal(task, UpdateWorker.MigrationTask());
        // After a successful migration no migration task remains, and the finished update becomes
        // the rollback candidate.
        UpdateWorker.FinishMigration(task, true);
        Assert.Null(UpdateWorker.MigrationTask());
        Assert.Equal(task, UpdateWorker.RollbackTask());

        // An update to a version other than the one running offers no rollback.
        Job("completed", "0.9.0", "9.9.9");
        // pending.json now points at a job whose target is not the running version, so no rollback
        // is offered.
        Assert.Null(UpdateWorker.RollbackTask());
    }

    /// <summary>A completed update from 0.9.0 to the running version, and the rollback job StartRollback makes for it.</summary>
    private (string Update, string Rollback) Updated(string? capturedHome = null)
    {
        UpdatesTests.Install(installation, "0.9.0");
        Configure("before-update");
        var update = Job("completed", "0.9.0", UpdateTrust.CurrentVersion);
        if (capturedHome is not null)
            UpdateConfigurationCheckpoint.Capture(Path.Combine(update, "configuration-before.json"), UpdateConfigurationCheckpoint.ProductRoot, capturedHome);
        UpdatesTests.Install(installation, UpdateTrust.CurrentVersion);
        Configure("after-update");
        Assert.Equal(update, UpdateWorker.RollbackTask());
        // The rollback job goes from the running version back to 0.9.0 and names the update as its
        // source task.
        return (update, Job("prepared", UpdateTrust.CurrentVersion, "0.9.0", "rollback", update));
    }

    [Fact]
    public async Task Rollback_RestoresThePreviousVersionAndItsConfiguration_Once()
    {
        var (update, rollback) = Updated();
        // The rollback puts back the 0.9.0 files and the configuration captured before the update.
        await Planner.RollbackAsync(progress);
        Assert.Equal("0.9.0", UpdateFiles.ValidateInstallation(installation));
        Assert.Contains("\"before-update\"", File.ReadAllText(Config));
        // The update is marked rolledBack and the rollback job completed, so no further rollback
        // is offered.
        Assert.Equal("rolledBack", UpdateWorker.ReadJob(update).Phase);
        Assert.Equal("completed", UpdateWorker.ReadJob(rollback).Phase);
        Assert.Null(UpdateWorker.RollbackTask());
    }

    [Fact]
    public async Task Rollback_ThatFailsAfterFilesChanged_PutsBackWhatRanBeforeIt()
    {
        // The update's configuration was captured for another CODEX_HOME, so restoring it stops.
        var (update, rollback) = Updated(AdaptersWindowsTests.Folder());
        // The configuration restore fails, and the rollback reports the manual-rollback code.
        Assert.Equal("UPDATE_MANUAL_ROLLBACK_FAILED", (await Assert.ThrowsAsync<IOException>(() => Planner.RollbackAsync(progress))).Message);
        // The files that the rollback had already replaced are put back to the running version,
        // with the later configuration.
        Assert.Equal(UpdateTrust.CurrentVersion, UpdateFiles.ValidateInstallation(installation));
        Assert.Contains("\"after-update\"", File.ReadAllText(Config));
        // The rollback job records the scope error that stopped it.
        Assert.Equal(("failed", "UPDATE_CONFIGURATION_SCOPE_CHANGED"), (UpdateWorker.ReadJob(rollback).Phase, UpdateWorker.ReadJob(rollback).Error));
        // The update was left as it was, so it is offered again.
        Assert.Equal(update, UpdateWorker.RollbackTask());
    }
}
