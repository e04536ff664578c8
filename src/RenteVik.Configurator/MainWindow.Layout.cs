/*
 * Keeps the window's visible state in line with the shared fields. UpdateResponsive adapts sizes
 * to the window dimensions. RefreshHome writes the home page texts and key-entry visibility, then
 * calls RefreshSelection and RefreshActions. RefreshActions works out captions, enablement and
 * notices from `busy`, `starting`, `launchPending`, the recovery flags and the current page name.
 * ShowPage switches to one named page and always ends with RefreshActions(true), so other code
 * that sets FooterHint does it after ShowPage.
 */
using System.Linq;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace RenteVik.Configurator;

public partial class MainWindow
{
    /// <summary>
    /// Returns early until the named elements exist. The thresholds are: width below 960 is narrow,
    /// height below 700 is compact, height below 600 hides the brand footer, and height below 560
    /// shrinks the download card padding. For example, a 900×650 window is both narrow and compact:
    /// the brand column becomes 180 wide, the logo 76, and the slogan 24 points.
    /// </summary>
    private void UpdateResponsive()
    {
        if (BrandColumn is null) return;
        var narrow = ActualWidth < 960;
        BrandColumn.Width = new GridLength(narrow ? 180 : 254);
        BrandProductTitle.FontSize = narrow ? 20 : 25;
        BrandPanel.Padding = new Thickness(0);
        MainGrid.Margin = new Thickness(narrow ? 20 : 30, 22, narrow ? 20 : 30, 18);
        ((Grid)BrandPanel.Child).Margin = new Thickness(narrow ? 20 : 28, 26, narrow ? 20 : 28, 25);
        var compactHeight = ActualHeight < 700;
        BrandLogo.Width = BrandLogo.Height = compactHeight ? 76 : 105;
        BrandLogo.Margin = new Thickness(-3, compactHeight ? 14 : 28, 0, compactHeight ? 12 : 23);
        BrandSlogan.FontSize = narrow||compactHeight ? 24 : 31;
        BrandSlogan.LineHeight = compactHeight ? 32 : 42;
        BrandSlogan.Margin = new Thickness(0, compactHeight ? 14 : narrow ? 18 : 29, 0, 0);
        JourneyLabel.Visibility = BrandRule.Visibility =
            compactHeight ? Visibility.Collapsed : Visibility.Visible;
        BrandFoot.Visibility = ActualHeight < 600
            ? Visibility.Collapsed : Visibility.Visible;
        ProgressTitle.Visibility = ProgressSubtitle.Visibility =
            compactHeight ? Visibility.Collapsed : Visibility.Visible;
        DownloadCard.Padding = new Thickness(ActualHeight < 560 ? 12 : 18);
        // In the narrow layout the action buttons move to row 1 and span both columns, below the
        // footer text instead of beside it.
        Grid.SetRow(ActionButtons, narrow ? 1 : 0);
        Grid.SetColumn(ActionButtons, narrow ? 0 : 1);
        Grid.SetColumnSpan(ActionButtons, narrow ? 2 : 1);
        ActionButtons.Margin = new Thickness(0, narrow ? 7 : 0, 0, 0);
    }

    /// <summary>
    /// Texts follow the precedence configured, then installed, then first use. The banner appears
    /// when the service reports a notice, or when the client is installed but not configured.
    /// </summary>
    private void RefreshHome()
    {
        PageTitle.Text = status.Configured ? "你的 Codex，随时就绪。" : status.Installed ? "已有 Codex，轻松接着用。" : "让 Codex，为你就绪。";
        PageSubtitle.Text = status.Configured ? "选择适合当前任务的模型，下一次打开即可使用。" : status.Installed ? "补齐 Key、选择模型，完成配置即可。" : "填入两把 Key，选择模型，即可开始。";
        StatusPill.Text = windowConfirmed ? "Codex 已打开" : status.Running ? "检测到后台进程" : status.Configured ? "已完成配置" : status.Installed ? "Codex 已安装" : "首次使用";
        ExistingBanner.Visibility = status.Notice is not null || (status.Installed && !status.Configured)
            ? Visibility.Visible : Visibility.Collapsed;
        ExistingText.Text = status.Notice ?? (status.ExistingConfiguration
            ? "已找到 Codex 和已有配置，将复用安装并保留你的其他设置。"
            : "已找到 Codex，无需再次下载安装。");
        // Keys count as saved only when both are stored and both boxes are empty. While either box
        // holds text, the entry grid stays visible.
        var saved=status.GptSaved && status.AutoSaved &&
            string.IsNullOrEmpty(GptKey.Password)&&string.IsNullOrEmpty(AutoKey.Password);
        KeyGrid.Visibility=saved?Visibility.Collapsed:Visibility.Visible;
        SavedKeys.Visibility=saved?Visibility.Visible:Visibility.Collapsed;
        EditKeys.Visibility=saved?Visibility.Visible:Visibility.Collapsed;
        GptHint.Text = status.GptSaved ? "已保存；留空继续使用" : "用于 GPT 系列模型";
        AutoHint.Text = status.AutoSaved ? "已保存；留空继续使用" : "用于其他模型、搜索与生图";
        JourneyLabel.Text = status.Configured ? "换一个模型，\n让灵感继续。" : "从第一次安装，\n到每一次灵感落地。";
        RefreshSelection();
        RefreshActions(true);
    }

