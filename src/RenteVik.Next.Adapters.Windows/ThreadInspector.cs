/*
 * Asks an external history tool, run as a hidden child process, whether one thread has a workspace
 * root hint. The tool's JSON on standard output is read with a 32768-character cap while standard
 * error is drained alongside. A 15-second limit linked to the caller's token kills the whole
 * process tree when it expires. The outcome is either not inspected with a failure code, or
 * inspected with or without a hint. Cancellation by the caller itself is not caught and
 * propagates.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed class ThreadInspector
{
    private readonly string executable;
    public ThreadInspector(string executable) { this.executable = executable; }
    public async Task<ThreadInspection> Inspect(string home, string threadId, CancellationToken token)
    {
        // A missing tool gives a failure code without starting any process.
        if (!File.Exists(executable)) return new ThreadInspection(false, false, "HISTORY_TOOL_UNAVAILABLE");
        ManagedPaths.RejectLinks(executable);
        using var process = new Process { StartInfo = new ProcessStartInfo { FileName = executable, ArgumentList = { "--codex-home", home, "inspect", "vscode-globalState", "--json" }, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = new UTF8Encoding(false), StandardErrorEncoding = new UTF8Encoding(false), CreateNoWindow = true } };
        using var limited = CancellationTokenSource.CreateLinkedTokenSource(token);
        limited.CancelAfter(TimeSpan.FromSeconds(15));
        process.Start();
        Task error;
        try
        {
            // Standard error is read and discarded in parallel so the tool cannot stall on a full
            // error pipe while output is read.
            error = Drain(process.StandardError, limited.Token);
            // Cancellation, by timeout or by the caller, kills the tool and its children so the
            // pending reads and the exit wait end.
            await using var registration = limited.Token.Register(() => process.Kill(entireProcessTree: true));
        var output = BoundedRead(process.StandardOutput, limited.Token);
        await Task.WhenAll(process.WaitForExitAsync(limited.Token), output, error);
        // A nonzero exit counts as an invalid response even if output was produced.
        if (process.ExitCode != 0) return new ThreadInspection(false, false, "HISTORY_TOOL_RESPONSE_INVALID");
        using var document = JsonDocument.Parse(await output);
        var results = document.RootElement.GetProperty("results").EnumerateArray();
        JsonElement? found = null;
        try
        {
            // A match needs the thread-workspace-root-hints member, the jsonPath for this thread
            // id, status present and a string preview. SingleOrDefault throws when two entries
            // match and GetString throws on non-string values, and both cases land in the
            // InvalidOperationException handler.
            found = results.Where(r => r.GetProperty("memberKey").GetString() == "thread-workspace-root-hints" && r.GetProperty("jsonPath").GetString() == "thread-workspace-root-hints." + threadId && r.GetProperty("status").GetString() == "present" && r.GetProperty("valuePreview").ValueKind == JsonValueKind.String).Select(r => (JsonElement?)r).SingleOrDefault();
        }
        catch (InvalidOperationException) { return new ThreadInspection(false, false, "HISTORY_TOOL_RESPONSE_INVALID"); }
        catch (KeyNotFoundException exception) when (exception.Message.StartsWith("The required property", StringComparison.Ordinal)) { return new ThreadInspection(false, false, "HISTORY_TOOL_RESPONSE_INVALID"); }
        // HasWorkspaceHint is true only when exactly one entry matched.
        return new ThreadInspection(true, found is not null, null);
        }
        catch (OperationCanceledException exception) when (limited.IsCancellationRequested && !token.IsCancellationRequested) { return new ThreadInspection(false, false, "HISTORY_TOOL_TIMEOUT"); }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or IOException) { return new ThreadInspection(false, false, "HISTORY_TOOL_RESPONSE_INVALID"); }
    }

    private static async Task Drain(StreamReader reader, CancellationToken token) { var buffer = new char[1024]; while (await reader.ReadAsync(buffer, token) > 0) { } }
    private static async Task<string> BoundedRead(StreamReader reader, CancellationToken token)
    {
        var text = new StringBuilder();
        var buffer = new char[2048];
        int count;
        while ((count = await reader.ReadAsync(buffer, token)) > 0)
        {
            text.Append(buffer, 0, count);
            // Passing 32768 characters throws, and the caller reports that as an invalid response.
            if (text.Length > 32768) throw new IOException("HISTORY_TOOL_RESPONSE_INVALID");
        }
        return text.ToString();
    }
}

/// <summary>
/// The history tool's answer on one thread's workspace root hints; not the thread-history
/// ThreadInspection of the Application layer. Failure holds the code when the tool gave no usable
/// answer.
/// </summary>
public sealed record ThreadInspection(bool Inspected, bool HasWorkspaceHint, string? Failure);
