using System.Runtime.InteropServices;
using System.Text.Json;
using RenteVik.Next.Domain;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Describes this application's own install: manager version, build and the system it runs on.
/// </summary>
public static class AppDiagnosticCollector
{
    public static IEnumerable<DiagnosticEvent> Collect(string? appDirectory = null)
    {
        string buildId;
        // A bundle manifest that cannot be read does not block the export.
        try { buildId = new RuntimeLayout(appDirectory ?? AppContext.BaseDirectory).BuildId; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { buildId = "unavailable"; }
        return [new(DateTimeOffset.UtcNow, "App", "APP_ENVIRONMENT", ManagerVersion: RuntimeLayout.Version, BuildId: buildId,
            WindowsVersion: Environment.OSVersion.Version.ToString(), Architecture: RuntimeInformation.OSArchitecture.ToString())];
    }
}

/// <summary>
/// Reads the events the model adapters write, one JSON object a line, to
/// &lt;generation&gt;.jsonl in the adapters folder.
/// </summary>
public static class AdapterDiagnosticCollector
{
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static IReadOnlyList<DiagnosticEvent> Collect(string directory)
    {
        ManagedPaths.RejectLinks(directory);
        if (!Directory.Exists(directory)) return [];
        var values = new List<DiagnosticEvent>();
        // The newest 20 logs by write time, each up to 8 MiB, bound the work; larger or unreadable
        // logs and lines that are not an event with stage and code are skipped.
        foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.jsonl").OrderByDescending(f => f.LastWriteTimeUtc).Take(20))
        {
            try
            {
                ManagedPaths.RejectLinks(file.FullName);
                if (file.Length > 8 * 1024 * 1024) continue;
                foreach (var line in File.ReadLines(file.FullName))
                {
                    try
                    {
                        if (JsonSerializer.Deserialize<DiagnosticEvent>(line, Options) is { Stage: not null, Code: not null } parsed) values.Add(DiagnosticArchive.Sanitize(parsed));
                    }
                    catch (JsonException) { }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return values;
    }
}

public sealed record ActiveDeployment(string? Generation, DeploymentPlan? Plan);

/// <summary>
/// Reads the plan of the generation that active.json names under the client home; a home with no
/// activated generation, or a plan that does not parse, gives a null Plan.
/// </summary>
public static class ActiveDeploymentReader
{
    public static ActiveDeployment Read(string home)
    {
        var state = Path.Combine(ManagedPaths.Home(home), ".rentevik-next");
        var marker = Path.Combine(state, "active.json");
        ManagedPaths.RejectLinks(marker);
        if (!File.Exists(marker) || new FileInfo(marker).Length > 65_536) return new(null, null);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(marker));
            if (!document.RootElement.TryGetProperty("generation", out var value) || value.GetString() is not { } generation) return new(null, null);
            var plan = Path.Combine(ManagedPaths.Generation(home, generation), "plan.json");
            ManagedPaths.RejectLinks(plan);
            if (!File.Exists(plan) || new FileInfo(plan).Length > 4 * 1024 * 1024) return new(generation, null);
            // Only a plan that names this generation is the active one.
            var saved = JsonSerializer.Deserialize<DeploymentPlan>(File.ReadAllBytes(plan));
            return new(generation, saved?.GenerationId == generation ? saved : null);
        }
        catch (JsonException) { return new(null, null); }
    }
}
