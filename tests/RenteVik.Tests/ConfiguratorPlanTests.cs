using System.Text.Json;
using System.Text.Json.Nodes;
using RenteVik.Configurator;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
using Tomlyn;
using Tomlyn.Model;

namespace RenteVik.Tests;

/// <summary>The configurator's saved plans read against the live config: recovery, retained adapters and provider ownership.</summary>
public class ConfiguratorPlanTests : IDisposable
{
    const string Remote = "https://rentevik.example/v1";
    const string Commands = @"C:\Program Files\RenteVik Next\RenteVik.Next.Commands.exe";
    readonly string root = Directory.CreateTempSubdirectory("rv-configurator-").FullName;
    string Home => Path.Combine(root, "home");
    string Plans => Path.Combine(root, "plans");

    public void Dispose() => Directory.Delete(root, true);

    static string Generation(int number) => "g-" + number.ToString("x32");

    string Catalog(int number) => Path.Combine(Home, ".rentevik-next", "generations", Generation(number), "catalog.json");

    /// <summary>A saved plan for this home; with a port, the route runs through a local adapter.</summary>
    SavedPlan Saved(int number, string model = "gpt-5.6-sol", string provider = "rentevik", int? port = null)
    {
        var plan = AdaptersCodexTests.Plan(model, generation: Generation(number));
        plan = plan with { TargetHome = Home, Profile = plan.Profile with { ProviderId = provider } };
        var adapter = port is { } local ? new AdapterRuntimeBinding(Generation(number), local, Pointer("model/up"), Pointer("model/local")) : null;
        return new(plan, adapter!, Path.Combine(root, "runtime"), new("auth", "tools", "search", "adapter", "localization", "skill"));
    }

    static CredentialPointer Pointer(string reference) => new("/vaults/keys.vault", reference, "rev-1", "local-user", "group-a", true);

    string Write(SavedPlan saved, string? name = null)
    {
        Directory.CreateDirectory(Plans);
        var file = Path.Combine(Plans, (name ?? saved.Plan.GenerationId) + ".json");
        File.WriteAllBytes(file, JsonSerializer.SerializeToUtf8Bytes(saved));
        return file;
    }

    /// <summary>The live config: model, provider, the generation catalog it uses and each provider's base URL.</summary>
    static TomlTable Config(string model, string provider, string catalog, params (string Id, string Url)[] providers) => Toml.ToModel(
        $"model = \"{model}\"\nmodel_provider = \"{provider}\"\nmodel_catalog_json = '{catalog}'\n" +
        string.Concat(providers.Select(p => $"[model_providers.\"{p.Id}\"]\nbase_url = \"{p.Url}\"\n")));

    [Fact]
    public void FindActive_PairsTheLiveConfigWithItsSavedPlan()
    {
        var file = Write(Saved(1));
        var active = ProductRecovery.FindActive(Plans, Home, Config("gpt-5.6-sol", "rentevik", Catalog(1), ("rentevik", Remote + "/")));
        Assert.Equal((file, Generation(1)), (active?.File, active?.Saved.Plan.GenerationId));
    }

