/*
 * Exercises the configurator's model data against inputs built in the test: catalogs made as
 * JsonObject trees, signed with a fresh P-256 key and passed through ModelCatalogTrust for
 * signature, content, expiry and successor checks. OnlineModelCatalog runs with a stub HTTP
 * handler and a temporary folder to show that a stored catalog survives an older refresh.
 * ProductModels, the reviewed context, reasoning and modality catalogs, the search policy, the
 * advanced options and the demo launch are checked for their defaults and refusal codes. Refusals
 * arrive as InvalidDataException messages, which Code turns into comparable strings.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteVik.Configurator;
using RenteVik.Configurator.Updates;
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
using Tomlyn;
using Tomlyn.Model;

namespace RenteVik.Tests;

/// <summary>The configurator's model data: the signed online catalog, the reviewed catalogs, the model list and options.</summary>
public class ConfiguratorTests
{
    /// <summary>
    /// A fixed clock passed to every check, so the expiry, publication and acceptance windows give
    /// the same result on each run.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 10, 5, 0, 0, 0, TimeSpan.Zero);

    /// <summary>One online model entry that is ready for use, in the catalog's own field names.</summary>
    static JsonObject Model(string id, string revision = "r1", string status = "verified") => new()
    {
        ["id"] = id, ["revision"] = revision, ["status"] = status, ["images"] = true,
        ["context"] = new JsonObject { ["id"] = id, ["contextWindow"] = 262_144, ["maxInputTokens"] = null,
            ["source"] = "https://models.example/" + id, ["evidence"] = "official", ["note"] = "官方 262,144" },
        ["reasoning"] = new JsonObject { ["models"] = new JsonArray(id), ["control"] = "effort",
            ["values"] = new JsonArray("low", "high"), ["source"] = "https://models.example/" + id, ["note"] = "两档思考强度" },
        ["acceptance"] = new JsonObject { ["chat"] = true, ["streaming"] = true, ["toolRoundTrip"] = true, ["images"] = true,
            ["reference"] = "https://checks.example/" + id, ["checkedAt"] = Now.AddDays(-1) },
    };

    /// <summary>
    /// Builds a payload that is valid at Now: published at Now, expiring thirty days later, with
    /// the running version as its minimum, so a test changes one field to reach one rule.
    /// </summary>
    static JsonObject Catalog(long revision, params JsonObject[] models) => new()
    {
        ["schemaVersion"] = 1, ["product"] = ModelCatalogTrust.Product, ["channel"] = "stable", ["revision"] = revision,
        ["minimumConfigurator"] = UpdateTrust.CurrentVersion, ["publishedAt"] = Now, ["expiresAt"] = Now.AddDays(30),
        ["models"] = new JsonArray(models),
    };

    /// <summary>
    /// The UTF-8 payload that is both signed and validated; a tampered payload must be
    /// re-serialised from a node.
    /// </summary>
    static byte[] Bytes(JsonNode node) => JsonSerializer.SerializeToUtf8Bytes(node);

    /// <summary>The signed envelope the feed serves: the payload and its ECDSA P-256 signature, both base64.</summary>
    static byte[] Sign(ECDsa key, byte[] payload) => JsonSerializer.SerializeToUtf8Bytes(new
    {
        payload = Convert.ToBase64String(payload),
        signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)),
    });

    /// <summary>
    /// Reduces a call to its outcome: OK on success, otherwise the InvalidDataException message,
    /// which these tests use as the error code. Any other exception type escapes and fails the
    /// test.
    /// </summary>
    static string Code(Action action)
    {
        try { action(); return "OK"; }
        catch (InvalidDataException error) { return error.Message; }
    }

    /// <summary>
    /// Validates the raw payload bytes against the current version and Now; downloading defaults to
    /// true, so expiry is enforced unless a test turns it off.
    /// </summary>
    static string Validate(JsonObject catalog, bool downloading = true) =>
        Code(() => ModelCatalogTrust.Validate(Bytes(catalog), UpdateTrust.CurrentVersion, Now, downloading));

    [Fact]
    public void Verify_OpensEnvelopeSignedWithTheGivenKey()
    {
        // A fresh key per test, so only its own PEM can verify the envelopes it signs.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var envelope = Sign(key, Bytes(Catalog(3, Model("kimi-k3"))));
        // The PEM is passed in, so the test key takes the place of the shipped one; the final true
        // marks the catalog as being downloaded.
        var verified = ModelCatalogTrust.Verify(envelope, key.ExportSubjectPublicKeyInfoPem(), UpdateTrust.CurrentVersion, Now, true);
        // The verified result keeps the envelope bytes exactly as received, next to the parsed
        // release revision.
        Assert.Equal((3L, envelope), (verified.Release.Revision, verified.Envelope));
        // Find returns null for an unknown id; this entry is ready because Model gives it verified
        // status and an acceptance check one day old.
        Assert.True(verified.Find("kimi-k3")!.Ready);
    }

    [Fact]
    public void Verify_RefusesWrongKeyTamperedPayloadAndMalformedEnvelope()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = key.ExportSubjectPublicKeyInfoPem();
        var payload = Bytes(Catalog(3, Model("kimi-k3")));
        string Verify(byte[] envelope, string publicKey) =>
            Code(() => ModelCatalogTrust.Verify(envelope, publicKey, UpdateTrust.CurrentVersion, Now, true));
        // The shipped update key is not the key the test signed with.
        Assert.Equal("MODEL_CATALOG_SIGNATURE_INVALID", Verify(Sign(key, payload), UpdateTrust.PublicKey));
        // A different payload under the old signature must fail, because the signature covers only
        // the original bytes.
        var tampered = JsonNode.Parse(Sign(key, payload))!;
        tampered["payload"] = Convert.ToBase64String(Bytes(Catalog(4, Model("kimi-k3"))));
        Assert.Equal("MODEL_CATALOG_SIGNATURE_INVALID", Verify(Bytes(tampered), pem));
        // A payload that is not base64 and an empty signature give the signature code rather than
        // a parse error.
        Assert.Equal("MODEL_CATALOG_SIGNATURE_INVALID", Verify("""{"payload":"not base64","signature":""}"""u8.ToArray(), pem));
        // A bare payload with no envelope is refused in the same way.
        Assert.Equal("MODEL_CATALOG_SIGNATURE_INVALID", Verify(payload, pem));
        // A good signature does not make bad contents valid.
        Assert.Equal("MODEL_CATALOG_INVALID", Verify(Sign(key, Bytes(Catalog(0, Model("kimi-k3")))), pem));
    }

    [Fact]
    public void Validate_RefusesCatalogsOutsideTheRules()
    {
        // Reaches the single model entry of a catalog built by With.
        static JsonObject Entry(JsonObject catalog) => catalog["models"]![0]!.AsObject();
        // Starts from a catalog that passes and applies one change, so each assertion isolates a
        // single rule.
        static JsonObject With(Action<JsonObject> change) { var catalog = Catalog(1, Model("kimi-k3")); change(catalog); return catalog; }
        // The unchanged baseline must pass, or none of the refusals below would prove anything.
        Assert.Equal("OK", Validate(With(_ => { })));
        // Expiry ninety-one days after publication is refused, while the default of thirty days
        // passes.
        Assert.Equal("MODEL_CATALOG_INVALID", Validate(With(c => c["expiresAt"] = Now.AddDays(91))));
        // Names that differ only in case would merge into one property, so they are refused.
        Assert.Equal("MODEL_CATALOG_INVALID", Validate(With(c => c["Revision"] = 2)));
        // A minimum version above the running one asks for an update instead of calling the
        // catalog invalid.
        Assert.Equal("MODEL_CATALOG_REQUIRES_UPDATE", Validate(With(c => c["minimumConfigurator"] = "99.0.0")));
        // Expiry counts only while downloading: a stored catalog still loads after it.
        var expired = With(c =>
        {
            (c["publishedAt"], c["expiresAt"]) = (Now.AddDays(-40), Now.AddDays(-1));
            // The acceptance check moves back with the dates, so expiry is the only rule broken:
            // forty-one days ago is one day before the new publication date.
            Entry(c)["acceptance"]!["checkedAt"] = Now.AddDays(-41);
        });
        Assert.Equal("MODEL_CATALOG_EXPIRED", Validate(expired));
        Assert.Equal("OK", Validate(expired, downloading: false));
        // Bundled and GPT models cannot come from the feed, nor one id twice, nor an unknown effort.
        Assert.Equal("MODEL_CATALOG_INVALID", Validate(Catalog(1, Model("deepseek-v4.1-flash"))));
        Assert.Equal("MODEL_CATALOG_INVALID", Validate(Catalog(1, Model("gpt-7"))));
        Assert.Equal("MODEL_CATALOG_INVALID", Validate(Catalog(1, Model("kimi-k3"), Model("kimi-k3"))));
        // low is a known effort but turbo is not, so the whole catalog is refused.
        Assert.Equal("MODEL_CATALOG_INVALID", Validate(With(c => Entry(c)["reasoning"]!["values"] = new JsonArray("low", "turbo"))));
        // A ready model needs an acceptance check from the 30 days before publication; a pending one does not.
        var stale = With(c => Entry(c)["acceptance"]!["checkedAt"] = Now.AddDays(-31));
        // Thirty-one days before publication falls outside the window, while the default of one
        // day before passes.
        Assert.Equal("MODEL_CATALOG_ACCEPTANCE_REQUIRED", Validate(stale));
        // The same stale entry passes once it is marked pending, since only ready models need an
        // acceptance check.
        Entry(stale)["status"] = "pending";
        Assert.Equal("OK", Validate(stale));
    }

    [Fact]
    public void RequireSuccessor_KeepsRevisionsAndModelsMovingForward()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each call signs anew, and ECDSA signatures are randomised, so equal contents still give
        // different envelopes.
        VerifiedModelCatalog Signed(long revision, params JsonObject[] models) => ModelCatalogTrust.Verify(
            Sign(key, Bytes(Catalog(revision, models))), key.ExportSubjectPublicKeyInfoPem(), UpdateTrust.CurrentVersion, Now, true);
        string Successor(VerifiedModelCatalog? previous, VerifiedModelCatalog next) =>
            Code(() => ModelCatalogTrust.RequireSuccessor(previous, next));
        // Revision 5 is the accepted baseline that each successor is compared with.
        var accepted = Signed(5, Model("kimi-k3"));
        // With no previous catalog, any verified one is accepted.
        Assert.Equal("OK", Successor(null, accepted));
        // The identical verified object, with the same envelope, counts as no change.
        Assert.Equal("OK", Successor(accepted, accepted));
        // Revision 6 passes while it keeps kimi-k3 as blocked under a new model revision r2 and
        // adds qwen3-max.
        Assert.Equal("OK", Successor(accepted, Signed(6, Model("kimi-k3", "r2", "blocked"), Model("qwen3-max"))));
        // A lower catalog revision is a rollback.
        Assert.Equal("MODEL_CATALOG_ROLLBACK_REJECTED", Successor(accepted, Signed(4, Model("kimi-k3"))));
        // Signing the same revision again gives another envelope, which is no republication.
        Assert.Equal("MODEL_CATALOG_ROLLBACK_REJECTED", Successor(accepted, Signed(5, Model("kimi-k3"))));
        // Dropping kimi-k3 outright is refused; it has to stay listed, as the blocked entry above
        // does.
        Assert.Equal("MODEL_CATALOG_TOMBSTONE_REQUIRED", Successor(accepted, Signed(6, Model("qwen3-max"))));
        // Changing a model's data while keeping its revision r1 is refused: here the context
        // window goes from 262,144 to 131,072.
        var changed = Model("kimi-k3");
        changed["context"]!["contextWindow"] = 131_072;
        Assert.Equal("MODEL_CATALOG_MODEL_REVISION_REUSED", Successor(accepted, Signed(6, changed)));
    }

    /// <summary>The catalog feed, serving one fixed body.</summary>
    sealed class Feed(byte[] body) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request and answers 200 with the fixed body, so every refresh receives the
        /// same signed envelope.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task OnlineModelCatalog_KeepsTheNewestVerifiedCatalog()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // One shared folder, so a second OnlineModelCatalog reads what the first one stored.
        var work = Directory.CreateTempSubdirectory("rv-configurator-").FullName;
        // Every instance uses the same folder and key, but its feed serves a catalog with the
        // given revision; the clock is pinned to Now.
        OnlineModelCatalog Online(long revision) => new(work, () => new HttpClient(new Feed(Sign(key, Bytes(Catalog(revision, Model("kimi-k3")))))),
            key.ExportSubjectPublicKeyInfoPem(), UpdateTrust.CurrentVersion, () => Now);
        try
        {
            // Stores revision 2 in the work folder as the accepted catalog.
            await Online(2).Refresh(force: true);
            // The next start loads the stored catalog, and refuses to go back to an older one from the feed.
            var next = Online(1);
            // Load reads the stored revision 2 before refreshing, so the feed's older revision 1
            // is then refused as a rollback.
            next.Load();
            await next.Refresh(force: true);
            Assert.Equal(2, next.Current?.Release.Revision);
            // The notice reports the failed sync to the user while the stored catalog stays
            // current.
            Assert.Equal("模型资料同步未成功，继续使用已验证的本地资料；可刷新重试。", next.Notice);
            // A stored catalog the pinned key did not sign is not used.
            var shipped = new OnlineModelCatalog(work);
            shipped.Load();
            Assert.Null(shipped.Current);
        }
        finally { Directory.Delete(work, true); }
    }

    [Fact]
    public void ModelCatalogs_CoverEveryModelTheProductNames()
    {
        // Every non-native product model, plus the default vision model, needs context, reasoning
        // and modality entries, and each must accept images.
        foreach (var id in new ProductModels().All.Where(m => !m.Native).Select(m => m.Id).Append(VisionModels.Default))
        {
            Assert.NotNull(ModelContextCatalog.Find(id));
            Assert.NotNull(ModelReasoningCatalog.Find(id));
            Assert.True(ModelModalityCatalog.Find(id)!.Images);
        }
        // The context and reasoning catalogs must list exactly the same ids, with the context
        // catalog in ordinal order to match the sorted reasoning keys.
        Assert.Equal(ModelContextCatalog.All.Select(m => m.Id), ModelReasoningCatalog.All.Keys.Order(StringComparer.Ordinal));
        Assert.True(VisionModels.IsSupported(VisionModels.Default));
    }

    [Fact]
    public void AddDiscovered_AddsConversationModelsWithTheirReviewedData()
    {
        var models = new ProductModels();
        // Only qwen3.8-flash and kimi-k3 end up as plain discovered models, in first-seen order;
        // the duplicate is added once.
        models.AddDiscovered(["qwen3.8-flash", "kimi-k3", "qwen3.8-flash", "gpt-9", "text-embedding-3", "claude-x", "grok-4.6"]);
        Assert.Equal(["qwen3.8-flash", "kimi-k3"], models.All.Where(m => !m.Native && !m.Optimized).Select(m => m.Id));
        var qwen = models.Get("qwen3.8-flash").Choice;
        // The reviewed data for qwen3.8-flash compacts at 850,000 of a 1,000,000 window and
        // reserves 65,536 for output.
        Assert.Equal((1_000_000, 850_000, 65_536, "high", true), (qwen.ContextWindow, qwen.CompactAt, qwen.OutputReserve, qwen.DefaultEffort, qwen.ImagesDeclared));
        Assert.Equal<string>(["low", "medium", "high"], qwen.Efforts);
        // It is routed through the adapter under the strict-r3 policy revision.
        Assert.Equal((RouteKind.Adapted, "strict-r3"), (qwen.Route.Kind, qwen.Route.PolicyRevision));
        // A model with no reviewed context is listed but cannot be applied.
        ProductModels.RequireContext(models.Get("qwen3.8-flash"));
        // kimi-k3 has no reviewed context, so applying it is refused, while qwen3.8-flash on the
        // line above passes.
        Assert.Equal("MODEL_CONTEXT_UNVERIFIED", Code(() => ProductModels.RequireContext(models.Get("kimi-k3"))));
        // ReplaceDiscovered drops qwen3.8-flash, which leaves the built-in models and kimi-k3, ten
        // in all.
        models.ReplaceDiscovered(["kimi-k3"]);
        Assert.Equal(10, models.All.Count);
    }

    [Fact]
    public void UseCatalog_RebuildsDiscoveredModelsFromTheOnlineCatalog()
    {
        var models = new ProductModels();
        // kimi-k3 starts as a discovered model with no reviewed context.
        models.AddDiscovered(["kimi-k3"]);
        var payload = Bytes(Catalog(2, Model("kimi-k3", status: "pending")));
        // The payload is validated as a download and wrapped with its raw bytes, the same pair
        // that Verify produces.
        models.UseCatalog(new(ModelCatalogTrust.Validate(payload, UpdateTrust.CurrentVersion, Now, true), payload));
        var kimi = models.Get("kimi-k3");
        // The online entry supplies the 262,144 window and the policy revision catalog-r1, which
        // matches the entry's revision r1.
        Assert.Equal((262_144, "catalog-r1"), (kimi.Choice.ContextWindow, kimi.Choice.Route.PolicyRevision));
        // A pending entry fills in the data but cannot be applied.
        Assert.Equal("MODEL_CATALOG_NOT_READY", Code(() => ProductModels.RequireContext(kimi)));
        // Clearing the catalog returns kimi-k3 to a bare discovered model with no window and no
        // online entry.
        models.UseCatalog(null);
        Assert.Equal((0, null), (models.Get("kimi-k3").Choice.ContextWindow, models.Get("kimi-k3").Online));
    }

    [Fact]
    public async Task ResolveMetadata_ReadsEveryGptModelFromThePinnedCore()
    {
        var work = Directory.CreateTempSubdirectory("rv-configurator-").FullName;
        try
        {
            // Reads the pinned core catalog that the Codex adapter tests provide, using the
            // temporary folder for its files.
            var core = await new CoreCatalogReader(() => [AdaptersCodexTests.Core], work).Read(CancellationToken.None);
            var models = new ProductModels();
            // Every native model must resolve, with a default effort that is one of its listed
            // efforts.
            foreach (var model in models.All.Where(m => m.Native))
            {
                var choice = ProductModels.ResolveMetadata(model, core.Json);
                Assert.Contains(choice.DefaultEffort, choice.Efforts);
            }
            var gpt = ProductModels.ResolveMetadata(models.Get("gpt-5.5"), core.Json);
            // gpt-5.5 resolves to a 272,000 window, compaction at 231,200 and 40,800 reserved for
            // output, and 231,200 + 40,800 = 272,000.
            Assert.Equal((272_000, 231_200, 40_800, "medium"), (gpt.ContextWindow, gpt.CompactAt, gpt.OutputReserve, gpt.DefaultEffort));
            Assert.Equal<string>(["low", "medium", "high", "xhigh"], gpt.Efforts);
            // Tuned models keep their own data; a GPT id the core lacks is refused.
            Assert.Same(models.Get("grok-4.6").Choice, ProductModels.ResolveMetadata(models.Get("grok-4.6"), core.Json));
            // An id changed through with to one the core lacks is refused rather than given
            // fallback data.
            Assert.Equal("MODEL_METADATA_UNAVAILABLE", Code(() => ProductModels.ResolveMetadata(models.Get("gpt-5.5") with { Id = "gpt-0" }, core.Json)));
        }
        finally { Directory.Delete(work, true); }
    }

    [Fact]
    public void SearchPolicy_UsesNativeSearchOnlyForDirectGptRoutes()
    {
        // Applies the policy to a config that already has the search server, and returns the
        // web_search value and the server's enabled flag.
        static (object, object) Search(DeploymentPlan plan, SearchMode mode)
        {
            var config = Toml.ToModel(ProductSearchPolicy.Apply("model = \"x\"\n[mcp_servers.rentevik_next_search]\ncommand = \"C:/rv/search.exe\"\n", [], plan, mode));
            return (config["web_search"], ((TomlTable)((TomlTable)config["mcp_servers"])["rentevik_next_search"])["enabled"]);
        }
        var gpt = AdaptersCodexTests.Plan("gpt-5.6-sol");
        // On a direct GPT route native search is live and the product's search server is disabled.
        Assert.Equal(("live", false), Search(gpt, SearchMode.NativeForGpt));
        // ZaldaraOnly turns native search off and enables the server, even for GPT.
        Assert.Equal(("disabled", true), Search(gpt, SearchMode.ZaldaraOnly));
        // A GPT model behind the local adapter, and a direct model that is not GPT, use the product's search.
        Assert.Equal(("disabled", true), Search(gpt with { Route = AdaptersCodexTests.Plan("deepseek-v4.1-flash").Route }, SearchMode.NativeForGpt));
        Assert.Equal(("disabled", true), Search(AdaptersCodexTests.Plan("grok-4.6"), SearchMode.NativeForGpt));
        // An undefined enum value is refused with a code rather than read as a mode.
        Assert.Equal("SEARCH_MODE_INVALID", Code(() => Search(gpt, (SearchMode)2)));
        // A config without the search entry gains no entry that lacks its command.
        Assert.False(Toml.ToModel(ProductSearchPolicy.Apply("model = \"x\"\n", [], gpt, SearchMode.NativeForGpt)).ContainsKey("mcp_servers"));
        // gpt- entries leave the lite Responses mode whatever the search; other entries are untouched.
        JsonArray models = [new JsonObject { ["slug"] = "gpt-5.5" }, new JsonObject { ["slug"] = "grok-4.6" }];
        // The plan's model is grok, yet the gpt-5.5 entry still gets use_responses_lite set to
        // false, and grok's entry gains no key.
        ProductSearchPolicy.Apply("", models, AdaptersCodexTests.Plan("grok-4.6"), SearchMode.ZaldaraOnly);
        Assert.Equal([false, null], models.Select(m => m!["use_responses_lite"]?.GetValue<bool>()));
    }

    [Fact]
    public void AdvancedOptions_DefaultsValidateAndRulesRefuse()
    {
        var defaults = new AdvancedOptions();
        // Validate hands back the same instance when the options already satisfy every rule.
        Assert.Same(defaults, defaults.Validate());
        Assert.Equal((false, SummaryPromptPreset.Native, VisionModels.Default, SearchMode.NativeForGpt),
            (defaults.ClientSummary, defaults.Prompt, defaults.VisionModel, defaults.Search));
        // A prompt preset other than Native needs the client-side summary turned on.
        Assert.Equal("SUMMARY_PROMPT_REQUIRES_CLIENT", Code(() => (defaults with { Prompt = SummaryPromptPreset.LongTaskV2 }).Validate()));
        Assert.Equal("OK", Code(() => (defaults with { ClientSummary = true, Prompt = SummaryPromptPreset.LongTaskV2 }).Validate()));
        // gpt-5.5 is not on the list of supported vision models.
        Assert.Equal("VISION_MODEL_UNSUPPORTED", Code(() => (defaults with { VisionModel = "gpt-5.5" }).Validate()));
        Assert.Equal("SEARCH_MODE_INVALID", Code(() => (defaults with { Search = (SearchMode)2 }).Validate()));
        // Out-of-range enum values each get their own refusal code.
        Assert.Equal("SUMMARY_PRESET_INVALID", Code(() => (defaults with { Prompt = (SummaryPromptPreset)99 }).Validate()));
    }

    [Fact]
    public async Task DemoLaunch_CountsAsTheConfirmedWindow()
    {
        // The demo service's launch reports a ready window rather than a pending one, so the demo
        // counts as a confirmed launch.
        var opened = await new DemoService("configured").Launch(new Progress<ProductProgress>(), CancellationToken.None);
        Assert.False(opened.Pending);
        Assert.Equal(ClientLaunchState.WindowReady, opened.State);
    }
}
