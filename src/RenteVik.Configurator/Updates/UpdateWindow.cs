/*
 * A WPF dialog that checks for a signed configurator release, downloads it and hands installation
 * or rollback to UpdateWorker. One action button steps through Check, Download and Install,
 * picking the step from whether an update was found and whether its package has been downloaded,
 * and a successful Download goes straight on to Install. Begin and End wrap each of these steps
 * and share the working flag and the cancellation source, so Close and window closing cancel the
 * step instead of closing. The beforeInstall callback runs before download, install and rollback.
 * HandoffStarted and DialogResult tell the caller that an outside worker has taken over.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RenteVik.Configurator.Updates
{
    public sealed class UpdateWindow : Window
    {
        private readonly TextBlock heading = new(), detail = new(), amount = new();
        private readonly ProgressBar progress = new()
        {
            Height = 10,
            Margin = new Thickness(0, 14, 0, 10),
            Visibility = Visibility.Collapsed
        };
        private readonly Button action = new(), close = new() { Content = "关闭" }, rollback = new() { Content = "恢复上一版" };
        private readonly UpdateNotice notices = new(UpdateFiles.Root);
        private readonly Func<Task> beforeInstall;
        /// <summary>
        /// Exists only between Begin and End and is null otherwise, which is why the callers cancel
        /// it with ?.Cancel.
        /// </summary>
        private CancellationTokenSource? cancellation;
        /// <summary>
        /// Set only after Check finds a newer, compatible release. While it is null, the action
        /// button runs Check again.
        /// </summary>
        private SignedUpdate? update;
        /// <summary>
        /// Set only when a download finishes without being cancelled. It holds the task name later
        /// passed to UpdateFiles.Child and UpdateWorker.Start.
        /// </summary>
        private string? downloadedTask;
        private bool working;
        /// <summary>
        /// True once UpdateWorker.Start or StartRollback has returned without throwing.
        /// </summary>
        public bool HandoffStarted { get; private set; }
        /// <summary>
        /// With demo set, the dialog only shows fixed sample text. It never reads the rollback
        /// state, never checks the network and leaves the action button disabled.
        /// </summary>
        public UpdateWindow(Func<Task> beforeInstall, bool demo = false)
        {
        this.beforeInstall = beforeInstall;
        Title = "配置器更新 · 晨光桥";
        Width = 590;
        Height = 460;
        MinWidth = 400;
        MinHeight = 340;
        // Caps the window at the screen's work area so it never opens larger than the usable
        // desktop.
        MaxHeight = SystemParameters.WorkArea.Height;
        MaxWidth = SystemParameters.WorkArea.Width;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(255, 253, 248));
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        // Must run before FindResource("Primary") below, which throws if the style cannot be
        // found.
        Resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary { Source = new Uri("/RenteVik.Configurator;component/Theme.xaml", UriKind.Relative) });
        var grid = new Grid { Margin = new Thickness(26) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        heading.FontSize = 24;
        heading.FontWeight = FontWeights.SemiBold;
        heading.TextWrapping = TextWrapping.Wrap;
        heading.Margin = new Thickness(0, 0, 0, 18);
        grid.Children.Add(heading);
        var stack = new StackPanel();
        detail.TextWrapping = TextWrapping.Wrap;
        detail.LineHeight = 24;
        stack.Children.Add(detail);
        stack.Children.Add(progress);
        amount.TextWrapping = TextWrapping.Wrap;
        stack.Children.Add(amount);
        var automatic = new CheckBox { Content = "自动提醒新版本（不自动下载安装）", Margin = new Thickness(0, 16, 0, 8), IsChecked = demo || notices.Read().Enabled };
        automatic.IsEnabled = !demo;
        // The with expression keeps every other saved reminder setting and flips only Enabled. A
        // save failure is shown in detail rather than thrown.
        automatic.Click += (_, _) => { try { notices.Save(notices.Read() with { Enabled = automatic.IsChecked == true }); } catch (Exception ex) { detail.Text = UpdateMessages.Describe(ex); } };
        stack.Children.Add(automatic);
        var later = new Button { Content = "明天再提醒", Margin = new Thickness(0, 0, 8, 0) };
        var skip = new Button { Content = "跳过这个版本" };
        var defer = new WrapPanel();
        defer.Children.Add(later);
        defer.Children.Add(skip);
        stack.Children.Add(defer);
        // Ignored while a step runs or in demo mode. The window closes only if Snooze succeeds.
        later.Click += (_, _) => { if (!working && !demo) try { notices.Snooze(DateTimeOffset.UtcNow); Close(); } catch (Exception ex) { detail.Text = UpdateMessages.Describe(ex); } };
        // Needs a found update, because the skip is recorded against that release's version.
        skip.Click += (_, _) => { if (!working && !demo && update is not null) try { notices.Skip(update.Release.Version); Close(); } catch (Exception ex) { detail.Text = UpdateMessages.Describe(ex); } };
        var scroll = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(scroll, 1);
        grid.Children.Add(scroll);
        var buttons = new WrapPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        close.Margin = new Thickness(0, 0, 10, 0);
        rollback.Margin = new Thickness(0, 0, 10, 0);
        action.Style = (Style)FindResource("Primary");
        buttons.Children.Add(rollback);
        buttons.Children.Add(close);
        buttons.Children.Add(action);
        Grid.SetRow(buttons, 2);
        grid.Children.Add(buttons);
        rollback.IsEnabled = false;
        // Rollback is offered only when RollbackTask returns a task whose folder holds
        // configuration-before.json. Any error is recorded and the button stays disabled.
        if (!demo) try { var task = UpdateWorker.RollbackTask(); rollback.IsEnabled = task is not null && File.Exists(UpdateFiles.Child(task, "configuration-before.json")); } catch (Exception ex) { UpdateMessages.Record(ex); }
        // Must follow the rollback check, because the hint text is chosen from rollback.IsEnabled.
        stack.Children.Add(new TextBlock { Text = rollback.IsEnabled ? "已保留上一版。恢复时会同时还原升级前的模型设置。" : "暂无完整回退点。通过支持回退的更新器完成升级后，可恢复那次升级前的版本。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0), Foreground = new SolidColorBrush(Color.FromRgb(120, 108, 96)) });
        rollback.ToolTip = "恢复通过本版更新器保存的上一版及升级前配置；需要先退出 Codex。";
        rollback.Click += async (_, _) => await Rollback();
        Content = grid;
        close.Click += (_, _) => { if (working) cancellation?.Cancel(); else Close(); };
        // Because Download calls Install itself, this Install branch is reached only after an
        // earlier Install attempt failed.
        action.Click += async (_, _) => { if (update is null) await Check(); else if (downloadedTask is null) await Download(); else await Install(); };
        // While a step runs, closing is refused and cancellation is requested instead. The user
        // has to close again after End.
        Closing += (_, e) => { if (working) { e.Cancel = true; cancellation?.Cancel(); } };
        Loaded += async (_, _) =>
        {
            if (demo)
            {
                heading.Text = "发现新版配置器";
                detail.Text = $"当前版本：{UpdateTrust.CurrentVersion}\n可用版本：0.6.14（演示）\n下载大小：约 131 MB\n\n支持新版提醒与上一版恢复。\n保留已保存的 Key 和聊天记录。\n\n这是界面演示，不会下载或安装。";
                action.Content = "立即更新";
                action.IsEnabled = false;
                return;
            }
            await Check();
        };
        }
        /// <summary>
        /// Every Check, Download and Install call pairs this with End in a finally block, so
        /// working and cancellation never outlive the step.
        /// </summary>
        private void Begin(string text)
        {
            working = true;
            cancellation = new CancellationTokenSource();
            action.IsEnabled = false;
            close.Content = "取消";
            heading.Text = text;
            amount.Text = "";
        }
        /// <summary>
        /// Re-enables action even after a failure, so labels such as the retry ones stay clickable.
        /// </summary>
        private void End()
        {
            working = false;
            cancellation?.Dispose();
            cancellation = null;
            action.IsEnabled = true;
            close.Content = "稍后再说";
        }
        /// <summary>
        /// A release that is equal to or older than the current version leaves update null. A
        /// release that fails RequireCompatible throws into the catch block before update is
        /// assigned.
        /// </summary>
        private async Task Check()
        {
            Begin("正在检测更新…");
            detail.Text = "当前配置器版本：" + UpdateTrust.CurrentVersion;
            progress.Visibility = Visibility.Collapsed;
            try
            {
                using var http = UpdateDownload.CreateClient();
                // Safe to use cancellation! here because Begin has just created it.
                var result = await new UpdateDownload(http).Check(UpdateTrust.PublicKey, cancellation!.Token);
                if (UpdateTrust.ParseVersion(result.Release.Version) <= UpdateTrust.ParseVersion(UpdateTrust.CurrentVersion))
                {
                    heading.Text = "当前版本无需更新";
                    detail.Text = "当前配置器版本：" + UpdateTrust.CurrentVersion;
                    action.Content = "重新检测";
                    return;
                }
                UpdateTrust.RequireCompatible(result.Release, UpdateTrust.CurrentVersion, Environment.OSVersion.Version.Build);
                update = result;
                heading.Text = "发现新版配置器";
                // Sizes use decimal megabytes. For example, 131,000,000 bytes shows as 131.0 MB.
                detail.Text = $"当前版本：{UpdateTrust.CurrentVersion}\n可用版本：{result.Release.Version}\n下载大小：{result.Release.Bytes / 1000000.0:0.0} MB\n\n{result.Release.Notes}\n\n更新将保留 Key、当前模型和个人设置。";
                action.Content = "立即更新";
            }
            catch (Exception ex)
            {
                UpdateMessages.Record(ex);
                heading.Text = "暂时无法确认新版";
                detail.Text = UpdateMessages.Describe(ex);
                action.Content = "重试检测";
            }
            finally { End(); }
        }

        /// <summary>
        /// Does not call Begin, so working stays false while the confirmation box is open. It
        /// simply returns if another step is running.
        /// </summary>
        private async Task Rollback()
        {
            if (working)
            {
                return;
            }
            try
            {
                await beforeInstall();
                UpdateWorker.RequireClientExited();
                // With no rollback task, this throws an IOException whose message code
                // UpdateMessages turns into the text shown.
                var task = UpdateWorker.RollbackTask() ?? throw new IOException("UPDATE_ROLLBACK_UNAVAILABLE");
                var job = UpdateWorker.ReadJob(task);
                if (MessageBox.Show(this, "恢复到 " + job.PreviousVersion + "？\n\n模型与高级设置将恢复到这次升级之前，升级后改动的这些设置需要重新应用。Key 和聊天记录保留。当前程序与配置也会保留，回退失败时尝试恢复。",
                    "恢复上一版", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Called only after the user answers Yes. beforeInstall and the client-exit check
                // have already passed by then.
                UpdateWorker.StartRollback(task);
                HandoffStarted = true;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                UpdateMessages.Record(ex);
                heading.Text = "暂时不能恢复上一版";
                detail.Text = UpdateMessages.Describe(ex);
            }
        }

        private async Task Download()
        {
            Begin("正在下载新版配置器…");
            progress.Visibility = Visibility.Visible;
            progress.IsIndeterminate = false;
            progress.Value = 0;
            detail.Text = "下载完成后会检查 Codex 是否已经退出，再安装更新。";
            string? task = null;
            try
            {
                await beforeInstall();
                // Needs the package size plus a fixed 734,003,200 bytes. For example, a
                // 131,000,000-byte release needs 865,003,200 bytes free under Root.
                UpdateFiles.RequireSpace(UpdateFiles.Root, update!.Release.Bytes + 734003200L);
                // Created only after the space check passes, so a failed check leaves no task
                // folder behind.
                task = UpdateFiles.NewTask();
                using var http = UpdateDownload.CreateClient();
                await new UpdateDownload(http).Download(update.Release, UpdateFiles.Child(task, "package.exe"), new Progress<UpdateTransfer>(p =>
                {
                    progress.Value = 100.0 * p.Bytes / p.Total;
                    amount.Text = $"{progress.Value:0}% · 已下载 {p.Bytes / 1000000.0:0.0} MB / {p.Total / 1000000.0:0.0} MB\n{p.BytesPerSecond / 1000000.0:0.0} MB/s";
                }), cancellation!.Token);
                // Checked again after Download returns, so a cancel that arrives at the very end
                // still keeps downloadedTask unset.
                cancellation!.Token.ThrowIfCancellationRequested();
                downloadedTask = task;
            }
            catch (Exception ex)
            {
                // A cancellation is still described to the user but is not recorded as an error.
                if (ex is not OperationCanceledException)
                {
                    UpdateMessages.Record(ex);
                }
                heading.Text = "下载尚未完成";
                detail.Text = UpdateMessages.Describe(ex);
                action.Content = "重新下载";
                // Deletes only the partial package.exe. IO and access errors are ignored, and the
                // task folder itself is left in place.
                if (task is not null) try { System.IO.File.Delete(UpdateFiles.Child(task, "package.exe")); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            finally { End(); }
            // Runs after End, so Install's own Begin starts from a reset state.
            if (downloadedTask is not null)
            {
                await Install();
            }
        }

        private async Task Install()
        {
            Begin("正在准备更新…");
            // Close is disabled for the whole handoff attempt and re-enabled in finally, so no
            // cancel request can arrive during it.
            close.IsEnabled = false;
            try
            {
                await beforeInstall();
                UpdateWorker.Start(downloadedTask!, update!);
                HandoffStarted = true;
            }
            catch (Exception ex)
            {
                // A still-running client is an expected case and is not recorded. downloadedTask
                // is kept, so the next click of the relabelled button calls Install again without
                // downloading.
                if (ex.Message != "UPDATE_CLIENT_RUNNING")
                {
                    UpdateMessages.Record(ex);
                }
                heading.Text = "新版已下载";
                detail.Text = UpdateMessages.Describe(ex);
                action.Content = ex.Message == "UPDATE_CLIENT_RUNNING" ? "已退出，继续更新" : "重试安装";
            }
            finally
            {
                End();
                close.IsEnabled = true;
            }
            // Checked after End, so the dialog closes only once the working state has been
            // cleared.
            if (HandoffStarted)
            {
                DialogResult = true;
                Close();
            }
        }
    }
}