    [Fact]
    public void FindActive_RefusesPlansTheConfigDoesNotUse()
    {
        Write(Saved(1));
        Write(Saved(2, "gemini-3.8-flash", "RenteVik-" + Generation(2), 4102));
        string? Found(string model, string provider, int catalog, string url) =>
            ProductRecovery.FindActive(Plans, Home, Config(model, provider, Catalog(catalog), (provider, url)))?.Saved.Plan.GenerationId;
        // A generated provider name carries its generation; an adapter route must point at its adapter.
        Assert.Equal(Generation(2), Found("gemini-3.8-flash", "RenteVik-" + Generation(2), 2, "http://127.0.0.1:4102/v1"));
        Assert.Null(Found("gemini-3.8-flash", "RenteVik-" + Generation(2), 2, Remote));
        // Another generation's catalog, another base URL, a plan saved under another name or for another home.
        Assert.Null(Found("gpt-5.6-sol", "rentevik", 2, Remote));
        Assert.Null(Found("gpt-5.6-sol", "rentevik", 1, "https://other.example/v1"));
        Write(Saved(1), Generation(3));
        Assert.Null(Found("gpt-5.6-sol", "rentevik", 3, Remote));
        var elsewhere = Saved(4);
        Write(elsewhere with { Plan = elsewhere.Plan with { TargetHome = root } });
        Assert.Null(Found("gpt-5.6-sol", "rentevik", 4, Remote));
        // Another GPT model is accepted only while the generation's catalog lists it.
        Directory.CreateDirectory(Path.GetDirectoryName(Catalog(1))!);
        File.WriteAllText(Catalog(1), """{"models":[{"slug":"gpt-5.5","visibility":"list"},{"slug":"gpt-6-astra","visibility":"hide"}]}""");
        Assert.Equal(Generation(1), Found("gpt-5.5", "rentevik", 1, Remote));
        Assert.Null(Found("gpt-6-astra", "rentevik", 1, Remote));
        Assert.Null(Found("grok-4.6", "rentevik", 1, Remote));
    }

    [Fact]
    public async Task RetainedAdapters_StartOnlyPlansTheConfigStillRoutesToTheirAdapter()
    {
        string Legacy(int number) => "RenteVik-" + Generation(number);
        var active = Saved(1, "gemini-3.8-flash", port: 4101) with { ProviderAliases = [Legacy(4)] };
        var moved = Saved(3, "gemini-3.8-flash", Legacy(3), 4103);
        var direct = Saved(5, provider: Legacy(5));
        foreach (var saved in new[] { active, Saved(2, "gemini-3.8-flash", Legacy(2), 4102), moved, Saved(4, "gemini-3.8-flash", Legacy(4), 4104), direct })
            Write(saved);
        // A copied plan is reported, not started.
        Write(moved, Generation(6));
        var config = Config("gemini-3.8-flash", "rentevik", Catalog(1), ("rentevik", "http://127.0.0.1:4101/v1/"),
            (Legacy(2), "http://127.0.0.1:4102/v1"), (Legacy(3), "http://127.0.0.1:9/v1"), (Legacy(4), "http://127.0.0.1:4104/v1"), (Legacy(5), Remote));
        Assert.True(RetainedAdapterLaunch.Matches(active, Home, config));
        Assert.False(RetainedAdapterLaunch.Matches(active, root, config));
        Assert.False(RetainedAdapterLaunch.Matches(moved, Home, config));
        Assert.False(RetainedAdapterLaunch.Matches(direct, Home, config));
        List<string> started = [], failures = [];
        var failed = await RetainedAdapterLaunch.Start(Plans, Home, config, active,
            (saved, _) => { started.Add(saved.Plan.GenerationId); return Task.CompletedTask; }, error => failures.Add(error.Message), CancellationToken.None);
        Assert.Equal([Generation(1), Generation(2)], started);
        Assert.Equal((1, "PLAN_RECEIPT_INVALID"), (failed, failures.Single()));
        // An active plan whose adapter the config no longer routes to is an error, not a skip.
        var stale = Config("gemini-3.8-flash", "rentevik", Catalog(1), ("rentevik", Remote));
        var error = await Assert.ThrowsAsync<IOException>(() => RetainedAdapterLaunch.Start(Plans, Home, stale, active, (_, _) => Task.CompletedTask, _ => { }, CancellationToken.None));
        Assert.Equal("ADAPTER_SCOPE_MISMATCH", error.Message);
    }

