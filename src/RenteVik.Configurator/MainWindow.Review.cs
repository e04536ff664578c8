/*
 * Puts the window into named demonstration states and throws unless the service is in
 * demonstration mode. Every flag and the diagnostics state is reset first, so no earlier state
 * leaks into the next. Each branch picks a demo scenario, waits synchronously for Inspect, and
 * then renders through the same methods the real flow uses. Unknown names fall back to the home
 * page.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

public partial class MainWindow
{
    public void ShowReviewState(string stateName)
    {
        if(!service.Demonstration) throw new InvalidOperationException("DEMO_REQUIRED");
        var demo = service as DemoService;
        failed=false;busy=false;starting=false;launchPending=false;localizationUnavailable=false;healthRecovery=false;launchNeedsAttention=false;windowConfirmed=false;
        diagnosticFile=null;OpenDiagnosticsButton.Visibility=Visibility.Collapsed;
        // The three launch states share one scenario and differ only in the lifecycle state passed
        // to SetLaunchAttention.
        if(stateName is "launch-timeout" or "launch-exited" or "launch-canceled")
        {
            demo.SetScenario("configured");
            // Status is loaded before rendering because the page texts and captions read it.
            status=service.Inspect().GetAwaiter().GetResult();
            SetLaunchAttention(stateName=="launch-timeout"?ClientLaunchState.Confirming:stateName=="launch-exited"?ClientLaunchState.Exited:ClientLaunchState.Canceled,"LAUNCH_FIXTURE","");
            ShowPage("finish"); return;
        }
        if(stateName=="localization")
        { demo.SetScenario("configured"); status=service.Inspect().GetAwaiter().GetResult(); ShowLocalizationFailure(new IOException("LOCALIZATION_CONNECTION_NOT_READY"), false); return; }
        if(stateName is "client" or "update")
        {
            demo.SetScenario(stateName == "client" ? "fresh" : "existing");
            status = service.Inspect().GetAwaiter().GetResult(); RefreshHome();
            // A fixed client check with set version strings drives the client page without a real
            // lookup.
            clientCheck = new ClientCheck(stateName == "update", "26.930.0.0", "26.1004.0.0", true);
            ClientTitle.Text = stateName == "update" ? "发现新版 Codex" : "还没有安装 Codex";
            ClientDetail.Text = stateName == "update" ? "当前版本：26.930.0.0\n可用版本：26.1004.0.0\n建议更新后继续，也可以暂时使用当前版本。" :
                "点击下方按钮安装官方 Codex。完成后，再填写 Key 和选择模型。";
            ShowPage("client"); return;
        }
        if(stateName=="launching")
        {
            demo.SetScenario("configured");status=service.Inspect().GetAwaiter().GetResult();
            starting=true;ResultTitle.Text="Codex 正在启动。";ResultText.Text="正在等待 ChatGPT 窗口打开，请勿重复点击。";
            SetResult(false);ShowPage("finish");return;
        }
        if(stateName is "home" or "existing" or "configured" or "running")
        { demo.SetScenario(stateName == "home" ? "fresh" : stateName); status = service.Inspect().GetAwaiter().GetResult(); if(stateName=="running") status = status with{RequiresApply=true}; RefreshHome(); ShowPage("home"); return; }
        if(stateName=="models"){ BuildFamilies();ShowPage("models"); return; }
        if(stateName=="gpt"){ BuildModels("GPT"); return; }
        if(stateName=="grok")
        {
            // Adds discovered ids so the Grok family has members to list.
            service.Models.AddDiscovered(new[]{"grok-4.5","grok-4.7"});
            BuildModels("Grok"); return;
        }
        if(stateName=="ordinary")
        {
            // Registers every context-catalog model as discovered to fill the catch-all family.
            service.Models.AddDiscovered(ModelContextCatalog.All.Select(m=>m.Id));
            BuildModels("其他模型"); return;
        }
        if(stateName=="deepseek") { BuildModels("DeepSeek"); return; }
        if(stateName=="progress")
        {   demo.SetScenario("fresh");status=service.Inspect().GetAwaiter().GetResult();RefreshHome();busy=true;ResetSteps(false);ShowPage("progress")
            ;OnProgress(new ProductProgress(0,"正在下载 Codex",.4,true,128000000L,320000000L,8400000d));return;}
        // The exported variant only sets a temporary path so the open-diagnostics button appears;
        // no file is written here.
        if(stateName is "failure" or "exported"){ failed=true;SetResult(true);ResultTitle.Text="下载暂时中断。";ResultText.Text="请检查网络后重试，已下载的内容会保留。";ResultModel.Text="安装尚未完成";ResultDetail.Text="诊断文件可从下方导出。";if(stateName=="exported"){diagnosticFile=Path.Combine(Path.GetTempPath(),"demo-diagnostics.zip");OpenDiagnosticsButton.Visibility=Visibility.Visible;}ShowPage("finish");return; }
        if(stateName=="success"){ SetResult(false);ResultTitle.Text="准备好了，开始创造。";ResultText.Text="你的模型已配置完成。";ResultModel.Text="GPT-6-Astra";ResultDetail.Text="提供方身份保持固定，已有会话保留原模型。若提示型号不匹配，请在配置器选择并应用该型号；归档会话恢复后需重新应用一次配置。";ShowPage("finish"); return; }
        ShowPage("home");
    }
}
