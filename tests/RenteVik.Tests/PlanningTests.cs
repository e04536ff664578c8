/*
 * Tests RuntimePlanFactory.Create and ProfileValidator.Validate on requests built by the Profile,
 * Request and Binding helpers. By default these give a live probe for a valid profile, with one
 * credential bound to model/gpt at rev-1 for account and group-a. Each test changes one part and
 * checks the issue codes that result, or the plan built. The last test checks how SummaryPresets
 * names and describes presets.
 */
using System.Collections.Immutable;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Tests;

public class PlanningTests
{
    /// <summary>
    /// 100 000 and 28 000 sum exactly to the 128 000 context. A test that raises OutputReserve to
    /// 28 001 breaks that budget.
    /// </summary>
    internal static ModelProfile Profile(CompactionPolicy compaction = CompactionPolicy.ClientSummary, string endpoint = "https://rentevik.example/v1") =>
        new("gpt-5.6-sol", "r1", "gpt-5.6-sol", "GPT", "rentevik-v1", new Uri(endpoint), "OpenAI", "OpenAI",
            "model/gpt", "group-a", 128_000, 100_000, 28_000, ["low", "high"], "low", compaction, []);

    /// <summary>
    /// With no credentials passed, one binding for model/gpt is supplied. A toolRef also sets the
    /// tool revision to rev-1, but no tool binding is added unless the caller passes one.
    /// </summary>
    internal static PlanRequest Request(ModelProfile? profile = null, RunPurpose purpose = RunPurpose.LiveProbe,
        AdapterRoutePlan? route = null, string? toolRef = null, params CredentialBinding[] credentials) =>
        new("run-1", "g-1", "/home/client", "0.1.0", "account", "rev-1", profile ?? Profile(),
            route ?? new ModelChoice("x", "x", "r", "g", 1, 1, "e").Route, "low", purpose,
            credentials.Length == 0 ? [Binding("model/gpt")] : [.. credentials], toolRef, toolRef is null ? null : "rev-1");

    /// <summary>
    /// Account and group match the request and profile, so the binding only differs where a test
    /// says so.
    /// </summary>
    internal static CredentialBinding Binding(string reference, string revision = "rev-1") =>
        new(reference, revision, "account", "group-a", true, true, false, []);

    [Fact]
    public void Create_BuildsPlanFromRequestWithBoundCredentials()
    {
        // Both references are bound at rev-1, so the plan carries both credentials. Its route does
        // not need an adapter host.
        var result = RuntimePlanFactory.Create(Request(toolRef: "tool/search", credentials: [Binding("model/gpt"), Binding("tool/search")]));
        Assert.True(result.Success);
        Assert.Equal("model/gpt", result.Plan!.Credential.Reference);
        Assert.Equal("tool/search", result.Plan.ToolCredential.Reference);
        Assert.False(result.Plan.NeedsAdapterHost);
        // Without a toolRef, the plan's tool credential is null.
        Assert.Null(RuntimePlanFactory.Create(Request()).Plan!.ToolCredential);
    }

    [Fact]
    public void Create_RefusesWithEveryValidatorIssue()
    {
        // Three faults at once: id sk-secret, group auto and a reserve one over budget. Create
        // reports all three, in this order, and gives no plan.
        var profile = Profile() with { Id = "sk-secret", ExpectedGroup = "auto", OutputReserve = 28_001 };
        var codes = RuntimePlanFactory.Create(Request(profile)).Issues.Select(i => i.Code).ToArray();
        Assert.Equal(["INVALID_REFERENCE", "INVALID_CONTEXT_BUDGET", "AGGREGATE_NOT_ALLOWED"], codes);
        Assert.Null(RuntimePlanFactory.Create(Request(profile)).Plan);
    }

    [Fact]
    public void Create_RefusesMissingOrAmbiguousCredentialBinding()
    {
        // A binding at rev-2 does not match the request's rev-1, so the credential counts as
        // unbound.
        Assert.Equal("CREDENTIAL_NOT_BOUND", RuntimePlanFactory.Create(Request(credentials: Binding("model/gpt", "rev-2"))).Issues.Single().Code);
        // The tool reference has no binding, so this is the only issue.
        Assert.Equal("CREDENTIAL_NOT_BOUND", RuntimePlanFactory.Create(Request(toolRef: "tool/search")).Issues.Single().Code);
        // Two bindings for one reference also fail.
        Assert.False(RuntimePlanFactory.Create(Request(credentials: [Binding("model/gpt"), Binding("model/gpt")])).Success);
    }

