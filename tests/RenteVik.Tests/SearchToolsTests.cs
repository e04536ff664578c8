/*
 * Runs the search tools program as a child process and talks to it in newline-delimited JSON-RPC
 * over stdin and stdout. Search mode gets an endpoint that the stub search service prints as its
 * first stdout line, and vision mode gets a port that the model adapter reports when it is ready.
 * The constructor imports a vault of credential entries, which the program opens by the path,
 * reference, revision and group given on its command line. Each started process is added to
 * `started`, so Dispose can kill the process tree before it deletes the folder. Ask reads exactly
 * one answer line for each line it writes, so every request it sends must produce one answer.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.SearchTools;

namespace RenteVik.Tests;

/// <summary>
/// Runs RenteVik.Next.SearchTools as the client starts it: search mode against the stand-in search
/// service in stubs/search-service, vision mode against the stand-in model adapter.
/// </summary>
public sealed class SearchToolsTests : IDisposable
{
    /// <summary>
    /// Key is stored in the vault and is also put into SEARCH_SERVICE_KEY for every started
    /// process. LocalToken is stored only under the adapter entry that vision mode opens.
    /// </summary>
    const string Key = "sk-search-key-for-the-tests-0000", LocalToken = "sk-local-adapter-token-0000000";
    /// <summary>
    /// Picks the stub built in the same configuration as this test assembly, read from its
    /// AssemblyConfigurationAttribute; the framework folder is fixed at net10.0.
    /// </summary>
    static readonly string Service = AdaptersCodexTests.Repo("stubs", "search-service", "bin",
        typeof(SearchToolsTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration, "net10.0", "search-service");
    /// <summary>
    /// Each test gets its own folder; Dispose deletes it after the child processes are gone.
    /// </summary>
    readonly string folder = AdaptersWindowsTests.Folder();
    readonly string vault;
    readonly List<Process> started = [];

    public SearchToolsTests()
    {
        vault = Path.Combine(folder, "keys.vault");
        // Both tool entries carry the same key but sit in different groups ("search" and "auto");
        // the refusal test depends on that difference.
        CredentialVault.ImportNew(vault, [AdaptersWindowsTests.Entry("tool/search", "rev-1", Key, "search"), AdaptersWindowsTests.Entry("tool/auto", "rev-1", Key, "auto"),
            AdaptersWindowsTests.Entry("adapter/g-1", "r1", LocalToken, "local")]);
    }

    public void Dispose()
    {
        // Kill(true) takes down the whole process tree. InvalidOperationException is caught so
        // that one bad handle still lets every other process be killed and disposed, and the
        // folder be deleted.
        foreach (var process in started) { try { process.Kill(true); } catch (InvalidOperationException) { } process.Dispose(); }
        // Runs only after the kills, so no child process is still using a file in the folder.
        Directory.Delete(folder, true);
    }

    /// <summary>Starts a program with redirected streams and returns its first stdout line when one is wanted.</summary>
    (Process Process, string? First) Start(string file, string[] args, string? input = null, bool readFirst = false, string? endpoint = null)
    {
        // All three streams are redirected; only the start-refusal test reads stderr.
        ProcessStartInfo start = new(file) { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // The stub service and the tools program both get the same key from the environment.
        start.Environment["SEARCH_SERVICE_KEY"] = Key;
        // The endpoint variable is left unset when none is given, as in vision mode.
        if (endpoint is not null) start.Environment["RENTEVIK_SEARCH_ENDPOINT"] = endpoint;
        var process = Process.Start(start)!;
        // The process is recorded before anything is written to it, so Dispose still kills it if
        // the test throws.
        started.Add(process);
        // For the adapter, this is its single startup JSON line.
        if (input is not null) process.StandardInput.WriteLine(input);
        // Waits at most 30 seconds for the first line; when time runs out, .Result throws and
        // fails the test instead of hanging it.
        return (process, readFirst ? process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result : null);
    }

    /// <summary>
    /// Uses the host path that the test runner provides, or `dotnet` from PATH, and runs the built
    /// DLL copied next to the tests.
    /// </summary>
    Process Tools(string? endpoint, params string[] args) =>
        Start(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", [Path.Combine(AppContext.BaseDirectory, "RenteVik.Next.SearchTools.dll"), .. args], endpoint: endpoint).Process;

    /// <summary>Writes one request line and returns the next answer; stdin stays open, as the client keeps it.</summary>
    static JsonElement Ask(Process process, string line)
    {
        process.StandardInput.WriteLine(line);
        // Blocks up to 60 seconds for one line. Clone makes the element independent of the
        // JsonDocument that was parsed to produce it.
        return JsonDocument.Parse(process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)).Result!).RootElement.Clone();
    }

    static string Call(int id, string name, object arguments) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name, arguments } });
    /// <summary>
    /// Throws when the answer is a JSON-RPC error with no result, so use it only on tool answers.
    /// </summary>
    static string Text(JsonElement answer) => answer.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!;

    static void Page(string root, string relative, string content)
    {
        var file = Path.Combine(root, relative);
        // Nested folders are created first, so a relative path such as "docs.example/parser.html"
        // becomes a host folder holding a page.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, content);
    }

    [Fact]
    public void Search_ListsSearchesAndReadsThroughTheStandInService()
    {
        var pages = Path.Combine(folder, "pages");
        Page(pages, "docs.example/parser.html", "<html><head><title>Parser buffer guide</title></head><body><p>The parser keeps a ring buffer &amp; flushes it when full.</p></body></html>");
        Page(pages, "news.example/release.md", "# Release notes\n\nThe streaming parser handles UTF-8.\n");
        Page(pages, "news.example/weather.txt", "Weather today: sunny.\n");
        // The stub serves the three pages and prints its endpoint URL as its first line.
        var endpoint = Start(Service, [pages], readFirst: true).First!;
        // The arguments are the vault path, the entry reference, its revision and the group the
        // entry must belong to.
        var tools = Tools(endpoint, "--credential", vault, "tool/search", "rev-1", "search");

        Assert.Equal("rentevik-search-client", Ask(tools, """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""").GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Object, Ask(tools, """{"jsonrpc":"2.0","id":2,"method":"ping"}""").GetProperty("result").ValueKind);
        var listed = Ask(tools, """{"jsonrpc":"2.0","id":3,"method":"tools/list"}""").GetProperty("result").GetProperty("tools").EnumerateArray().ToArray();
        // The listed names must match RemoteSearchClient.Names in the same order.
        Assert.Equal(RemoteSearchClient.Names, listed.Select(t => t.GetProperty("name").GetString()));
        Assert.All(listed, tool =>
        {
            // Each tool description ends with the guidance after a newline, and the request_id
            // field's description is exactly that guidance.
            Assert.EndsWith("\n" + RemoteSearchClient.RequestGuidance, tool.GetProperty("description").GetString());
            Assert.Equal(RemoteSearchClient.RequestGuidance, tool.GetProperty("inputSchema").GetProperty("properties").GetProperty("request_id").GetProperty("description").GetString());
        });

        var search = Ask(tools, Call(4, "web_search", new { query = "parser buffer" }));
        var found = JsonDocument.Parse(Text(search)).RootElement;
        Assert.Equal(["https://docs.example/parser.html", "https://news.example/release.md"], found.GetProperty("results").EnumerateArray().Select(r => r.GetProperty("url").GetString()));
        var page = JsonDocument.Parse(Text(Ask(tools, Call(5, "read_web_pages", new { urls = new[] { "https://docs.example/parser.html" } })))).RootElement.GetProperty("pages")[0];
        // The title comes from the HTML title element, and the body text has its tags removed and
        // &amp; decoded to &.
        Assert.Equal(("Parser buffer guide", "The parser keeps a ring buffer & flushes it when full."), (page.GetProperty("title").GetString(), page.GetProperty("text").GetString()));

        // A search's request_id may only retry that same search, never name a page read.
        var requestId = found.GetProperty("request_id").GetString();
        // The id of the earlier search is sent with a page read of a different URL.
        var misused = Ask(tools, Call(6, "read_web_pages", new { urls = new[] { "https://news.example/weather.txt" }, request_id = requestId }));
        Assert.True(misused.GetProperty("result").GetProperty("isError").GetBoolean());
        Assert.Contains("SEARCH_REQUEST_ID_SCOPE_MISMATCH", Text(misused));
        // Sending the same id with the same query gives back the identical result text.
        Assert.Equal(Text(search), Text(Ask(tools, Call(7, "web_search", new { request_id = requestId, query = "parser buffer" }))));
        // Closing stdin is how the client ends the session; the program must then exit with code
        // 0.
        tools.StandardInput.Close();
        Assert.True(tools.WaitForExit(30_000));
        Assert.Equal(0, tools.ExitCode);
    }

    /// <summary>Answers every request with one fixed tools/list reply.</summary>
    sealed class Catalog(params string[] names) : HttpMessageHandler
    {
        /// <summary>
        /// Ignores the request and builds a new response on every call; only the tool names change
        /// between catalogs.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, result = new { tools = names.Select(name => new { name, description = "d" }) } }), Encoding.UTF8, "application/json") });
    }

    [Fact]
    public async Task RemoteSearchClient_RefusesACatalogWithAMissingOrDuplicatedTool()
    {
        // The handler answers every request itself, so nothing ever connects to the address. The
        // lambda supplies the key when it is asked for.
        static RemoteSearchClient Client(params string[] names) => new(new HttpClient(new Catalog(names)), new Uri("http://127.0.0.1:9/search/mcp"), () => Key);
        // A catalog with read_web_pages missing is refused as a mismatch.
        Assert.Equal("SEARCH_CATALOG_MISMATCH", (await Assert.ThrowsAsync<IOException>(() => Client("web_search", "other").List(CancellationToken.None))).Message);
        // A catalog that names web_search twice is refused in the same way.
        Assert.Equal("SEARCH_CATALOG_MISMATCH", (await Assert.ThrowsAsync<IOException>(() => Client("web_search", "read_web_pages", "web_search").List(CancellationToken.None))).Message);
        // An unknown extra tool is dropped, and the two expected tools are kept.
        var listed = JsonSerializer.SerializeToElement(await Client("other", "read_web_pages", "web_search").List(CancellationToken.None));
        Assert.Equal(["read_web_pages", "web_search"], listed.GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
    }

    [Fact]
    public void Search_RefusesAKeyOutsideItsGroupOrInTheAutoGroup()
    {
        foreach (var (reference, group) in new[] { ("tool/search", "other"), ("tool/auto", "auto") })
        {
            // Startup fails before the endpoint is used, so the unreachable port 9 does not
            // matter.
            var tools = Tools("http://127.0.0.1:9/search/mcp", "--credential", vault, reference, "rev-1", group);
            Assert.True(tools.WaitForExit(30_000));
            // Exit code 1 with just the refusal code on stderr, for a group that does not match
            // and for the auto group alike.
            Assert.Equal((1, "SEARCH_START_FAILED"), (tools.ExitCode, tools.StandardError.ReadToEnd().Trim()));
        }
    }

    [Fact]
    public void Search_RefusesAnIdStillInFlightAndCancelsItOnRequest()
    {
        // A listener that never accepts: the request is sent and its answer never comes.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        // Port 0 lets the OS choose a free port. The listener never accepts, so the search request
        // stays unanswered.
        silent.Start();
        var tools = Tools($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/search/mcp", "--credential", vault, "tool/search", "rev-1", "search");
        var call = Call(7, "web_search", new { query = "parser" });
        // Written without reading an answer, because none arrives while request 7 is pending.
        tools.StandardInput.WriteLine(call);
        // The same id sent again is answered at once with JSON-RPC error -32600, and the first
        // call keeps running.
        var duplicate = Ask(tools, call);
        Assert.Equal((7, -32600, "DUPLICATE_REQUEST"), (duplicate.GetProperty("id").GetInt32(), duplicate.GetProperty("error").GetProperty("code").GetInt32(), duplicate.GetProperty("error").GetProperty("message").GetString()));
        // The cancel notification has no id of its own. The line that Ask reads is the late answer
        // to request 7, which reports that the cancellation could not be confirmed.
        var canceled = Ask(tools, """{"jsonrpc":"2.0","method":"notifications/cancelled","params":{"requestId":7}}""");
        Assert.Equal(7, canceled.GetProperty("id").GetInt32());
        Assert.Contains("SEARCH_CANCELED_OR_TIMEOUT_UNCONFIRMED", Text(canceled));
        tools.StandardInput.Close();
        Assert.True(tools.WaitForExit(30_000));
    }

    [Fact]
    public void Vision_AnalyzesAnImageThroughTheAdapterAndRefusesOneOver16MiB()
    {
        // The adapter reads its startup JSON from stdin. With port 0 it binds a free port and
        // reports that port in its ready line.
        var ready = Start(AdaptersModelAdapterTests.Adapter, ["serve"], JsonSerializer.Serialize(new { contractVersion = "1", generationId = "g-1", modelId = "gemini-3.8-flash",
            engineVersion = "0.3.0", localToken = LocalToken, port = 0, vision = new { modelId = "vision-1" } }), readFirst: true).First!;
        var port = JsonDocument.Parse(ready).RootElement.GetProperty("port").GetInt32().ToString();
        // The PNG signature and header chunk, which carry the pixel size.
        var image = Path.Combine(folder, "shot.png");
        File.WriteAllBytes(image, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8, 0, 0, 0, 64, 0, 0, 0, 48, 8, 2, 0, 0, 0, 0, 0, 0, 0]);
        var large = Path.Combine(folder, "large.png");
        // SetLength gives a file one byte over 16 MiB (16,777,217 bytes), so only its size can
        // trigger the refusal.
        using (var stream = File.Create(large)) stream.SetLength(16 * 1024 * 1024 + 1);
        // Vision mode takes the adapter port, the vault, the entry reference and its revision; it
        // gets no search endpoint.
        var tools = Tools(null, "--vision", port, vault, "adapter/g-1", "r1");

        Assert.Equal("analyze_image", Ask(tools, """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""").GetProperty("result").GetProperty("tools")[0].GetProperty("name").GetString());
        // The crop is 32 by 24 from the top-left corner.
        var seen = Ask(tools, Call(2, "analyze_image", new { image_path = image, question = "What is in the corner?", crop = new { x = 0, y = 0, width = 32, height = 24 } })).GetProperty("result");
        Assert.False(seen.GetProperty("isError").GetBoolean());
        var observed = seen.GetProperty("structuredContent");
        // Width and height are the whole image's (64 by 48), not the crop's. The model name is the
        // vision modelId given to the adapter.
        Assert.Equal(("png", 64, 48, "vision-1"), (observed.GetProperty("format").GetString(), observed.GetProperty("width").GetInt32(), observed.GetProperty("height").GetInt32(), observed.GetProperty("model").GetString()));
        // The oversized file is refused as a tool error result, not as a JSON-RPC error.
        var refused = Ask(tools, Call(3, "analyze_image", new { image_path = large, question = "What is in the corner?" }));
        Assert.True(refused.GetProperty("result").GetProperty("isError").GetBoolean());
        Assert.Contains("VISION_IMAGE_EXCEEDS_16_MIB", Text(refused));
        tools.StandardInput.Close();
        Assert.True(tools.WaitForExit(30_000));
    }
}
