/*
 * Runs a line-based JSON-RPC server on standard input and output that forwards tool requests to a
 * remote search service through RemoteSearchClient. Each request carrying an id is handled
 * concurrently by Handle, while the read loop keeps consuming input. Handlers share three things:
 * the pending map from raw id text to its cancellation source, the slots semaphore that admits two
 * handlers at a time, and the writes semaphore that keeps output lines from interleaving.
 * Cancellation notifications and end of input cancel entries in pending.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenteVik.Next.SearchTools;

Console.InputEncoding = new UTF8Encoding(false);
Console.OutputEncoding = new UTF8Encoding(false);

if (args is not null && args.Length == 1 && args[0] == "--version")
{
    Console.WriteLine(typeof(RemoteSearchClient).Assembly.GetName().Version);
    return 0;
}

if (args.Length == 5 && args[0] == "--vision") return await VisionMcp.Run(args);
// Anything other than exactly five arguments led by --credential exits with code 2; args[1] to
// args[3] locate the vault entry and args[4] names its expected group.
if (args.Length != 5 || args[0] != "--credential") { Console.Error.WriteLine("SEARCH_FIXED_CREDENTIAL_REQUIRED"); return 2; }
try
{
    var credential = () => {
        var entry = RenteVik.Next.Adapters.Windows.CredentialVault.ReadExact(args[1], args[2], args[3]);
        // A group of "auto" is rejected even when args[4] is also "auto".
        if (entry.Group == "auto" || entry.Group != args[4]) throw new IOException("SEARCH_CREDENTIAL_SCOPE_MISMATCH");
        return entry.Secret;
    };
    // Called once up front so a vault or scope failure reaches the outer catch and exits 1 before
    // any input is read; RemoteSearchClient calls it again for every remote request.
    credential();
    using HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(120) };
    // RENTEVIK_SEARCH_ENDPOINT replaces the search service address, e.g. with the stand-in in
    // stubs/search-service; unset, the service address stays.
    RemoteSearchClient remote = new(http, new Uri(Environment.GetEnvironmentVariable("RENTEVIK_SEARCH_ENDPOINT") ?? "https://service.example/search/mcp"), credential);
    ConcurrentDictionary<string, CancellationTokenSource> pending = new();
    SemaphoreSlim writes = new(1), slots = new(2);
    async Task Send(object value) { await writes.WaitAsync(); try { Console.WriteLine(JsonSerializer.Serialize(value)); } finally { writes.Release(); } }
    async Task Handle(JsonElement request)
    {
        JsonElement id = request.GetProperty("id").Clone();
        // Keys are the raw JSON text of the id, so 1 and "1" are different requests, and a
        // cancellation's requestId must match that same text.
        string key = id.GetRawText();
        // The 125 seconds also covers time spent waiting for a slot, so a queued request can run
        // out of time before its HTTP call begins.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(125));
        // A second request that reuses an in-flight id gets error -32600 and leaves the first one
        // running.
        if (!pending.TryAdd(key, cancellation)) { await Send(new { jsonrpc = "2.0", id, error = new { code = -32600, message = "DUPLICATE_REQUEST" } }); return; }
        bool entered = false;
        try
        {
            // entered becomes true only once a slot is held, so finally never releases a slot that
            // a cancelled wait did not take.
            await slots.WaitAsync(cancellation.Token); entered = true;
            object result = request.GetProperty("method").GetString() switch
            {
                "initialize" => new { protocolVersion = "2024-11-05", capabilities = new { tools = new { } }, serverInfo = new { name = "rentevik-search-client", version = "0.1.1" } },
                "ping" => new { },
                "tools/list" => await remote.List(cancellation.Token),
                "tools/call" => await remote.Call(request.GetProperty("params"), cancellation.Token),
                _ => throw new IOException("SEARCH_UNKNOWN_METHOD")
            };
            await Send(new { jsonrpc = "2.0", id, result });
        }
        catch (Exception error)
        {
            // Timeouts and cancellations get their own code. An IOException message passes through
            // only if every character is an ASCII letter, digit or underscore, so
            // "SEARCH_HTTP_503" is kept and anything else becomes SEARCH_UNAVAILABLE.
            string safe = error is OperationCanceledException ? "SEARCH_CANCELED_OR_TIMEOUT_UNCONFIRMED" : error is IOException text && text.Message.All(c => char.IsAsciiLetterOrDigit(c) || c == '_') ? text.Message : "SEARCH_UNAVAILABLE";
            // Failures go out as a normal result flagged isError rather than a JSON-RPC error, so
            // the client sees a tool failure.
            await Send(new { jsonrpc = "2.0", id, result = new { content = new[] { new { type = "text", text = "搜索工具未完成：" + safe + "。没有自动重发；付费结果未知时请先查已有请求记录。" } }, isError = true } });
        }
        finally { pending.TryRemove(key, out _); if (entered) slots.Release(); }
    }
    List<Task> tasks = new();
    // Reading stops at end of input or at the first line longer than 131,072 characters.
    while (await Console.In.ReadLineAsync() is { } line && line.Length <= 131_072)
    {
        // Lines that are not valid JSON are skipped without any reply.
        JsonElement request; try { using JsonDocument parsed = JsonDocument.Parse(line); request = parsed.RootElement.Clone(); } catch { continue; }
        if (request.ValueKind != JsonValueKind.Object) continue;
        // A message without an id whose method is notifications/cancelled cancels the matching
        // pending request, and other id-less messages are ignored. Any message with an id starts a
        // handler after finished tasks are pruned. If 16 handlers are still running, reading stops
        // altogether.
        if (!request.TryGetProperty("id", out _) && request.TryGetProperty("method", out var method) && method.ValueKind == JsonValueKind.String && method.GetString() == "notifications/cancelled" && request.TryGetProperty("params", out var p) && p.ValueKind == JsonValueKind.Object && p.TryGetProperty("requestId", out var id) && pending.TryGetValue(id.GetRawText(), out var source)) VisionMcp.Cancel(source);
        else if (request.TryGetProperty("id", out _)) { tasks.RemoveAll(static t => t.IsCompleted); if (tasks.Count >= 16) break; tasks.Add(Handle(request)); }
    }
    // Whatever is still pending is cancelled, then every handler is awaited so each one writes its
    // reply before exit code 0.
    foreach (CancellationTokenSource source in pending.Values) VisionMcp.Cancel(source);
    await Task.WhenAll(tasks);
    return 0;
}
catch { Console.Error.WriteLine("SEARCH_START_FAILED"); return 1; }
