using RenteVik.Next.Domain;

namespace RenteVik.Next.Application;

public static class RuntimePlanFactory
{
    /// <summary>
    /// Returns a plan only when ProfileValidator finds no issue and the request carries the exact
    /// credential bindings it names; the tool credential stays null unless a reference is given.
    /// </summary>
    public static PlanResult Create(PlanRequest request)
    {
        var issues = ProfileValidator.Validate(request);
        if (!issues.IsEmpty) return new(null, issues);
        var credentials = request.Credentials.IsDefault ? [] : request.Credentials;
        // Two bindings under one reference and revision are ambiguous and count as none.
        CredentialBinding? Find(string? reference, string? revision) => credentials.Where(c =>
            c.Enabled && c.Reference == reference && c.Revision == revision).ToArray() is [var only] ? only : null;
        var credential = Find(request.Profile.CredentialRef, request.CredentialRevision);
        var tool = request.ToolCredentialRef is null ? null : Find(request.ToolCredentialRef, request.ToolCredentialRevision);
        if (credential is null || (request.ToolCredentialRef is not null && tool is null))
            return new(null, [new ValidationIssue("CREDENTIAL_NOT_BOUND", "计划引用的凭证未以相同引用和修订绑定。")]);
        return new(new DeploymentPlan(request.RunId, request.GenerationId, request.TargetHome, request.CoreVersion,
            request.Profile, request.Route, request.Effort, request.Purpose, credential, tool!), []);
    }
}

public static class SummaryPresets
{
    /// <summary>
    /// The stable preset name; an undefined value throws before any other work.
    /// </summary>
    public static string Name(SummaryPromptPreset preset) => Enum.IsDefined(preset)
        ? preset.ToString() : throw new InvalidDataException("SUMMARY_PRESET_INVALID");

    /// <summary>
    /// Every preset but Native replaces the client's own summary prompt.
    /// </summary>
    public static bool IsCustom(SummaryPromptPreset preset) => Name(preset) != nameof(SummaryPromptPreset.Native);

    public static string Describe(CompactionPolicy compaction, SummaryPromptPreset preset) =>
        compaction == CompactionPolicy.Remote ? "GPT 远程压缩，不使用客户端提示词"
        : Name(preset) switch
        {
            nameof(SummaryPromptPreset.EnhancedV1) => "Codex 客户端摘要 · 增强提示词（首版）",
            nameof(SummaryPromptPreset.LongTaskV2) => "Codex 客户端摘要 · 长任务提示词",
            _ => "Codex 客户端摘要 · 原生提示词",
        };
}
