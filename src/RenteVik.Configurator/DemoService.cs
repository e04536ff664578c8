/*
 * Implements the configurator service with in-memory state driven by a scenario string, so UI
 * flows can be shown without installing anything or reading keys. NextScenario cycles fresh,
 * existing, configured, failure and back to fresh. PrepareClient and Apply advance the scenario,
 * and the failure scenario throws during the simulated download. Progress is reported in fixed
 * steps separated by delays, and each delay honours the cancellation token.
 */
using System.IO.Compression;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator;

/// <summary>Isolated UI states for visual review; no personal configuration or real credentials are read.</summary>
public sealed class DemoService : IConfiguratorService
{
    private string scenario;
    private bool saved;
    private bool configured;
    private string? model;
    private AdvancedOptions options;
    public DemoService(string scenario = "fresh") { this.scenario = scenario; Models = new(); options = new(false, default(SummaryPromptPreset), VisionModels.Default, SearchMode.NativeForGpt); }
    public ProductModels Models { get; }
    public bool Demonstration => true;
    /// <summary>
    /// Any other value, including running or update, returns to fresh.
    /// </summary>
    public void NextScenario() => SetScenario(scenario switch { "fresh" => "existing", "existing" => "configured", "configured" => "failure", _ => "fresh" });
    /// <summary>
    /// Only configured and running set the configured, saved and model fields; every other scenario
    /// clears them.
    /// </summary>
    public void SetScenario(string value) { scenario = value; configured = scenario is "configured" or "running"; saved = configured; model = configured ? "gpt-6-astra" : null; }
    /// <summary>
    /// Installed is false only for fresh and failure. The configured scenario forces the model and
    /// saved flags even when the fields themselves are unset.
    /// </summary>
    public Task<ProductStatus> Inspect() => Task.FromResult(new ProductStatus(scenario is not "fresh" and not "failure", configured || scenario == "configured",
        model ?? (scenario == "configured" ? "gpt-6-astra" : null), saved || scenario == "configured", saved || scenario == "configured", scenario == "running", scenario == "existing"));
    public AdvancedOptions ReadOptions() => options;
    /// <summary>
    /// Update reports an older installed version than the one available; fresh and failure report
    /// nothing installed.
    /// </summary>
    public Task<ClientCheck> CheckClient(CancellationToken token) => Task.FromResult(scenario switch
    {
        "fresh" or "failure" => new ClientCheck(false, null, "26.1004.0.0", Checked: true),
        "update" => new ClientCheck(true, "26.930.0.0", "26.1004.0.0", Checked: true),
        _ => new ClientCheck(true, "26.1004.0.0", "26.1004.0.0", Checked: true)
    });
    public async Task PrepareClient(bool update, IProgress<ProductProgress> progress, CancellationToken token)
    {
        for (var index = 1; index <= 5; index++)
        {
            // Five steps of one fifth each; for example, index 3 gives 0.6 and 540,000,000 of
            // 900,000,000 bytes.
            progress.Report(new ProductProgress(0, "正在下载 Codex", index / 5d, CanCancel: true, Bytes: 180L * 1_000_000 * index, Total: 900L * 1_000_000, BytesPerSecond: 9_000_000));
            await Task.Delay(400, token);
        }

        // Failure throws only after every download step has been shown and leaves the scenario
        // unchanged, so a retry fails again.
        if (scenario == "failure")
        {
            throw new InvalidOperationException("DEMO_DOWNLOAD_FAILED");
        }

        progress.Report(new ProductProgress(1, "正在完成安装"));
        await Task.Delay(500, token);
        scenario = "existing";
    }
    /// <summary>
    /// The key values are ignored; only the saved flag changes.
    /// </summary>
    public Task SaveKeys(string gpt, string auto, CancellationToken cancellation = default) { saved = true; return Task.CompletedTask; }
    public Task<IReadOnlyList<ProductModel>> Discover(bool refresh) { Models.AddDiscovered(["grok-4.5", "grok-4.7"]); return Task.FromResult<IReadOnlyList<ProductModel>>(Models.All); }
    public async Task<ProductApplyResult> Apply(string id, AdvancedOptions selected, IProgress<ProductProgress> progress, CancellationToken token)
    {
        // The options are stored before the steps run, so they persist even if the run fails or is
        // cancelled.
        options = selected;

        // A fresh client starts from download & install, while an existing client goes straight to configuration.
        var first = scenario is "fresh" or "failure" ? 0 : 2;
        // An existing client runs only steps 2 and 3.
        for (var index = first; index < 4; index++)
        {
            // Only step 0 carries a fraction of 0.42, the cancel flag and byte figures.
            progress.Report(new ProductProgress(index, new[] { "正在下载 Codex", "正在安装 Codex", "正在配置模型与工具", "准备就绪" }[index], index == 0 ? 0.42 : null, index == 0, index == 0 ? 134400000 : null, index == 0 ? 320000000 : null, index == 0 ? 8_400_000 : null));
            await Task.Delay(900, token);
            // Failure switches to existing before throwing, so the next Apply skips the download
            // and succeeds.
            if (scenario == "failure" && index == 0)
            {
                scenario = "existing";
                throw new InvalidOperationException("DEMO_DOWNLOAD_FAILED");
            }
        }
        model = id;
        configured = true;
        scenario = "configured";
        return new(id, 12, null);
    }
    public Task<ProductLaunchResult> Launch(IProgress<ProductProgress> progress, CancellationToken token)
    {
        // Reports a single step and starts nothing.
        progress.Report(new ProductProgress(3, "界面演示：启动流程已展示", CanCancel: true));
        return Task.FromResult(new ProductLaunchResult(null));
    }
    public void RecordFailure(Exception error) { }
    public Task<string> Export(Exception? error = null)
    {
        // The file name is random and the error argument is ignored. The archive holds one readme
        // entry.
        var path = Path.Combine(Path.GetTempPath(), "RenteVik-UI-Demo-" + Guid.NewGuid().ToString("N") + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using var writer = new StreamWriter(archive.CreateEntry("readme.txt").Open());
        writer.Write("Isolated UI demonstration; no personal configuration or real credentials.");
        return Task.FromResult(path);
    }
}
