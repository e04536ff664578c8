/*
 * Turns Codex core log rows into classified diagnostic events. Collect opens logs_2.sqlite under
 * the managed home read-only, takes the newest 200 WARN or ERROR rows from response, compaction
 * and patch targets, and passes each body to Parse. Rows that Parse cannot classify are dropped.
 * Collect never returns an empty list: a missing file, a read failure or zero recognised rows each
 * yield a single event with its own code.
 */
using Microsoft.Data.Sqlite;
using System.Text.RegularExpressions;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public static partial class CoreDiagnosticCollector
{
    /// <summary>
    /// Captures the first listed status after "status" or "HTTP", so "HTTP: 503" gives 503.
    /// Unlisted codes such as 418 are not matched.
    /// </summary>
    [GeneratedRegex(@"\b(?:status|HTTP)[ :]+(400|401|403|404|408|413|422|429|500|502|503|504)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Status();
    /// <summary>
    /// Captures a 6 to 100 character token after a request-id style label, so "x-request-id:
    /// abc123def" gives abc123def.
    /// </summary>
    [GeneratedRegex(@"\b(?:cf-ray|x-request-id|request[ -]id|openai-request-id)[:= ]+([A-Za-z0-9_-]{6,100})\b", RegexOptions.IgnoreCase)]
    private static partial Regex RequestId();
    public static DiagnosticEvent? Parse(DateTimeOffset time, string target, string body)
    {
        // Oversized bodies are reported without running the regexes or the text scans.
        if (body.Length > 65_536) return new(time, "Core", "LOG_ENTRY_TOO_LARGE");
        var m = Status().Match(body); var status = m.Success ? int.Parse(m.Groups[1].Value) : (int?)null;
        var request = RequestId().Match(body);
        // The checks run in order and the first hit wins, so a known upstream message outranks a
        // bare status. A body with "status 503" and "auth_unavailable" becomes
        // UPSTREAM_AUTH_UNAVAILABLE, while "status 429" plus "stream disconnected" becomes
        // UPSTREAM_HTTP_ERROR.
        var classification = body.Contains("Billing service temporarily unavailable", StringComparison.OrdinalIgnoreCase)
            ? "UPSTREAM_BILLING_UNAVAILABLE"
            : body.Contains("auth_unavailable", StringComparison.OrdinalIgnoreCase)
                ? "UPSTREAM_AUTH_UNAVAILABLE"
                : body.Contains("response_format type is unavailable", StringComparison.OrdinalIgnoreCase)
                ? "UPSTREAM_STRUCTURED_FORMAT_UNSUPPORTED"
                : body.Contains("upstream_reasoning_only", StringComparison.Ordinal)
                    ? "RESPONSE_REASONING_ONLY"
                    : body.Contains("upstream_empty_output", StringComparison.Ordinal) ? "RESPONSE_EMPTY_OUTPUT"
                    : body.Contains("GENERATION_MODEL_MISMATCH", StringComparison.Ordinal) ? "GENERATION_MODEL_MISMATCH"
                    : body.Contains("OUTPUT_LIMIT_RETRY_BLOCKED", StringComparison.Ordinal) ? "OUTPUT_LIMIT_RETRY_BLOCKED"
                    : body.Contains("Incomplete response returned", StringComparison.OrdinalIgnoreCase)
                      && body.Contains("max_output_tokens", StringComparison.Ordinal) ? "RESPONSE_OUTPUT_LIMIT"
                    : status != null ? "UPSTREAM_HTTP_ERROR"
                    : body.Contains("response.completed", StringComparison.Ordinal)
                      && body.Contains("before", StringComparison.Ordinal) ? "STREAM_MISSING_COMPLETION"
                    : body.Contains("error decoding response body", StringComparison.OrdinalIgnoreCase) ? "STREAM_DECODE_ERROR"
                    : body.Contains("expected exactly one compaction", StringComparison.OrdinalIgnoreCase) ? "REMOTE_COMPACTION_CONTRACT_ERROR"
                    : body.Contains("stream disconnected", StringComparison.OrdinalIgnoreCase) ? "STREAM_DISCONNECTED"
                    : body.Contains("writing outside", StringComparison.OrdinalIgnoreCase) ? "WORKSPACE_WRITE_REJECTED"
                    : null;
        if (classification == null) return null;
        var requestId = request.Success ? request.Groups[1].Value : null;
        // Failure details are attached only for 403 and 503. Any other status, or none, leaves
        // Failure null while still recording the status and request id.
        var isHttpProtocolFailure = status is 403 or 503;
        var failure = isHttpProtocolFailure ? new FailureDetails(classification, "CodexCore", "Response",
            "HttpResponse", "0x00000000", status,
            status == 403 ? "HTTP_FORBIDDEN" : "HTTP_SERVICE_UNAVAILABLE", requestId, "core_observed_http") : null;
        // Targets containing "compact" in any case are labelled CoreCompaction, and all others
        // CoreResponse.
        return new DiagnosticEvent(time, target.Contains("compact", StringComparison.OrdinalIgnoreCase)
            ? "CoreCompaction" : "CoreResponse", classification, status, requestId, Failure: failure);
    }
    public static IReadOnlyList<DiagnosticEvent> Collect(string home)
    {
        try
        {
            var file = Path.Combine(ManagedPaths.Home(home), "logs_2.sqlite");
            ManagedPaths.RejectLinks(file);
            if (!File.Exists(file)) return [new(DateTimeOffset.UtcNow, "CoreDiagnostics", "CORE_LOG_UNAVAILABLE")];
            // Read-only mode and no pooling keep the connection from writing to the log and
            // release the file when it is disposed. The query below times out after 2 seconds.
            var builder = new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Cache = SqliteCacheMode.Private, Pooling = false };
            using var connection = new SqliteConnection(builder.ToString()); connection.Open();
            using var command = connection.CreateCommand(); command.CommandTimeout = 2;
            command.CommandText = "SELECT ts,target,feedback_log_body FROM logs WHERE level IN ('WARN','ERROR') AND (target LIKE 'codex_core::responses%' OR target LIKE '%compact%' OR target LIKE '%apply_patch%') ORDER BY id DESC LIMIT 200";
            using var reader = command.ExecuteReader(); var result = new List<DiagnosticEvent>();
            // ts is read as Unix seconds. Rows with a null body are skipped, and null Parse
            // results are discarded.
            while (reader.Read())
                if (!reader.IsDBNull(2) && Parse(DateTimeOffset.FromUnixTimeSeconds(reader.GetInt64(0)), reader.GetString(1), reader.GetString(2)) is { } parsed) result.Add(parsed);
            return result.Count == 0 ? [new DiagnosticEvent(DateTimeOffset.UtcNow, "CoreDiagnostics", "NO_SUPPORTED_ERROR_METADATA")] : result;
        }
        catch (Exception error) when (error is SqliteException or IOException or UnauthorizedAccessException or ArgumentException) { return [new(DateTimeOffset.UtcNow, "CoreDiagnostics", "CORE_LOG_READ_UNAVAILABLE")]; }
    }
}
