using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;

namespace RenteVik.Configurator.Updates;

/// <summary>
/// Hands a downloaded update or a rollback to a worker and carries the job through its phases. Each
/// job keeps job.json, release.json, package.exe, backup/ and configuration-before.json in its own
/// task folder, and pending.json under Root names the latest job. The worker is this configurator
/// started from the task's backup copy, so the installation can be replaced underneath it.
/// An update goes prepared, installing, migrating, then completed, or configurationPending until the
/// user applies by hand, and later rolledBack; a rollback goes prepared, installing, completed; a job
/// that stopped ends failed, with the version from before it restored.
/// </summary>
public sealed class UpdateWorker
{
    private static string PendingPath => UpdateFiles.Child(UpdateFiles.Root, "pending.json");

    /// <summary>True while a worker holds the update mutex that Program creates.</summary>
    public static bool IsActive => Exists("Local\\RenteVikConfiguratorUpdate");

    private static bool Exists(string mutex)
    {
        try
        {
            if (!Mutex.TryOpenExisting(mutex, out var handle)) return false;
            handle.Dispose();
            return true;
        }
        // A mutex that exists but cannot be opened still belongs to a running configurator.
        catch (UnauthorizedAccessException) { return true; }
    }

    /// <summary>The task pending.json names, which must be a task folder of Root; null when there is none.</summary>
    internal static string? Pending()
    {
        if (!File.Exists(PendingPath)) return null;
        var task = UpdateFiles.Read<PendingUpdate>(PendingPath).TaskName;
        UpdateFiles.RequireTask(task);
        return task;
    }

    public static UpdateJob ReadJob(string task) => UpdateFiles.Read<UpdateJob>(UpdateFiles.Child(task, "job.json"));

    internal static void WriteJob(string task, UpdateJob job) => UpdateFiles.Write(UpdateFiles.Child(task, "job.json"), job);

    /// <summary>Records why a job stopped; the phase stays, so recovery knows whether files changed.</summary>
    internal static void Fail(string task, Exception error)
    {
        UpdateMessages.Record(error);
        WriteJob(task, ReadJob(task) with { Error = UpdateMessages.Code(error) });
    }

    /// <summary>The update whose configuration the new configurator has still to restore.</summary>
    public static string? MigrationTask() =>
        Pending() is { } task && ReadJob(task) is { Mode: "update", Phase: "migrating" or "configurationPending" } ? task : null;

    /// <summary>A failed migration stays pending as configurationPending until an apply succeeds.</summary>
    public static void FinishMigration(string task, bool success) =>
        WriteJob(task, ReadJob(task) with { Phase = success ? "completed" : "configurationPending" });

    /// <summary>
    /// The latest update, when it installed the version now running and its backup is complete. A
    /// failed rollback left that update as it was, so it is offered again.
    /// </summary>
    public static string? RollbackTask()
    {
        if (Pending() is not { } task) return null;
        var job = ReadJob(task);
        if (job is { Mode: "rollback", Phase: "failed", SourceTask: { } source })
        {
            UpdateFiles.RequireTask(source);
            job = ReadJob(task = source);
        }
        return job is { Mode: "update", Phase: "migrating" or "configurationPending" or "completed" } &&
            job.Version == UpdateTrust.CurrentVersion && File.Exists(UpdateFiles.Child(task, "backup/backup.json")) ? task : null;
    }

    public static void RequireClientExited()
    {
        var guard = new CodexProcessGuard(Path.Combine(UpdateConfigurationCheckpoint.ProductRoot, "runtime"), CoreThreadClient.IsOwned);
        if (guard.Inspect(UpdateConfigurationCheckpoint.CodexHome) != ClientActivity.Absent)
            throw new InvalidOperationException("UPDATE_CLIENT_RUNNING");
    }

    /// <summary>Checks the signed release again and hands the downloaded package to the worker.</summary>
    public static void Start(string task, SignedUpdate update)
    {
        UpdateFiles.RequireTask(task);
        var release = UpdateTrust.Verify(update.Envelope, UpdateTrust.PublicKey).Release;
        UpdateTrust.RequireCompatible(release, UpdateTrust.CurrentVersion, Environment.OSVersion.Version.Build);
        var installation = InstalledConfigurator();
        UpdateFiles.Write(UpdateFiles.Child(task, "release.json"), Convert.ToBase64String(update.Envelope));
        Hand(task, installation, release.Version, "update", null, "--perform-configurator-update");
    }

    /// <summary>Starts a rollback job of its own, which goes back to the version the given update replaced.</summary>
    public static void StartRollback(string task)
    {
        if (RollbackTask() is not { } offered || !Path.GetFullPath(offered).Equals(Path.GetFullPath(task), StringComparison.OrdinalIgnoreCase))
            throw new IOException("UPDATE_ROLLBACK_UNAVAILABLE");
        Hand(UpdateFiles.NewTask(), InstalledConfigurator(), ReadJob(offered).PreviousVersion, "rollback", offered, "--rollback-configurator-update");
    }

