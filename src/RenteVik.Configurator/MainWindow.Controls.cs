/*
 * Builds the clickable rows of the model picker and handles the main window's buttons.
 * BuildFamilies fills FamilyList with one row per family. Each family row calls BuildModels, and
 * each model row stores its id in `selected` and returns to the home page. The click handlers
 * share one pattern: they return while `busy` is set, then set `busy` and `canCancel` and call
 * RefreshActions so the buttons match that state, and clear `busy` again in a finally block. The
 * apply path saves the keys, clears both password boxes, calls service.Apply with progress
 * reporting, shows the finish page and then launches through LaunchInCurrentOperation under the
 * same cancellation source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenteVik.Configurator;

public partial class MainWindow
{
    /// <summary>
    /// Builds a wrapping TextBlock whose line height is the font size plus 9, so the default size
    /// 14 gives 23. Bold maps to SemiBold rather than Bold.
    /// </summary>
    private TextBlock Text(string text, double size = 14, bool bold = false, string color = "#2B2722")
        => new()
        {
            Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = Brush(color), TextWrapping = TextWrapping.Wrap, LineHeight = size + 9
        };

    /// <summary>
    /// Creates the gradient used for optimized entries, both here in Choice and on the
    /// selected-model card, so the two always match.
    /// </summary>
    private static Brush OptimizedBackground()
        => new LinearGradientBrush(
            (Color)ColorConverter.ConvertFromString("#183F38"),
            (Color)ColorConverter.ConvertFromString("#2E5749"), 20);

    /// <summary>
    /// Builds a three-column button: an optional logo, then a stack with the title and subtitle,
    /// then a trailing badge and arrow. `optimized` takes precedence over `chosen` for background
    /// and border. `chosen` also turns the arrow into a check mark.
    /// </summary>
    private Button Choice(
        string title,
        string subtitle,
        string badge,
        Action click,
        bool chosen = false,
        bool optimized = false,
        string? logoKey = null)
    {
        var button = new Button
        {
            Padding = new Thickness(17, 14, 17, 14),
            Margin = new Thickness(0, 0, 0, 10),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = optimized ? OptimizedBackground() :
                Brush(chosen ? "#F7EDE3" : "#FFFDFA"),
            BorderBrush = Brush(
                optimized ? "#BDA272" :
                chosen ? "#BA8F76" : "#E4D8CA")
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Looks up the logo by `logoKey` when one is given, otherwise by the title. BuildFamilies
        // passes no key, so families match by family name, while BuildModels passes the model id.
        // When nothing is found, the first column has Auto width and no child, so it takes no
        // space.
        var logo = ModelLogos.Find(logoKey ?? title);
        if (logo is not null)
        {
            var logoImage = new Image
            {
                Source = logo,
                Width = 36,
                Height = 36,
                Stretch = Stretch.Uniform,
                IsHitTestVisible = false
            };
            // The 36-pixel image can be scaled down from a larger bitmap, so high-quality scaling
            // keeps the logo edges smooth.
            RenderOptions.SetBitmapScalingMode(logoImage, BitmapScalingMode.HighQuality);
            grid.Children.Add(new Border
            {
                Width = 50,
                Height = 50,
                CornerRadius = new CornerRadius(9),
                Background = Brush("#FFFDFA"),
                Margin = new Thickness(0, 0, 14, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = logoImage
            });
        }
        var stack = new StackPanel();
        // Optimized rows get a small tag line above the title, and their title is 20 points
        // instead of 17.
        if (optimized)
        {
            var tag = Text("✦  深度优化", 10, true, "#E9CD93");
            tag.Margin = new Thickness(0, 0, 0, 5);
            stack.Children.Add(tag);
        }
        stack.Children.Add(Text(title, optimized ? 20 : 17, true,
            optimized ? "#FFF8E9" : "#2B2722"));
        var subtitleText = Text(subtitle, 11, false,
            optimized ? "#D6E3D8" : "#786C60");
        subtitleText.Margin = new Thickness(0, 4, 8, 0);
        stack.Children.Add(subtitleText);
        Grid.SetColumn(stack, 1);
        grid.Children.Add(stack);
        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 0, 0)
        };
        // The badge appears only when its text is non-empty and the row is not optimized, so
        // optimized rows carry no badge text at all.
        if (badge.Length > 0 && !optimized)
            trailing.Children.Add(new Border
            {
                Background = Brush("#EEF1E9"),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 3, 8, 3),
                Child = Text(badge, 10, false, "#49675B")
            });
        var arrow = Text(chosen ? "✓" : "›", 21, false,
            optimized ? "#E9CD93" : "#A6533A");
        arrow.Margin = new Thickness(12, 0, 0, 0);
        trailing.Children.Add(arrow);
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        button.Content = grid;
        // The automation name is the plain title, so screen readers announce it instead of walking
        // the nested grid.
        AutomationProperties.SetName(button, title);
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// Rebuilds the family list from ProductModels.Families. The catch-all family "其他模型" is
    /// appended only when at least one catalogued model belongs to it. Each row's subtitle counts
    /// that family's models afresh on every rebuild, so the counts follow newly discovered models.
    /// The GPT row gets a fixed subtitle and badge, and the catch-all family gets an empty badge,
    /// which Choice then hides.
    /// </summary>
    private void BuildFamilies()
    {
        FamilyList.Children.Clear();
        IEnumerable<string> families = ProductModels.Families;
        if (service.Models.All.Any(m => m.Family == "其他模型"))
            families = families.Concat(new[] { "其他模型" });
        foreach (var family in families)
        {
            var count = service.Models.All.Count(m => m.Family == family);
            FamilyList.Children.Add(Choice(family, family == "GPT" ? "Codex 原生适配，使用 GPT Key" : "使用 Auto Key · " + count + " 款可选型号",
                family == "GPT" ? "默认推荐" : family == "其他模型" ? "" : "含深度优化型号",
                () => BuildModels(family)));
        }
    }

    /// <summary>
    /// Lists one family's models with optimized models first. Within each group, "gpt-6-astra"
    /// sorts ahead of the rest (key 0 against 1), and LINQ ordering is stable, so the others keep
    /// catalog order. Clicking a row stores the id, refreshes the selected card and returns home
    /// without applying anything.
    /// </summary>
    public void BuildModels(string family)
    {
        FamilyTitle.Text = family + " 系列";
        FamilySubtitle.Text = family == "GPT" ? "GPT Key 只需支持所选型号。权限变化后，点击“刷新更多模型”。" : "已深度优化的型号优先展示，其他型号可按需尝试。";
        ModelList.Children.Clear();
        foreach (var model in service.Models.All.Where(m => m.Family == family).OrderByDescending(m => m.Optimized).ThenBy(m => m.Id == "gpt-6-astra" ? 0 : 1))
        {
            // Compares with false so that only a definite denial of GPT permission marks a native
            // model as inaccessible. Non-native models are never blocked here.
            var missingAccess = model.Native&&service.Models.GptPermission(model.Id)==false;
            var row = Choice(model.Name, missingAccess ? "当前 GPT Key 未开放此型号" : model.Native ? "使用 GPT Key" : model.Optimized ? "针对 Codex 工具与任务流程进行专项适配" : model.ContextCaption + " · " + model.ReasoningCaption,
                missingAccess ? "未授权" : model.Badge, () => { selected = model.Id; RefreshSelection(); ShowPage("home"); }, model.Id == selected, model.Optimized, model.Id);
            // A blocked row stays visible with an unauthorized badge but cannot be clicked.
            row.IsEnabled=!missingAccess;
            ModelList.Children.Add(row);
        }
        ShowPage("family");
    }

    /// <summary>
    /// Saves any typed keys with no cancellation token, clears the boxes, forces model discovery,
    /// then re-inspects and rebuilds the families. `canCancel` stays false, so the primary button
    /// shows processing rather than cancel. Errors are shown in DirectoryStatus and recorded, and
    /// never reach the finish page.
    /// </summary>
    private async void MoreModels_Click(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true; canCancel = false; RefreshActions();
        MoreModelsButton.IsEnabled = false;
        DirectoryStatus.Text = "正在获取可用型号…";
        // `settingsChanged` is set so CanOpenCurrent turns false and the next primary click
        // applies the configuration instead of only launching.
        try { await service.SaveKeys(GptKey.Password,AutoKey.Password,default); GptKey.Clear(); AutoKey.Clear();await service.Discover(true); settingsChanged=true;status=await service.Inspect(); BuildFamilies(); DirectoryStatus.Text = status.Notice ?? "已同步 GPT、Auto 模型权限与配置资料。";
            MoreModelsButton.Content="刷新更多模型"; }
        catch (Exception error) { DirectoryStatus.Text = ErrorText(error); RememberFailure(error); }
        finally { busy = false; MoreModelsButton.IsEnabled = true; RefreshActions(); }
    }

    /// <summary>
    /// Passes whether the selected model is native to the dialog. Only an accepted dialog replaces
    /// the options and marks settings as changed; the change is saved later by the apply path.
    /// </summary>
    private void Advanced_Click(object sender, RoutedEventArgs e)
    {
        var native=service.Models.Get(selected).Native;
        var window = new AdvancedWindow(options,native,service.Models) { Owner = this };
        if (window.ShowDialog() == true) { options = window.Options; settingsChanged=true;SelectionState.Text = "设置待应用"; FooterHint.Text = "高级设置将在点击应用时一起保存。";RefreshActions(); }
    }

    /// <summary>
    /// Handlers are checked in a fixed order. While busy, the button acts only as cancel. After
    /// that come pending launch, health recovery, the client page, the model pages, the finish page
    /// and direct opening, and last the full apply path.
    /// </summary>
    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (busy)
        {
            // Cancel only has an effect when the running operation allowed it; RefreshActions then
            // shows the stopping state.
            if (canCancel) { cancellation?.Cancel(); RefreshActions(); }
            return;
        }
        if (launchPending) return;
        // During recovery the same button first opens the client and, once recovery has started,
        // rechecks it.
        if (healthRecovery) { if(recoveryStarted) await RecheckHealthRecovery(); else await OpenForHealthRecovery(); return; }
        if (page == "client") { await PrepareClientAction(); return; }
        if (page is "models" or "family") { ShowPage("home"); return; }
        if (page == "finish")
        {
            if (failed)
            {
                // Without a prepared client the whole start-up journey reruns. Otherwise a reload
                // is attempted, and home is shown only if the reload did not itself fail and set
                // `failed` again.
                if (!clientPrepared) await InitializeJourney(); else { failed = false; await Reload(); if (!failed) ShowPage("home"); }
            }
            else await OpenCodex();
            return;
        }
        // Everything is already applied and no key or setting is pending, so the client is
        // launched without reapplying.
        if (CanOpenCurrent)
        {
            await OpenCodex();
            return;
        }
        // `busy` is set before Inspect so no second click can start while status is read. The
        // early returns below still pass through the finally block, which clears it.
        busy = true;
        canCancel = false;
        RefreshActions();
        try
        {
            var current = await service.Inspect();
            status = current;
            // A running client blocks applying; ShowRunningNotice clears `busy` and shows the
            // notice.
            if (current.Running) { ShowRunningNotice(); return; }
            StatusPill.Text = current.Configured ? "已完成配置" : current.Installed ? "Codex 已安装" : "首次使用";
            // The Auto key is needed unless it is already saved or demo mode is on. The GPT key
            // may also be skipped when an existing configuration is found.
            if (!service.Demonstration && !current.AutoSaved && string.IsNullOrWhiteSpace(AutoKey.Password))
            {
                KeyGrid.Visibility = Visibility.Visible;
                FooterHint.Text = "请填写 Auto Key。";
                AutoKey.Focus();
                return;
            }
            if (!service.Demonstration && !current.GptSaved && string.IsNullOrWhiteSpace(GptKey.Password)
                && !current.ExistingConfiguration)
            {
                KeyGrid.Visibility = Visibility.Visible;
                FooterHint.Text = "请填写 GPT Key。";
                GptKey.Focus();
                return;
            }
            busy = true;
            failed = false;
            // Cancellation is allowed from here on. A primary click while busy calls Cancel on the
            // source created next, and the finally block disposes it.
            canCancel = true;
            cancellation = new CancellationTokenSource();
            ProgressTitle.Text = current.Configured ? "换个模型，继续创造。" : "好工具，即将就绪。";
            ProgressSubtitle.Text = current.Installed ? "复用已有 Codex，正在准备所选模型。" : "正在为你安装并配置 Codex，请稍候。";
            ResetSteps(current.Installed);
            ShowPage("progress");
            ProgressDetail.Text = "正在验证 GPT Key 与 Auto Key…";
            // Keys are validated and saved before Apply. The boxes are cleared only after that
            // succeeds, so a failed save leaves the typed keys in place.
            await service.SaveKeys(GptKey.Password, AutoKey.Password, cancellation.Token);
            GptKey.Clear();
            AutoKey.Clear();
            var result = await service.Apply(selected, options, new Progress<ProductProgress>(OnProgress), cancellation.Token);
            // A successful apply covers any pending configurator-update migration, so that
            // migration is marked finished.
            CompletePendingUpdate();
            failed = false;
            settingsChanged=false;
            // Status is updated in place rather than re-inspected, recording the applied model and
            // clearing RequiresApply and Running.
            status = status with { Installed = true, Configured = true, AppliedModel = result.Model, RequiresApply=false, GptSaved=true, AutoSaved=true, Running=false };
            RefreshHome();
            ResultTitle.Text = "准备好了，开始创造。";
            ResultText.Text = result.Notice ?? "你的模型已配置完成。";
            ResultModel.Text = service.Models.Get(result.Model).Name;
            ResultDetail.Text = "提供方身份保持固定，已有会话保留原模型与绑定。旧会话无法继续时，可在新会话粘贴旧会话链接，读取可见进度后接续；跨模型历史兼容性仍需确认。";
            SetResult(false);
            ShowPage("finish");
            // Launches at once under the same cancellation source, which LaunchInCurrentOperation
            // reuses through ??=. The apply notice is merged into the launch result.
            await LaunchInCurrentOperation(result.Notice);
        }
        catch (OperationCanceledException)
        {
            // `busy` is cleared before Reload so the reload's error handling sees the window as
            // idle; steps that already completed are kept.
            busy = false;
            await Reload();
            ShowPage("home");
            FooterHint.Text = "操作已取消，已完成的步骤会保留。";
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
    /// On the finish page after a localization or launch problem, this button opens the client
    /// without localization, through the recovery launch if health recovery is active. During
    /// recovery it otherwise rechecks. On the client page it skips the update, but only after
    /// confirming that an installation exists.
    /// </summary>
    private async void Secondary_Click(object sender, RoutedEventArgs e)
    {
        if(busy || launchPending)return;
        if(localizationUnavailable || launchNeedsAttention) { if(healthRecovery) await OpenForHealthRecovery(true); else await OpenCodex(false,true); return; }
        if(healthRecovery) { await RecheckHealthRecovery(); return; }
        if (page == "client")
        {
            busy = true;
            canCancel = false;
            RefreshActions();
            // A missing installation is raised as the INSTALLED_APP_FILES_MISSING code so
            // ShowError and ErrorText produce the matching message.
            try { status = await service.Inspect(); if (!status.Installed) throw new IOException("INSTALLED_APP_FILES_MISSING"); clientPrepared = true; ShowPage("home"); RefreshHome(); }
            catch (Exception error) { await ShowError(error); }
            finally { busy = false; RefreshActions(); }
            return;
        }
        await OpenCodex();
    }

    /// <summary>
    /// Used for start-up launching; the window closes only after a confirmed client window.
    /// </summary>
    public Task LaunchSaved() => OpenCodex(closeAfter: true);

    /// <summary>
    /// Opens the saved configuration without applying. It refuses while any operation, start or
    /// launch is in progress. It creates the cancellation source that LaunchInCurrentOperation then
    /// reuses.
    /// </summary>
    private async Task OpenCodex(bool closeAfter = false, bool withoutLocalization=false)
    {
        if (busy || starting || launchPending) return;
        try
        {
            busy = true;
            canCancel = true;
            cancellation = new CancellationTokenSource();
            RefreshActions();
            FooterHint.Text = "正在打开 Codex…";
            var success = await LaunchInCurrentOperation(withoutLocalization:withoutLocalization);
            // `busy` is cleared before Close because the Closing handler cancels closing while
            // busy.
            if (closeAfter && success) { busy = false; Close(); }
        }
        catch(OperationCanceledException)
        {
            FooterHint.Text="已停止等待启动。";
        }
        catch (Exception error) { await ShowError(error); }
        finally
        {
            busy = false;
            cancellation?.Dispose();
            cancellation = null;
            RefreshActions();
        }
    }
}
