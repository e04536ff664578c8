/*
 * Drives a real adapter process, built from stubs/model-adapter, through AdapterRuntime and
 * ModelAdapterHost, alongside pure checks of endpoint building and binding validation. Runtime
 * wires an AdapterRuntime whose reader returns the vault file's text for adapter/ references and a
 * fixed upstream secret otherwise. Its writer stores the generated local secret in the pointer's
 * vault path. Ensure records each started process id so Cleanup can kill leftovers in finally
 * blocks. Every Plan call uses a fresh generation id, so tests never share an adapter instance.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using RenteVik.Next.Adapters.ModelAdapter;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Tests;

/// <summary>Runs the adapter host against the stand-in adapter in stubs/model-adapter (built with the tests).</summary>
public class AdaptersModelAdapterTests
{
    /// <summary>
    /// Picks the output folder of the same build configuration the test assembly was built in.
    /// </summary>
    internal static readonly string Adapter = AdaptersCodexTests.Repo("stubs", "model-adapter", "bin",
        typeof(AdaptersModelAdapterTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration, "net10.0", "rentevik-model-adapter");
    const string Upstream = "sk-upstream-secret-for-the-tests";
    readonly string directory = Directory.CreateTempSubdirectory("adapters-").FullName;
    readonly List<int> started = [];

    AdapterRuntime Runtime() => new(directory, pointer => pointer.Reference.StartsWith("adapter/") ? File.ReadAllText(pointer.Vault) : Upstream,
        (pointer, secret) => File.WriteAllText(pointer.Vault, secret), path => Directory.CreateDirectory(path));

    /// <summary>
    /// Only the default adapter model gets a vision plan; other models get none.
    /// </summary>
    static DeploymentPlan Plan(string model = "gemini-3.8-flash") => AdaptersCodexTests.Plan(model, credential: "model/gemini", tool: "model/gemini",
        generation: "g-" + Guid.NewGuid().ToString("N")) with { Vision = model == "gemini-3.8-flash" ? new("vision-1") : null };

    /// <summary>
    /// Reference and revision are copied from the plan so the pointer matches the plan's scope.
    /// </summary>
    static CredentialPointer Pointer(DeploymentPlan plan) => new("/v/keys.dat", plan.Credential.Reference, plan.Credential.Revision, "account", "group-a", true);

    async Task<AdapterHealth> Ensure(AdapterRuntime runtime, DeploymentPlan plan, AdapterRuntimeBinding binding, string? build = ModelAdapterHost.RequiredBuild)
    {
        var health = await runtime.Ensure(plan, binding, Adapter, CancellationToken.None, build);
        // The id is recorded before returning, so a failing assertion later in the test still lets
        // Cleanup kill the process.
        started.Add(health!.ProcessId);
        return health;
    }

    /// <summary>Ends any stand-in a failed test left running.</summary>
    void Cleanup()
    {
        // GetProcessById throws ArgumentException when the process has already exited, which is
        // ignored.
        foreach (var id in started) try { using var process = Process.GetProcessById(id); process.Kill(); } catch (ArgumentException) { }
    }

    [Fact]
    public void AdapterEndpoint_AppendsOperationToPlainBase()
    {
        // A base ending in a slash gets the operation appended.
        Assert.Equal("https://api.example/v1/chat/completions", AdapterEndpoint.ChatCompletions(new("https://api.example/v1/")).AbsoluteUri);
        // A base that already names the operation is refused.
        Assert.Equal("API_BASE_REQUIRED", Assert.Throws<ArgumentException>(() => AdapterEndpoint.Responses(new("https://api.example/v1/responses"))).Message);
        // A base with a query is refused.
        Assert.Equal("INVALID_API_BASE", Assert.Throws<ArgumentException>(() => AdapterEndpoint.Responses(new("https://api.example/v1?k=1"))).Message);
    }

    [Fact]
    public async Task Runtime_EnsureStartsStatusReusesAndStopsWhenIdle()
    {
        var runtime = Runtime();
        var plan = Plan();
        // Create assigns the port and local credential the adapter will use.
        var binding = runtime.Create(plan, Pointer(plan));
        try
        {
            var health = await Ensure(runtime, plan, binding);
            // A fresh adapter reports no active requests, the required build and the plan's vision
            // model.
            Assert.Equal((plan.GenerationId, "gemini-3.8-flash", 0L, "model-catalog-r1", "vision-1"), (health.Generation, health.Model, health.Active, health.Build, health.VisionModel));
            // The generated local secret has been written to the local vault file.
            Assert.StartsWith("sk-", File.ReadAllText(binding.Local.Vault));
            // A second Ensure reuses the running process instead of starting another.
            Assert.Equal(health.ProcessId, (await Ensure(runtime, plan, binding)).ProcessId);
            using var process = Process.GetProcessById(health.ProcessId);
            // Stopping an idle adapter succeeds. The process exits within 10 seconds, and stopping
            // again afterwards still reports success.
            Assert.True(await runtime.StopIfIdle(plan, binding, Adapter, CancellationToken.None));
            Assert.True(process.WaitForExit(10_000));
            Assert.True(await runtime.StopIfIdle(plan, binding, Adapter, CancellationToken.None));
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task Host_StopIfIdleIsRefusedWhileARequestIsActive()
    {
        var runtime = Runtime();
        var plan = Plan();
        var binding = runtime.Create(plan, Pointer(plan));
        try
        {
            await Ensure(runtime, plan, binding);
            var host = new ModelAdapterHost(Adapter, new LocalCredential(File.ReadAllText(binding.Local.Vault)));
            var instance = new AdapterInstance(0, binding.Port, plan.GenerationId, binding.Local.Reference, binding.Local.Revision);
            var body = new TaskCompletionSource();
            using var client = new HttpClient();
            client.DefaultRequestHeaders.Authorization = new("Bearer", File.ReadAllText(binding.Local.Vault));
            // The request sends the start of its body and then waits, keeping one request active
            // on the adapter.
            var request = client.PostAsync($"http://127.0.0.1:{binding.Port}/v1/vision/analyze", new UnfinishedBody(body.Task));
            // Polls up to 100 times at 50 ms, about 5 seconds, until status shows the active
            // request.
            for (var i = 0; i < 100 && (await host.Status(instance, CancellationToken.None)).Active == 0; i++) await Task.Delay(50);
            Assert.False(await host.StopIfIdle(instance, CancellationToken.None));
            body.SetResult();
            // Once the body ends, the incomplete JSON is answered with 400, and the adapter
            // becomes idle again.
            Assert.Equal(HttpStatusCode.BadRequest, (await request).StatusCode);
            Assert.True(await host.StopIfIdle(instance, CancellationToken.None));
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task Host_RefusesPlansTheAdapterCannotServe()
    {
        var host = new ModelAdapterHost(Adapter, new LocalCredential(Upstream));
        // A direct-route plan needs no adapter, so Start returns null.
        Assert.Null(await host.Start(AdaptersCodexTests.Plan(), 0, CancellationToken.None));
        async Task<string> Code(DeploymentPlan plan, int port = 0, string? token = null) =>
            (await Assert.ThrowsAsync<InvalidOperationException>(() => host.Start(plan, port, CancellationToken.None, token))).Message;
        var plan = Plan();
        // An unsupported engine version, aggregate credentials, remote compaction, an out-of-range
        // port, vision on a model without it, and a token other than the local credential are each
        // refused.
        Assert.Equal("UNSUPPORTED_ADAPTER_PLAN", await Code(plan with { Route = plan.Route with { EngineVersion = "0.2.0" } }));
        Assert.Equal("UNSUPPORTED_ADAPTER_PLAN", await Code(plan with { AggregateCredentialsAllowed = true }));
        Assert.Equal("ADAPTER_REMOTE_COMPACTION_UNSUPPORTED", await Code(plan with { Profile = plan.Profile with { Compaction = CompactionPolicy.Remote } }));
        Assert.Equal("UNSUPPORTED_ADAPTER_CONTRACT", await Code(plan, 70_000));
        Assert.Equal("VISION_PLAN_SCOPE_MISMATCH", await Code(Plan("deepseek-v4.1-flash") with { Vision = new("vision-1") }));
        Assert.Equal("ADAPTER_LOCAL_CREDENTIAL_MISMATCH", await Code(plan, token: "sk-" + new string('0', 40)));
    }

    [Fact]
    public async Task Runtime_RefusesAdapterWhoseHealthDoesNotMatchThePlan()
    {
        var runtime = Runtime();
        var plan = Plan();
        var binding = runtime.Create(plan, Pointer(plan));
        try
        {
            await Ensure(runtime, plan, binding);
            // A running adapter whose health names another model id does not match the plan.
            var other = plan with { Profile = plan.Profile with { ModelId = "glm-5.3-flash" } };
            Assert.Equal("ADAPTER_HEALTH_SCOPE_MISMATCH", (await Assert.ThrowsAsync<InvalidDataException>(() => Ensure(runtime, other, binding))).Message);
            var fresh = Plan();
            var freshBinding = runtime.Create(fresh, Pointer(fresh));
            // Requiring a build other than the one the adapter reports is refused.
            Assert.Equal("ADAPTER_BUILD_MISMATCH", (await Assert.ThrowsAsync<IOException>(() => Ensure(runtime, fresh, freshBinding, "model-catalog-r2"))).Message);
            // Afterwards nothing answers on the fresh binding's port, so status throws.
            await Assert.ThrowsAsync<HttpRequestException>(() => new ModelAdapterHost(Adapter, new LocalCredential(File.ReadAllText(freshBinding.Local.Vault)))
                .Status(new(0, freshBinding.Port, fresh.GenerationId, freshBinding.Local.Reference, "r1"), CancellationToken.None));
            Assert.True(await runtime.StopIfIdle(plan, binding, Adapter, CancellationToken.None));
        }
        finally { Cleanup(); }
    }

    [Fact]
    public async Task Runtime_ReplacesABuildOnlyOnceTheOldAdapterRefusesConnections()
    {
        var runtime = Runtime();
        var plan = Plan();
        var binding = runtime.Create(plan, Pointer(plan));
        // An idle adapter of another build that accepts the stop, then answers its status with 500.
        using var listener = new HttpListener();
        // Takes the binding's port before the runtime can start a real adapter on it.
        listener.Prefixes.Add($"http://127.0.0.1:{binding.Port}/");
        listener.Start();
        var stopped = false;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var shutdown = context.Request.Url!.AbsolutePath == "/shutdown";
                // The flag flips on the first /shutdown. Before that, status gets 200 with an idle
                // health body of build "old"; after it, status gets 500.
                stopped |= shutdown;
                context.Response.StatusCode = shutdown ? 202 : stopped ? 500 : 200;
                if (context.Response.StatusCode == 200)
                    await context.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new { generationId = plan.GenerationId, contractVersion = "1", engineVersion = "0.1.1", modelId = plan.Profile.ModelId, active = 0, outbound = 0, processId = 1, engineBuild = "old" }));
                context.Response.Close();
            }
        });
        // The port keeps accepting connections after shutdown, so the runtime cannot confirm the
        // old build stopped and refuses to start the new one.
        Assert.Equal("ADAPTER_STOP_NOT_CONFIRMED", (await Assert.ThrowsAsync<IOException>(() => runtime.Ensure(plan, binding, Adapter, CancellationToken.None, ModelAdapterHost.RequiredBuild))).Message);
    }

    [Fact]
    public void Runtime_RefusesBindingOutsideThePlanScope()
    {
        var runtime = Runtime();
        var plan = Plan();
        var binding = runtime.Create(plan, Pointer(plan));
        // The unchanged binding passes validation.
        runtime.Validate(plan, binding);
        // Generation, port, local vault and upstream revision are each checked against the plan.
        foreach (var wrong in new[] { binding with { Generation = "g-other" }, binding with { Port = 0 }, binding with { Local = binding.Local with { Vault = "/elsewhere.dpapi" } }, binding with { Upstream = binding.Upstream with { Revision = "rev-2" } } })
            Assert.Equal("ADAPTER_SCOPE_MISMATCH", Assert.Throws<InvalidDataException>(() => runtime.Validate(plan, wrong)).Message);
        // A direct-route plan gets no adapter binding.
        Assert.Equal("DIRECT_MUST_NOT_USE_HOST", Assert.Throws<InvalidOperationException>(() => runtime.Create(AdaptersCodexTests.Plan(), Pointer(plan))).Message);
    }

    sealed class LocalCredential(string token) : IAdapterCredentialPort
    {
        /// <summary>
        /// The same token is returned for any reference, and SaveLocal discards its value.
        /// </summary>
        public string Read(string reference, string revision) => token;
        public void SaveLocal(string reference, string revision, string value) { }
    }

    /// <summary>A request body that starts but does not end until the test lets it.</summary>
    sealed class UnfinishedBody(Task end) : HttpContent
    {
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            // Writes only the start of a JSON object and flushes it, so the server sees the
            // request begin.
            await stream.WriteAsync("{\"request_id\":"u8.ToArray());
            await stream.FlushAsync();
            await end;
        }
        /// <summary>
        /// An unknown length makes the body stream rather than be sent whole, so the request can
        /// stay open.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = 0; return false; }
    }
}
