/*
 * Immutable records carry the configurator's product state, a saved deployment plan and a
 * continuation receipt, with a progress adapter that hands reports to a delegate. ProductState
 * changes only through `with` copies: WithImageSetup records an image skill setup, and ImageNotice
 * reads back the conflict it stored.
 */
using System;
using System.Text.Json;
using Tomlyn;
using RenteVik.Next.Adapters.ModelAdapter;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator;
public sealed record ProductState(
    string? Runtime = null, RuntimePaths? Paths = null, RenteVik.Next.Application.CoreCatalog? Core = null,
    string? AppliedModel = null, string? ActivePlan = null, string? ImageCredentialRevision = null,
    AdvancedOptions? Options = null, string? Build = null, string? CorePackageVersion = null,
    string? ImageBuild = null, string? ImageConflict = null) {
    /// <summary>
    /// ImageBuild takes the current Build only when the skill is ready, otherwise null;
    /// ImageConflict takes the preserved conflict's code, or null when there is none, so a clean
    /// setup clears an earlier conflict.
    /// </summary>
    public ProductState WithImageSetup(string revision, ImageSkillSetupResult result) => this with {
        ImageCredentialRevision = revision, ImageBuild = result.SkillReady ? Build : null,
        ImageConflict = result.PreservedConflict?.Code };
    /// <summary>
    /// Returns null whenever no conflict code is stored; otherwise returns one fixed message,
    /// whatever the code is.
    /// </summary>
    public string? ImageNotice() => ImageConflict is null ? null :
        "模型配置可正常使用。独立更新的生图 Skill 比随包版本更新，但文件未通过校验；已保留原文件，请更新配置器后重新应用。";
}

public sealed record SavedPlan(
    DeploymentPlan Plan, AdapterRuntimeBinding Adapter, string Runtime, RuntimePaths Paths, AdvancedOptions? Options = null,
    string? Build = null, string[]? ProviderAliases = null, int LaunchContract = 0,
    bool PreserveConversationBindings = false, int PreservedConversationCount = 0);
/// <summary>
/// Report calls the delegate directly on the caller's thread, unlike Progress&lt;T&gt;, which posts
/// through a captured synchronization context.
/// </summary>
public sealed class ForwardProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }

public sealed record ContinuationReceipt(
    string Id, DateTimeOffset Time, string TargetModel, string TargetProvider,
    ConversationBinding[]? Previous, string State, string? Failure = null,
    string? TargetEffort = null, bool PreserveSelection = false, ConversationBinding[]? Applied = null);