    private static string InstalledConfigurator()
    {
        var installation = UpdateFiles.RegisteredInstallation();
        // Only the registered copy updates itself; another copy would leave the installation as it was.
        if (!string.Equals(Environment.ProcessPath, UpdateFiles.Executable(installation), StringComparison.OrdinalIgnoreCase))
            throw new IOException("UPDATE_OPEN_INSTALLED_CONFIGURATOR");
        return installation;
    }

    /// <summary>
    /// The installed program is backed up and the configuration captured before the job is written,
    /// so no worker starts without its way back; pending.json then names the job.
    /// </summary>
    private static void Hand(string task, string installation, string version, string mode, string? source, string action)
    {
        RequireClientExited();
        var backup = UpdateFiles.Child(task, "backup");
        // A backup left by an earlier attempt on this task goes first, because Backup never mixes two.
        if (Directory.Exists(backup)) Directory.Delete(backup, true);
        var receipt = UpdateTransaction.Backup(installation, backup);
        UpdateConfigurationCheckpoint.Capture(UpdateFiles.Child(task, "configuration-before.json"),
            UpdateConfigurationCheckpoint.ProductRoot, UpdateConfigurationCheckpoint.CodexHome);
        using var self = Process.GetCurrentProcess();
        WriteJob(task, new UpdateJob(installation, receipt.Version, version, Environment.ProcessId,
            self.StartTime.ToUniversalTime().Ticks, "prepared", Mode: mode, SourceTask: source));
        UpdateFiles.Write(PendingPath, new PendingUpdate(task));
        Launch(task, action);
    }