    /// <summary>
    /// A recorded plan document, as ProviderAliases reads it: under the plans folder an envelope of the plan
    /// and its binding, in a generation a bare plan; tables in the records' own field names.
    /// </summary>
    static void Record(string folder, DeploymentPlan plan, AdapterRuntimeBinding? binding = null, bool reference = false)
    {
        var document = JsonSerializer.SerializeToNode(plan)!.AsObject();
        if (binding is not null) document = new() { ["plan"] = document, ["binding"] = JsonSerializer.SerializeToNode(binding) };
        if (reference) document["$id"] = "1";
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "plan.json"), document.ToJsonString());
    }

    static string Provider(string id, string url = "http://127.0.0.1:4101/v1", string command = Commands,
        string reference = "model/local", string revision = "rev-1", string extra = "") => $"""
        [model_providers."{id}"]
        base_url = "{url}"
        wire_api = "responses"
        {extra}
        [model_providers."{id}".auth]
        command = '{command}'
        args = ["auth", "/vaults/keys.vault", "{reference}", "{revision}"]

        """;

    IReadOnlySet<string> Find(string config, Func<string, bool>? legacyAuthOwned = null) =>
        ProviderAliases.Find(Plans, Home, Toml.ToModel(config), legacyAuthOwned);

    [Fact]
    public void ProviderAliases_FindsTheStableProviderARecordedPlanOwns()
    {
        var saved = Saved(1, "gemini-3.8-flash", port: 4101);
        Record(Path.Combine(Plans, "a"), saved.Plan, saved.Adapter);
        Assert.Equal(["rentevik"], Find(Provider("rentevik")));
        // Under the configurator's own auth command the caller decides, as for the plan's own id.
        Assert.Equal(["rentevik"], Find(Provider("rentevik", command: "/runtime/auth"), command => command == "/runtime/auth"));
    }

    [Fact]
    public void ProviderAliases_LeavesEveryOtherProviderUnowned()
    {
        var saved = Saved(1, "gemini-3.8-flash", port: 4101);
        Record(Path.Combine(Plans, "a"), saved.Plan with { Profile = saved.Plan.Profile with { Id = "RenteVik-" + Generation(1) } }, saved.Adapter);
        // Another credential source, auth command, revision or endpoint than the binding's.
        Assert.Empty(Find(Provider("rentevik", extra: "env_key = \"KEY\"")));
        Assert.Empty(Find(Provider("rentevik", command: @"C:\other\auth.exe")));
        Assert.Empty(Find(Provider("rentevik", revision: "rev-2")));
        Assert.Empty(Find(Provider("rentevik", url: Remote)));
        // Under the plan's own id the caller decides whether the auth command is its own.
        var own = Provider("RenteVik-" + Generation(1), command: "/old/auth");
        Assert.Empty(Find(own));
        Assert.Equal(["RenteVik-" + Generation(1)], Find(own, command => command == "/old/auth"));
        // A bare generation plan owns its direct route through the plan's own credential.
        var direct = Saved(2);
        Record(Path.Combine(Home, ".rentevik-next", "generations", Generation(2)), direct.Plan);
        Assert.Equal(["rentevik"], Find(Provider("rentevik", Remote, reference: "model/gpt")));
        // A plan for another home, or one carrying reference metadata, owns nothing.
        Directory.Delete(Path.Combine(Home, ".rentevik-next"), true);
        Directory.Delete(Path.Combine(Plans, "a"), true);
        Record(Path.Combine(Plans, "b"), saved.Plan with { TargetHome = root }, saved.Adapter);
        Record(Path.Combine(Plans, "c"), saved.Plan, saved.Adapter, reference: true);
        Assert.Empty(Find(Provider("rentevik")));
        // The 1.x provider is recognised by its exact shape.
        var legacy = "[model_providers.OpenAI]\nname = \"OpenAI\"\nbase_url = \"https://rentevik.example/v1/\"\nwire_api = \"responses\"\nrequires_openai_auth = true\n";
        Assert.Equal(["OpenAI"], Find(legacy));
        Assert.Empty(Find(legacy + "env_key = \"OPENAI_API_KEY\"\n"));
    }
}
