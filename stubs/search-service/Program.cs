// STAND-IN for the remote search service (https://service.example/search/mcp) that
// RenteVik.Next.SearchTools calls through RemoteSearchClient; the real service can't be had here.
// It keeps only what the client uses: JSON-RPC over HTTP POST at /search/mcp behind a bearer key,
// tools/list and tools/call for the two tools the client keeps, web_search and read_web_pages, and
// the request_id each result carries (an identical retry under a known request_id gets the stored
// result back instead of new work). The "web" is a folder of local pages: <pages>/<host>/<path> is
// the page https://<host>/<path>; .html/.htm pages are read without their tags. web_search ranks
// the pages by how many query words they contain, read_web_pages returns the text of each page
// asked for. Usage: search-service <pages-folder> [port], with the key in SEARCH_SERVICE_KEY; it
// prints its endpoint address on stdout once it listens.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args.Length is < 1 or > 2 || !Directory.Exists(args[0]) || Environment.GetEnvironmentVariable("SEARCH_SERVICE_KEY") is not { Length: > 0 } key)
{ Console.Error.WriteLine("usage: SEARCH_SERVICE_KEY=<key> search-service <pages-folder> [port]"); return 2; }
string pages = Path.GetFullPath(args[0]);
byte[] expected = Encoding.UTF8.GetBytes("Bearer " + key);
// request_id -> (tool name and arguments without request_id, stored result).
var operations = new ConcurrentDictionary<string, (string Identity, JsonNode Result)>();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{(args.Length == 2 ? args[1] : "0")}");
var app = builder.Build();
app.MapPost("/search/mcp", async (HttpContext context) =>
{
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(context.Request.Headers.Authorization.ToString()), expected)) return Results.StatusCode(401);
    JsonNode? request;
    try { request = await JsonNode.ParseAsync(context.Request.Body, cancellationToken: context.RequestAborted); }
    catch (JsonException) { return Results.Json(new { jsonrpc = "2.0", id = (object?)null, error = new { code = -32700, message = "PARSE_ERROR" } }); }
    JsonNode? id = request?["id"]?.DeepClone();
    try
    {
        object result = request?["method"]?.GetValue<string>() switch
        {
            "tools/list" => new { tools = new object[] { Tool("web_search", "Search the web; returns ranked pages with URL, title and snippet.", new { query = new { type = "string", minLength = 1 }, max_results = new { type = "integer", minimum = 1, maximum = 10 }, request_id = new { type = "string" } }, "query"),
                Tool("read_web_pages", "Read the text of up to five web pages by URL.", new { urls = new { type = "array", items = new { type = "string" }, minItems = 1, maxItems = 5 }, request_id = new { type = "string" } }, "urls") } },
            "tools/call" => Call(request["params"]!),
            _ => throw new KeyNotFoundException("METHOD_NOT_FOUND")
        };
        return Results.Json(new { jsonrpc = "2.0", id, result });
    }
    catch (Exception error) when (error is KeyNotFoundException or InvalidOperationException or NullReferenceException or ArgumentException)
    {
        return Results.Json(new { jsonrpc = "2.0", id, error = new { code = error is KeyNotFoundException ? -32601 : -32602, message = error is KeyNotFoundException ? error.Message : "INVALID_PARAMS" } });
    }
});
await app.StartAsync();
Console.WriteLine(new Uri(new Uri(app.Urls.First()), "/search/mcp"));
await app.WaitForShutdownAsync();
return 0;

static object Tool(string name, string description, object properties, string required) =>
    new { name, description, inputSchema = new { type = "object", properties, required = new[] { required }, additionalProperties = false } };