    [Theory]
    [InlineData(RunPurpose.OfflineFixture, "http://127.0.0.1:9/v1", true)]
    [InlineData(RunPurpose.OfflineFixture, "https://rentevik.example/v1", false)]
    [InlineData(RunPurpose.LiveProbe, "http://rentevik.example/v1", false)]
    [InlineData(RunPurpose.LiveProbe, "https://localhost/v1", false)]
    [InlineData(RunPurpose.LiveProbe, "https://user@rentevik.example/v1", false)]
    public void Validate_EndpointDependsOnPurpose(RunPurpose purpose, string endpoint, bool valid)
    {
        // An offline fixture passes only at a loopback http address. A live probe needs https on a
        // host that is not localhost and has no user info.
        var codes = ProfileValidator.Validate(Request(Profile(endpoint: endpoint), purpose)).Select(i => i.Code);
        Assert.Equal(valid, !codes.Contains("INVALID_ENDPOINT"));
    }

    [Fact]
    public void Validate_RouteRules()
    {
        string[] Codes(AdapterRoutePlan route) => ProfileValidator.Validate(Request(route: route)).Select(i => i.Code).ToArray();
        // A direct route needs the Responses protocol. An adapted route needs an adapter version
        // and contract 1, and AutoContinue is refused.
        Assert.Empty(Codes(new(RouteKind.DirectResponses, WireProtocol.Responses, "none", "none", "1", "r1")));
        Assert.Equal(["DIRECT_ROUTE_MISMATCH"], Codes(new(RouteKind.DirectResponses, WireProtocol.ChatCompletions, "none", "none", "1", "r1")));
        Assert.Equal(["MISSING_ADAPTER_VERSION"], Codes(new(RouteKind.Adapted, WireProtocol.ChatCompletions, "ccswitch-chat", "none", "1", "r1")));
        Assert.Equal(["INVALID_ROUTE_CONTRACT"], Codes(new(RouteKind.Adapted, WireProtocol.ChatCompletions, "ccswitch-chat", "0.1.1", "2", "r1")));
        Assert.Equal(["UNSUPPORTED_RETRY_POLICY"], Codes(new(RouteKind.Adapted, WireProtocol.ChatCompletions, "ccswitch-chat", "0.1.1", "1", "r1", AutoContinue: true)));
        // Any adapted route needs the adapter host.
        Assert.True(new DeploymentPlan("r", "g", "h", "c", Profile(), new(RouteKind.Adapted, WireProtocol.ChatCompletions, "e", "1", "1", "r"), "low", RunPurpose.LiveProbe, Binding("a"), Binding("b")).NeedsAdapterHost);
    }

    [Fact]
    public void Validate_EffortsAndReservedProvider()
    {
        Assert.Contains(ProfileValidator.Validate(Request(Profile() with { ProviderId = "openai" })), i => i.Code == "RESERVED_PROVIDER");
        Assert.Contains(ProfileValidator.Validate(Request(Profile() with { Efforts = ["low", "low"] })), i => i.Code == "UNSUPPORTED_EFFORT");
        // Duplicate efforts and a default, uninitialised immutable array are both unsupported.
        Assert.Contains(ProfileValidator.Validate(Request(Profile() with { Efforts = default })), i => i.Code == "UNSUPPORTED_EFFORT");
    }

    [Fact]
    public void Validate_AcceptedRuntimeNeedsOneLiveEvidencePerCapability()
    {
        CapabilityEvidence Live(string capability) => new(capability, CapabilityState.Supported, EvidenceLevel.Live, "gpt-5.6-sol", "rentevik-v1", "0.1.0", "sig");
        var remote = Profile(CompactionPolicy.Remote) with { Evidence = new[] { "text", "streaming", "function_tools", "remote_compaction" }.Select(Live).ToImmutableArray() };
        // Remote compaction with one live evidence each for text, streaming, function tools and
        // remote compaction passes for an accepted runtime.
        Assert.Empty(ProfileValidator.Validate(Request(remote, RunPurpose.AcceptedRuntime)));
        var client = remote with { Compaction = CompactionPolicy.ClientSummary };
        // The same evidence under client-summary compaction yields exactly one
        // CAPABILITY_NOT_VERIFIED.
        Assert.Single(ProfileValidator.Validate(Request(client, RunPurpose.AcceptedRuntime)), i => i.Code == "CAPABILITY_NOT_VERIFIED");
        var doubled = remote with { Evidence = remote.Evidence.Add(Live("text")) };
        // A second live text entry also fails, so exactly one live evidence is allowed per
        // capability.
        Assert.Single(ProfileValidator.Validate(Request(doubled, RunPurpose.AcceptedRuntime)), i => i.Code == "CAPABILITY_NOT_VERIFIED");
    }

    [Fact]
    public void SummaryPresets_NameCustomAndDescription()
    {
        Assert.False(SummaryPresets.IsCustom(SummaryPromptPreset.Native));
        Assert.True(SummaryPresets.IsCustom(SummaryPromptPreset.LongTaskV2));
        // A value outside the defined presets throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => SummaryPresets.Name((SummaryPromptPreset)42));
        Assert.Contains("远程", SummaryPresets.Describe(CompactionPolicy.Remote, SummaryPromptPreset.Native));
        Assert.Contains("长任务", SummaryPresets.Describe(CompactionPolicy.ClientSummary, SummaryPromptPreset.LongTaskV2));
    }
}
