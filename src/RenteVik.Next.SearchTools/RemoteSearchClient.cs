/*
 * Forwards tool listing and tool calls as JSON-RPC POSTs to one HTTP endpoint and allows only the
 * two names in Names. Send attaches a freshly read bearer credential, caps the body at 2 MiB,
 * unwraps event-stream data lines and parses the result as JSON. List trims and annotates the
 * remote catalog. Call rejects a request_id that Track has already recorded for a different tool
 * and argument set, so one id stays tied to one operation. The operations map is shared by
 * concurrent calls and is guarded by locking on itself.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenteVik.Next.SearchTools;

public sealed class RemoteSearchClient
{
    public static readonly string[] Names = ["web_search", "read_web_pages"];
    public const string RequestGuidance = "A request_id belongs to exactly one tool operation with identical arguments. For each NEW search or page read, omit request_id. NEVER copy a web_search result's request_id into read_web_pages. Use a previous ID only for an explicitly requested identical retry; never retry automatically.";
    /// <summary>
    /// Maps each request_id seen in results to the identity string built in Call, holding at most
    /// 1000 entries.
    /// </summary>
    private readonly Dictionary<string, string> operations;
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly Func<string> credential;
    public RemoteSearchClient(HttpClient client, Uri endpoint, Func<string> credential) { http = client; this.endpoint = endpoint; this.credential = credential; operations = new Dictionary<string, string>(); }

    public async Task<JsonElement> Send(object packet, CancellationToken cancellation)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential());
        request.Headers.Accept.ParseAdd("application/json");
        request.Headers.Accept.ParseAdd("text/event-stream");
        request.Content = new StringContent(JsonSerializer.Serialize(packet), Encoding.UTF8, "application/json");
        // Headers-only completion lets the loop below read the body itself and enforce the size
        // cap; any non-success status becomes a code such as SEARCH_HTTP_401.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
        if (!response.IsSuccessStatusCode) throw new IOException("SEARCH_HTTP_" + (int)response.StatusCode);
        using var input = await response.Content.ReadAsStreamAsync(cancellation);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[16_384]; int read;
        while ((read = await input.ReadAsync(buffer, cancellation)) > 0)
        {
            // The check runs before writing: with 2,090,000 bytes held, another 16,384 would
            // exceed 2,097,152, so the call throws.
            if (bytes.Length + read > 2L * 1024 * 1024) throw new IOException("SEARCH_RESPONSE_LIMIT");
            bytes.Write(buffer, 0, read);
        }
        string text = Encoding.UTF8.GetString(bytes.ToArray());
        // For event streams only "data:" lines are kept, with the prefix and leading spaces
        // removed, so "event: message\ndata: {...}" becomes "{...}".
        if (response.Content.Headers.ContentType?.MediaType == "text/event-stream")
            text = string.Join('\n', text.Split('\n').Where(line => line.StartsWith("data:", StringComparison.Ordinal)).Select(line => line[5..].TrimStart()));
        using JsonDocument value = JsonDocument.Parse(text); return value.RootElement.Clone();
    }
    public async Task<object> List(CancellationToken cancellation)
    {
        // A reply without result, such as a JSON-RPC error, is reported as the catalog being
        // unavailable.
        JsonElement reply = await Send(new { jsonrpc = "2.0", id = 1, method = "tools/list" }, cancellation); if (!reply.TryGetProperty("result", out JsonElement result)) throw new IOException("SEARCH_CATALOG_UNAVAILABLE");
        // Each allowed tool is copied into a node so the guidance can be appended to its
        // description. If the schema has a request_id property, that property's description is
        // replaced by the guidance.
        var tools = result.GetProperty("tools").EnumerateArray().Where(tool => Names.Contains(tool.GetProperty("name").GetString())).Select(tool => { var node = JsonNode.Parse(tool.GetRawText()); node!["description"] = node["description"]?.GetValue<string>() + "\n" + RequestGuidance; if (node["inputSchema"]?["properties"]?["request_id"] is JsonObject requestId) requestId["description"] = RequestGuidance; return node; }).ToArray();
        // Exactly two entries must survive, so a missing tool or a name listed twice both fail.
        if (tools.Length != 2) throw new IOException("SEARCH_CATALOG_MISMATCH");
        return new { tools };
    }
    public async Task<JsonElement> Call(JsonElement parameters, CancellationToken cancellation)
    {
        if (!Names.Contains(parameters.GetProperty("name").GetString())) throw new IOException("SEARCH_TOOL_NOT_ALLOWED");
        JsonElement arguments = parameters.GetProperty("arguments");
        // The identity is the tool name plus the top-level arguments without request_id, sorted by
        // name. For example, {"query":"x","request_id":"a"} and {"request_id":"b","query":"x"}
        // both give web_search:{"query":"x"}. Nested objects keep their own key order.
        string identity = parameters.GetProperty("name").GetString() + ":" + JsonSerializer.Serialize(arguments.EnumerateObject().Where(p => p.Name != "request_id").OrderBy(p => p.Name, StringComparer.Ordinal).ToDictionary(p => p.Name, p => p.Value));
        // Only a non-empty string id is checked; an id never seen before passes and goes to the
        // remote service.
        if (arguments.TryGetProperty("request_id", out JsonElement explicitId) && explicitId.ValueKind == JsonValueKind.String && explicitId.GetString() is { Length: > 0 } explicitText)
            lock (operations) if (operations.TryGetValue(explicitText, out string? prior) && prior != identity) throw new IOException("SEARCH_REQUEST_ID_SCOPE_MISMATCH");
        // Parameters are forwarded unchanged, including any request_id.
        JsonElement reply = await Send(new { jsonrpc = "2.0", id = 2, method = "tools/call", @params = parameters }, cancellation);
        if (!reply.TryGetProperty("result", out JsonElement result)) throw new IOException("SEARCH_PROTOCOL_ERROR");
        Track(result, identity); return result.Clone();
    }
    private void Track(JsonElement value, string identity, int depth = 0)
    {
        // Depth is capped at 12 so deeply nested or recursively embedded JSON cannot recurse
        // without bound.
        if (depth > 12) return;
        if (value.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in value.EnumerateObject())
            {
                // Only string ids of 1 to 199 characters are recorded, and their values are not
                // searched further.
                if (property.Name == "request_id" && property.Value.ValueKind == JsonValueKind.String && property.Value.GetString() is { Length: > 0 and < 200 } id)
                {
                    // When full, one entry is removed, the first one the dictionary enumerates,
                    // before the new id is stored.
                    lock (operations) { if (operations.Count >= 1000) operations.Remove(operations.Keys.First()); operations[id] = identity; }
                    continue;
                }
                Track(property.Value, identity, depth + 1);
            }
        else if (value.ValueKind == JsonValueKind.Array)
            foreach (JsonElement item in value.EnumerateArray()) Track(item, identity, depth + 1);
        else if (value.ValueKind == JsonValueKind.String && value.GetString() is { Length: > 0 and < 500_000 } text && text.StartsWith('{'))
        {
            // String values that start with '{' and are shorter than 500,000 characters are parsed
            // as JSON so ids inside text content are found too; text that fails to parse is
            // ignored.
            try { using JsonDocument document = JsonDocument.Parse(text); Track(document.RootElement, identity, depth + 1); }
            catch (JsonException) { }
        }
    }
}