    /// <summary>The worker runs from the backup copy of the program, never from the files it replaces.</summary>
    private static void Launch(string task, string action)
    {
        var executable = UpdateFiles.Child(task, "backup/程序文件/RenteVik.Configurator.exe");
        using var worker = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            ArgumentList = { action, task }
        }) ?? throw new IOException("UPDATE_FAILED");
    }

    /// <summary>
    /// At start, a job left installing may have half replaced the program files, so the user is asked
    /// whether to restore the version from before it. True when a recovery worker was started.
    /// </summary>
    public static bool OfferInterruptedRecovery()
    {
        string? task;
        UpdateJob job;
        try
        {
            if ((task = Pending()) is null || (job = ReadJob(task)).Phase != "installing") return false;
        }
        catch (Exception error) when (error is IOException or InvalidDataException or JsonException or UnauthorizedAccessException)
        {
            UpdateMessages.Record(error);
            return false;
        }
        if (System.Windows.MessageBox.Show("上次配置器更新没有完成。是否恢复到更新前的版本？", "星桥云",
            System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            return false;
        // The worker waits for this process, which runs from the installation it restores.
        using var self = Process.GetCurrentProcess();
        WriteJob(task, job with { ParentId = Environment.ProcessId, ParentStarted = self.StartTime.ToUniversalTime().Ticks });
        Launch(task, "--recover-configurator-update");
        return true;
    }

    /// <summary>
    /// Waits up to 30 s for the configurator that handed over the job (an id with another start time
    /// is not it) and for any other configurator window to close.
    /// </summary>
    internal static async Task WaitForParent(UpdateJob job)
    {
        bool Open() => Running(job.ParentId, job.ParentStarted) || Exists("Local\\RenteVikConfigurator");
        for (var i = 0; i < 150 && Open(); i++) await Task.Delay(200);
        if (Open()) throw new IOException("UPDATE_PARENT_STILL_RUNNING");
    }

    private static bool Running(int id, long started)
    {
        try
        {
            using var process = Process.GetProcessById(id);
            return !process.HasExited && process.StartTime.ToUniversalTime().Ticks == started;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>
    /// Runs the product's setup package silently into the same folder (/S, then /D= as the last,
    /// unquoted argument); a non-zero exit or a setup still running after 10 minutes fails.
    /// </summary>
    internal static async Task Install(string package, string installation)
    {
        using var setup = Process.Start(new ProcessStartInfo(package)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(package)!,
            Arguments = "/S /D=" + installation
        }) ?? throw new IOException("UPDATE_INSTALL_FAILED");
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        try { await setup.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            setup.Kill(true);
            throw new IOException("UPDATE_INSTALL_FAILED");
        }
        if (setup.ExitCode != 0) throw new IOException("UPDATE_INSTALL_FAILED");
    }

    /// <summary>Opens the registered configurator, which waits for this worker to end.</summary>
    public void LaunchConfigurator()
    {
        var executable = UpdateFiles.Executable(UpdateFiles.RegisteredInstallation());
        using var configurator = Process.Start(new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            ArgumentList = { "--after-configurator-update" }
        }) ?? throw new IOException("UPDATE_FAILED");
    }

    /// <summary>
    /// Ends the pending job as failed. Once program files may have changed (installing, or migrating
    /// before the new configurator took over), the task's backup and captured configuration are
    /// restored first; a finished job is left as it is.
    /// </summary>
    public async Task<PendingUpdate> RecoverAsync(IProgress<string> progress)
    {
        var task = Pending() ?? throw new IOException("UPDATE_STATE_INVALID");
        var job = ReadJob(task);
        if (job.Phase is not ("prepared" or "installing" or "migrating")) return new(task);
        if (job.Phase != "prepared")
        {
            await WaitForParent(job);
            progress.Report("正在恢复更新前的版本…");
            var backup = UpdateFiles.Child(task, "backup");
            // Copies run off the window's thread, so the progress text stays current.
            await Task.Run(() => UpdateTransaction.Restore(backup, UpdateFiles.Read<UpdateBackup>(UpdateFiles.Child(backup, "backup.json"))));
            progress.Report("正在恢复更新前的设置…");
            await UpdateProviderBindings.Restore(UpdateFiles.Child(task, "configuration-before.json"),
                UpdateConfigurationCheckpoint.ProductRoot, UpdateConfigurationCheckpoint.CodexHome, RequireClientExited);
        }
        WriteJob(task, ReadJob(task) with { Phase = "failed" });
        return new(task);
    }
}

/// <summary>The worker's forward paths: installing the pending update, and rolling back to the version a completed update replaced.</summary>
public static class Planner
{
    public static async Task CommitAsync()
    {
        var task = UpdateWorker.Pending() ?? throw new IOException("UPDATE_STATE_INVALID");
        var job = UpdateWorker.ReadJob(task);
        if (job is not { Mode: "update", Phase: "prepared" }) throw new IOException("UPDATE_STATE_INVALID");
        try
        {
            await UpdateWorker.WaitForParent(job);
            UpdateWorker.RequireClientExited();
            var envelope = Convert.FromBase64String(UpdateFiles.Read<string>(UpdateFiles.Child(task, "release.json")));
            var release = UpdateTrust.Verify(envelope, UpdateTrust.PublicKey).Release;
            if (release.Version != job.Version) throw new InvalidDataException("UPDATE_MANIFEST_INVALID");
            // The verified package stays open for reading only, so nothing rewrites it before setup starts.
            await using var package = await UpdateFiles.VerifyPackage(UpdateFiles.Child(task, "package.exe"), release);
            UpdateWorker.WriteJob(task, job with { Phase = "installing" });
            await UpdateWorker.Install(package.Name, job.Installation);
            UpdateTransaction.VerifyInstalled(job.Installation, release.Version);
            UpdateWorker.WriteJob(task, job with { Phase = "migrating" });
        }
        catch (Exception error)
        {
            UpdateWorker.Fail(task, error);
            throw;
        }
    }

    /// <summary>
    /// Restores the source update's backup and its configuration from before that update. When that
    /// fails after files changed, this job's own backup and configuration are put back and the
    /// rollback fails as UPDATE_MANUAL_ROLLBACK_FAILED.
    /// </summary>
    public static async Task RollbackAsync(IProgress<string> progress)
    {
        var task = UpdateWorker.Pending() ?? throw new IOException("UPDATE_STATE_INVALID");
        var job = UpdateWorker.ReadJob(task);
        if (job is not { Mode: "rollback", Phase: "prepared", SourceTask: { } source }) throw new IOException("UPDATE_STATE_INVALID");
        try
        {
            UpdateFiles.RequireTask(source);
            // The client was found exited when this job was handed over; the binding moves check again.
            await UpdateWorker.WaitForParent(job);
            var backup = UpdateFiles.Child(source, "backup");
            var receipt = UpdateFiles.Read<UpdateBackup>(UpdateFiles.Child(backup, "backup.json"));
            if (receipt.Version != job.Version ||
                !Path.GetFullPath(receipt.Installation).Equals(Path.GetFullPath(job.Installation), StringComparison.OrdinalIgnoreCase))
                throw new IOException("UPDATE_ROLLBACK_UNAVAILABLE");
            UpdateTransaction.ValidateBackup(backup, receipt);
            UpdateWorker.WriteJob(task, job with { Phase = "installing" });
            progress.Report("正在恢复上一版…");
            await Task.Run(() => UpdateTransaction.Restore(backup, receipt));
            progress.Report("正在恢复升级前的模型设置…");
            await UpdateProviderBindings.Restore(UpdateFiles.Child(source, "configuration-before.json"),
                UpdateConfigurationCheckpoint.ProductRoot, UpdateConfigurationCheckpoint.CodexHome, UpdateWorker.RequireClientExited);
            UpdateWorker.WriteJob(source, UpdateWorker.ReadJob(source) with { Phase = "rolledBack" });
            UpdateWorker.WriteJob(task, job with { Phase = "completed" });
        }
        catch (Exception error)
        {
            UpdateWorker.Fail(task, error);
            var changed = UpdateWorker.ReadJob(task).Phase == "installing";
            await new UpdateWorker().RecoverAsync(progress);
            if (changed) throw new IOException("UPDATE_MANUAL_ROLLBACK_FAILED", error);
            throw;
        }
    }
}
