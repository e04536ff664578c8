/*
 * Starts the core executable as a child process speaking line-delimited JSON-RPC over its standard
 * input and output, and uses it to page thread listings and resume one thread. Start builds the
 * child's environment, runs the initialize handshake and returns the client. List and Resume both
 * go through Rpc, which writes a request with a fresh id and reads lines until the matching
 * response arrives. A static table shared by all instances records each live child by process id
 * so other code can ask whether a process belongs to a client. DisposeAsync stops the child and
 * removes its entry.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenteVik.Configurator;

/// <summary>Private app-server client started from the given core executable, used only to list and resume threads.</summary>
public sealed class CoreThreadClient : IThreadBindingClient, IAsyncDisposable
{
    /// <summary>
    /// Shared by every instance: the constructor adds the child here and DisposeAsync removes it,
    /// so an entry lives exactly as long as its client.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Process> Owned = new();
    private readonly Process process;
    private readonly Task stderr;
    private readonly JsonObject? resumeConfig;
    /// <summary>
    /// Holds the last request id used; Rpc pre-increments it, so the first request is id 1.
    /// </summary>
    private int sequence;

    /// <summary>
    /// A registered child that has exited but is not yet disposed reports false.
    /// </summary>
    public static bool IsOwned(int id) => Owned.TryGetValue(id, out var process) && !process.HasExited;

    private CoreThreadClient(Process process, JsonObject? resumeConfig)
    {
        this.process = process;
        this.resumeConfig = resumeConfig;
        // TryAdd leaves an existing entry in place if the process id is already present.
        Owned.TryAdd(process.Id, process);
        // Reading stderr starts at once so the child cannot stall on a full stderr pipe while this
        // client waits only on stdout.
        stderr = Drain(process.StandardError);
    }

    public static async Task<CoreThreadClient> Start(string core, string home, CancellationToken token, JsonObject? resumeConfig = null)
    {
        var start = new ProcessStartInfo(core)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = home,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // The home directory is both the child's working directory and its home variable, so the
        // child reads its state from the same place.
        start.Environment["CODEX_HOME"] = home;
        start.Environment["OTEL_SDK_DISABLED"] = "true";
        // Drops inherited API key and thread id variables so the child does not pick them up from
        // this process.
        foreach (var name in new[] { "OPENAI_API_KEY", "CODEX_API_KEY", "CODEX_THREAD_ID" })
        {
            start.Environment.Remove(name);
        }

        // ArgumentList passes each word as a separate argument with no manual quoting.
        foreach (var item in new[] { "app-server", "--disable", "plugins" })
        {
            start.ArgumentList.Add(item);
        }
        var process = Process.Start(start) ?? throw new IOException("THREAD_CORE_START_FAILED");
        var client = new CoreThreadClient(process, resumeConfig);
        try
        {
            // The initialize call must be answered before the initialized notification is sent;
            // that notification has no id, so no reply is awaited.
            await client.Rpc("initialize", new
            {
                clientInfo = new { name = "rentevik_configurator", version = "0.5.7" },
                capabilities = new { experimentalApi = true }
            }, token);
            await client.process.StandardInput.WriteLineAsync("{\"jsonrpc\":\"2.0\",\"method\":\"initialized\",\"params\":{}}");
            return client;
        }
        catch (Exception exception)
        {
            // On any handshake failure the child is stopped and removed from the table, then the
            // original exception is rethrown with its stack trace intact.
            await client.DisposeAsync();
            ExceptionDispatchInfo.Throw(exception);
            throw;
        }
    }

    private async Task<JsonElement> Rpc(string method, object parameters, CancellationToken token)
    {
        // Any method outside these three throws before anything is written to the child.
        if (method is not ("initialize" or "thread/list" or "thread/resume")) throw new InvalidOperationException("THREAD_METHOD_FORBIDDEN");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The 40-second limit, linked to the caller's token, covers the write, the flush and every
        // read in the loop below.
        timeout.CancelAfter(TimeSpan.FromSeconds(40));
        var id = ++sequence;
        await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }).AsMemory(), timeout.Token);
        await process.StandardInput.FlushAsync(timeout.Token);
        while (true)
        {
            // A null line means the child closed its output before answering.
            var line = await process.StandardOutput.ReadLineAsync(timeout.Token) ?? throw new IOException("THREAD_CORE_CLOSED");
            // Lines longer than 16 × 1024 × 1024 = 16,777,216 characters are refused before
            // parsing.
            if (line.Length > 16 * 1024 * 1024) throw new IOException("THREAD_CORE_RESPONSE_LIMIT");
            using var packet = JsonDocument.Parse(line);
            var root = packet.RootElement;
            if (root.TryGetProperty("method", out _)) // Reject server-initiated tools and elicitations rather than executing them.
            {
                // Only server requests that carry an id get an error reply (-32601, the JSON-RPC
                // "method not found" code) echoing that id. Notifications have no id and are
                // simply skipped.
                if (root.TryGetProperty("id", out var request))
                {
                    await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new
                    {
                        id = request.Clone(),
                        error = new { code = -32601, message = "Configurator does not execute tools" }
                    }));
                }
                continue;
            }
            // Replies with a missing or non-integer id, or one from another call, are dropped. For
            // example, a late reply to id 2 is ignored while waiting for id 3.
            if (!root.TryGetProperty("id", out var packetId) || !packetId.TryGetInt32(out var value) || value != id) continue;
            if (root.TryGetProperty("error", out var error)) throw CoreThreadErrors.Describe(method, error);
            // The result is cloned because the JsonDocument is disposed at the end of this
            // iteration.
            return root.GetProperty("result").Clone();
        }
    }

    public async Task<ConversationPage> List(IReadOnlyCollection<string> providers, string? cursor, CancellationToken token)
    {
        // With no providers, an empty page with no cursor is returned and no request is sent.
        if (providers.Count == 0) return new ConversationPage(Array.Empty<ConversationChoice>(), null);
        // Native Codex listing interprets an omitted sourceKinds value as interactive only:
        // cli/vscode. Concrete sub-agent and app-server kinds are additional inputs, not
        // replacements, so relinquishing that default hides normal cli/vscode sessions in 0.129.
        var sourceKinds = new[] { "cli", "vscode", "exec", "appServer", "subAgent", "subAgentReview", "subAgentCompact", "subAgentThreadSpawn", "subAgentOther", "unknown" };
        // Asks for up to 100 unarchived threads, newest update first; a null cursor requests the
        // first page.
        var result = await Rpc("thread/list", new { limit = 100, cursor, sortKey = "updated_at", sortDirection = "desc", archived = false, modelProviders = providers, sourceKinds }, token);
        var choices = new List<ConversationChoice>();
        foreach (var item in result.GetProperty("data").EnumerateArray())
        {
            var id = item.GetProperty("id").GetString();
            var provider = item.GetProperty("modelProvider").GetString();
            // Entries without a hyphenated GUID id, or from a provider the caller did not ask for,
            // are skipped, so a page can hold fewer than 100 choices.
            if (!Guid.TryParseExact(id, "D", out _) || !providers.Contains(provider)) continue;
            // The display name is the title if it is a string, otherwise the preview, otherwise a
            // fixed placeholder. Line breaks become spaces and the result is cut to 110
            // characters.
            var name = item.TryGetProperty("name", out var title) && title.ValueKind == JsonValueKind.String ? title.GetString() : null;
            name ??= item.TryGetProperty("preview", out var preview) ? preview.GetString() : null;
            name = string.IsNullOrWhiteSpace(name) ? "未命名会话" : name.Replace('\r', ' ').Replace('\n', ' ');
            choices.Add(new ConversationChoice(id!, name[..Math.Min(name.Length, 110)], provider!));
        }
        // A cursor is returned only when the server sends a string; null tells the caller there
        // are no more pages.
        return new ConversationPage(choices, result.TryGetProperty("nextCursor", out var next) && next.ValueKind == JsonValueKind.String ? next.GetString() : null);
    }

    public async Task<ConversationBinding?> Resume(string id, ConversationBinding? binding, CancellationToken token)
    {
        if (!Guid.TryParseExact(id, "D", out _)) throw new InvalidDataException("INVALID_THREAD_ARGUMENT");
        var parameters = new JsonObject { ["threadId"] = id, ["excludeTurns"] = true };
        // Deep-cloned so per-call edits never change the shared resumeConfig.
        var config = resumeConfig?.DeepClone().AsObject() ?? new JsonObject();
        if (binding is not null)
        {
            // Model and provider are top-level parameters, while the effort goes inside config as
            // model_reasoning_effort.
            parameters["model"] = binding.Model;
            parameters["modelProvider"] = binding.Provider;
            if (binding.Effort is not null) config["model_reasoning_effort"] = binding.Effort;
        }

        // The config object is omitted entirely when it is empty.
        if (config.Count > 0) parameters["config"] = config;
        var result = await Rpc("thread/resume", parameters, token);
        // The returned binding reflects what the server reports rather than what was requested.
        // Effort is null when it is absent or not a string.
        return new ConversationBinding(id, result.GetProperty("model").GetString()!, result.GetProperty("modelProvider").GetString()!,
            result.TryGetProperty("reasoningEffort", out var effort) && effort.ValueKind == JsonValueKind.String ? effort.GetString() : null);
    }

    private static async Task Drain(StreamReader reader)
    {
        var buffer = new char[4096];
        // A bounded non-blocking drain prevents child stderr back-pressure without retaining possibly sensitive text.
        while (await reader.ReadAsync(buffer.AsMemory()) > 0)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Closing stdin lets the child exit on its own. After 5 seconds the whole process tree
            // is killed and given another 5 seconds; a second timeout propagates.
            try { process.StandardInput.Close(); } catch (IOException) { }
            try { await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5)); }
            catch (TimeoutException)
            {
                if (!process.HasExited) process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
            }

            // A stderr drain that is still blocked after 2 seconds is abandoned.
            try { await stderr.WaitAsync(TimeSpan.FromSeconds(2)); }
            catch (Exception exception) when (exception is TimeoutException or IOException) { }
        }
        finally
        {
            // Runs even if waiting threw, so the table entry and process handle are always
            // released.
            Owned.TryRemove(process.Id, out _);
            process.Dispose();
        }
    }
}
