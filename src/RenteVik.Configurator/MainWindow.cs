/*
 * Main configurator window: it holds the shared state fields and runs the start-up journey, client
 * installation or update, launching, health recovery, update checks and error display. On load it
 * starts the update watch, awaits InitializeJourney, then lays out and starts optional maintenance
 * without waiting for it. InitializeJourney runs Reload, then resuming a configurator migration,
 * then an optional auto-launch, then the client check, and ends on the client or home page.
 * Failures are turned into codes by Failures.Describe. ShowError sends each code to health
 * recovery, the running notice or the failure page. RememberFailure passes errors to the service
 * so diagnostics export can include them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

public partial class MainWindow : Window
{
    /// <summary>
    /// Options are read before InitializeComponent because handlers wired afterwards may use them.
    /// The size is capped to the work area with a margin, so a 768-pixel-high work area gives a
    /// height of min(800, 744) = 744. Four progress steps are created once; the last has index 3,
    /// and OnProgress treats that index as completion.
    /// </summary>
    public MainWindow(IConfiguratorService service)
    {
        this.service = service;
        options = service.ReadOptions();
        InitializeComponent();
        CheckUpdatesButton.Content = "v" + Updates.UpdateTrust.CurrentVersion + " · 更新与回退";
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        Height = Math.Min(800, MaxHeight - 24);
        Width = Math.Min(1160, MaxWidth - 28);
        if (service.Demonstration) { DemoLabel.Visibility = Visibility.Visible; Title += " · 界面演示"; }
        // The update watch is started without awaiting it. The journey is awaited before layout,
        // and maintenance runs unawaited afterwards.
        Loaded += async (_, _) => { WatchUpdates(); await InitializeJourney(); UpdateResponsive(); _ = RunOptionalMaintenance(); };
        // Cancelling the window-lifetime token ends the update loop and optional maintenance.
        Closed += (_, _) => updateLifetime.Cancel();
        SizeChanged += (_, _) => UpdateResponsive();
        GptKey.PasswordChanged += (_, _) => RefreshActions();
        AutoKey.PasswordChanged += (_, _) => RefreshActions();
        // Closing is refused while an operation runs, with a hint that depends on whether the
        // operation can be cancelled.
        Closing += (_, e) =>
        {
            if (!busy) return;
            e.Cancel = true;
            FooterHint.Text = canCancel ? "请先取消当前操作，再关闭窗口。" : "正在保存或安装，请等待当前步骤完成。";
        };
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && !busy && page is "models" or "family"){ ShowPage("home"); e.Handled = true; }
            // In demo mode F8 moves to the next scenario and reloads status without awaiting it.
            if (e.Key == Key.F8 && service is DemoService demo && !busy){ demo.NextScenario(); _ = Reload(); ShowPage("home"); e.Handled = true; }
        };
        foreach (var label in new[] { "获取 Codex", "完成安装", "配置模型与工具", "准备就绪" }) AddStep(label);
    }

    /// <summary>
    /// Queues at most one shortcut request at a time and polls every 200 ms until the window is
    /// idle. It opens only if the window is still loaded, the client is prepared, nothing failed,
    /// and `launchAttempt` is unchanged, which means no other launch began while it waited.
    /// </summary>
    public async Task OpenFromShortcut()
    {
        if(shortcutQueued || starting || launchPending) return;
        shortcutQueued = true;
        var observedAttempt = launchAttempt;
        try
        {
            while(busy && IsLoaded) await Task.Delay(200);
            if(IsLoaded && clientPrepared && !failed && launchAttempt == observedAttempt) await OpenCodex();
        }
        finally { shortcutQueued = false; }
    }

    private void Tutorial_Click(object sender, RoutedEventArgs e)
    {
        try { Tutorial.Open(); }
        catch { FooterHint.Text = "教程暂时未能打开，请查看配置器文件旁的“开始使用.html”。"; }
    }

    /// <summary>
    /// Opens the address through the shell's default handler; if that throws, the hint gives the
    /// address for manual entry.
    /// </summary>
    private void Console_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("https://console.xingqiao.example/dashboard/overview") { UseShellExecute = true }); }
        catch { FooterHint.Text = "浏览器暂时未能打开，请访问 console.xingqiao.example/dashboard/overview。"; }
    }

    /// <summary>
    /// Setting `healthRecovery` makes the primary and secondary buttons route to the recovery
    /// launch and recheck. Localization state is cleared so the two failure views do not mix.
    /// </summary>
    private void ShowHealthRecovery(Exception error)
    {
        busy = false;
        failed = true;
        healthRecovery = true;
        localizationUnavailable = false;
        SetResult(true);
        ResultTitle.Text = "先打开 Codex，再继续配置。";
        ResultText.Text = "已找到官方 Codex 和完整程序文件，但 Windows 暂未确认它已就绪。可以先打开 Codex，让它完成初始化或恢复。";
        ResultModel.Text = "填写的 Key 和所选模型会保留";
        ResultDetail.Text = "打开后请等待 ChatGPT 窗口正常显示，再完全退出，然后点击“重新检查”。检查通过后即可继续应用配置。";
        RememberFailure(error);
        ShowPage("finish");
    }

    /// <summary>
    /// Does nothing once recovery has started. It picks the localized or plain recovery launch. Any
    /// result that is pending or not WindowReady goes to SetLaunchAttention while `healthRecovery`
    /// stays set, so the secondary button then offers the plain recovery launch.
    /// </summary>
    private async Task OpenForHealthRecovery(bool withoutLocalization = false)
    {
        if(busy || recoveryStarted) return;
        busy = true;
        starting = true;
        localizationUnavailable = false;
        launchNeedsAttention = false;
        canCancel = true;
        cancellation = new CancellationTokenSource();
        RefreshActions();
        FooterHint.Text = "正在准备中文连接并打开官方 Codex，请稍候…";
        try
        {
            var opened = withoutLocalization
                ? await service.LaunchRecoveryWithoutLocalization(cancellation.Token)
                : await service.LaunchForRecovery(cancellation.Token);
            if(opened.Pending || opened.State != ClientLaunchState.WindowReady)
            {
                SetLaunchAttention(opened.State, opened.Code ?? "LAUNCH_WINDOW_TIMEOUT", opened.Notice ?? "");
                return;
            }
            recoveryStarted = true;
            windowConfirmed = true;
            launchNeedsAttention = false;
            ResultTitle.Text = opened.Pending ? "已请求启动 Codex。" : "Codex 已打开。";
            ResultText.Text = opened.Pending ? "请等待 ChatGPT 窗口打开；如果迟迟未出现，可先点击“重新检查”。" : "请等待它完成初始化，再完全退出 Codex。";
            FooterHint.Text = (opened.Notice is null ? "" : opened.Notice + " ") + "退出后点击“重新检查”，通过后继续配置。";
        }
        catch(OperationCanceledException) { SetLaunchAttention(ClientLaunchState.Canceled, "LAUNCH_CANCELED", ""); }
        catch(Exception error)
        {
            // A localization failure keeps recovery active by passing recovering as true.
            if(IsLocalizationFailure(error)) { ShowLocalizationFailure(error, true); return; }
            await ShowError(error);
        }
        finally { busy = false; starting = false; canCancel = false; cancellation?.Dispose(); cancellation = null; RefreshActions(); }
    }

    /// <summary>
    /// Checks first whether the client window is open and then whether its process still runs.
    /// Either case keeps `recoveryStarted` set so the primary button keeps offering recheck. Once
    /// both are clear, recovery ends and the flow continues.
    /// </summary>
    private async Task RecheckHealthRecovery()
    {
        if(busy) return;
        busy = true;
        canCancel = false;
        RefreshActions();
        try
        {
            if(await service.IsClientOpen())
            {
                recoveryStarted = true;
                ResultTitle.Text = "请先完全退出 Codex。";
                ResultText.Text = "完成初始化或恢复后，先退出 ChatGPT，再回来点击“重新检查”。";
                return;
            }
            recoveryStarted = false;
            var next = await service.Inspect();
            if(next.Running)
            {
                recoveryStarted = true;
                ResultTitle.Text = "请先完全退出 Codex。";
                ResultText.Text = "仍检测到 Codex 进程，请等待退出完成后重新检查。";
                return;
            }
            status = next;
            healthRecovery = false;
            failed = false;
            launchNeedsAttention = false;
            windowConfirmed = false;
            if(!clientPrepared)
            {
                // `busy` is cleared first because InitializeJourney returns at once while busy.
                busy = false;
                await InitializeJourney();
                return;
            }
            RefreshHome();
            ShowPage("home");
            FooterHint.Text = "Codex 检查已通过，可以继续应用所选配置。";
        }
        catch(Exception error) { await ShowError(error); }
        finally { busy = false; RefreshActions(); }
    }

    /// <summary>
    /// Checks for a configurator update every 30 minutes until the window-lifetime token is
    /// cancelled. A check is skipped while an operation or launch is in progress. Each check uses a
    /// new HTTP client that is disposed afterwards. Only the listed I/O, data, access and JSON
    /// exceptions are recorded; other exceptions are not caught here.
    /// </summary>
    private async Task WatchUpdates()
    {
        if(service.Demonstration) return;
        var notices = new Updates.UpdateNotice(Updates.UpdateFiles.Root);
        try
        {
            while(!updateLifetime.IsCancellationRequested)
            {
                if(!busy && !launchPending)
                {
                    try
                    {
                        using var http = Updates.UpdateDownload.CreateClient();
                        var update = await notices.Check(
                            ct => new Updates.UpdateDownload(http).Check(
                                Updates.UpdateTrust.PublicKey, ct),
                            Updates.UpdateTrust.PublicKey,
                            Updates.UpdateTrust.CurrentVersion,
                            DateTimeOffset.UtcNow,
                            Environment.OSVersion.Version.Build,
                            updateLifetime.Token);
                        // The window may have closed during the await, so the button is left alone
                        // once the token is cancelled.
                        if(!updateLifetime.IsCancellationRequested)
                        {
                            CheckUpdatesButton.Content = update is null
                                ? "v" + Updates.UpdateTrust.CurrentVersion + " · 更新与回退"
                                : "发现新版 " + update.Release.Version + " · 查看";
                            CheckUpdatesButton.ToolTip = update is null
                                ? "检查更新、设置提醒或恢复上一版"
                                : "新版可用。点击查看更新内容，由你决定是否安装。";
                            CheckUpdatesButton.FontWeight = update is null ? FontWeights.Normal : FontWeights.Bold;
                        }
                    }
                    catch(Exception error) when(error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
                    {
                        Updates.UpdateMessages.Record(error);
                    }
                }
                await Task.Delay(TimeSpan.FromMinutes(30), updateLifetime.Token);
            }
        }
        catch(OperationCanceledException) { }
    }

    /// <summary>
    /// The callback given to the update window refuses handoff, with UPDATE_UNSAVED_CHANGES, while
    /// advanced settings changed, a key is typed, or a configured selection differs from the
    /// applied model. After a handoff, `busy` is cleared before shutdown so the Closing handler
    /// does not block it.
    /// </summary>
    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        if(busy || launchPending) return;
        busy = true;
        canCancel = false;
        RefreshActions();
        try
        {
            var window = new Updates.UpdateWindow(() =>
            {
                if(settingsChanged || GptKey.Password.Length != 0 || AutoKey.Password.Length != 0 ||
                    (status.Configured && selected != status.AppliedModel))
                    throw new IOException("UPDATE_UNSAVED_CHANGES");
                return Task.CompletedTask;
            }, service.Demonstration) { Owner = this };
            window.ShowDialog();
            if(window.HandoffStarted)
            {
                busy = false;
                Application.Current.Shutdown();
            }
        }
        catch(Exception error) { FooterHint.Text = Updates.UpdateMessages.Describe(error); }
        finally
        {
            busy = false;
            // The caption and weight are reset to the current version, which drops any new-version
            // highlight until the next watch cycle.
            CheckUpdatesButton.Content = "v" + Updates.UpdateTrust.CurrentVersion + " · 更新与回退";
            CheckUpdatesButton.FontWeight = FontWeights.Normal;
            RefreshActions();
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns true when it took over start-up, which stops InitializeJourney. Without a pending
    /// migration it returns false; an error while reading the task is recorded and also returns
    /// false. An unconfigured client, or one that needs no reapply, marks the migration done and
    /// continues normally. In the "configurationPending" phase the migration stays open until a
    /// later apply finishes it through CompletePendingUpdate. Otherwise the current configuration
    /// is reapplied and cannot be cancelled. ReadJob is outside any local try, so its errors reach
    /// InitializeJourney's handler.
    /// </summary>
    private async Task<bool> ResumeConfiguratorUpdate()
    {
        if(service.Demonstration) return false;
        string? task;
        try { task = Updates.UpdateWorker.MigrationTask(); }
        catch(Exception error) { RememberFailure(error); return false; }
        if(task is null) return false;
        var job = Updates.UpdateWorker.ReadJob(task);
        clientPrepared = status.Installed;
        if(!status.Configured){ MarkUpdateMigration(task, true); return false; }
        if(!status.RequiresApply){ MarkUpdateMigration(task, true); return false; }
        if(job.Phase == "configurationPending")
        {
            ShowPage("home");
            FooterHint.Text = "配置器已更新；请退出 Codex 后点击应用，完成当前模型的配置恢复。";
            return true;
        }
        ProgressTitle.Text = "配置器已更新。";
        ProgressSubtitle.Text = "正在恢复当前模型与个人设置，无需重新填写 Key。";
        ResetSteps(true);
        ShowPage("progress");
        canCancel = false;
        try
        {
            // Each progress report is copied with CanCancel false, because OnProgress would
            // otherwise turn cancelling back on.
            await UpdateMigration.ApplyCurrent(service, new Progress<ProductProgress>(p => OnProgress(p with { CanCancel = false })),
                CancellationToken.None);
            MarkUpdateMigration(task, true);
            status = await service.Inspect();
            options = service.ReadOptions();
            selected = status.AppliedModel ?? selected;
            RefreshHome();
            SetResult(false);
            ResultTitle.Text = "更新完成，可以继续使用。";
            ResultText.Text = "已升级到 " + Updates.UpdateTrust.CurrentVersion + "，当前模型与设置已恢复。";
            ResultModel.Text = service.Models.Get(selected).Name;
            ShowPage("finish");
        }
        catch(Exception error)
        {
            // A failed reapply marks the migration as failed and re-inspects, so home shows the
            // true state.
            MarkUpdateMigration(task, false);
            RememberFailure(error);
            status = await service.Inspect();
            ShowPage("home");
            FooterHint.Text = "配置器已更新，模型配置尚需恢复：" + ErrorText(error);
        }
        return true;
    }

    /// <summary>
    /// Called after a successful apply. Any pending migration is finished as a success, and errors
    /// are only recorded.
    /// </summary>
    private void CompletePendingUpdate()
    {
        if(service.Demonstration) return;
        try
        {
            var task = Updates.UpdateWorker.MigrationTask();
            if(task is not null) Updates.UpdateWorker.FinishMigration(task, true);
        }
        catch(Exception error) { RememberFailure(error); }
    }

    private void MarkUpdateMigration(string task, bool success)
    {
        try { Updates.UpdateWorker.FinishMigration(task, success); }
        catch(Exception error) { RememberFailure(error); }
    }

    /// <summary>
    /// True only when configured, nothing awaits applying, the selection equals the applied model,
    /// no advanced setting changed and both key boxes are empty. Typing in either box forces the
    /// apply path.
    /// </summary>
    private bool CanOpenCurrent => status.Configured&&!status.RequiresApply&&
        selected==status.AppliedModel&&!settingsChanged&&
        string.IsNullOrEmpty(GptKey.Password)&&string.IsNullOrEmpty(AutoKey.Password);
    private ClientCheck? clientCheck;
    private bool clientPrepared;
    private bool settingsChanged;
    private bool starting;
    private bool launchPending;
    private bool localizationUnavailable;
    private bool windowConfirmed;
    private bool launchNeedsAttention;
    /// <summary>
    /// Increases on every launch; OpenFromShortcut compares it to detect a launch that started
    /// while it waited.
    /// </summary>
    private int launchAttempt;
    private bool shortcutQueued;
    private bool healthRecovery;
    private bool recoveryStarted;
    /// <summary>
    /// Lives as long as the window and is cancelled in Closed, stopping the update loop and
    /// maintenance.
    /// </summary>
    private readonly CancellationTokenSource updateLifetime=new();
    public bool LaunchOnLoad { get; set; }
    private readonly IConfiguratorService service;
    private ProductStatus status = new(false, false, null, false, false, false, false, null, null, false);
    private string selected = "gpt-6-astra";
    private string page = "home";
    private AdvancedOptions options;
    private bool busy;
    private bool failed;
    private bool canCancel = true;
    /// <summary>
    /// Lets Reload read options and restore the applied selection only the first time, so later
    /// reloads keep a pending choice.
    /// </summary>
    private bool optionsLoaded;
    private CancellationTokenSource? cancellation;
    private string? diagnosticFile;
    /// <summary>
    /// Holds an error that RecordFailure could not store, so Export can still include it.
    /// </summary>
    private Exception? unrecordedError;
    /// <summary>
    /// Filled by AddStep, four entries from the constructor, each holding the dot, number and label
    /// of one progress step.
    /// </summary>
    private readonly List<(Border Dot, TextBlock Number, TextBlock Label)> steps = new();

    /// <summary>
    /// Runs unawaited after load; cancellation is ignored and any other error is only recorded.
    /// </summary>
    private async Task RunOptionalMaintenance()
    {
        try { await service.MaintainOptional(updateLifetime.Token); }
        catch(OperationCanceledException) { }
        catch(Exception error) { RememberFailure(error); }
    }

    /// <summary>
    /// Errors go to ShowError, which sets `failed`; callers check that flag after the reload.
    /// </summary>
    private async Task Reload()
    {
        try
        {
            status = await service.Inspect();
            if(!optionsLoaded)
            {
                options = service.ReadOptions();
                optionsLoaded = true;
                var current = status.AppliedModel;
                if(current is not null && service.Models.All.Any(m => m.Id == current)) selected = current;
            }
            RefreshHome();
        }
        catch(Exception error) { await ShowError(error); }
    }

    /// <summary>
    /// Runs the start-up sequence under `busy` with cancelling off. LaunchOnLoad skips the client
    /// check and clears `busy` first, because OpenCodex refuses to run while busy. Only an
    /// installed, checked client with no update goes straight home; every other result stays on the
    /// client page.
    /// </summary>
    private async Task InitializeJourney()
    {
        if(busy) return;
        busy = true;
        failed = false;
        canCancel = false;
        RefreshActions();
        try
        {
            await Reload();
            if(failed) return;
            if(await ResumeConfiguratorUpdate()) return;
            if(LaunchOnLoad) { clientPrepared = true; busy = false; await LaunchSaved(); return; }
            ShowPage("client");
            ClientTitle.Text = "正在检查 Codex 版本…";
            ClientDetail.Text = "正在读取本机安装并查询官方可用版本，请稍候。";
            cancellation = new CancellationTokenSource();
            clientCheck = await service.CheckClient(cancellation.Token);
            if(clientCheck is { Installed: true, Checked: true, UpdateAvailable: false })
            {
                clientPrepared = true;
                ShowPage("home"); RefreshHome(); return;
            }
            // An install with Checked false and no update reported falls to the third wording: the
            // version check did not finish.
            ClientTitle.Text = !clientCheck.Installed ? "还没有安装 Codex" : clientCheck.UpdateAvailable ? "发现新版 Codex" : "暂时无法确认最新版本";
            ClientDetail.Text = !clientCheck.Installed ? "点击下方按钮安装官方 Codex。完成后，再填写 Key 和选择模型。" :
                clientCheck.UpdateAvailable ? $"当前版本：{clientCheck.CurrentVersion}\n可用版本：{clientCheck.AvailableVersion}\n建议更新后继续，也可以暂时使用当前版本。" :
                "当前版本：" + clientCheck.CurrentVersion + "\n版本检查未完成。你可以重试，或继续使用本机版本。";
            FooterHint.Text = "安装或更新不会清除聊天记录。";
        }
        catch (Exception error)
        {
            await ShowError(error);
        }
        finally
        {
            busy = false;
            cancellation?.Dispose();
            cancellation = null;
            RefreshActions();
        }
    }

    /// <summary>
    /// Without a check result, or with an up-to-date install, this reruns the journey as a recheck.
    /// Otherwise it installs or updates according to clientCheck.Installed, refusing while the
    /// client runs.
    /// </summary>
    private async Task PrepareClientAction()
    {
        if(clientCheck is null || (clientCheck.Installed && !clientCheck.UpdateAvailable)) { await InitializeJourney(); return; }
        busy = true;
        canCancel = false;
        RefreshActions();
        try
        {
            status = await service.Inspect();
            if (status.Running)
            {
                FooterHint.Text = "请先完全退出 Codex，再点击更新后继续。";
                return;
            }
            cancellation = new CancellationTokenSource();
            canCancel = true;
            failed = false;
            ProgressTitle.Text = clientCheck.Installed ? "正在更新 Codex。" : "正在安装 Codex。";
            ProgressSubtitle.Text = "完成后继续填写 Key 和选择模型。";
            ResetSteps(false);
            ShowPage("progress");
            await service.PrepareClient(clientCheck.Installed, new Progress<ProductProgress>(OnProgress), cancellation.Token);
            status = await service.Inspect();
            clientPrepared = true;
            RefreshHome(); ShowPage("home");
            FooterHint.Text = "Codex 已就绪，请填写 Key 并选择模型。";
        }
        catch(OperationCanceledException) { ShowPage("client"); FooterHint.Text = "操作已取消，可以稍后继续。"; }
        catch(Exception error)
        {
            // When files are in use but the client is still installed, the check is rebuilt with
            // no update available, so the client page offers the current version instead of
            // another failed update.
            if(Failures.Describe(error,"Configurator","Install").Code=="APPX_FILES_IN_USE")
            {
                RememberFailure(error);
                try
                {
                    status=await service.Inspect();
                    if(status.Installed)
                    {
                        // Prefers the version found by the fresh inspection and falls back to the
                        // earlier check's version.
                        clientCheck=new ClientCheck(true,status.InstalledVersion??clientCheck?.CurrentVersion,
                            clientCheck?.AvailableVersion,false);
                        ClientTitle.Text="Codex 暂时无法更新。";
                        ClientDetail.Text="Windows 提示安装文件仍被占用。请完全退出 ChatGPT / Codex 后重试；仍失败可重启电脑。\n已下载的文件和原配置会保留。也可以暂不更新，继续使用已检查的本机版本。";
                        ShowPage("client"); FooterHint.Text="请退出占用程序后重试，或选择暂不更新。"; return;
                    }
                }
                catch(Exception repair) { await ShowError(repair); return; }
            }
            await ShowError(error);
        }
        finally { busy = false; cancellation?.Dispose(); cancellation = null; RefreshActions(); }
    }

    /// <summary>
    /// Returns true only for a confirmed window. It reuses the caller's cancellation source or
    /// creates one, and progress text reaches the footer only while `starting` is set. A pending
    /// result counts as Confirming, not confirmed. Notices are joined by newlines with blanks
    /// skipped, so ("A", null) gives "A". The finally block clears `starting` and `canCancel`;
    /// disposing the source is left to the caller.
    /// </summary>
    private async Task<bool> LaunchInCurrentOperation(string? configurationNotice = null, bool withoutLocalization=false)
    {
        if(starting) return false;
        launchAttempt++;
        starting = true;
        windowConfirmed = false;
        localizationUnavailable = false;
        launchNeedsAttention = false;
        canCancel = true;
        cancellation ??= new CancellationTokenSource();
        ResultTitle.Text = "Codex 正在启动。";
        ResultText.Text = "正在等待 ChatGPT 窗口打开。";
        SetResult(false);
        ShowPage("finish");
        FooterHint.Text = "正在请求打开 Codex…";
        try
        {
            var progress=new Progress<ProductProgress>(p=>{if(starting)FooterHint.Text=p.Text;});
            var opened=withoutLocalization
                ? await service.LaunchWithoutLocalization(progress,cancellation.Token)
                : await service.Launch(progress,cancellation.Token);
            var lifecycle=opened.Pending ? ClientLaunchState.Confirming : opened.State;
            windowConfirmed=lifecycle is ClientLaunchState.WindowReady;
            failed=false; launchPending=false;
            var notice=string.Join("\n",new[]{configurationNotice,opened.Notice}.Where(
                part=>!string.IsNullOrWhiteSpace(part)));
            if(windowConfirmed)
            {
                status=status with{Running=true};
                SetResult(false); ResultTitle.Text="Codex 已打开。";
                ResultText.Text=notice.Length>0 ? notice : "可以回到 ChatGPT 开始使用。";
                ResultDetail.Text="配置已保留。";
                FooterHint.Text="已确认 ChatGPT 窗口。";
            }
            else SetLaunchAttention(lifecycle,opened.Code??"LAUNCH_WINDOW_TIMEOUT",notice);
            ShowPage("finish");
            return windowConfirmed;
        }
        catch(OperationCanceledException)
        {
            SetLaunchAttention(ClientLaunchState.Canceled,"LAUNCH_CANCELED",configurationNotice??"");
            ShowPage("finish");
            return false;
        }
        catch(Exception error)
        {
            // Errors are routed in this order: localization failures, configuration-required
            // messages sent home with RequiresApply set, unconfirmed health sent to recovery, and
            // everything else shown as an attention state carrying its code.
            if(IsLocalizationFailure(error)) { ShowLocalizationFailure(error, false); return false; }
            if(error.Message is "CONFIGURATION_REQUIRED" or "APPLY_UPDATED_CONFIGURATOR_REQUIRED")
            {
                status=status with{RequiresApply=true};
                ShowPage("home");
                FooterHint.Text=ErrorText(error);
                return false;
            }
            if(error.Message=="INSTALLED_APP_HEALTH_UNCONFIRMED") { ShowHealthRecovery(error); return false; }
            RememberFailure(error);
            SetLaunchAttention(ClientLaunchState.Failed,Failures.Describe(error,"Launch","Open").Code,ErrorText(error));
            ShowPage("finish");
            return false;
        }
        finally { starting=false; canCancel=false; RefreshActions(); }
    }

    /// <summary>
    /// Marks a launch that was not confirmed while the configuration stays valid. `failed` stays
    /// false and `launchNeedsAttention` is set, so the finish page offers retry and direct-open
    /// buttons. The code is recorded as an IOException so diagnostics contain it.
    /// </summary>
    private void SetLaunchAttention(ClientLaunchState state,string code,string notice)
    {
        windowConfirmed=false;launchPending=false;launchNeedsAttention=true;failed=false;
        SetResult(true);
        ResultTitle.Text=state==ClientLaunchState.Canceled?"已停止等待启动。":state==ClientLaunchState.Exited?"Codex 在窗口打开前退出了。":"未确认到 ChatGPT 窗口。";
        ResultText.Text=(notice.Length>0?notice+"\n":"")+"模型配置已保留，无需重复应用。";
        ResultDetail.Text="可以重试中文启动，或选择直接打开；仍失败请导出诊断。停止等待不会关闭已由 Windows 打开的应用。";
        FooterHint.Text=state==ClientLaunchState.Canceled?"已停止等待。":"本次启动未完成，请重试或导出诊断。";
        RememberFailure(new IOException(code));
    }
    private static bool IsLocalizationFailure(Exception error)
        => Failures.Describe(error,"Localization","Launch").Code.StartsWith("LOCALIZATION_",StringComparison.Ordinal);
    /// <summary>
    /// With recovering true, `healthRecovery` stays set so the secondary button uses the recovery
    /// launch. The generic texts are then overridden by code in order: a fetch-failure prefix, key
    /// or access denial, then an invalid configuration or unavailable service.
    /// </summary>
    private void ShowLocalizationFailure(Exception error, bool recovering)
    {
        localizationUnavailable = true; healthRecovery = recovering; failed = false;
        SetResult(true);
        ResultTitle.Text = "中文启动尚未准备好。";
        ResultText.Text = "暂时未能验证中文连接，尚未自动打开 Codex。可以重试；如需先使用，也可以选择下方“先打开（可能是英文）”。";
        ResultModel.Text = recovering ? "填写的 Key 和所选模型会保留" : "模型配置已经保存，无需重新应用";
        var code=Failures.Describe(error,"Localization","Launch").Code;
        if(code.StartsWith("LOCALIZATION_FETCH_FAILED",StringComparison.Ordinal)) ResultText.Text="获取中文连接配置失败，尚未自动打开 Codex。可以重试，或选择下方“先打开（可能是英文）”。";
        ResultDetail.Text=code.StartsWith("LOCALIZATION_FETCH_FAILED",StringComparison.Ordinal) || code is "LOCALIZATION_CONNECTION_NOT_READY" or "LOCALIZATION_WAIT_TIMEOUT"
            ? "如果开启了 VPN，可尝试暂时关闭或切换其代理模式后重试中文启动；仍失败请手动导出诊断。"
            : "请重试中文启动；如仍异常，请手动导出诊断。";
        FooterHint.Text = "配置已保留。可重试中文启动，或先打开 Codex。";
        if(code is "LOCALIZATION_KEY_REQUIRED" or "LOCALIZATION_ACCESS_DENIED")
        {
            ResultText.Text="中文连接服务未通过认证。请检查已保存的 GPT Key 是否有效、账号是否正常，以及 Key 是否设置了 IP 限制。";
            ResultDetail.Text="仅支持部分模型或使用测试分组不影响中文连接服务；无需更换为包含所有模型的分组。";
        }
        if(code is "LOCALIZATION_CONFIG_INVALID" or "LOCALIZATION_SERVICE_UNAVAILABLE")
        {
            ResultText.Text="暂时无法取得有效的中文连接配置，尚未自动打开 Codex。请稍后重试。";
            ResultDetail.Text="若持续出现此提示，请导出诊断并联系管理员检查中文连接服务。";
        }
        RememberFailure(error); ShowPage("finish");
    }

    /// <summary>
    /// Also hides the elevation button; ShowError shows it again afterwards for the admin-required
    /// code.
    /// </summary>
    private void SetResult(bool error)
    {
        ResultGlyph.Text = error ? "!" : "✓";
        ResultGlyph.Foreground = Brush(error ? "#A6533A" : "#49675B");
        ResultIcon.Background = Brush(error ? "#F5E8DC" : "#E9EEE5");
        ElevationButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Goes to home when the client is prepared and to the client page otherwise. Running is set so
    /// RefreshActions shows the running notice there.
    /// </summary>
    private void ShowRunningNotice()
    {
        busy = false; failed = false; status = status with { Running = true }; StatusPill.Text = "Codex 正在运行";
        ShowPage(clientPrepared ? "home" : "client");
        PrimaryButton.Focus();
    }

    /// <summary>
    /// Clears any previous diagnostics path so its open button hides. The error is kept in
    /// `unrecordedError` only if recording it throws.
    /// </summary>
    private void RememberFailure(Exception error)
    {
        diagnosticFile = null;
        OpenDiagnosticsButton.Visibility = Visibility.Collapsed;
        unrecordedError = error;
        try
        {
            service.RecordFailure(error);
            unrecordedError = null;
        }
        catch { }
    }

    /// <summary>
    /// Unconfirmed health goes to recovery, and the running codes go to the running notice, which
    /// keeps `failed` false. Everything else clears the recovery and localization state and shows
    /// the failure page.
    /// </summary>
    private Task ShowError(Exception error)
    {
        var code = Failures.Describe(error,"Configurator","Operation").Code;
        if(code == "INSTALLED_APP_HEALTH_UNCONFIRMED") { ShowHealthRecovery(error); return Task.CompletedTask; }
        healthRecovery = false; recoveryStarted = false; localizationUnavailable = false;
        if(code is "CLIENT_RUNNING" or "CLIENT_NOT_CONFIRMED_EXITED")
        {
            ShowRunningNotice();
            return Task.CompletedTask;
        }
        busy = false; failed = true;
        SetResult(true); ResultTitle.Text = "这一步需要再试一次。"; ResultText.Text = ErrorText(error);
        ResultModel.Text = "已完成的步骤会保留";
        ResultDetail.Text = "返回后可继续操作；已安装的 Codex 不会重复下载。需要排查时，可点击下方“导出诊断到桌面”。";
        RememberFailure(error);
        ShowPage("finish");
        if(code == "APPX_ADMIN_REQUIRED") ElevationButton.Visibility = Visibility.Visible;
        return Task.CompletedTask;
    }

    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true; canCancel = false; RefreshActions(); FooterHint.Text = "正在导出诊断…";
        // The unrecorded error is passed along so an error the service could not store still
        // appears in the export.
        try { diagnosticFile = await service.Export(unrecordedError); unrecordedError = null; OpenDiagnosticsButton.Visibility = Visibility.Visible; FooterHint.Text = service.Demonstration ? "演示诊断已保存到临时目录。" : "诊断已保存到桌面。"; }
        catch { FooterHint.Text = "诊断导出失败，请检查桌面写入权限后重试。"; }
        finally { busy = false; RefreshActions(); }
    }

    private void OpenDiagnostics_Click(object sender, RoutedEventArgs e)
    {
        if (busy || diagnosticFile is null) return;
        // Explorer's /select argument opens the folder with the exported file highlighted.
        try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + diagnosticFile + "\"") { UseShellExecute = true }); }
        catch { FooterHint.Text = "无法打开文件位置，请手动查看桌面的诊断文件。"; }
    }

    private void Elevation_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            using var current = WindowsIdentity.GetCurrent();
            // Requests an elevated restart for the current executable and user, then closes this
            // window. A Win32Exception, such as when the elevation prompt is declined, leaves the
            // window open with a hint.
            Process.Start(RenteVik.Next.Adapters.Windows.InstallerElevation.CreateRequest(Environment.ProcessPath!, current.User!.Value));
            Close();
        }
        catch (System.ComponentModel.Win32Exception) { FooterHint.Text = "尚未获得安装权限，可以稍后重试。"; }
    }

    /// <summary>
    /// Turns an error into a user message through its code. Several codes share one message, and
    /// any unlisted code gets the generic export-diagnostics text.
    /// </summary>
    public static string ErrorText(Exception error)
        => Failures.Describe(error,"Configurator","Operation").Code switch
        {
            "CLIENT_RUNNING" or "CLIENT_NOT_CONFIRMED_EXITED" => "Codex 仍在运行。请完全退出后再应用。",
            "GPT_KEY_REQUIRED" => "请填写 GPT Key。已有 Codex 无需重新安装。",
            "AUTO_KEY_REQUIRED" => "请填写 Auto Key，用于其他模型、搜索与生图。",
            "VISION_MODEL_UNAVAILABLE" => "Auto Key 的模型目录中没有所选辅助视觉模型。请刷新模型目录，或在高级设置更换辅助视觉模型。",
            "VISION_MODEL_UNSUPPORTED" => "所选辅助视觉模型尚未确认支持图片输入，请在高级设置重新选择。",
            "GPT_KEY_REJECTED" => "GPT Key 验证未通过，请检查是否填错、已过期或被停用。",
            "AUTO_KEY_REJECTED" => "Auto Key 验证未通过，请检查是否填错、已过期或被停用。",
            "GPT_KEY_MODELS_MISSING" => "这把 Key 当前看不到 GPT 对话模型。请确认两把 Key 没有填反，并在星桥科技的 API 密钥页将这把 Key 设为所需 GPT 分组；修改原 Key 即可，无需新建。",
            "AUTO_KEY_MODELS_MISSING" => "这把 Key 当前看不到其他对话模型。请确认两把 Key 没有填反，并在星桥科技的 API 密钥页检查 Auto Key 的分组和模型权限。",
            "AUTO_KEY_IMAGE_MISSING" => "Auto Key 的模型目录中没有所需生图模型，请检查 Auto Key 的生图权限。",
            "GPT_KEY_MODEL_UNAVAILABLE" => "GPT Key 的模型目录中没有所选型号。请换选型号，或更新 GPT Key 后重试。",
            "AUTO_KEY_MODEL_UNAVAILABLE" => "Auto Key 的模型目录中没有所选型号。请刷新更多模型，或更新 Auto Key 后重试。",
            "AUTO_KEY_CHECK_TIMEOUT" or "GPT_KEY_CHECK_TIMEOUT" => "Key 验证超时，尚未应用模型配置。请检查网络后重试。",
            "AUTO_KEY_CHECK_FAILED" or "GPT_KEY_CHECK_FAILED" => "暂时无法完成 Key 验证，请检查网络后重试。",
            "GPT_KEY_DIRECTORY_INVALID" or "AUTO_KEY_DIRECTORY_INVALID" => "Key 验证返回的模型目录不完整，请稍后重试。",
            "INSTALLED_APP_FILES_MISSING" or "INSTALLED_APP_UNHEALTHY" => "已有 Codex 的安装状态异常或程序文件缺失。请先在 Windows 中修复 Codex，再继续配置。",
            "INSTALLED_APP_HEALTH_UNCONFIRMED" => "Windows 暂未确认 Codex 已就绪。请先打开官方 Codex，正常显示后退出，再重新检查。",
            "APPX_RECOVERY_LAUNCH_FAILED" or "APPX_RECOVERY_LAUNCH_UNAVAILABLE" or "APPX_ACTIVATION_MANIFEST_INVALID" => "暂未能打开官方 Codex。可以从 Windows 开始菜单手动打开 ChatGPT，正常显示后退出，再返回重新检查。",
            "INSTALLED_APP_DEPLOYMENT_PENDING" => "Windows 正在更新或维护 Codex，请等待完成后重试。",
            "INSTALLED_APP_IDENTITY_MISMATCH" => "现有 Codex 的发布者或架构与支持版本不符，请安装官方 Windows x64 版本。",
            "INSTALLED_APP_LOCATION_UNSUPPORTED" => "当前配置器只支持安装在 C 盘的 Codex。请先调整安装位置。",
            "INSTALL_READBACK_MISMATCH" => "Windows 安装后的版本或程序文件检查未通过，尚未应用模型配置。请修复安装后重试。",
            "APPX_INSPECTION_TIMEOUT" or "APPX_INSPECTION_INVALID" => "暂时无法确认 Codex 的安装状态，请稍后重试。",
            "ELEVATION_ACCOUNT_CHANGED" => "请使用原 Windows 账户授权安装，以免配置写入另一账户。",
            "RUNTIME_COMPONENT_MISSING" or "RUNTIME_BUNDLE_LIMIT" => "配置器文件不完整。请重新运行最新版配置器安装文件进行修复。",
            "ADAPTER_BUILD_MISMATCH" => "模型适配组件与配置器版本不一致。请安装最新版配置器，再重新应用当前模型。",
            "IMAGE_SKILL_RECEIPT_INVALID" or "IMAGE_SKILL_NEWER_INSTALL_INVALID" => "本机已有更新版生图 Skill，但安装文件或版本记录不完整。已保留现有文件，请导出诊断以便修复。",
            "UPDATE_VERSION_NOT_REACHED" => "尚未更新到刚才确认的版本，请重新检查更新后重试。已有配置会保留。",
            "UPDATE_PACKAGE_NOT_AVAILABLE" => "已发现新版，但可用下载来源暂时还未同步或无法连接。请稍后重试；也可以返回并暂不更新。已有配置会保留。",
            "MODEL_DIRECTORY_KEY_REJECTED" => "Auto Key 暂不可用，请核对后重新获取模型。",
            "MODEL_DIRECTORY_UNAVAILABLE" => "暂时无法获取更多模型，已有型号仍可选择。",
            "MODEL_METADATA_UNAVAILABLE" => "当前 Codex 尚未提供这个型号的配置资料，请先选择其他型号。",
            "MODEL_CATALOG_NOT_READY" => "这个型号的配置器兼容验证尚未完成或已暂停，请选择其他型号。已有配置未改动。",
            "MODEL_CONTEXT_UNVERIFIED" => "这个型号尚无已验证的配置资料，请刷新模型列表，或先选择其他型号。已有配置未改动。",
            "ACTIVE_PROFILE_REQUIRES_EXPLICIT_MIGRATION" => "现有配置包含额外的使用方案，暂时无法自动接管。原配置已保留，请将诊断文件发给星桥科技。",
            "EXISTING_TOOL_NAME_CONFLICT" or
            "EXISTING_SEARCH_TOOL_CONFLICT" or
            "EXISTING_VISION_TOOL_CONFLICT" => "发现同名工具，但无法确认它属于本配置器。原配置已保留，请导出诊断交给星桥科技处理，无需删除聊天记录或重新安装 Codex。",
            "EXISTING_TOOL_HOME_CONFLICT" or
            "EXISTING_SEARCH_ARGUMENTS_CONFLICT" or
            "EXISTING_VISION_ARGUMENTS_CONFLICT" => "已有工具的启动参数与本机配置不一致。原配置已保留，请导出诊断交给星桥科技处理。",
            "APPX_ADMIN_REQUIRED" => "Windows 需要管理员权限才能继续安装。已下载的文件会保留。",
            "APPX_FILES_IN_USE" => "Windows 提示 Codex 安装文件仍被占用。请完全退出 ChatGPT / Codex 后重试；仍失败可重启电脑。已下载的文件和已有配置会保留。",
            "WINDOWS_PLATFORM_UNSUPPORTED" => "当前 Windows 版本或架构不满足官方 Codex 的安装要求，需要 x64 Windows、系统版本 19041 或更高。Windows Server 2019 不满足此要求。",
            "INVALID_CREDENTIAL_INPUT" or "CREDENTIAL_FORMAT_INVALID" or "KEY_FORMAT_INVALID" => "Key 格式不完整，请重新检查输入。",
            "CONFIGURATION_REQUIRED" => "请先完成配置，再打开 Codex。",
            "THREAD_OPAQUE_HANDOFF_REQUIRED" => "这个会话曾包含原模型的加密压缩记录，不能直接跨模型接续。请先用原模型生成明文交接，再在新会话继续。",
            "STABLE_PROVIDER_NOT_MANAGED" => "发现已有的 rentevik 提供方配置，但无法确认属于本配置器。原配置已保留，请导出诊断。",
            "THREAD_LIST_CURSOR_REPEATED" => "旧会话列表读取异常，尚未保存新配置。请完全退出 Codex 后重试；仍失败时请导出诊断。",
            "THREAD_PROVIDER_NOT_MANAGED" => "这个会话的实际线路不属于本配置器，未修改其绑定。",
            "THREAD_CORE_MODEL_PROVIDER_MISMATCH" => "当前 Codex 不允许直接更改旧会话的提供方。请使用原提供方继续，或从历史创建新会话；反复重新应用无法修复这个限制。",
            "THREAD_CORE_REQUEST_FAILED" => "Codex 未能完成会话操作。请导出诊断，其中包含失败的接口与错误分类。",
            "THREAD_HISTORY_INSPECTION_INCOMPLETE" => "旧会话检查尚不完整，未进行接续。请导出诊断。",
            "THREAD_BINDING_PERSISTENCE_FAILED" or "THREAD_BINDING_READBACK_FAILED" => "会话接续读回未通过，已尝试恢复原绑定，请导出诊断。",
            "THREAD_ROLLBACK_REQUIRED" => "接续恢复未能确认，请保持 Codex 关闭并导出诊断。原绑定回执已保存在本机。",
            "THREAD_BINDING_CHANGED" => "会话已被再次改动，未覆盖它的最新模型设置。",
            "THREAD_RECOVERY_PENDING" => "旧版操作尚未完成恢复。请保持 Codex 关闭，返回后重新应用；仍然失败时请导出诊断。",
            "THREAD_SELECTION_INVALID" => "请选择 1 至 100 个不同会话后接续。",
            "APPLY_UPDATED_CONFIGURATOR_REQUIRED" => "请先用本版配置器重新应用当前模型，以完成运行组件升级，然后打开 Codex。",
            "APP_PREFERENCES_CHANGED" => "Codex 的显示设置刚被其他程序修改。请完全退出 Codex 后重新应用。",
            "APP_EFFORT_SETTING_UNSUPPORTED" => "模型已配置。当前 Codex 的思考档位显示设置方式发生变化，请在 Codex 设置中检查允许显示的档位，并导出诊断以便适配。",
            "PACKAGED_APP_HOME_NOT_VERIFIED" => "检测到自定义 Codex 配置目录，尚未验证它与桌面端的对应关系。现有配置已保留，请联系星桥科技处理。",
            "SHORTCUT_CREATE_FAILED" => "模型配置已经保存，但桌面入口创建失败。请从配置器打开 Codex，或返回后重新应用。",
            "CONFIG_COMMITTED_STATE_PENDING" => "模型配置已经保存，状态记录暂未完成。返回配置页后可恢复识别。",
            "CONFIG_DRIFT_AFTER_STAGE" or "CONFIG_DRIFT_BEFORE_STAGE" => "配置刚刚被其他程序修改。请返回后重新应用。",
            "DEMO_DOWNLOAD_FAILED" => "下载暂时中断。重试会继续准备安装，已完成的内容会保留。",
            _ => "本次操作未能完成。请返回重试；如需协助，请点击“导出诊断到桌面”，再将文件发给星桥科技。"
        };

    /// <summary>
    /// Numbers each step from the current count, so the third call shows "3". The tuple is kept for
    /// SetStep.
    /// </summary>
    private void AddStep(string label)
    {
        var row = new Grid { Margin = new Thickness(0, 8, 0, 15) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        var number = Text((steps.Count + 1).ToString(), 14, true, "#A6533A");
        number.HorizontalAlignment = HorizontalAlignment.Center; number.VerticalAlignment = VerticalAlignment.Center;
        var dot = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(15), BorderBrush = Brush("#D6BEAA"), BorderThickness = new Thickness(1), Child = number };
        row.Children.Add(dot);
        var title = Text(label, 15, true); title.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(title, 1); row.Children.Add(title); StepsHost.Children.Add(row);
        steps.Add((dot, number, title));
    }

    /// <summary>
    /// For an installed client the first two steps start as done (mode 2) and the rest as pending;
    /// the bar starts indeterminate with the download details hidden.
    /// </summary>
    private void ResetSteps(bool installed)
    {
        InstallProgress.IsIndeterminate = true; DownloadMetrics.Visibility = DownloadHeader.Visibility = Visibility.Collapsed;
        for (var index = 0; index < steps.Count; index++) SetStep(index, installed && index < 2 ? 2 : 0);
    }

    /// <summary>
    /// Creates a new brush on every call from a "#RRGGBB" string.
    /// </summary>
    private static Brush Brush(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// Mode 0 is pending, 1 active with an endless pulse, and 2 done with a short label fade. Any
    /// running animation is removed first so a previous pulse stops.
    /// </summary>
    private void SetStep(int index, int mode)
    {
        var step = steps[index];
        step.Dot.BeginAnimation(OpacityProperty, null); step.Dot.Opacity = 1;
        step.Number.Text = mode == 2 ? "✓" : (index + 1).ToString();
        step.Number.Foreground = Brush(mode == 2 ? "#49675B" : "#A6533A");
        step.Dot.Background = Brush(mode == 2 ? "#E9EEE5" : mode == 1 ? "#F3E2D4" : "#FFFDF8");
        step.Label.Foreground = Brush(mode == 0 ? "#A79A8D" : "#2B2722");
        if (mode == 1) step.Dot.BeginAnimation(OpacityProperty, new DoubleAnimation(.35, 1, TimeSpan.FromSeconds(.7)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
        if (mode == 2) step.Label.BeginAnimation(OpacityProperty, new DoubleAnimation(.35, 1, TimeSpan.FromSeconds(.3)));
    }

    /// <summary>
    /// Step 3 marks every step done. For Step 1, step 0 is done, step 1 pulses and the rest are
    /// pending. A fraction of 0.4 clamps to 40; without a fraction the bar is indeterminate and the
    /// percent text reads "下载中". RefreshActions runs last so the cancel button follows CanCancel.
    /// </summary>
    private void OnProgress(ProductProgress progress)
    {
        canCancel = progress.CanCancel;
        ProgressDetail.Text = progress.Text;
        for (var index = 0; index < steps.Count; index++) SetStep(index, index < progress.Step || progress.Step == 3 ? 2 : index == progress.Step ? 1 : 0);
        InstallProgress.IsIndeterminate = progress.Fraction is null;
        if (progress.Fraction is { } fraction) InstallProgress.Value = Math.Clamp(fraction * 100, 0, 100);
        // Download details appear only when the report carries a byte count.
        DownloadHeader.Visibility = DownloadMetrics.Visibility = progress.Bytes.HasValue ? Visibility.Visible : Visibility.Collapsed;
        DownloadAmount.Text = DownloadProgress.Amount(progress);
        DownloadRate.Text = DownloadProgress.Rate(progress);
        DownloadPercent.Text = progress.Fraction is { } value ? $"{Math.Clamp(value * 100, 0, 100):0}%" : "下载中";
        RefreshActions();
    }
}