    /// <summary>
    /// If the selected id has left the catalog, it falls back to "gpt-6-astra" before Get is
    /// called. The context and reasoning captions are added only for models that are neither native
    /// nor optimized.
    /// </summary>
    private void RefreshSelection()
    {
        if(service.Models.All.All(m=>m.Id!=selected)) selected="gpt-6-astra";
        var model = service.Models.Get(selected);
        SelectedLogo.Source=ModelLogos.Find(model.Id);
        SelectedLogoPlate.Visibility=SelectedLogo.Source is null ? Visibility.Collapsed : Visibility.Visible;
        SelectedName.Text = model.Name;
        SelectedCaption.Text = model.Badge + " · " + model.Family + " 系列" + (!model.Native && !model.Optimized ? " · " + model.ContextCaption + " · " + model.ReasoningCaption : "");
        SelectedCard.Background = model.Optimized
            ? OptimizedBackground()
            : Brush("#F7EDE3");
        SelectedCard.BorderBrush = Brush(model.Optimized ? "#BDA272" : "#C9A38D");
        SelectedName.Foreground = Brush(model.Optimized ? "#FFF8E9" : "#2B2722");
        SelectedCaption.Foreground = Brush(model.Optimized ? "#D6E3D8" : "#786C60");
        SelectedAction.Foreground = Brush(model.Optimized ? "#E9CD93" : "#A6533A");
        // RequiresApply wins only for the applied model. For example, a configured status with
        // selected equal to AppliedModel reads as applied, while any other selection reads as
        // pending.
        SelectionState.Text = status.RequiresApply && selected==status.AppliedModel ? "配置有更新 · 待应用" : status.Configured ? selected == status.AppliedModel ? "当前已应用" : "待应用" : selected == "gpt-6-astra" ? "默认推荐" : "待应用";
        AppliedCaption.Text = status.AppliedModel is { } current ? "当前配置：" + (service.Models.All.FirstOrDefault(m => m.Id == current)?.Name ?? current) + "。重复应用配置不会改变提供方身份。旧会话保留原模型，跨模型接续仍需确认兼容性。" : "按品牌查看不同型号，已深度优化的模型优先展示。";
    }

