/*
 * Builds adapter endpoint URIs from an API base, and runs one local adapter process per deployment
 * generation. Create picks a loopback port and derives a local credential pointer. Validate checks
 * a binding against its plan. Prepare writes or confirms the local credential. Ensure reuses a
 * healthy adapter or stops and restarts one, recording its process in a state file. Shared state
 * is a set of files in one directory, named by generation with the suffixes .lock, .dpapi,
 * .instance.json and .jsonl. The .lock file is opened with FileShare.None while work runs, so only
 * one holder at a time works on a generation.
 */
using System.Net;
using System.Text;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;
namespace RenteVik.Next.Adapters.ModelAdapter;
/// <summary>
/// Persisted as the generation's .instance.json; a ProcessId of 0 means no process has been
/// confirmed yet.
/// </summary>
public sealed record AdapterInstance(int ProcessId, int Port, string Generation, string LocalCredentialRef, string LocalCredentialRevision);
public sealed record AdapterHealth(string Generation, string Model, long Active, long Outbound, int ProcessId = 0, string? Build = null, string? VisionModel = null);
public static class AdapterEndpoint
{
    public static Uri ChatCompletions(Uri apiBase) => Operation(apiBase, "chat/completions");
    public static Uri Responses(Uri apiBase) => Operation(apiBase, "responses");
    private static Uri Operation(Uri apiBase, string suffix)
    {
        // Only an absolute http or https base with no user info, query or fragment is accepted,
        // since the operation path is appended to it as text.
        if (!apiBase.IsAbsoluteUri || apiBase.Scheme is not ("http" or "https") || apiBase.UserInfo.Length != 0 || apiBase.Query.Length != 0 || apiBase.Fragment.Length != 0) throw new ArgumentException("INVALID_API_BASE");
        string directory = apiBase.AbsoluteUri.TrimEnd('/');
        if (directory.EndsWith("/responses", StringComparison.OrdinalIgnoreCase) || directory.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("API_BASE_REQUIRED");
        return new(directory + "/" + suffix);
    }
}
public sealed class AdapterRuntime
{
    private string _directory; private Func<CredentialPointer, string> _readCredential; private Action<CredentialPointer, string> _saveCredential; private Action<string> _ensurePrivateDirectory;
    public AdapterRuntime(string directory, Func<CredentialPointer, string> readCredential, Action<CredentialPointer, string> saveCredential, Action<string> ensurePrivateDirectory) { _directory = directory; _readCredential = readCredential; _saveCredential = saveCredential; _ensurePrivateDirectory = ensurePrivateDirectory; }
    private string Root => Path.GetFullPath(_directory);
    private string FileFor(string generation, string suffix)
    {
        // Besides passing IsReference, the generation must contain no '/' or ':' so that
        // generation plus suffix names a single file directly under Root.
        if (!ProfileValidator.IsReference(generation) || generation.Contains('/') || generation.Contains(':')) throw new InvalidDataException("ADAPTER_GENERATION_INVALID");
        return Path.Combine(Root, generation + suffix);
    }
    public AdapterRuntimeBinding Create(DeploymentPlan plan, CredentialPointer upstream)
    {
        if (!plan.NeedsAdapterHost) throw new InvalidOperationException("DIRECT_MUST_NOT_USE_HOST");
        // Binding to port 0 lets the OS choose a free loopback port; the listener is stopped in
        // finally so the adapter can bind that port later.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0); listener.Start(); int port;
        try { port = ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        // The local pointer's vault path, "adapter/<generation>" reference, "r1" revision and
        // copied account and group are exactly the values Validate later requires.
        return new(plan.GenerationId, port, upstream, new(FileFor(plan.GenerationId, ".dpapi"), "adapter/" + plan.GenerationId, "r1", upstream.Account, upstream.Group, true));
    }
    public void Validate(DeploymentPlan plan, AdapterRuntimeBinding binding)
    {
        if (plan?.Route is null || plan.Profile is null || plan.Credential is null || binding?.Upstream is null || binding.Local is null || !plan.NeedsAdapterHost || binding.Generation != plan.GenerationId || binding.Port is < 1 or > 65535 || binding.Upstream.Reference != plan.Credential.Reference || binding.Upstream.Revision != plan.Credential.Revision || binding.Upstream.Account != plan.Credential.Account || binding.Upstream.Group != plan.Credential.Group || !binding.Upstream.GroupVerified || binding.Local.Reference != "adapter/" + plan.GenerationId || binding.Local.Revision != "r1" || !binding.Local.GroupVerified || binding.Local.Account != binding.Upstream.Account || binding.Local.Group != binding.Upstream.Group || !Path.GetFullPath(binding.Local.Vault).Equals(FileFor(plan.GenerationId, ".dpapi"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("ADAPTER_SCOPE_MISMATCH");
    }
    public void Prepare(DeploymentPlan plan, AdapterRuntimeBinding binding)
    {
        // The lock stays held until Prepare returns; Ensure calls Prepare first and takes the lock
        // again afterwards.
        Validate(plan, binding); _ensurePrivateDirectory(Root); using var held = new FileStream(FileFor(plan.GenerationId, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // An existing vault is read to prove it is usable and is never regenerated, so a running
        // adapter keeps its key.
        if (File.Exists(binding.Local.Vault)) { _ = _readCredential(binding.Local); return; }
        // A state file with no vault means an adapter may be running with a key that is now lost,
        // so no new key is issued.
        if (File.Exists(FileFor(plan.GenerationId, ".instance.json"))) throw new InvalidDataException("ADAPTER_CREDENTIAL_RECOVERY_REQUIRED");
        // The token is "sk-" followed by 64 hex characters from 32 random bytes.
        _saveCredential(binding.Local, "sk-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
    }
    public async Task<AdapterHealth?> Ensure(DeploymentPlan plan, AdapterRuntimeBinding binding, string executable, CancellationToken cancellation, string? requiredBuild = null)
    {
        Validate(plan, binding); Prepare(plan, binding);
        using var held = new FileStream(FileFor(plan.GenerationId, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var client = new ModelAdapterHost(executable, new BoundCredentials(binding, _readCredential));
        string stateFile = FileFor(plan.GenerationId, ".instance.json");
        // With no state file, the probe targets the bound port with ProcessId 0, so any healthy
        // answer gets recorded.
        AdapterInstance prior = new(0, binding.Port, binding.Generation, binding.Local.Reference, binding.Local.Revision);
        if (File.Exists(stateFile))
        {
            if (new FileInfo(stateFile).Length > 4096) throw new InvalidDataException("ADAPTER_INSTANCE_LIMIT");
            prior = JsonSerializer.Deserialize<AdapterInstance>(File.ReadAllBytes(stateFile)) ?? throw new InvalidDataException("ADAPTER_INSTANCE_INVALID");
            // A state file written for another port, generation or credential revision is refused
            // rather than trusted.
            if (prior.Generation != binding.Generation || prior.Port != binding.Port || prior.LocalCredentialRef != binding.Local.Reference || prior.LocalCredentialRevision != binding.Local.Revision) throw new InvalidDataException("ADAPTER_INSTANCE_SCOPE_MISMATCH");
        }
        try
        {
            // If this probe fails with an HTTP error, or times out without caller cancellation,
            // the outer catches send control straight to Start.
            var health = await client.Status(prior, cancellation, "0.1.1");
            if (health.Model != plan.Profile.ModelId || health.ProcessId <= 0) throw new InvalidDataException("ADAPTER_HEALTH_SCOPE_MISMATCH");
            // A matching or unrequired build is reused after the vision model is checked. The
            // state file is rewritten only when the reported process id changed.
            if (requiredBuild is null || health.Build == requiredBuild) { if (health.VisionModel != plan.Vision?.ModelId) throw new IOException("VISION_PLAN_SCOPE_MISMATCH"); if (prior.ProcessId != health.ProcessId) SaveInstance(stateFile, prior with { ProcessId = health.ProcessId }); return health; }
            // A build mismatch restarts the adapter only when it reports no active requests and
            // accepts the idle stop.
            if (health.Active != 0 || !await client.StopIfIdle(prior, cancellation, "0.1.1")) throw new IOException("ADAPTER_HAS_ACTIVE_REQUESTS");
            bool exited = false;
            // Polls up to 20 times, 100 ms apart (about two seconds), and counts the process as
            // gone only when a status call is refused at the socket; any other HTTP failure or
            // timeout keeps polling.
            for (int retry = 0; retry < 20; retry++)
            {
                await Task.Delay(100, cancellation);
                try { await client.Status(prior, cancellation, "0.1.1"); }
                catch (HttpRequestException http) when (http.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused }) { exited = true; break; }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) when (!cancellation.IsCancellationRequested) { }
            }
            if (!exited) throw new IOException("ADAPTER_STOP_NOT_CONFIRMED");
        }
        catch (HttpRequestException) { }
        catch (TaskCanceledException) when (!cancellation.IsCancellationRequested) { }
        // The adapter gets the bound port, the local credential and a per-generation .jsonl path;
        // a null result aborts before any state is saved.
        var instance = await client.Start(plan, binding.Port, cancellation, _readCredential(binding.Local), FileFor(plan.GenerationId, ".jsonl"), requiredBuild) ?? throw new InvalidOperationException("ADAPTER_NOT_STARTED");
        SaveInstance(stateFile, instance);
        // Status is queried again after start so the caller gets live health, and a build other
        // than the required one is reported as an error.
        var started = await client.Status(instance, cancellation, "0.1.1");
        if (requiredBuild is not null && started.Build != requiredBuild) throw new IOException("ADAPTER_BUILD_MISMATCH");
        return started;
    }
    public async Task<bool> StopIfIdle(DeploymentPlan plan, AdapterRuntimeBinding binding, string executable, CancellationToken cancellation)
    {
        Validate(plan, binding);
        // With no vault, Prepare never ran for this generation, so there is nothing to stop.
        if (!File.Exists(binding.Local.Vault)) return true;
        _ensurePrivateDirectory(Root); using var held = new FileStream(FileFor(plan.GenerationId, ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var client = new ModelAdapterHost(executable, new BoundCredentials(binding, _readCredential));
        try { return await client.StopIfIdle(new AdapterInstance(0, binding.Port, binding.Generation, binding.Local.Reference, binding.Local.Revision), cancellation, plan.Route!.EngineVersion); }
        catch (HttpRequestException http) when (http.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused }) { return true; }
    }
    private static void SaveInstance(string stateFile, AdapterInstance instance)
    {
        // Writing to a unique temporary file, then replacing or moving it, keeps readers from
        // seeing a half-written state file.
        string temporary = stateFile + ".next-" + Guid.NewGuid().ToString("N");
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(instance));
        if (File.Exists(stateFile)) File.Replace(temporary, stateFile, null);
        else File.Move(temporary, stateFile);
    }
    private sealed class BoundCredentials(AdapterRuntimeBinding binding, Func<CredentialPointer, string> read) : IAdapterCredentialPort
    {
        /// <summary>
        /// Only the two bound pointers resolve, each matched by reference and revision; any other
        /// request throws.
        /// </summary>
        public string Read(string reference, string revision) => reference == binding.Upstream.Reference && revision == binding.Upstream.Revision ? read(binding.Upstream) : reference == binding.Local.Reference && revision == binding.Local.Revision ? read(binding.Local) : throw new InvalidOperationException("ADAPTER_CREDENTIAL_SCOPE_MISMATCH");
        /// <summary>
        /// Local credentials come only from Prepare, so a save request from the host always fails.
        /// </summary>
        public void SaveLocal(string reference, string revision, string token) => throw new InvalidOperationException("ADAPTER_PREPARED_CREDENTIAL_REQUIRED");
    }
}
