/*
 * Runs a line-based JSON-RPC loop on standard input and output, using the store under the
 * directory passed as "--home". Each input line is one request, and at most one response line is
 * written for it. Lines without an id, or that fail to parse, get no reply. A "tools/call" request
 * is handed to ThreadToolProtocol.Call, and its result is returned as serialized text content.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using RenteVik.Next.Tools;

return await Run(args);
static async Task<int> Run(string[] args) {
    // UTF-8 without a byte order mark, so the first output line is not prefixed with bytes that
    // would break the peer's JSON parsing.
    Console.InputEncoding = new UTF8Encoding(false);
    Console.OutputEncoding = new UTF8Encoding(false);
    if (args is [ "--version" ]) { Console.WriteLine(typeof(ThreadStore).Assembly.GetName().Version); return 0; }
    // The pattern needs exactly two arguments, so any extra argument also exits with code 2.
    if (args is not [ "--home", var home ]) { await Console.Error.WriteLineAsync("TOOLS_HOME_REQUIRED"); return 2; }
    ThreadStore store;
    try { store = new(home); }
    catch { await Console.Error.WriteLineAsync("TOOLS_HOME_INVALID"); return 2; }
    JsonSerializerOptions jsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    while (await Console.In.ReadLineAsync() is { } line) {
        JsonElement? id = null;
        try {
            using var doc = JsonDocument.Parse(line);
            var root = doc.RootElement;
            if (!root.TryGetProperty("id", out var currentId)) continue;
            // Clone detaches the id from the document, which is disposed before the catch block
            // uses it.
            id = currentId.Clone();
            // Checked once the id is known, so an oversized request still gets its error reply.
            if (line.Length > 131_072) throw new InvalidDataException("REQUEST_TOO_LARGE");
            var method = root.GetProperty("method").GetString();
            object result = method switch {
                "initialize" => new { protocolVersion = "2024-11-05", capabilities = new { tools = new { } }, serverInfo = new { name = "rentevik-local-threads", version = "0.2.0" } },
                "ping" => new { },
                "tools/list" => new { tools = ThreadToolProtocol.List() },
                "tools/call" => Tool(root.GetProperty("params")),
                _ => throw new InvalidDataException("UNKNOWN_METHOD")
            };
            Console.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, result }, jsonOptions));
            object Tool(JsonElement parameters) {
                var name = parameters.GetProperty("name").GetString()!;
                // Missing arguments become an empty object, so Call always receives an object.
                JsonElement arguments = parameters.TryGetProperty("arguments", out var value) ? value : JsonSerializer.SerializeToElement(new { });
                // The tool result is serialized twice: first into a JSON string, then inside the
                // envelope. isError is always false, because failures reach the catch instead.
                return new { content = new[] { new { type = "text", text = JsonSerializer.Serialize(ThreadToolProtocol.Call(store, name, arguments), jsonOptions) } }, isError = false };
            }
        } catch (Exception ex) {
            // Every exception is reported with code -32602 and the message from Explain.
            if (id is not null)
                Console.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, error = new { code = -32602, message = ThreadToolProtocol.Explain(ex) } }, jsonOptions));
        }
    }
    // End of input ends the loop with exit code 0.
    return 0;
}
internal static partial class ThreadToolProtocolRedaction {
    /// <summary>
    /// Matches tokens with the listed prefixes, Bearer credentials, and password, key or token
    /// name/value pairs, including quoted values.
    /// </summary>
    [GeneratedRegex("(?i)(?:sk-|tvly-)[a-z0-9_-]+|Bearer\\s+[^\\s\"']+|[\"']?(?:password|密码|api[_ -]?key|(?:access|refresh|id)_token|encrypted_content)[\"']?\\s*[:=：]\\s*(?:\"(?:\\\\.|[^\"\\\\])*\"|'[^']*'|\\S+)")]
    internal static partial Regex Secrets();
}
