/*
 * Makes, checks and restores a backup of the installed program before an update, and checks the
 * new install afterwards. It also maps update errors to short codes and user messages, and
 * throttles and caches signed update notices under a state root. The same file list (runtime
 * layout files under 程序文件/ plus the two fixed root files) is rebuilt in Backup, ValidateBackup and
 * VerifyInstalled. UpdateProviderBindings restores a configuration checkpoint, and first moves
 * conversation bindings when the provider id switches between the current id and a legacy
 * generated one.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator.Updates;
/// <summary>
/// Receipt for a backup: the source installation, its validated version, the relative file names in
/// copy order, and their total size in bytes.
/// </summary>
public sealed record UpdateBackup(string Installation, string Version, string[] Files, long Bytes);
public static class UpdateTransaction
{
  /// <summary>
  /// Sizes are summed before any copy, so an oversized installation fails without writing anything.
  /// Copies use overwrite false, so any file already in the backup folder makes the copy throw.
  /// backup.json is written only after every file is copied.
  /// </summary>
  public static UpdateBackup Backup(string installation, string backup)
  {
    var version = UpdateFiles.ValidateInstallation(installation);
    var layout = new ProductRuntimeLayout(UpdateFiles.Child(installation, "程序文件"));
    string[] names = [
      .. layout.IncludedFiles.Select(static f => "程序文件/" + f),
      "安装信息.ini", "卸载天屿云链配置器.exe",
    ];
    long bytes = names.Sum(f => new FileInfo(UpdateFiles.Child(installation, f)).Length);
    // 600 MiB is 629,145,600 bytes; ValidateBackup enforces the same cap on the receipt.
    if (bytes > 600 * 1024 * 1024L) throw new IOException("UPDATE_BACKUP_LIMIT");
    // 64 MiB of headroom above the payload; a 500 MiB backup needs 564 MiB free.
    UpdateFiles.RequireSpace(backup, bytes + 64 * 1024 * 1024L);
    foreach (var name in names)
    {
      var source = UpdateFiles.Child(installation, name);
      var target = UpdateFiles.Child(backup, name);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      File.Copy(source, target, false);
    }
    var receipt = new UpdateBackup(installation, version, names, bytes);
    UpdateFiles.Write(Path.Combine(backup, "backup.json"), receipt);
    return receipt;
  }
  public static void Restore(string backup, UpdateBackup receipt)
  {
    ValidateBackup(backup, receipt);
    foreach (var name in receipt.Files)
    {
      var target = UpdateFiles.Child(receipt.Installation, name);
      Directory.CreateDirectory(Path.GetDirectoryName(target)!);
      File.Copy(UpdateFiles.Child(backup, name), target, true);
    }
    // Reads the restored installation again, so a copy that left the wrong version on disk is
    // reported as a rollback failure.
    if (UpdateFiles.ValidateInstallation(receipt.Installation) != receipt.Version)
      throw new IOException("UPDATE_ROLLBACK_FAILED");
  }
  /// <summary>
  /// Checks the receipt against itself and against the backup folder. There must be 3 to 1005
  /// names, each under 程序文件/ or one of the two root files. Every name must exist in the backup. The
  /// backup's manifest version must match the receipt. The ordered list rebuilt from the backup's
  /// own layout must equal the receipt list, ignoring case.
  /// </summary>
  public static void ValidateBackup(string backup, UpdateBackup receipt)
  {
    UpdateFiles.ValidateMarker(receipt.Installation);
    if (receipt.Files.Length < 3 || receipt.Files.Length > 1005 ||
      receipt.Bytes > 600 * 1024 * 1024L)
      throw new IOException("UPDATE_BACKUP_INVALID");
    foreach (var name in receipt.Files)
    {
      var allowed = name.StartsWith("程序文件/", StringComparison.Ordinal) ||
        name is "安装信息.ini" or "卸载天屿云链配置器.exe";
      if (!allowed) throw new IOException("UPDATE_BACKUP_INVALID");
      // The return value is discarded; only the checks Child makes on the name against the
      // installation root matter here.
      UpdateFiles.Child(receipt.Installation, name);
      if (!File.Exists(UpdateFiles.Child(backup, name)))
        throw new IOException("UPDATE_BACKUP_INCOMPLETE");
    }
    if (UpdateFiles.ManifestVersion(UpdateFiles.Child(backup, "程序文件")) != receipt.Version)
      throw new IOException("UPDATE_BACKUP_INVALID");
    var layout = new ProductRuntimeLayout(UpdateFiles.Child(backup, "程序文件"));
    string[] expected = [
      .. layout.IncludedFiles.Select(static f => "程序文件/" + f),
      "安装信息.ini", "卸载天屿云链配置器.exe",
    ];
    // SequenceEqual compares order as well as content, so a reordered receipt fails even with the
    // same names.
    if (!expected.SequenceEqual(receipt.Files, StringComparer.OrdinalIgnoreCase))
      throw new IOException("UPDATE_BACKUP_INVALID");
  }
  public static void VerifyInstalled(string installation, string version)
  {
    if (UpdateFiles.ValidateInstallation(installation) != version)
      throw new IOException("UPDATE_INSTALL_INCOMPLETE");
    var layout = new ProductRuntimeLayout(UpdateFiles.Child(installation, "程序文件"));
    // Reads the property only to force the layout to be evaluated; any exception it throws fails
    // verification.
    _ = layout.IncludedFiles;
    var info = FileVersionInfo.GetVersionInfo(UpdateFiles.Executable(installation));
    if (!Version.TryParse(info.FileVersion, out var installedVersion) ||
      installedVersion.ToString(3) != version)
      throw new IOException("UPDATE_INSTALL_INCOMPLETE");
  }
}
public static class UpdateMessages
{
  /// <summary>
  /// Messages such as UPDATE_DISK_SPACE pass through; anything else, including plain library
  /// messages or more than 60 characters after the prefix, becomes UPDATE_FAILED.
  /// </summary>
  public static string Code(Exception error) =>
    Regex.IsMatch(error.Message, "^UPDATE_[A-Z_]{1,60}$") ? error.Message :
    "UPDATE_FAILED";
  /// <summary>
  /// Appends the error code to an "operations" journal beside the parent of UpdateFiles.Root. IO
  /// and access errors while logging are swallowed so the original failure still propagates to the
  /// caller.
  /// </summary>
  public static void Record(Exception error)
  {
    try
    {
      var evidence = new DiagnosticEvent(DateTimeOffset.UtcNow, "ConfiguratorUpdate",
        Code(error), null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null, null, null, null, null, null, null, null,
        null, null, null, null, null);
      new OperationJournal(Path.Combine(
        Path.GetDirectoryName(UpdateFiles.Root)!, "operations")).Append(evidence);
    }
    catch (Exception secondary) when (
      secondary is IOException or UnauthorizedAccessException) { }
  }
  /// <summary>
  /// Unknown codes fall to the last arm, which checks the exception type itself so a cancellation
  /// gets its own message.
  /// </summary>
  public static string Describe(Exception error) => Code(error) switch
  {
    "UPDATE_ROLLBACK_UNAVAILABLE" =>
      "当前没有匹配的完整回退点。通过支持回退的版本完成一次在线升级后，" +
      "才能恢复到那次升级前的版本。",
    "UPDATE_PROVIDER_SCOPE_CHANGED" or "UPDATE_CONFIGURATION_SCOPE_CHANGED" or
      "UPDATE_CONFIGURATION_LIMIT" =>
      "配置目录已改变，或配置备份不完整，已停止回退。当前设置保留。",
    "UPDATE_MANUAL_ROLLBACK_FAILED" =>
      "回退未完成，已恢复回退前的程序和配置。请导出诊断后联系支持。",
    "UPDATE_BACKUP_INVALID" or "UPDATE_BACKUP_INCOMPLETE" =>
      "上一版备份未通过检查，已停止恢复。请保留备份并联系支持。",
    "UPDATE_UNSAVED_CHANGES" =>
      "当前还有未应用的 Key、模型或高级设置。请先返回配置器完成这些修改，再更新。",
    "UPDATE_CLIENT_RUNNING" =>
      "新版已下载。请结束当前任务并完全退出 Codex，再点击“已退出，继续更新”。",
    "UPDATE_SIGNATURE_INVALID" or "UPDATE_MANIFEST_INVALID" or
      "UPDATE_URL_INVALID" or "UPDATE_TRUST_MISSING" =>
      "版本信息未通过验证，已停止更新。请稍后重试，或从官网下载安装。",
    "UPDATE_PACKAGE_SIZE_MISMATCH" or "UPDATE_PACKAGE_INTEGRITY_FAILED" =>
      "下载文件不完整或校验未通过，尚未更改当前版本。请重新下载。",
    "UPDATE_DISK_SPACE" =>
      "可用磁盘空间不足。更新需要空间来下载新版并保留上一版，" +
      "请至少腾出 1 GB 后重试。",
    "UPDATE_NOT_NEWER" => "当前版本已不低于这个更新包，无需再次安装。",
    "UPDATE_WINDOWS_UNSUPPORTED" => "新版暂不支持当前 Windows 版本，可以继续使用现有配置器。",
    "UPDATE_INSTALLATION_NOT_REGISTERED" or
      "UPDATE_OPEN_INSTALLED_CONFIGURATOR" =>
      "请从桌面的“天屿云链 Codex 配置器”打开后更新。" +
      "若使用的是便携版本，请从官网下载安装用户版。",
    "UPDATE_PARENT_STILL_RUNNING" or "UPDATE_SETUP_RUNNING" =>
      "另一个配置器或安装程序尚未退出，请关闭后重试。",
    "UPDATE_ROLLBACK_FAILED" =>
      "更新和自动恢复未完成。Key、模型设置和聊天记录仍保留；" +
      "请重新运行完整配置器安装包修复。上一版程序备份也已保留。",
    "UPDATE_INSTALL_FAILED" or "UPDATE_INSTALL_INCOMPLETE" =>
      "更新未完成，已尝试恢复上一版。可以重新打开配置器后重试。",
    _ => error is OperationCanceledException ?
      "操作已取消或连接超时，当前版本不受影响。" :
      "暂时无法完成更新，请稍后重试。当前配置和聊天记录会保留。",
  };
}
/// <summary>
/// Defaults mean an absent state file reads as enabled, never attempted, nothing skipped and not
/// snoozed.
/// </summary>
public sealed record UpdateNoticeState(bool Enabled = true,
  DateTimeOffset LastAttempt = default, string? SkippedVersion = null,
  DateTimeOffset SnoozedUntil = default);
public sealed class UpdateNotice(string root)
{
  string StatePath => UpdateFiles.Child(root, "notice.json");
  string CachePath => UpdateFiles.Child(root, "notice-release.json");
  /// <summary>
  /// A missing file gives defaults. A corrupt, unreadable or over-1 MiB file also falls back to
  /// defaults, so a bad state file re-enables notices instead of failing.
  /// </summary>
  public UpdateNoticeState Read()
  {
    try
    {
      return File.Exists(StatePath) ?
        UpdateFiles.Read<UpdateNoticeState>(StatePath, 1024 * 1024) :
        new UpdateNoticeState();
    }
    catch (Exception error) when (
      error is IOException or JsonException or UnauthorizedAccessException)
    {
      return new UpdateNoticeState();
    }
  }
  public void Save(UpdateNoticeState value) =>
    UpdateFiles.Write(StatePath, value);
  public void Skip(string version)
  {
    // Parsing first means an exception from it stops the save.
    UpdateTrust.ParseVersion(version);
    Save(Read() with { SkippedVersion = version });
  }
  public void Snooze(DateTimeOffset now) => Save(Read() with
  {
    SnoozedUntil = now.AddDays(1)
  });
  /// <summary>
  /// Due after six hours: last attempt 08:00, now 13:00 is not due; 14:00 is. A last attempt in the
  /// future, e.g. after a clock change, also counts as due.
  /// </summary>
  public static bool Due(UpdateNoticeState state, DateTimeOffset now) =>
    state.Enabled && (state.LastAttempt > now ||
      now - state.LastAttempt >= TimeSpan.FromHours(6));
  /// <summary>
  /// Example: current 1.2.0, release 1.3.0 skipped as "1.3.0" gives false. Release 1.4.0 on a build
  /// below its minimum also gives false.
  /// </summary>
  public static bool Show(UpdateNoticeState state, UpdateRelease release,
    string current, DateTimeOffset now, int windowsBuild) =>
    state.Enabled && state.SnoozedUntil <= now &&
    state.SkippedVersion != release.Version &&
    UpdateTrust.ParseVersion(release.Version) >
    UpdateTrust.ParseVersion(current) &&
    windowsBuild >= release.MinimumWindowsBuild;
  /// <summary>
  /// A fetch runs only when due. Otherwise, or after a failed fetch, the last cached envelope is
  /// verified again with the same key. The result is returned only if Show still passes on freshly
  /// read state.
  /// </summary>
  public async Task<SignedUpdate?> Check(Func<CancellationToken, Task<SignedUpdate>> fetch,
    string publicKey, string current, DateTimeOffset now, int windowsBuild,
    CancellationToken token)
  {
    var state = Read();
    if (!state.Enabled) return null;
    SignedUpdate? fresh = null;
    if (Due(state, now))
    {
      // The attempt time is saved before fetching, so a failed or cancelled fetch still waits six
      // hours before the next try.
      Save(state with { LastAttempt = now });
      try
      {
        fresh = await fetch(token);
        fresh = UpdateTrust.Verify(fresh.Envelope, publicKey);
        // The cache holds the raw envelope as a Base64 JSON string; it is written only after
        // verification passes.
        UpdateFiles.Write(CachePath, Convert.ToBase64String(fresh.Envelope));
      }
      catch (Exception error) when (error is IOException or
        InvalidDataException or HttpRequestException or OperationCanceledException)
      {
        fresh = null;
      }
    }
    // Cancellation returns null rather than falling back to the cache.
    if (token.IsCancellationRequested) return null;
    if (fresh is null && File.Exists(CachePath))
    {
      try
      {
        var bytes = Convert.FromBase64String(
          UpdateFiles.Read<string>(CachePath, 1024 * 1024));
        fresh = UpdateTrust.Verify(bytes, publicKey);
      }
      catch (Exception error) when (error is IOException or
        InvalidDataException or FormatException or JsonException) { }
    }
    return fresh is not null && Show(Read(), fresh.Release, current, now, windowsBuild)
      ? fresh : null;
  }
}
public static class UpdateProviderBindings
{
  /// <summary>
  /// True only when exactly one side is "rentevik" and the other matches the legacy id pattern;
  /// null on either side gives false.
  /// </summary>
  public static bool NeedsMigration(string? current, string? target) =>
    current != target && ((current == ProviderIdentity.Id &&
      Legacy(target)) ||
      (target == ProviderIdentity.Id && Legacy(current)));

  /// <summary>
  /// Anchored with \A and \z, so only the whole string matches: RenteVik-g- followed by exactly 32
  /// lowercase hex digits.
  /// </summary>
  static bool Legacy(string? id) =>
    id is not null && Regex.IsMatch(id, @"\ARenteVik-g-[0-9a-f]{32}\z");
  public static async Task Restore(string checkpoint, string root, string home,
    Action assertExited)
  {
    var saved = UpdateConfigurationCheckpoint.Validate(checkpoint, root, home);
    // With no saved config or no current config there is no provider id to compare, so the
    // checkpoint is restored as is.
    if (!saved.Config.Existed || !File.Exists(Path.Combine(home, "config.toml")))
    {
      UpdateConfigurationCheckpoint.Restore(checkpoint, root, home);
      return;
    }
    var text = Encoding.UTF8.GetString(saved.Config.Content).TrimStart('\uFEFF');
    var savedModel = Tomlyn.Toml.ToModel(text);
    var current = Tomlyn.Toml.ToModel(File.ReadAllText(Path.Combine(home, "config.toml")));
    var sourceId = TomlValues.GetValueOrDefault(current, "model_provider") as string;
    var targetId = TomlValues.GetValueOrDefault(savedModel, "model_provider") as string;
    // Only a switch between "rentevik" and a legacy generated id needs bindings moved; same or
    // unrelated ids restore directly.
    if (!NeedsMigration(sourceId, targetId))
    {
      UpdateConfigurationCheckpoint.Restore(checkpoint, root, home);
      return;
    }
    var plans = Path.Combine(root, "plans");
    var sourcePlan = ProductRecovery.FindActive(plans, home, current)?.Item2;
    var targetPlan = ProductRecovery.FindActive(plans, home, savedModel)?.Item2;
    // Both the current and the saved provider must belong to an active plan; otherwise nothing is
    // changed.
    if (sourcePlan is null || targetPlan is null)
      throw new IOException("UPDATE_PROVIDER_SCOPE_CHANGED");
    // The exit check and home lease come before any reading of state or moving of bindings.
    assertExited();
    using var lease = new HomeLease().Acquire(home);
    if (sourcePlan.PreserveConversationBindings ||
      targetPlan.PreserveConversationBindings)
    {
      UpdateConfigurationCheckpoint.Restore(checkpoint, root, home);
      return;
    }
    var statePath = Path.Combine(root, "state.json");
    ManagedPaths.RejectLinks(statePath);
    if (new FileInfo(statePath).Length >
      16L * 1024 * 1024)
      throw new IOException("STATE_LIMIT");
    var state = JsonSerializer.Deserialize<ProductState>(File.ReadAllBytes(statePath));
    if (state?.Core is null || !File.Exists(state.Core.Executable))
      throw new IOException("THREAD_CORE_START_FAILED");
    // The saved provider definition is passed as an override keyed model_providers.<id>, because
    // the target id may be absent from the current config until the checkpoint is restored.
    var targetProvider = ((Tomlyn.Model.TomlTable)savedModel["model_providers"])[targetId!];
    var overrides = new System.Text.Json.Nodes.JsonObject
    {
      ["model_providers." + targetId!] =
        System.Text.Json.JsonSerializer.SerializeToNode(targetProvider)
    };
    var operation = new ConversationContinuation(async ct =>
      await CoreThreadClient.Start(state.Core.Executable, home, ct, overrides),
      Path.Combine(root, "conversation-switches"), assertExited);
    // Unfinished switches from an earlier run are recovered before new ones start.
    if (operation.HasPending())
      await operation.RecoverPending(default);
    // Only threads bound to the current provider id are listed and moved to the target id.
    var allowed = new HashSet<string>(StringComparer.Ordinal) { sourceId! };
    string[] ids;
    await using (var client = await CoreThreadClient.Start(
      state.Core.Executable, home, default, null))
    {
      ids = await ProviderBindingMigration.Collect(
        (cursor, ct) => client.List(allowed, cursor, ct), default);
    }
    var migrated = await ProviderBindingMigration.Apply(
      ids, allowed, targetId!, operation, default);
    // Bindings are moved before the config is restored. If the restore throws, each moved thread
    // is reverted, last moved first, and the error is rethrown.
    try
    {
      UpdateConfigurationCheckpoint.Restore(checkpoint, root, home);
    }
    catch
    {
      foreach (var id in migrated.Reverse())
        await operation.Restore(id, CancellationToken.None);
      throw;
    }
  }
}
