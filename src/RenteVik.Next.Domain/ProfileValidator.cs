/*
 * Checks a plan request and its model profile against a fixed set of rules and returns every
 * problem found as coded issues, not stopping at the first one. IsReference is the shared format
 * test for identifiers, and Validate applies it to ids, revisions, efforts, route fields and the
 * provider id. An empty result means the request passed every check.
 */
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace RenteVik.Next.Domain;

public static partial class ProfileValidator
{
    /// <summary>
    /// Matches 1 to 181 characters: the first must be a letter or digit, and the rest may also be
    /// underscore, dot, colon, slash or hyphen.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9_.:/-]{0,180}$", RegexOptions.CultureInvariant)]
    private static partial Regex Identifier();

    /// <summary>
    /// Besides the pattern, values starting with "sk-" in any case and values containing ".." are
    /// rejected, so a path such as "a/../b" fails.
    /// </summary>
    public static bool IsReference(string value) => !string.IsNullOrWhiteSpace(value)
        && Identifier().IsMatch(value)
        && !value.StartsWith("sk-", StringComparison.OrdinalIgnoreCase)
        && !value.Contains("..", StringComparison.Ordinal);

    public static ImmutableArray<ValidationIssue> Validate(PlanRequest request)
    {
        var issues = ImmutableArray.CreateBuilder<ValidationIssue>();
        var p = request.Profile;
        void Add(string code, string message) => issues.Add(new ValidationIssue(code, message));

        // A null or blank value in any of these fields fails IsReference, so one bad field yields
        // a single INVALID_REFERENCE.
        if (new[] { request.RunId, request.GenerationId, request.CoreVersion, p.Id, p.Revision, p.ModelId, p.EndpointId, p.CredentialRef, request.CredentialRevision }.Any(v => !IsReference(v)))
            Add("INVALID_REFERENCE", "计划标识或凭证引用格式无效。");
        if (string.IsNullOrWhiteSpace(request.TargetHome) || string.IsNullOrWhiteSpace(request.ExpectedAccount))
            Add("MISSING_SCOPE", "必须明确测试账号和目标工作目录。");
        if (!Enum.IsDefined(request.Purpose) || !Enum.IsDefined(p.Compaction))
            Add("INVALID_POLICY", "不支持该运行或压缩策略。");

        // Offline fixtures must be loopback over http or https; every other purpose needs https to
        // a non-loopback host.
        if (!p.Endpoint.IsAbsoluteUri || !string.IsNullOrEmpty(p.Endpoint.UserInfo) || !string.IsNullOrEmpty(p.Endpoint.Query) || !string.IsNullOrEmpty(p.Endpoint.Fragment)
            || (request.Purpose == RunPurpose.OfflineFixture ? !p.Endpoint.IsLoopback || p.Endpoint.Scheme is not ("http" or "https") : p.Endpoint.Scheme != "https" || p.Endpoint.IsLoopback))
        {
            Add("INVALID_ENDPOINT", "真实端点须为无凭证 HTTPS；离线端点必须为本机夹具。");
        }
        if (p.ProviderId is "openai" or "ollama" or "lmstudio" || !IsReference(p.ProviderId))
            Add("RESERVED_PROVIDER", "自定义供应商 ID 不能覆盖内置供应商；可保留既有 OpenAI。");
        if (string.IsNullOrWhiteSpace(p.ProviderName) || string.IsNullOrWhiteSpace(p.DisplayName))
            Add("MISSING_NAME", "必须提供模型与供应商的显示名称。");
        // The long cast stops large values from wrapping before the comparison; for example,
        // 180000 plus 16000 against a window of 200000 passes.
        if (p.ContextWindow <= 0 || p.AutoCompactLimit <= 0 || p.OutputReserve <= 0 || (long)p.AutoCompactLimit + p.OutputReserve > p.ContextWindow)
            Add("INVALID_CONTEXT_BUDGET", "上下文阈值与输出预留超过窗口或不是正数。");
        // A default ImmutableArray throws on most operations, so it is treated as empty, which
        // then fails the emptiness check.
        var efforts = p.Efforts.IsDefault ? ImmutableArray<string>.Empty : p.Efforts;
        // Efforts must be non-empty, well-formed and free of duplicates, and must contain both the
        // profile's default effort and the requested effort.
        if (efforts.IsEmpty || efforts.Any(v => !IsReference(v)) || efforts.Distinct(StringComparer.Ordinal).Count() != efforts.Length
            || !efforts.Contains(p.DefaultEffort, StringComparer.Ordinal) || !efforts.Contains(request.Effort, StringComparer.Ordinal))
        {
            Add("UNSUPPORTED_EFFORT", "所选思考档位未在该模型配置中声明。");
        }
        if (string.IsNullOrWhiteSpace(p.ExpectedGroup) || p.ExpectedGroup == "auto")
            Add("AGGREGATE_NOT_ALLOWED", "首轮实验必须指定非 Auto 的实际分组。");

        var route = request.Route;
        if (!Enum.IsDefined(route.Kind) || !Enum.IsDefined(route.Protocol) || route.ContractVersion != "1" || !IsReference(route.PolicyRevision))
            Add("INVALID_ROUTE_CONTRACT", "路线合同版本或策略无效。");
        if (route.Kind == RouteKind.DirectResponses && (route.Protocol != WireProtocol.Responses || route.EngineId != "none" || route.EngineVersion != "none"))
            Add("DIRECT_ROUTE_MISMATCH", "直连 Responses 不应携带转换引擎或其他协议。");
        if (route.Kind == RouteKind.Adapted && (!IsReference(route.EngineId) || route.EngineId == "none" || !IsReference(route.EngineVersion) || route.EngineVersion == "none"))
            Add("MISSING_ADAPTER_VERSION", "转换路线必须固定适配引擎与版本。");
        if (route.RetryOwner != "codex" || route.MaximumOutboundPerInbound != 1 || route.AutoContinue || route.AutoFailover)
            Add("UNSUPPORTED_RETRY_POLICY", "首版不允许适配器重发、换模型或自动继续。");

        if (request.Purpose == RunPurpose.AcceptedRuntime)
        {
            var evidence = p.Evidence.IsDefault ? ImmutableArray<CapabilityEvidence>.Empty : p.Evidence;
            // The fourth required capability depends on the compaction policy.
            foreach (var capability in new[] { "text", "streaming", "function_tools", p.Compaction == CompactionPolicy.Remote ? "remote_compaction" : "client_summary" })
            {
                // Evidence counts only if it is Live and matches this model, endpoint and core
                // version. Two matching entries fail just as zero do, and each failing capability
                // adds its own issue.
                var matches = evidence.Where(e => e.Capability == capability && e.ModelId == p.ModelId && e.EndpointId == p.EndpointId && e.CoreVersion == request.CoreVersion && e.Level == EvidenceLevel.Live).ToArray();
                if (matches.Length != 1 || matches[0].State != CapabilityState.Supported || string.IsNullOrWhiteSpace(matches[0].Reference))
                    Add("CAPABILITY_NOT_VERIFIED", "运行计划缺少该端点、型号和 Core 的唯一真实能力证据。");
            }
        }
        return issues.ToImmutable();
    }
}