    /// <summary>
    /// Secondary is hidden and reset to its default caption first, and each branch that needs it
    /// shows it again. The branches return early in this order: starting or pending launch, busy,
    /// localization or launch attention on the finish page, health recovery, client page, finish
    /// page, and then the general captions.
    /// </summary>
    private void RefreshActions(bool updateHint = false)
    {
        StatusPill.Text = starting||launchPending ? "Codex 正在启动" : windowConfirmed ? "Codex 已打开" : status.Running ? "检测到后台进程" : status.Configured ? "已完成配置" : status.Installed ? "Codex 已安装" : "首次使用";
        PageHost.IsEnabled = !busy && !launchPending;
        DiagnosticsButton.IsEnabled=!busy;OpenDiagnosticsButton.IsEnabled=!busy;
        SecondaryButton.IsEnabled=!busy&&!launchPending;CheckUpdatesButton.IsEnabled=!busy&&!launchPending;PrimaryButton.IsEnabled = !busy;
        SecondaryButton.Visibility=Visibility.Collapsed;
        SecondaryButton.Content="打开 Codex";
        if(starting||launchPending)
        {
            RunningNotice.Visibility=Visibility.Visible;
            RunningNoticeTitle.Text="Codex 正在启动，请稍候…";
            RunningNoticeText.Text="正在准备并打开 ChatGPT 窗口，无需重复点击。";
            // While starting, the primary button is enabled only when cancelling is allowed and
            // has not already been requested, so a second click cannot cancel twice.
            PrimaryButton.Content=(cancellation?.IsCancellationRequested??false)?"正在停止等待…":"停止等待";
            PrimaryButton.IsEnabled=canCancel&&cancellation?.IsCancellationRequested!=true;
            return;
        }
        // The running notice appears only when the client is running and the window is idle. That
        // covers home when direct opening is not possible, the client page, and a finish page that
        // confirmed a window without failing.
        RunningNotice.Visibility = status.Running && !busy && ((page == "home" && !CanOpenCurrent) || page == "client" || (page == "finish" && windowConfirmed && !failed)) ? Visibility.Visible : Visibility.Collapsed;
        RunningNoticeTitle.Text = page == "finish" ? "Codex 已经打开" : "请先退出 Codex，再应用配置";
        RunningNoticeText.Text = page == "finish" ? "可以回到 Codex 继续使用。如需更改配置，请先完全退出 Codex。" : page == "client" ? "更新前请先结束任务并完全退出 Codex，然后点击“更新后继续”。也可以暂不更新。" : "请结束当前任务并完全退出 Codex，再点击下方按钮继续。所选模型和设置会保留。";
        if (page == "client") RunningNoticeTitle.Text = "请先退出 Codex，再更新";
        // While busy, the primary button becomes the cancel button, enabled only when the
        // operation allows cancelling; this matches the busy branch of Primary_Click.
        if(busy) { PrimaryButton.Content = canCancel ? "取消" : "正在处理…"; PrimaryButton.IsEnabled=canCancel; return; }
        // Outside the finish page these flags change nothing here and the later branches decide.
        if(localizationUnavailable || launchNeedsAttention)
        {
            if(page == "finish")
            {
                RunningNotice.Visibility=Visibility.Collapsed;
                PrimaryButton.Content="重试中文启动";
                SecondaryButton.Content="先打开（可能是英文）";
                SecondaryButton.Visibility=Visibility.Visible;
                return;
            }
        }
        if(healthRecovery)
        {
            RunningNotice.Visibility=Visibility.Collapsed;
            PrimaryButton.Content=recoveryStarted?"重新检查":"打开 Codex 完成恢复";
            SecondaryButton.Content="重新检查";
            SecondaryButton.Visibility=recoveryStarted?Visibility.Collapsed:Visibility.Visible;
            return;
        }
        if (page == "client") { PrimaryButton.Content = clientCheck is { Installed: false } ? "安装 Codex" : clientCheck?.UpdateAvailable == true ? "更新后继续" : "重新检查"; SecondaryButton.Content = clientCheck?.UpdateAvailable == true ? "暂不更新" : "使用当前版本"; SecondaryButton.Visibility = clientCheck?.Installed == true ? Visibility.Visible : Visibility.Collapsed; return; }
        // With `updateHint`, the footer reports an exported diagnostics file if one exists,
        // otherwise the success or failure state.
        if (page == "finish") { PrimaryButton.Content = failed ? "返回并重试" : "打开 Codex"; if (updateHint) FooterHint.Text = diagnosticFile is null ? failed ? "已完成的步骤会保留。" : "模型配置已保存。" : service.Demonstration ? "演示诊断已保存到临时目录。" : "诊断文件已保存到桌面。"; return; }
        // The caption follows the same precedence as the primary click: back from the model pages,
        // open, recheck while running, apply, finish setup, install.
        PrimaryButton.Content = page is "models" or "family" ? "返回配置" : CanOpenCurrent ? "打开 Codex" : status.Running ? "重新检查并应用" : status.Configured ? "应用模型并打开" : status.Installed ? "完成配置并打开" : "安装并配置";
        if (updateHint) FooterHint.Text = service.Demonstration ? "演示模式：无需填写真实 Key。" : CanOpenCurrent ? "当前配置可直接打开。" : status.Running ? "退出后可直接继续应用。" : status.Configured ? "应用完成后，会自动打开 Codex。" : "填写 Key 并选择模型，完成后自动打开 Codex。";
    }

    /// <summary>
    /// Makes exactly one page visible; an unknown name hides them all. The page scrolls to the top,
    /// and RefreshActions(true) rewrites the footer hint.
    /// </summary>
    private void ShowPage(string next)
    {
        page = next;
        HomePage.Visibility = next == "home" ? Visibility.Visible : Visibility.Collapsed;
        ClientPage.Visibility = next == "client" ? Visibility.Visible : Visibility.Collapsed;
        ModelsPage.Visibility = next == "models" ? Visibility.Visible : Visibility.Collapsed;
        FamilyPage.Visibility = next == "family" ? Visibility.Visible : Visibility.Collapsed;
        ProgressPage.Visibility = next == "progress" ? Visibility.Visible : Visibility.Collapsed;
        FinishPage.Visibility = next == "finish" ? Visibility.Visible : Visibility.Collapsed;
        ContentScroll.ScrollToTop();
        RefreshActions(true);
    }

    /// <summary>
    /// Shows the entry grid even though keys are saved. A later RefreshHome collapses it again if
    /// both boxes are still empty.
    /// </summary>
    private void EditKeys_Click(object sender, RoutedEventArgs e)
    {
        KeyGrid.Visibility=Visibility.Visible;
        SavedKeys.Visibility=Visibility.Collapsed;
        EditKeys.Visibility=Visibility.Collapsed;
        GptKey.Focus();
    }

    private void BackHome_Click(object sender, RoutedEventArgs e) { RefreshHome(); ShowPage("home"); }

    /// <summary>
    /// Both handlers rebuild the family list first so the counts include any models discovered
    /// since the last visit.
    /// </summary>
    private void SelectModel_Click(object sender, RoutedEventArgs e) { BuildFamilies(); ShowPage("models"); }
    private void AllFamilies_Click(object sender, RoutedEventArgs e) { BuildFamilies(); ShowPage("models"); }
}
