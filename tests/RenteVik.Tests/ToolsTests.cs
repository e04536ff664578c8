/*
 * Writes two rollout files under a temporary home: an active thread in a dated sessions folder and
 * an archived one in archived_sessions. It then exercises the thread-history tools in two ways: as
 * a child process over JSON-RPC through Serve, and in-process through ThreadStore. The active file
 * mixes messages, hidden reasoning, a tool output with credential-like lines, a long answer and a
 * compaction, so a single fixture serves the paging, search, redaction and section checks. Tests
 * that change the file, such as the gap and paging tests, change only their own copy, because each
 * test gets a new home.
 */
using System.Diagnostics;
using System.Text.Json;
using RenteVik.Next.Tools;

namespace RenteVik.Tests;

/// <summary>Runs the thread-history tool server on a client home made here, in the client's rollout layout.</summary>
public sealed class ToolsTests : IDisposable
{
    /// <summary>
    /// Each id appears both in the thread's session_meta and at the end of its rollout file name;
    /// the two ids differ only in their last digit.
    /// </summary>
    private const string Active = "0199a1b2-0000-7000-8000-00000000000a", Archived = "0199a1b2-0000-7000-8000-00000000000b";
    /// <summary>
    /// The text before the x's is 17 characters long, so the emoji starts at offset 17 + 965 = 982.
    /// The first user message also has 17 characters, which leaves 983 of a 1,000-character page;
    /// the page cannot take both halves of the emoji's surrogate pair, so it cuts at 982.
    /// </summary>
    private static readonly string Long = "parser 已修复，缓冲区边界 " + new string('x', 965) + "😀" + new string('y', 1_500) + " parser done";
    private readonly string home = Directory.CreateTempSubdirectory("rentevik-tools-").FullName;
    /// <summary>
    /// The layout is sessions/year/month/day, and the file name is a timestamp followed by the
    /// thread id.
    /// </summary>
    private string ActiveFile => Path.Combine(home, "sessions", "2025", "10", "01", $"rollout-2025-10-01T10-00-00-{Active}.jsonl");

    public ToolsTests()
    {
        // The search test counts on this order: "parser" occurs once in the first user message,
        // twice in Long, once in the compaction message and once in the last user message.
        Write(ActiveFile,
            Record("session_meta", new { id = Active, timestamp = "2025-10-01T10:00:00Z", cwd = "/work/demo", originator = "codex_cli_rs" }),
            Record("turn_context", new { cwd = "/work/demo", model = "gpt-5-codex" }),
            Message("user", "请修复 parser 的缓冲区问题"),
            Record("response_item", new { type = "reasoning", summary = new[] { new { type = "summary_text", text = "hidden parser reasoning" } }, encrypted_content = "gAAA" }),
            Record("response_item", new { type = "function_call_output", call_id = "call_1", output = "OPENAI_API_KEY=sk-abc123secret\nAuthorization: Bearer eyJ.token\nparser ok" }),
            Message("assistant", Long),
            Record("compacted", new { message = "摘要：修复了 parser 缓冲区", replacement_history = new[] { new { type = "compaction", encrypted_content = "opaque" } } }),
            Message("user", "再检查一次 parser"));
        // The first user message of the archived thread is environment context, so the listed
        // title must come from the next message.
        Write(Path.Combine(home, "archived_sessions", $"rollout-2025-09-01T09-00-00-{Archived}.jsonl"),
            Record("session_meta", new { id = Archived }),
            Message("user", "<environment_context>\n  <cwd>/work/demo</cwd>\n  <shell>bash</shell>\n</environment_context>"), Message("user", "旧任务"));
    }

    public void Dispose() => Directory.Delete(home, true);

