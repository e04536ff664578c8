/*
 * Checks how client configuration is produced. The TOML config planner, the JSON model-catalog
 * writer, the artifact builder, the core catalog reader and the preview workflow are each tested,
 * and the last chains the others. Most tests build a plan with Plan, render it through Render or
 * Builder, then parse the text with Tomlyn or System.Text.Json and walk nested tables with Table.
 * Refusals are checked only by the exact message code of the thrown exception. Tests that run the
 * real core rely on Repo finding the repository root and on core's node packages being installed
 * there.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json.Nodes;
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
using Tomlyn;
using Tomlyn.Model;

namespace RenteVik.Tests;

public class AdaptersCodexTests
{
    /// <summary>A path under the repository root, found from the test's own output folder.</summary>
    internal static string Repo(params string[] parts)
    {
        // Walks up parent directories until one holds the solution file; outside the repository
        // tree Parent eventually becomes null and the loop throws instead of returning a path.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "RenteVik.sln"))) directory = directory.Parent!;
        // The collection expression puts the root first, so Repo("core", "package.json") yields
        // <root>/core/package.json.
        return Path.Combine([directory.FullName, .. parts]);
    }

    /// <summary>The client's core as installed from core/package.json (see README).</summary>
    internal static string Core => Repo("core", "node_modules", ".bin", "codex");
    /// <summary>
    /// Reads the core version pinned in core/package.json. The reader and preview tests compare the
    /// running core's reported version with it, so the installed core must match the pin.
    /// </summary>
    static string CoreVersion => JsonNode.Parse(File.ReadAllText(Repo("core", "package.json")))!["dependencies"]!["@openai/codex"]!.GetValue<string>();

    /// <summary>A plan for one of the tuned models, on that model's own route.</summary>
    internal static DeploymentPlan Plan(string model = "gpt-5.6-sol", CompactionPolicy compaction = CompactionPolicy.ClientSummary,
        SummaryPromptPreset? prompt = null, string core = "0.171.0", string credential = "model/gpt", string? tool = null, string generation = "g-1")
    {
        // Single throws unless exactly one tuned model has this id, so an unknown model name fails
        // during setup.
        var choice = new TunedProfiles().Models.Single(m => m.Id == model);
        // Starts from the shared test profile for the chosen compaction, then overrides identity,
        // credential reference, the tuned model's own effort levels and the optional summary
        // prompt.
        var profile = PlanningTests.Profile(compaction) with { Id = model, ModelId = model, CredentialRef = credential, Efforts = choice.Efforts, SummaryPrompt = prompt };
        // Effort is fixed to "low", which the planner copies into both reasoning-effort keys. With
        // no tool reference the tool binding is null.
        return new DeploymentPlan("run-1", generation, "/home/client", core, profile, choice.Route, "low", RunPurpose.LiveProbe,
            PlanningTests.Binding(credential), tool is null ? null! : PlanningTests.Binding(tool));
    }

    /// <summary>
    /// A minimal bundled catalog. It has one bare entry and one tuned entry whose extra fields the
    /// writer must keep (shell_type) or strip (model_messages, comp_hash, tool_mode).
    /// </summary>
    const string Bundled = """{"models":[{"slug":"gpt-4"},{"slug":"gpt-5.6-sol","shell_type":"unified_exec","model_messages":{},"comp_hash":"h","tool_mode":"code_mode_only"}]}""";
    /// <summary>
    /// Native tool surface, native images off, and the base instructions the chosen catalog entry
    /// should carry.
    /// </summary>
    static readonly CatalogPolicy Policy = new(CodexToolSurface.Native, false, "Follow the user.");

    /// <summary>
    /// The catalog and auth-helper paths use backslashes so tests can see the planner rewrite them
    /// with forward slashes. The default auth args hold only vault, reference and revision, never a
    /// secret.
    /// </summary>
    static ConfigArtifacts Render(string original, DeploymentPlan plan, string[]? authArgs = null, Uri? adapter = null) =>
        CodexConfigPlanner.Build(original, plan, Bundled, Policy, @"C:\home\client\catalog.json", @"C:\rv\auth.exe", authArgs ?? ["auth", "vault", "model/gpt", "rev-1"], adapter);

    /// <summary>
    /// Each step casts the looked-up value, so an absent key or a non-table value throws and fails
    /// the test instead of yielding null.
    /// </summary>
    static TomlTable Table(TomlTable root, params string[] path) => path.Aggregate(root, (table, key) => (TomlTable)table[key]);

    [Fact]
    public void Planner_Build_WritesRootProviderAuthAndPromptKeys()
    {
        // The existing file mixes kept and dropped settings: a commented model line, a
        // context-window key, an old compact prompt, and a provider using env_key with an old auth
        // command.
        var original = "model = \"old\" # mine\nmodel_context_window = 5\ncompact_prompt = \"x\"\n[model_providers.OpenAI]\nenv_key = \"KEY\"\n[model_providers.OpenAI.auth]\ncommand = \"old\"";
        var artifacts = Render(original, Plan(prompt: SummaryPromptPreset.LongTaskV2));
        var config = Toml.ToModel(artifacts.Config);
        // The model line's value is replaced but its trailing comment survives, so the planner
        // edits the text rather than re-serializing the whole model.
        Assert.Contains("# mine", artifacts.Config);
        // The plan's "low" effort fills both reasoning keys, the catalog path gets forward
        // slashes, and web search is set to disabled.
        Assert.Equal(["gpt-5.6-sol", "OpenAI", "gpt-5.6-sol", "low", "low", "C:/home/client/catalog.json", "disabled"],
            new[] { "model", "model_provider", "review_model", "model_reasoning_effort", "plan_mode_reasoning_effort", "model_catalog_json", "web_search" }.Select(k => config[k]));
        // The context-window key is removed, not rewritten.
        Assert.False(config.ContainsKey("model_context_window"));
        // The old compact prompt is replaced by the preset's resource text.
        Assert.Equal(SummaryPromptResources.Read(SummaryPromptPreset.LongTaskV2), config["compact_prompt"]);
        Assert.Contains("长任务", (string)config["compact_prompt"]);
        var provider = Table(config, "model_providers", "OpenAI");
        // The provider is renamed and repointed to the responses wire API with websockets off.
        Assert.Equal(["RenteVik", "https://rentevik.example/v1", "responses", false], new[] { "name", "base_url", "wire_api", "supports_websockets" }.Select(k => provider[k]));
        // The old env_key is removed.
        Assert.False(provider.ContainsKey("env_key"));
        // Under client-summary compaction the provider declares remote compaction unsupported.
        Assert.Equal("unsupported", Table(provider, "capabilities")["remote_compaction"]);
        var auth = Table(provider, "auth");
        // The auth command path is also converted to forward slashes, while the args pass through
        // unchanged.
        Assert.Equal("C:/rv/auth.exe", auth["command"]);
        Assert.Equal(["auth", "vault", "model/gpt", "rev-1"], ((TomlArray)auth["args"]).Cast<string>());
        Assert.Equal("zh-CN", Table(config, "desktop")["localeOverride"]);
        Assert.Equal(false, Table(config, "features")["standalone_web_search"]);
        // The plan's model is the first catalog entry.
        Assert.Equal("gpt-5.6-sol", JsonNode.Parse(artifacts.Catalog)!["models"]![0]!["slug"]!.GetValue<string>());
    }

    [Fact]
    public void Planner_Build_RemoteCompactionDependsOnCoreVersion()
    {
        // With the default core version, Remote compaction keeps the RenteVik provider name and
        // sets remote_compaction to v2.
        var current = Table(Toml.ToModel(Render("", Plan(compaction: CompactionPolicy.Remote)).Config), "model_providers", "OpenAI");
        Assert.Equal(("RenteVik", "v2"), (current["name"], Table(current, "capabilities")["remote_compaction"]));
        // The prior file already declares a v2 capability.
        var older = "[model_providers.OpenAI.capabilities]\nremote_compaction = \"v2\"\n";
        // At ReviewedCore the provider keeps the name OpenAI. The capabilities table is dropped
        // entirely, including the value inherited from the existing file.
        var reviewed = Table(Toml.ToModel(Render(older, Plan(compaction: CompactionPolicy.Remote, core: CodexConfigPlanner.ReviewedCore)).Config), "model_providers", "OpenAI");
        Assert.Equal("OpenAI", reviewed["name"]);
        Assert.False(reviewed.ContainsKey("capabilities"));
        // A prerelease suffix on 0.166.0 still counts as supporting explicit compaction.
        Assert.True(CodexConfigPlanner.SupportsExplicitCompaction("0.166.0-beta"));
    }

    [Fact]
    public void Planner_Build_RefusesUnsafeOrConflictingInput()
    {
        // ThrowsAny also accepts subclasses of InvalidDataException, and only the message code is
        // compared.
        string Code(Action action) => Assert.ThrowsAny<InvalidDataException>(action).Message;
        // An active profile key is refused rather than migrated silently.
        Assert.Equal("ACTIVE_PROFILE_REQUIRES_EXPLICIT_MIGRATION", Code(() => Render("profile = \"work\"\n", Plan())));
        // An auth argument holding a secret-like value is refused.
        Assert.Equal("SECRET_ARGUMENT_FORBIDDEN", Code(() => Render("", Plan(), ["auth", "SK-live"])));
        // A custom summary prompt is allowed only with client compaction.
        Assert.Equal("SUMMARY_PROMPT_REQUIRES_CLIENT", Code(() => Render("", Plan(compaction: CompactionPolicy.Remote, prompt: SummaryPromptPreset.EnhancedV1))));
        Assert.Equal("INVALID_EXISTING_TOML", Code(() => Render("model = ", Plan())));
        // A direct-route plan must not be given an adapter endpoint.
        Assert.Equal("DIRECT_MUST_NOT_USE_HOST", Code(() => Render("", Plan(), adapter: new("http://127.0.0.1:4000/v1"))));
        var adapted = Plan("gemini-3.8-flash");
        // An adapter-routed plan needs a plain-http loopback endpoint with no user info or query.
        // Null, https, a non-loopback host, user info and a query string are each refused.
        foreach (var endpoint in new string?[] { null, "https://127.0.0.1:4000/v1", "http://example.com:4000/v1", "http://u@127.0.0.1:4000/v1", "http://127.0.0.1:4000/v1?x=1" })
            Assert.Equal("ADAPTER_ENDPOINT_REQUIRED", Code(() => Render("", adapted, adapter: endpoint is null ? null : new(endpoint))));
        // An accepted endpoint loses its trailing slash in base_url.
        Assert.Equal("http://127.0.0.1:4000/v1", Table(Toml.ToModel(Render("", adapted, adapter: new("http://127.0.0.1:4000/v1/")).Config), "model_providers", "OpenAI")["base_url"]);
    }

    [Fact]
    public void EnsureChineseLocale_AddsKeepsOrRefuses()
    {
        // With no [desktop] table, one is appended after a blank line.
        Assert.Equal("model = \"x\"\n\n[desktop]\nlocaleOverride = \"zh-CN\"\n", CodexConfigPlanner.EnsureChineseLocale("model = \"x\""));
        var set = "[desktop]\nlocaleOverride = \"zh-CN\" # kept\n";
        // When the locale is already set, the very same string instance comes back, so a caller
        // can detect "no change" by reference.
        Assert.Same(set, CodexConfigPlanner.EnsureChineseLocale(set));
        // A different locale value is replaced in place, and its trailing comment is kept.
        Assert.Equal("[desktop]\nlocaleOverride = \"zh-CN\" # mine\n", CodexConfigPlanner.EnsureChineseLocale("[desktop]\nlocaleOverride = \"en\" # mine\n"));
        // An inline desktop table is not edited; it is reported as a merge conflict.
        Assert.Equal("TOML_MERGE_CONFLICT", Assert.Throws<InvalidDataException>(() => CodexConfigPlanner.EnsureChineseLocale("desktop = { localeOverride = \"en\" }\n")).Message);
        Assert.Equal("INVALID_EXISTING_TOML", Assert.Throws<InvalidDataException>(() => CodexConfigPlanner.EnsureChineseLocale("x = ")).Message);
    }

    [Fact]
    public void AliasProviderRoutes_CopiesCurrentRouteIntoEachAlias()
    {
        var config = "[model_providers.OpenAI]\nname = \"RenteVik\"\nbase_url = \"http://127.0.0.1:5/v1\"\n[model_providers.OpenAI.auth]\ncommand = \"c\"\nargs = [\"auth\", \"v\"]\n[model_providers.old]\nname = \"Old\"\nenv_key = \"KEY\"\n[model_providers.old.auth]\ncommand = \"x\"\n";
        // The alias list also names the source provider itself, and the call still succeeds.
        var old = Table(Toml.ToModel(CodexConfigPlanner.AliasProviderRoutes(config, "OpenAI", ["old", "OpenAI"])), "model_providers", "old");
        // The alias takes the source's name and base_url and loses its own env_key.
        Assert.Equal(["RenteVik", "http://127.0.0.1:5/v1"], new[] { "name", "base_url" }.Select(k => old[k]));
        Assert.False(old.ContainsKey("env_key"));
        // The alias's auth args are copied from the source route.
        Assert.Equal(["auth", "v"], ((TomlArray)Table(old, "auth")["args"]).Cast<string>());
        // An alias that is not an existing provider is refused.
        Assert.Equal("PROVIDER_ALIAS_NOT_FOUND", Assert.Throws<InvalidDataException>(() => CodexConfigPlanner.AliasProviderRoutes(config, "OpenAI", ["missing"])).Message);
    }

    /// <summary>
    /// Non-JSON, an object without a models array, and a blank slug are malformed. A top-level
    /// array is accepted as the model list, so an empty one gets its own code.
    /// </summary>
    [Theory]
    [InlineData("not json", "INVALID_BUNDLED_CATALOG")]
    [InlineData("""{"data":[]}""", "INVALID_BUNDLED_CATALOG")]
    [InlineData("[]", "CORE_CATALOG_EMPTY")]
    [InlineData("""[{"slug":"gpt-5.6-sol"},{"slug":" "}]""", "INVALID_BUNDLED_CATALOG")]
    public void CatalogWriter_RefusesMalformedBundledCatalog(string bundled, string code) =>
        Assert.Equal(code, Assert.Throws<InvalidDataException>(() => CatalogWriter.Build(Plan(), bundled, Policy)).Message);

    [Fact]
    public void CatalogWriter_Build_FillsTemplateAndHidesOtherKnownModels()
    {
        var models = JsonNode.Parse(CatalogWriter.Build(Plan(), Bundled, Policy))!["models"]!.AsArray();
        var chosen = models[0]!.AsObject();
        // The chosen entry keeps the template's shell_type, is listed, and carries the policy's
        // base instructions.
        Assert.Equal(("gpt-5.6-sol", "unified_exec", "list", "Follow the user."), (chosen["slug"]!.GetValue<string>(), chosen["shell_type"]!.GetValue<string>(), chosen["visibility"]!.GetValue<string>(), chosen["base_instructions"]!.GetValue<string>()));
        // Template-only fields are stripped from the chosen entry.
        Assert.False(chosen.ContainsKey("model_messages") || chosen.ContainsKey("comp_hash") || chosen.ContainsKey("tool_mode"));
        // Reasoning levels come from the tuned model's Efforts, not from the template.
        Assert.Equal(["low", "medium", "high", "xhigh", "max", "ultra"], chosen["supported_reasoning_levels"]!.AsArray().Select(e => e!["effort"]!.GetValue<string>()));
        // The remaining tuned models follow the chosen one, each with visibility "hide".
        Assert.Equal(["deepseek-v4.1-flash", "glm-5.3-flash", "grok-4.6", "gemini-3.8-flash"], models.Skip(1).Select(m => m!["slug"]!.GetValue<string>()));
        Assert.All(models.Skip(1), m => Assert.Equal("hide", m!["visibility"]!.GetValue<string>()));
        // A model id outside the tuned set, rendered with code-mode tools and native images.
        var custom = Plan() with { Profile = Plan().Profile with { ModelId = "custom-model" } };
        // Exactly one entry must carry code_mode_only and two input modalities, which are driven
        // by the policy's CodeMode and NativeImages.
        Assert.Single(JsonNode.Parse(CatalogWriter.Build(custom, Bundled, Policy with { Tools = CodexToolSurface.CodeMode, NativeImages = true }))!["models"]!.AsArray(),
            m => m!["tool_mode"]!.GetValue<string>() == "code_mode_only" && m["input_modalities"]!.AsArray().Count == 2);
    }

    /// <summary>
    /// Core version matches Plan's default, so the version-dependent provider keys are the current
    /// ones.
    /// </summary>
    static readonly CoreCatalog FakeCore = new("codex", "0.171.0", Bundled);
    static readonly CredentialPointer Model = new(@"C:\v\keys.dat", "model/gpt", "rev-1", "account", "group-a", true);
    /// <summary>
    /// The builder is given the auth helper, thread-tool and search-tool executable paths.
    /// </summary>
    static readonly ConfigArtifactBuilder Builder = new(@"C:\rv\auth.exe", @"C:\rv\tools.exe", @"C:\rv\search.exe");
    /// <summary>
    /// A present file holding the text's UTF-8 bytes. The tests use new(false, []) for "no existing
    /// file".
    /// </summary>
    static FileSnapshot File0(string text) => new(true, [.. Encoding.UTF8.GetBytes(text)]);

    [Fact]
    public void ConfigArtifactBuilder_Build_AddsToolServersAndKeepsOwnEntries()
    {
        var plan = Plan(tool: "tool/search");
        var tool = Model with { Reference = "tool/search", Group = "search" };
        // The existing threads server already points at this tool executable and home, with a
        // user-chosen timeout, and the sandbox is set to elevated.
        var original = "[mcp_servers.rentevik_next_threads]\ncommand = \"C:/rv/tools.exe\"\nargs = [\"--home\", \"/home/client\"]\nstartup_timeout_sec = 99\n[windows]\nsandbox = \"elevated\"\n";
        var config = Toml.ToModel(Builder.Build(File0(original), plan, FakeCore, Model, "/c.json", tool).Config);
        var threads = Table(config, "mcp_servers", "rentevik_next_threads");
        // The builder keeps its own matching entry, including the user's timeout.
        Assert.Equal(99L, threads["startup_timeout_sec"]);
        var search = Table(config, "mcp_servers", "rentevik_next_search");
        // Search args carry the vault path with forward slashes, then reference, revision and
        // group, but no secret.
        Assert.Equal(["--credential", "C:/v/keys.dat", "tool/search", "rev-1", "search"], ((TomlArray)search["args"]).Cast<string>());
        Assert.Equal((true, false, 130L), (search["enabled"], search["required"], search["tool_timeout_sec"]));
        // No vision server is added without a vision plan.
        Assert.False(Table(config, "mcp_servers").ContainsKey("rentevik_next_vision"));
        Assert.Equal("elevated", Table(config, "windows")["sandbox"]);
        // With no existing file, the sandbox defaults to unelevated.
        Assert.Equal("unelevated", Table(Toml.ToModel(Builder.Build(new(false, []), Plan(), FakeCore, Model, "/c.json").Config), "windows")["sandbox"]);
    }

    [Fact]
    public void ConfigArtifactBuilder_Build_AdapterPlanGetsLocalAuthAndVisionServer()
    {
        var plan = Plan("gemini-3.8-flash", credential: "model/gemini", tool: "model/gemini") with { Vision = new("vision-1") };
        var upstream = Model with { Reference = "model/gemini" };
        // The binding ties generation g-1 and port 41234 to the upstream pointer and a separate
        // local adapter credential.
        var adapter = new AdapterRuntimeBinding("g-1", 41234, upstream, new("/a/g-1.dpapi", "adapter/g-1", "r1", "account", "group-a", true));
        var rendered = Builder.Build(new(false, []), plan, FakeCore, upstream, "/c.json", upstream, adapter);
        var config = Toml.ToModel(rendered.Config);
        var provider = Table(config, "model_providers", "OpenAI");
        // The provider is routed to the adapter's loopback port.
        Assert.Equal("http://127.0.0.1:41234/v1", provider["base_url"]);
        // The auth helper reads the local adapter credential, not the upstream one.
        Assert.Equal(["auth", "/a/g-1.dpapi", "adapter/g-1", "r1"], ((TomlArray)Table(provider, "auth")["args"]).Cast<string>());
        var vision = Table(config, "mcp_servers", "rentevik_next_vision");
        // The vision server gets the adapter port and the local credential's vault, reference and
        // revision.
        Assert.Equal(["--vision", "41234", "/a/g-1.dpapi", "adapter/g-1", "r1"], ((TomlArray)vision["args"]).Cast<string>());
        Assert.Equal((true, 130L), (vision["enabled"], vision["tool_timeout_sec"]));
        var entry = JsonNode.Parse(rendered.Catalog)!["models"]![0]!;
        // The catalog entry tells the model about the vision tool and enables two input
        // modalities.
        Assert.Contains("rentevik_next_vision.analyze_image", entry["base_instructions"]!.GetValue<string>());
        Assert.Equal(2, entry["input_modalities"]!.AsArray().Count);
    }

    [Fact]
    public void ConfigArtifactBuilder_Build_RefusesForeignEntriesAndMismatchedScope()
    {
        string Code(FileSnapshot original, DeploymentPlan plan, CredentialPointer? tool = null, AdapterRuntimeBinding? adapter = null) =>
            Assert.ThrowsAny<InvalidOperationException>(() => Builder.Build(original, plan, FakeCore, Model, "/c.json", tool, adapter)).Message;
        // A server under the builder's own name but with another command is a name conflict.
        Assert.Equal("EXISTING_TOOL_NAME_CONFLICT", Code(File0("[mcp_servers.rentevik_next_threads]\ncommand = \"other.exe\"\n"), Plan()));
        // The command differs only in case and separators, yet the error is a home conflict. This
        // shows the command matched and only the --home argument differs.
        Assert.Equal("EXISTING_TOOL_HOME_CONFLICT", Code(File0("[mcp_servers.rentevik_next_threads]\ncommand = \"c:/RV/tools.exe\"\nargs = [\"--home\", \"/other\"]\n"), Plan()));
        var binding = new AdapterRuntimeBinding("g-1", 41234, Model, Model with { Reference = "adapter/g-1" });
        // A direct plan given an adapter binding and an adapter plan given none both get
        // ADAPTER_RUNTIME_REQUIRED.
        Assert.Equal("ADAPTER_RUNTIME_REQUIRED", Code(new(false, []), Plan(), adapter: binding));
        Assert.Equal("ADAPTER_RUNTIME_REQUIRED", Code(new(false, []), Plan("gemini-3.8-flash")));
        // A binding for another generation is out of scope.
        Assert.Equal("ADAPTER_SCOPE_MISMATCH", Code(new(false, []), Plan("gemini-3.8-flash"), adapter: binding with { Generation = "g-2" }));
        // The tool pointer's revision differs from the plan's tool binding.
        Assert.Equal("TOOL_CREDENTIAL_PLAN_MISMATCH", Code(new(false, []), Plan(tool: "tool/search"), Model with { Reference = "tool/search", Revision = "rev-2" }));
        // The plan names a tool credential but no tool pointer is passed.
        Assert.Equal("TOOL_CREDENTIAL_REQUIRED", Code(new(false, []), Plan(tool: "tool/search")));
        // A vision plan on a direct route is refused.
        Assert.Equal("VISION_PLAN_SCOPE_MISMATCH", Code(new(false, []), Plan() with { Vision = new("vision-1") }));
    }

    [Fact]
    public async Task CoreCatalogReader_ReadsVersionAndCatalogFromRealCore()
    {
        var home = Directory.CreateTempSubdirectory("core-inspection-").FullName;
        // Candidates are tried in order, and a nonexistent first path shows a later candidate is
        // used.
        var core = await new CoreCatalogReader(() => [Path.Combine(home, "missing"), Core], home).Read(CancellationToken.None);
        Assert.Equal((Core, CoreVersion), (core.Executable, core.Version));
        Assert.Contains(JsonNode.Parse(core.Json)!["models"]!.AsArray(), m => m!["slug"]!.GetValue<string>() == "gpt-5.6-sol");
        // A candidate that exits with failure is reported with source id core_candidate_1 for the
        // first candidate.
        var failed = await Assert.ThrowsAsync<OperationFailure>(() => new CoreCatalogReader(() => ["/bin/false"], home).Read(CancellationToken.None));
        Assert.Equal(("CORE_INSPECTION_FAILED", "core_candidate_1"), (failed.Details.Code, failed.Details.SourceId));
        // An empty candidate list means no core was found.
        Assert.Equal("CORE_NOT_FOUND", (await Assert.ThrowsAsync<InvalidOperationException>(() => new CoreCatalogReader(() => [], home).Read(CancellationToken.None))).Message);
    }

    /// <summary>
    /// Every home captures the same one-line config, and catalogs are placed under
    /// &lt;catalogs&gt;/&lt;generation&gt;/catalog.json.
    /// </summary>
    sealed class Workspace(string catalogs) : IWorkspaceFiles
    {
        public FileSnapshot Capture(string home) => File0("model = \"old\"\n");
        public string CatalogPath(string home, string generation) => Path.Combine(catalogs, generation, "catalog.json");
    }

    [Fact]
    public async Task Workflow_Preview_RendersTunedModelThroughRealCoreAndBuilder()
    {
        var home = Directory.CreateTempSubdirectory("preview-").FullName;
        var workspace = new Workspace(home);
        var references = new RenteVik.Next.Adapters.Windows.CredentialReferences(Path.Combine(home, "credentials"));
        // Two credentials are saved; the pointer for the reference the plan uses is kept to check
        // its revision and vault.
        var saved = references.SaveMany([new("model/gpt", "account", "group-a", "sk-preview-gpt-000000000000000", true), new("model/domestic", "account", "group-a", "sk-preview-domestic-0000000000", true)])["model/gpt"];
        // The last dependency is null, so these Preview calls must never reach it.
        var workflow = new ConfigurationWorkflow(new TunedProfiles(), references, new CoreCatalogReader(() => [Core], Path.Combine(home, "inspection")),
            workspace, Builder, null!);
        var preview = await workflow.Preview("gpt-5.6-sol", home, false, CancellationToken.None, summaryPrompt: SummaryPromptPreset.LongTaskV2);
        // The core version comes from running the real core; compaction defaults to client summary
        // with "low" effort.
        Assert.Equal((CoreVersion, CompactionPolicy.ClientSummary, "low"), (preview.Plan.CoreVersion, preview.Plan.Profile.Compaction, preview.Plan.Effort));
        var config = Toml.ToModel(Encoding.UTF8.GetString(preview.Change.NextConfig.AsSpan()));
        // The catalog key points into the workspace's generation folder, written with forward
        // slashes.
        Assert.Equal(("gpt-5.6-sol", workspace.CatalogPath(home, preview.Plan.GenerationId).Replace('\\', '/')), (config["model"], config["model_catalog_json"]));
        Assert.Equal((saved.Revision, "group-a"), (preview.Plan.Credential.Revision, preview.Plan.Credential.Group));
        var auth = (TomlTable)((TomlTable)((TomlTable)config["model_providers"])["OpenAI"])["auth"];
        Assert.Equal(["auth", saved.Vault, "model/gpt", saved.Revision], ((TomlArray)auth["args"]).Cast<string>());
        // The change carries exactly two files, catalog.json then plan.json.
        Assert.Equal(["catalog.json", "plan.json"], preview.Change.Files.Select(a => a.Name));
        // The summary names the chosen long-task preset.
        Assert.Contains("长任务提示词", preview.Summary);
        // A tuned model on an adapter route cannot preview without an adapter runtime.
        Assert.Equal("ADAPTER_RUNTIME_REQUIRED", (await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.Preview("deepseek-v4.1-flash", home, false, CancellationToken.None))).Message);
        // A model whose credential was never saved fails before any rendering.
        Assert.Equal("CREDENTIAL_REQUIRED", (await Assert.ThrowsAsync<InvalidOperationException>(() => workflow.Preview("grok-4.6", home, false, CancellationToken.None))).Message);
    }
}