object Call(JsonNode parameters)
{
    string name = parameters["name"]!.GetValue<string>();
    JsonObject arguments = parameters["arguments"]!.AsObject();
    string? requestId = arguments["request_id"]?.GetValue<string>();
    string identity = name + ":" + new JsonObject(arguments.Where(p => p.Key != "request_id").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone()))).ToJsonString();
    if (requestId is { Length: > 0 } && operations.TryGetValue(requestId, out var stored))
        return stored.Identity == identity ? stored.Result.DeepClone() : throw new ArgumentException("REQUEST_ID_CONFLICT");
    requestId = requestId is { Length: > 0 } ? requestId : "req_" + Guid.NewGuid().ToString("N");
    var found = Load();
    JsonObject answer = name switch
    {
        "web_search" => Search(found, arguments["query"]!.GetValue<string>(), arguments["max_results"]?.GetValue<int>() ?? 5, requestId),
        "read_web_pages" => Read(found, arguments["urls"]!.AsArray().Select(u => u!.GetValue<string>()).ToArray(), requestId),
        _ => throw new KeyNotFoundException("TOOL_NOT_FOUND")
    };
    JsonNode result = new JsonObject { ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = answer.ToJsonString() }), ["isError"] = false };
    operations[requestId] = (identity, result.DeepClone());
    return result;
}

// Every file under the folder is one page: (url, title, text).
List<(string Url, string Title, string Text)> Load() => Directory.EnumerateFiles(pages, "*", SearchOption.AllDirectories).Select(file =>
{
    string url = "https://" + Path.GetRelativePath(pages, file).Replace('\\', '/'), raw = File.ReadAllText(file);
    if (Path.GetExtension(file).ToLowerInvariant() is not (".html" or ".htm"))
        return (url, raw.Split('\n').Select(l => l.Trim().TrimStart('#').Trim()).FirstOrDefault(l => l.Length > 0) ?? url, raw.Trim());
    string title = WebUtility.HtmlDecode(Regex.Match(raw, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value).Trim();
    string text = Regex.Replace(Regex.Replace(raw, "<(script|style|title)[^>]*>.*?</\\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline), "<[^>]+>", " ");
    return (url, title.Length > 0 ? title : url, Regex.Replace(WebUtility.HtmlDecode(text), "\\s+", " ").Trim());
}).ToList();

JsonObject Search(List<(string Url, string Title, string Text)> found, string query, int count, string requestId)
{
    string[] words = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    if (words.Length == 0 || count is < 1 or > 10) throw new ArgumentException("INVALID_PARAMS");
    int Occurrences(string text, string word) { int n = 0; for (int at = text.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0; at = text.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase)) n++; return n; }
    var hits = found.Select(page => (Page: page, Matched: words.Count(w => Occurrences(page.Title + " " + page.Text, w) > 0), Total: words.Sum(w => Occurrences(page.Title + " " + page.Text, w))))
        .Where(hit => hit.Matched > 0).OrderByDescending(hit => hit.Matched).ThenByDescending(hit => hit.Total).ThenBy(hit => hit.Page.Url, StringComparer.Ordinal).Take(count);
    return new JsonObject
    {
        ["request_id"] = requestId, ["query"] = query,
        ["results"] = new JsonArray(hits.Select(hit => (JsonNode)new JsonObject { ["url"] = hit.Page.Url, ["title"] = hit.Page.Title, ["snippet"] = Snippet(hit.Page.Text, words) }).ToArray())
    };
}

static string Snippet(string text, string[] words)
{
    int at = words.Select(w => text.IndexOf(w, StringComparison.OrdinalIgnoreCase)).Where(i => i >= 0).DefaultIfEmpty(0).Min();
    int start = Math.Max(0, at - 80), end = Math.Min(text.Length, at + 160);
    return (start > 0 ? "…" : "") + Regex.Replace(text[start..end], "\\s+", " ").Trim() + (end < text.Length ? "…" : "");
}

JsonObject Read(List<(string Url, string Title, string Text)> found, string[] urls, string requestId)
{
    if (urls.Length is < 1 or > 5) throw new ArgumentException("INVALID_PARAMS");
    return new JsonObject
    {
        ["request_id"] = requestId,
        ["pages"] = new JsonArray(urls.Select(url => found.FirstOrDefault(p => p.Url == url) is { Url: not null } page
            ? (JsonNode)new JsonObject { ["url"] = url, ["title"] = page.Title, ["text"] = page.Text }
            : new JsonObject { ["url"] = url, ["error"] = "PAGE_NOT_FOUND" }).ToArray())
    };
}