    private static string Record(string type, object payload) => JsonSerializer.Serialize(new { timestamp = "2025-10-01T10:00:00.000Z", type, payload });
    /// <summary>
    /// User text is input_text; every other role uses output_text.
    /// </summary>
    private static string Message(string role, string text) => Record("response_item", new { type = "message", role, content = new[] { new { type = role == "user" ? "input_text" : "output_text", text } } });
    private static void Write(string file, params string[] lines) { Directory.CreateDirectory(Path.GetDirectoryName(file)!); File.WriteAllLines(file, lines); }
    private static string Call(string name, object arguments, int id = 1) => JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name, arguments } });

    /// <summary>Starts the built program as the client does and feeds it JSON-RPC lines on stdin.</summary>
    private static (JsonElement[] Answers, string Error, int Exit) Serve(string home, params string[] lines)
    {
        // Runs with the host path from the test runner when it is set, otherwise with `dotnet`
        // from PATH.
        ProcessStartInfo start = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "RenteVik.Next.Tools.dll"), "--home", home }) start.ArgumentList.Add(arg);
        using Process process = Process.Start(start)!;
        foreach (string line in lines) process.StandardInput.WriteLine(line);
        // Closing stdin after every line is written lets the program reach end of input and exit,
        // so one ReadToEnd collects all answers.
        process.StandardInput.Close();
        // Stderr is drained at the same time, so a full stderr pipe cannot block the program while
        // stdout is being read.
        Task<string> error = process.StandardError.ReadToEndAsync();
        // There is one JSON answer per non-empty line; notifications produce no line.
        JsonElement[] answers = process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement.Clone()).ToArray();
        process.WaitForExit();
        return (answers, error.Result, process.ExitCode);
    }

    /// <summary>
    /// The tools put their JSON result inside the first text content item, so that text is parsed a
    /// second time.
    /// </summary>
    private static JsonElement Text(JsonElement answer) => JsonDocument.Parse(answer.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;

    [Fact]
    public void EveryToolAnswersThroughTheProgram()
    {
        (JsonElement[] answers, _, int exit) = Serve(home,
            """{"jsonrpc":"2.0","id":1,"method":"initialize","params":{}}""",
            """{"jsonrpc":"2.0","method":"notifications/initialized"}""",
            """{"jsonrpc":"2.0","id":2,"method":"tools/list"}""",
            Call("list_threads", new { }, 3), Call("read_thread", new { threadId = $"codex://threads/{Active}" }, 4),
            Call("read_thread_page", new { threadId = Active }, 5), Call("read_thread_summaries", new { threadId = Active }, 6),
            Call("search_thread", new { threadId = Active, query = "PARSER" }, 7), Call("inspect_thread", new { threadId = Active }, 8));
        Assert.Equal(0, exit);
        // Nine lines are sent, but the initialized notification gets no answer, so ids 1 to 8 come
        // back in order.
        Assert.Equal(Enumerable.Range(1, 8), answers.Select(a => a.GetProperty("id").GetInt32()));
        Assert.Equal("rentevik-local-threads", answers[0].GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        Assert.Equal(["list_threads", "read_thread", "read_thread_page", "read_thread_summaries", "search_thread", "inspect_thread"],
            answers[1].GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
        // list_threads returns the active thread first, and the archived one is not included.
        Assert.Equal(Active, Text(answers[2])[0].GetProperty("threadId").GetString());
        // read_thread also accepts the thread id in URI form.
        JsonElement preview = Text(answers[3]);
        Assert.Equal("再检查一次 parser", preview.GetProperty("messages").EnumerateArray().Last().GetProperty("text").GetString());
        // The compaction's encrypted replacement history is reported as opaque instead of being
        // shown.
        Assert.True(preview.GetProperty("hasOpaqueCompaction").GetBoolean());
        JsonElement page = Text(answers[4]);
        // With no section given, the page holds the three messages; reasoning and tool output are
        // left out.
        Assert.Equal(["user", "assistant", "user"], page.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("role").GetString()));
        Assert.True(page.GetProperty("complete").GetBoolean());
        Assert.Equal("摘要：修复了 parser 缓冲区", Assert.Single(Text(answers[5]).GetProperty("entries").EnumerateArray()).GetProperty("text").GetString());
        // Matching ignores case ("PARSER"). Long gives two hits and the compaction message gives a
        // summary hit.
        Assert.Equal(["user", "assistant", "assistant", "summary", "user"], Text(answers[6]).GetProperty("hits").EnumerateArray().Select(h => h.GetProperty("role").GetString()));
        JsonElement inspection = Text(answers[7]);
        Assert.Equal("gpt-5-codex", inspection.GetProperty("lastModel").GetString());
        Assert.True(inspection.GetProperty("complete").GetBoolean());
        // snapshotBytes equals the file's length at the time it was read.
        Assert.Equal(new FileInfo(ActiveFile).Length, inspection.GetProperty("snapshotBytes").GetInt64());
    }

    [Fact]
    public void PagingFollowsTheCursorToTheSnapshotEndAndRefusesItOnceTheFileChanged()
    {
        ThreadStore store = new(home);
        // kept holds the cursor after the first page, for the reuse checks further on.
        List<ThreadStore.Fragment> fragments = []; string? cursor = null, kept = null; int pages = 0;
        do
        {
            // A page holds at most 1,000 characters of text from the "visible" section.
            ThreadStore.Page page = store.ReadPage(Active, cursor, 1_000, "visible");
            fragments.AddRange(page.Entries); cursor = page.NextCursor; kept ??= cursor;
            // A page is complete exactly when it returns no next cursor.
            Assert.Equal(cursor is null, page.Complete);
            // The append after the second page must not show up: paging continues only to the end
            // of the snapshot taken when paging started.
            if (++pages == 2) File.AppendAllLines(ActiveFile, [Message("user", "appended after the snapshot")]);
        } while (cursor is not null);
        // The first page stops before the emoji's low surrogate would be cut off.
        Assert.Equal(982, fragments[2].TextOffset);
        // Fragments of one record share a RecordOffset; joined back together, they give four whole
        // texts with nothing lost or repeated.
        Assert.Equal(["请修复 parser 的缓冲区问题", Long, "摘要：修复了 parser 缓冲区", "再检查一次 parser"],
            fragments.GroupBy(f => f.RecordOffset).Select(g => string.Concat(g.Select(f => f.Text))));
        // A cursor is tied to its section; the one from "visible" is refused for "messages".
        Assert.Equal("INVALID_HISTORY_CURSOR", Assert.Throws<InvalidDataException>(() => store.ReadPage(Active, kept, 1_000, "messages")).Message);
        // "reasoning" is not a readable section.
        Assert.Equal("INVALID_HISTORY_SECTION", Assert.Throws<InvalidDataException>(() => store.ReadPage(Active, null, 1_000, "reasoning")).Message);
        string[] lines = File.ReadAllLines(ActiveFile);
        // Rewritten in place with the same length, then truncated.
        foreach (string[] changed in new[] { [lines[1], lines[0], .. lines[2..]], lines[..4] })
        {
            File.WriteAllLines(ActiveFile, changed);
            Assert.Equal("HISTORY_SNAPSHOT_CHANGED", Assert.Throws<InvalidDataException>(() => store.ReadPage(Active, kept, 1_000, "visible")).Message);
        }
    }

    [Fact]
    public void SearchResumesWithoutLosingOrRepeatingHitsAndItsReadCursorOpensTheRecord()
    {
        ThreadStore store = new(home);
        List<ThreadStore.SearchHit> hits = []; string? cursor = null;
        // Reads one hit per call, resuming from each cursor until none is returned.
        do { ThreadStore.SearchResult result = store.Search(Active, "parser", cursor, 1); hits.AddRange(result.Hits); cursor = result.NextCursor; } while (cursor is not null);
        // The resumed hits must equal, in order, the hits of a single search with room for 20.
        Assert.Equal(store.Search(Active, "parser", null, 20).Hits.Select(h => (h.RecordOffset, h.MatchOffset)), hits.Select(h => (h.RecordOffset, h.MatchOffset)));
        ThreadStore.SearchHit summary = hits.Single(h => h.Role == "summary");
        // A hit's ReadCursor, read in the hit's own section, opens exactly the record that
        // matched.
        Assert.Equal("摘要：修复了 parser 缓冲区", Assert.Single(store.ReadPage(Active, summary.ReadCursor, 1_000, summary.Section).Entries).Text);
        string next = store.Search(Active, "parser", null, 1).NextCursor!;
        // A search cursor is tied to its query; it is refused for another query and for another
        // thread.
        Assert.Equal("INVALID_HISTORY_CURSOR", Assert.Throws<InvalidDataException>(() => store.Search(Active, "buffer", next, 1)).Message);
        Assert.Equal("INVALID_HISTORY_CURSOR", Assert.Throws<InvalidDataException>(() => store.Search(Archived, "parser", next, 1)).Message);
    }

    [Fact]
    public void ArchivedThreadsAreListedOnlyOnRequest()
    {
        ThreadStore store = new(home);
        // Archived threads are left out by default.
        Assert.Equal([(Active, false)], store.List().Select(e => (e.ThreadId, e.Archived)));
        // The archived thread's title skips the environment-context message. The ordering puts the
        // active thread first.
        Assert.Equal([(Active, "请修复 parser 的缓冲区问题", false), (Archived, "旧任务", true)],
            store.List(archived: true).Select(e => (e.ThreadId, e.Title, e.Archived)).OrderBy(e => e.Archived));
    }

    [Fact]
    public void ToolOutputsAreReadOnlyInTheirSectionWithSecretsRedacted()
    {
        ThreadStore store = new(home);
        foreach (string section in new[] { "messages", "visible", "summaries" })
            Assert.DoesNotContain(store.ReadPage(Active, null, 60_000, section).Entries, e => e.Role == "tool");
        // A default search does not look in tool outputs.
        Assert.Empty(store.Search(Active, "parser ok").Hits);
        ThreadStore.Fragment output = Assert.Single(store.ReadPage(Active, null, 1_000, "tool_outputs").Entries);
        // The credential after the variable name's prefix and the bearer value are replaced with a
        // marker, and the rest of the output is kept.
        Assert.Equal("OPENAI_[已隐藏]\nAuthorization: [已隐藏]\nparser ok", output.Text);
        // The redaction pattern itself must find nothing left in the output.
        Assert.DoesNotMatch(ThreadToolProtocolRedaction.Secrets(), output.Text);
        // Naming the tool_outputs section explicitly makes that output searchable.
        Assert.Equal("tool_outputs", Assert.Single(store.Search(Active, "parser ok", null, 10, "tool_outputs").Hits).Section);
    }

    [Fact]
    public void AnUnreadableRecordIsReportedAsAGap()
    {
        // A record cut off in the middle, with no payload value and no closing brace.
        File.AppendAllText(ActiveFile, "{\"type\":\"response_item\",\"payload\":\n");
        ThreadStore.Inspection inspection = new ThreadStore(home).Inspect(Active);
        Assert.False(inspection.Complete);
        // The broken line is reported as a gap code instead of an exception, and the thread counts
        // as incomplete.
        Assert.Equal(["UNREADABLE_HISTORY_RECORD"], inspection.Gaps);
        Assert.Equal(["UNREADABLE_HISTORY_RECORD"], new ThreadStore(home).ReadPage(Active).Gaps);
    }

    [Fact]
    public void RefusalsAnswerWithTheirCodes()
    {
        (JsonElement[] none, string error, int exit) = Serve("relative/home", """{"jsonrpc":"2.0","id":1,"method":"ping"}""");
        // A relative home is refused with exit code 2 and the code on stderr, before any request
        // is answered.
        Assert.Equal((2, "TOOLS_HOME_INVALID"), (exit, error.Trim()));
        Assert.Empty(none);
        (JsonElement[] answers, _, _) = Serve(home,
            Call("read_thread", new { threadId = "not-a-guid" }, 1),
            Call("inspect_thread", new { threadId = Guid.NewGuid().ToString() }, 2),
            """{"jsonrpc":"2.0","id":3,"method":"resources/list"}""",
            Call("list_threads", new { pad = new string('x', 131_072) }, 4),
            Call("delete_thread", new { }, 5),
            """{"jsonrpc":"2.0","id":6,"method":"ping"}""");
        // The oversized line gets its error answer, and the server keeps serving.
        Assert.Equal([1, 2, 3, 4, 5, 6], answers.Select(a => a.GetProperty("id").GetInt32()));
        // Keeps the code before the full-width colon; the ping's success answer is skipped.
        string[] messages = answers.SkipLast(1).Select(a => a.GetProperty("error").GetProperty("message").GetString()!.Split('：')[0]).ToArray();
        Assert.Equal(["INVALID_THREAD_ARGUMENT", "THREAD_NOT_ON_THIS_COMPUTER", "HISTORY_READ_FAILED", "HISTORY_READ_FAILED", "UNKNOWN_TOOL"], messages);
    }
}
