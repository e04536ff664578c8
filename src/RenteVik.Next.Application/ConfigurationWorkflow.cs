/*
 * Turns a chosen model into a staged configuration change, then applies or rolls it back. Preview
 * resolves the model and its credentials and reads the core catalog. It snapshots the home's
 * current file, then builds a profile and a runtime plan. It asks the builder for an optional
 * adapter binding and the rendered config. It packages these with catalog, plan and adapter
 * artifacts under a fresh generation id. Apply and the preview-based Restore both depend on a
 * preview: Apply hands its Change to ApplyConfiguration, and Restore recovers by its plan's
 * generation, while the home-based Restore asks the deployment history which generation to
 * recover.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

public sealed class ConfigurationWorkflow(
    IProfileLibrary profiles,
    ICredentialReferences credentials,
    ICoreCatalogReader coreReader,
    IWorkspaceFiles files,
    IConfigArtifactBuilder builder,
    ApplyConfiguration apply,
    IDeploymentHistory? history = null) : IConfigurationWorkflow
{
    public async Task<ConfigurationPreview> Preview(
        string modelId,
        string home,
        bool clientSummary,
        CancellationToken cancellation,
        string? effort = null,
        string? toolCredentialRef = null,
        SummaryPromptPreset summaryPrompt = SummaryPromptPreset.Native)
    {
        _ = SummaryPresets.Name(summaryPrompt);
        // A custom summary prompt forces client-side summaries, which later rules out the remote
        // compaction policy.
        clientSummary |= SummaryPresets.IsCustom(summaryPrompt);
        // Single throws when no model, or more than one, has this id.
        var choice = profiles.Models.Single(m => m.Id == modelId);
        var credential = credentials.Resolve(choice.CredentialRef)
            ?? throw new InvalidOperationException("CREDENTIAL_REQUIRED");
        // A null reference means no tool credential, but a reference that fails to resolve throws.
        var toolCredential = toolCredentialRef is null
            ? null
            : credentials.Resolve(toolCredentialRef)
                ?? throw new InvalidOperationException("TOOL_CREDENTIAL_REQUIRED");
        // OfType drops the missing tool credential, and DistinctBy collapses a credential used for
        // both roles into one binding.
        var credentialBindings = new[] { credential, toolCredential }
            .OfType<CredentialPointer>()
            .DistinctBy(c => (c.Reference, c.Revision))
            .Select(c => new CredentialBinding(c.Reference, c.Revision, c.Account,
                c.Group, true, c.GroupVerified, false, []))
            .ToImmutableArray();
        var core = await coreReader.Read(cancellation);
        // Cancellation is checked after the async read and before any file capture or build work.
        cancellation.ThrowIfCancellationRequested();
        var generation = "g-" + Guid.NewGuid().ToString("N");
        // The pre-change snapshot feeds the builder and travels in the change so the old
        // configuration can be restored.
        var original = files.Capture(home);
        var profile = new ModelProfile(
            choice.Id,
            "first-wave-r1",
            choice.Id,
            choice.Name,
            "rentevik-v1",
            new Uri("https://rentevik.example/v1"),
            "OpenAI",
            "OpenAI",
            choice.CredentialRef,
            choice.Group,
            choice.ContextWindow,
            choice.CompactAt,
            choice.OutputReserve,
            choice.Efforts,
            choice.DefaultEffort,
            choice.Gpt && !clientSummary ? CompactionPolicy.Remote : CompactionPolicy.ClientSummary,
            [])
        { NativeImages = choice.SupportsImages, SummaryPrompt = summaryPrompt };
        // When no effort is given, the model's default effort is used.
        var planned = RuntimePlanFactory.Create(new(
            "run-" + Guid.NewGuid().ToString("N"), generation, home, core.Version,
            credential.Account, credential.Revision, profile, choice.Route,
            effort ?? choice.DefaultEffort, RunPurpose.LiveProbe,
            credentialBindings, toolCredential?.Reference, toolCredential?.Revision));
        // Only the first issue's code is surfaced in the exception.
        if (!planned.Success) throw new InvalidOperationException(planned.Issues[0].Code);
        var plan = planned.Plan!;
        var adapter = builder.PlanRuntime(plan, credential);
        // Plan and builder must agree: a binding must exist exactly when the plan needs an adapter
        // host, and a mismatch either way throws.
        if (plan.NeedsAdapterHost != (adapter is not null))
            throw new InvalidOperationException("ADAPTER_RUNTIME_REQUIRED");
        // The token only cancels the task before it starts; a running Build is not interrupted.
        var config = await Task.Run(() => builder.Build(
            original, plan, core, credential, files.CatalogPath(home, generation),
            toolCredential, adapter), cancellation);
        var planJson = JsonSerializer.Serialize(plan);
        var artifacts = new List<GenerationFile>
        {
            new("catalog.json", [.. Encoding.UTF8.GetBytes(config.Catalog)]),
            new("plan.json", [.. Encoding.UTF8.GetBytes(planJson)])
        };
        // adapter.json is written only when an adapter binding exists.
        if (adapter is not null)
            artifacts.Add(new("adapter.json", [.. JsonSerializer.SerializeToUtf8Bytes(adapter)]));
        var change = new ConfigurationChange(home, generation, original,
            [.. Encoding.UTF8.GetBytes(config.Config)], [.. artifacts]);
        // The route text in the summary is chosen by whether an adapter process is required.
        string route = plan.NeedsAdapterHost
            ? "独立 Chat 适配 → calnotor；需适配进程存活，关闭管理器不会停止它"
            : "直连天屿 Responses；无需模型适配进程";
        string summary = $"{choice.Name} · {route}\n供应商 ID：OpenAI\n压缩：{(profile.Compaction == CompactionPolicy.Remote ? "GPT 远程压缩" : "Codex 客户端摘要")}\n配置窗口：{choice.ContextWindow:N0}；压缩阈值：{choice.CompactAt:N0}\n窗口依据：{choice.WindowEvidence}\n思考档位：{plan.Effort}；low 已做真实基线，其余档位仍待单独验收\n凭证：{credential.Reference} / {credential.Revision}，固定单组\n应用须完全退出 Codex；应用不下载、不自动启动。\n这是开发验收配置，尚未完成全部工具与界面验收。";
        summary += $"\n压缩方案：{SummaryPresets.Describe(profile.Compaction, summaryPrompt)}\n应用时替换旧的客户端压缩提示词设置；原配置可通过“恢复应用前配置”恢复。两版增强提示词仍待长任务质量验收，不承诺固定长度或无损。";
        return new ConfigurationPreview(plan, change, summary, core);
    }

    public Task<ApplyOutcome> Apply(ConfigurationPreview preview, CancellationToken cancellation)
    {
        // Cancellation is honoured only here, since Task.Run gets CancellationToken.None, so a
        // started apply always runs to completion.
        cancellation.ThrowIfCancellationRequested();
        // PrepareRuntime is passed as a callback, which leaves its timing to ApplyConfiguration.
        return Task.Run(() => apply.Execute(preview.Change,
            () => builder.PrepareRuntime(preview)), CancellationToken.None);
    }

    public Task<ApplyOutcome> Restore(ConfigurationPreview preview) => Task.Run(() =>
        apply.Recover(preview.Plan.TargetHome, preview.Plan.GenerationId, true));

    /// <summary>
    /// A missing history or no recoverable generation throws inside the task, so callers see a
    /// faulted task rather than a synchronous exception.
    /// </summary>
    public Task<ApplyOutcome> Restore(string home) => Task.Run(() =>
        apply.Recover(
            home,
            history?.FindRecoverable(home) ?? throw new InvalidOperationException("NO_CURRENT_DEPLOYMENT"),
            true));
}
