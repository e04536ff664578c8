/*
 * Wraps a model choice with derived display text. An online verification spec, when present, takes
 * precedence over the native and optimized flags in the badge and reasoning caption.
 */
using System.Net.Http;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

/// <summary>Model selection enriched with verification status.</summary>
public sealed record ProductModel(
    string Id,
    string Name,
    string Family,
    bool Native,
    bool Optimized,
    ModelChoice Choice)
{
    public OnlineModelSpec? Online { get; init; }
    public string Badge => Online is { } spec
        ? spec.Ready ? "配置器已验证" : spec.Status == "blocked" ? "暂不可用" : "待完成验证"
        : Native ? "原生适配" : Optimized ? "已深度优化" : "兼容性待验证";
    /// <summary>
    /// Native models use the gpt key and all others use the auto key, which is the role
    /// ProductCredentials.Ensure checks.
    /// </summary>
    public string KeyRole => Native ? "gpt" : "auto";
    public string ReasoningCaption => (Online?.Reasoning ?? ModelReasoningCatalog.Find(Id))?.Caption
        ?? "思考档位待核验";
    /// <summary>
    /// A context window of zero or less yields the placeholder caption instead of a token count.
    /// </summary>
    public string ContextCaption => Choice.ContextWindow <= 0 ? "上下文规格待补充" :
        $"{Choice.ContextWindow:N0} token " + ((Online?.Context ?? ModelContextCatalog.Find(Id))?.Evidence == "alias-reference"
            ? "参考上下文" : "上下文");
}
