/*
 * Launches a local adapter child process for a deployment plan, sends it one JSON bootstrap line
 * on stdin, and accepts it only after a ready line on stdout and an authenticated loopback /health
 * call agree with the plan. Start checks the plan's shape before anything else. It then reads the
 * upstream token and either creates a per-generation local token or checks an existing one, all
 * through IAdapterCredentialPort. Status and StopIfIdle later read that same local token to
 * authenticate. Every control read goes through ReadBounded, which caps the length of a line. A
 * process that never confirms readiness is killed before Start returns or throws.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Next.Adapters.ModelAdapter;

/// <summary>
/// Credential store keyed by reference and revision. Start reads the upstream token and saves or
/// checks the local token, and the HTTP calls read the local token back as a bearer value.
/// </summary>
public interface IAdapterCredentialPort
{
    string Read(string reference, string revision);
    void SaveLocal(string reference, string revision, string token);
}

/// <summary>
/// The executable is started with the argument "serve" or "serve-fixture", and credentials serves
/// both the upstream and the local tokens.
/// </summary>
public sealed class ModelAdapterHost(string executable, IAdapterCredentialPort credentials)
{
    /// <summary>
    /// A caller can pass this as requiredBuild to Start, where it is compared with the engineBuild
    /// that /health reports.
    /// </summary>
    public const string RequiredBuild = "model-catalog-r1";
    /// <summary>
    /// Returns null when the plan needs no adapter host. Otherwise it returns an instance only
    /// after the ready line, the port, the health scope and the optional build check all pass;
    /// existingLocalToken reuses a token that was saved earlier.
    /// </summary>
    public async Task<AdapterInstance?> Start(DeploymentPlan plan, int port, CancellationToken cancellation, string? existingLocalToken = null, string? diagnosticsPath = null, string? requiredBuild = null)
    {
        if (!plan.NeedsAdapterHost) return null;
        // Two adapter shapes are accepted: the Responses title-compat route for the two listed
        // models, or the strict chat-completions route at either policy revision.
        bool responsesAdapter = plan.Route.EngineId == "responses-title-compat" && plan.Route.PolicyRevision == "title-json-r1" && plan.Route.Protocol == WireProtocol.Responses && plan.Profile.ModelId is "deepseek-v4.1-flash" or "glm-5.3-flash";
        bool strictChatAdapter = plan.Route.EngineId == "ccswitch-chat" && plan.Route.PolicyRevision is "strict-r2" or "strict-r3" && plan.Route.Protocol == WireProtocol.ChatCompletions;
        // The remaining route settings must match the single-attempt contract that the bootstrap
        // hard-codes: codex owns retries, one outbound per inbound, no auto-continue or failover,
        // and no credential fallback.
        if ((!responsesAdapter && !strictChatAdapter) || plan.Route.EngineVersion != "0.1.1" || plan.Route.RetryOwner != "codex" || plan.Route.MaximumOutboundPerInbound != 1 || plan.Route.AutoContinue || plan.Route.AutoFailover || plan.AggregateCredentialsAllowed || plan.ImplicitCredentialFallbackAllowed)
            throw new InvalidOperationException("UNSUPPORTED_ADAPTER_PLAN");
        if (plan.Profile.Compaction != CompactionPolicy.ClientSummary)
            throw new InvalidOperationException("ADAPTER_REMOTE_COMPACTION_UNSUPPORTED");
        // Port 0 passes here and lets the adapter choose its own port, which is checked after the
        // ready line.
        if (port is < 0 or > 65535 || plan.Route.ContractVersion != "1")
            throw new InvalidOperationException("UNSUPPORTED_ADAPTER_CONTRACT");
        Uri upstream = responsesAdapter ? AdapterEndpoint.Responses(plan.Profile.Endpoint) : AdapterEndpoint.ChatCompletions(plan.Profile.Endpoint);
        var vision = plan.Vision;
        // Vision is allowed only on the chat route without native images, and the tool credential
        // must match the main credential field by field; a missing ToolCredential fails this
        // check.
        if (vision is not null && (responsesAdapter || plan.Profile.NativeImages || vision.Revision != "aux-vision-r1" || !ProfileValidator.IsReference(vision.ModelId) || plan.ToolCredential?.Reference != plan.Credential.Reference || plan.ToolCredential.Revision != plan.Credential.Revision || plan.ToolCredential.Account != plan.Credential.Account || plan.ToolCredential.Group != plan.Credential.Group))
            throw new InvalidOperationException("VISION_PLAN_SCOPE_MISMATCH");
        cancellation.ThrowIfCancellationRequested();
        // The upstream token is read before any process exists, so a failed read leaves nothing to
        // clean up.
        string upstreamToken = credentials.Read(plan.Credential.Reference, plan.Credential.Revision);
        string localRef = "adapter/" + plan.GenerationId, localRevision = "r1";
        // A fresh token is "sk-" followed by 64 hex characters from 32 random bytes, 67 characters
        // in all.
        string localToken = existingLocalToken ?? "sk-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        if (existingLocalToken is null) credentials.SaveLocal(localRef, localRevision, localToken);
        else if (localToken.Length < 32 || credentials.Read(localRef, localRevision) != localToken) throw new InvalidOperationException("ADAPTER_LOCAL_CREDENTIAL_MISMATCH");
        var start = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(plan.Purpose == RunPurpose.OfflineFixture ? "serve-fixture" : "serve");
        var process = Process.Start(start) ?? throw new IOException("ADAPTER_START_FAILED");
        // The outer finally releases the process handle in every case; a confirmed adapter keeps
        // running and is tracked through the instance's port and local credential reference.
        try
        {
            // Only a successful return sets this, so any exception or cancellation leads the inner
            // finally to kill the process.
            bool readyConfirmed = false;
            try
            {
                // WhenWritingNull drops diagnosticsPath, modelPolicy and vision from the JSON when
                // they are null.
                string bootstrap = JsonSerializer.Serialize(new
                {
                    contractVersion = "1",
                    generationId = plan.GenerationId,
                    endpointId = plan.Profile.EndpointId,
                    upstream = upstream.AbsoluteUri,
                    modelId = plan.Profile.ModelId,
                    upstreamKind = responsesAdapter ? "responses" : "chat_completions",
                    credentialReference = plan.Credential.Reference,
                    credentialRevision = plan.Credential.Revision,
                    credentialGroup = plan.Credential.Group,
                    engineId = plan.Route.EngineId,
                    engineVersion = plan.Route.EngineVersion,
                    policyRevision = plan.Route.PolicyRevision,
                    retryOwner = "codex",
                    maximumOutboundPerInbound = 1,
                    autoContinue = false,
                    autoFailover = false,
                    nativeImages = false,
                    upstreamToken,
                    localToken,
                    port,
                    diagnosticsPath,
                    modelPolicy = plan.ModelPolicy is null ? null : new { modelId = plan.ModelPolicy.ModelId, revision = plan.ModelPolicy.Revision, control = plan.ModelPolicy.Control, values = plan.ModelPolicy.Values, thinking = plan.ModelPolicy.Thinking },
                    vision = plan.Vision is null ? null : new { modelId = plan.Vision.ModelId, revision = plan.Vision.Revision }
                }, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
                using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    // A single 20-second budget, also ended by caller cancellation, covers the
                    // write, the ready line and the health check.
                    deadline.CancelAfter(TimeSpan.FromSeconds(20));
                    await process.StandardInput.WriteLineAsync(bootstrap.AsMemory(), deadline.Token);
                    await process.StandardInput.FlushAsync(deadline.Token);
                    // Closing stdin marks the end of the bootstrap, and the local copy of the
                    // upstream token is cleared right away.
                    process.StandardInput.Close();
                    upstreamToken = string.Empty;
                    string? line;
                    try
                    {
                        // A timeout or caller cancellation while waiting for the ready line is
                        // reported as an unconfirmed start.
                        line = await ReadBounded(process.StandardOutput, 4096, deadline.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw new IOException("ADAPTER_START_UNCONFIRMED");
                    }
                    // Null means stdout ended or the first line was empty. Up to 256 characters of
                    // stderr become the failure code only if Failures.IsCode accepts them;
                    // otherwise the code is "unavailable".
                    if (line is null || line.Length > 4096)
                    {
                        string? error;
                        // An overlong stderr line (ADAPTER_CONTROL_LIMIT) or any other IOException
                        // gives way to the default code.
                        try { error = await ReadBounded(process.StandardError, 256, deadline.Token); }
                        catch (IOException) { error = null; }
                        throw new OperationFailure(new FailureDetails("ADAPTER_BOOTSTRAP_FAILED", "ModelAdapter", "Bootstrap", "AdapterExit", "unavailable", null, Failures.IsCode(error) ? error : "unavailable", null, null, null, null), null);
                    }
                    // A missing property makes GetProperty throw, and the process is then killed
                    // in the finally.
                    using var ready = JsonDocument.Parse(line);
                    var root = ready.RootElement;
                    if (root.GetProperty("event").GetString() != "ready" || root.GetProperty("contractVersion").GetString() != "1" || root.GetProperty("generationId").GetString() != plan.GenerationId)
                        throw new IOException("ADAPTER_READY_CONTRACT_MISMATCH");
                    int selected = root.GetProperty("port").GetInt32();
                    AdapterInstance instance = new(process.Id, selected, plan.GenerationId, localRef, localRevision);
                    // With port 0, any port the adapter chose is kept, for example 41000; an
                    // explicit port must match exactly. Status rejects a chosen port outside
                    // 1–65535.
                    if (port != 0 && port != instance.Port) throw new IOException("ADAPTER_PORT_MISMATCH");
                    AdapterHealth health = await Status(instance, deadline.Token);
                    // Both vision sides are null when the plan has no vision, so they compare
                    // equal.
                    if (health.Generation != plan.GenerationId || health.Model != plan.Profile.ModelId || health.VisionModel != plan.Vision?.ModelId)
                        throw new IOException("ADAPTER_HEALTH_SCOPE_MISMATCH");
                    if (requiredBuild is not null && health.Build != requiredBuild) throw new IOException("ADAPTER_BUILD_MISMATCH");
                    readyConfirmed = true;
                    return instance;
                }
            }
            finally
            {
                upstreamToken = string.Empty;
                if (!readyConfirmed && !process.HasExited)
                {
                    // If the process exits between the HasExited check and Kill, the resulting
                    // exception is swallowed only when the process has really exited.
                    try { process.Kill(); }
                    catch (InvalidOperationException) when (process.HasExited) { }
                    // There is no token here, so cleanup waits for the exit even after
                    // cancellation.
                    await process.WaitForExitAsync();
                }
            }
        }
        finally { process?.Dispose(); }
    }

    public async Task<AdapterHealth> Status(AdapterInstance instance, CancellationToken cancellation, string expectedEngineVersion = "0.1.1")
    {
        // Only the two listed engine versions can be expected, and the adapter must report exactly
        // the expected one.
        if (expectedEngineVersion is not ("0.1.0" or "0.1.1")) throw new IOException("ADAPTER_HEALTH_CONTRACT_MISMATCH");
        if (instance.Port is < 1 or > 65535)
            throw new InvalidDataException("INVALID_ADAPTER_PORT");
        // With no proxy and no redirects, the bearer token goes only to the loopback address, and
        // a 5-second timeout bounds each call.
        using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Read(instance.LocalCredentialRef, instance.LocalCredentialRevision));
        // The body is streamed, and only its first line, up to 4096 characters, is parsed as JSON.
        using var response = await client.GetAsync($"http://127.0.0.1:{instance.Port}/health", HttpCompletionOption.ResponseHeadersRead, cancellation);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var reader = new StreamReader(stream);
        using var document = JsonDocument.Parse(await ReadBounded(reader, 4096, cancellation) ?? throw new IOException("ADAPTER_HEALTH_EMPTY"));
        var root = document.RootElement;
        if (root.GetProperty("generationId").GetString() != instance.Generation || root.GetProperty("contractVersion").GetString() != "1" || root.GetProperty("engineVersion").GetString() != expectedEngineVersion)
            throw new IOException("ADAPTER_HEALTH_CONTRACT_MISMATCH");
        // processId, engineBuild and visionModel are optional; a missing processId is returned as
        // 0.
        return new AdapterHealth(instance.Generation, root.GetProperty("modelId").GetString()!, root.GetProperty("active").GetInt64(), root.GetProperty("outbound").GetInt64(), root.TryGetProperty("processId", out var pid) ? pid.GetInt32() : 0, root.TryGetProperty("engineBuild", out var build) ? build.GetString() : null, root.TryGetProperty("visionModel", out var vision) ? vision.GetString() : null);
    }

    public async Task<bool> StopIfIdle(AdapterInstance instance, CancellationToken cancellation, string expectedEngineVersion = "0.1.1")
    {
        // The health check first confirms the generation and engine version, so shutdown is never
        // sent to a different adapter on that port.
        await Status(instance, cancellation, expectedEngineVersion);
        using var client = new HttpClient(new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(5) };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Read(instance.LocalCredentialRef, instance.LocalCredentialRevision));
        using var response = await client.PostAsync($"http://127.0.0.1:{instance.Port}/shutdown", null, cancellation);
        // 409 means the adapter is still busy and stays up, 202 means it accepted the shutdown,
        // and any other status throws.
        if (response.StatusCode == HttpStatusCode.Conflict) return false;
        if (response.StatusCode != HttpStatusCode.Accepted) throw new IOException("ADAPTER_STOP_NOT_CONFIRMED");
        return true;
    }

    /// <summary>
    /// Reads one character at a time so that nothing past the newline is consumed. With a limit of
    /// 4096, 4096 characters followed by a newline are returned, but a 4097th non-newline character
    /// throws. An empty line or end of stream before any character returns null, and a trailing
    /// carriage return is removed.
    /// </summary>
    private static async Task<string?> ReadBounded(StreamReader reader, int limit, CancellationToken cancellation)
    {
        var text = new StringBuilder();
        var one = new char[1];
        while (await reader.ReadAsync(one.AsMemory(), cancellation) > 0)
        {
            if (one[0] == '\n') break;
            if (text.Length >= limit) throw new IOException("ADAPTER_CONTROL_LIMIT");
            text.Append(one[0]);
        }
        return text.Length == 0 ? null : text.ToString().TrimEnd('\r');
    }
}
