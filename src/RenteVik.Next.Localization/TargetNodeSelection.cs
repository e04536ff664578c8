/*
 * Points a local proxy controller's selector group at a working node. Connect first checks whether
 * the proxy port already answers before the deadline. If not, it reads the group's members over
 * the controller's HTTP API and rotates them to start at a cursor saved per source. It then passes
 * that order to TryCandidates, where each attempt PUTs a node name and probes again.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenteVik.Next.Adapters.Windows;

namespace RenteVik.Next.Localization;

internal static class TargetNodeSelection
{
    public static async Task<bool> Connect(int controllerPort, string secret, int proxyPort, DateTime deadline, Action<string> stage, string sourceId, string stateRoot)
    {
        // Proxy use and redirects are disabled so requests go straight to the loopback controller.
        using var handler = new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false
        };
        using var http = new HttpClient(handler)
        {
            BaseAddress = new Uri("http://127.0.0.1:" + controllerPort + "/"),
            Timeout = TimeSpan.FromSeconds(4),
            MaxResponseContentBufferSize = 2 * 1024 * 1024
        };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        try
        {
            stage("AUTO");
            if (await Probe(proxyPort, deadline)) return true;
            string currentText = await http.GetStringAsync("proxies/RenteVikCodex");
            using var snapshot = JsonDocument.Parse(currentText);
            JsonElement all = snapshot.RootElement.GetProperty("all");
            string[] nodes = all.EnumerateArray()
                .Select(value => value.GetString())
                .Where(value => !string.IsNullOrEmpty(value) && value != "RenteVikAuto")
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // A group that is empty, or holds only the auto entry, leaves nothing to select.
            if (nodes.Length == 0) return false;
            string cursorPath = Path.Combine(stateRoot, "node-cursor-" + sourceId + ".txt");
            ManagedPaths.RejectLinks(cursorPath);
            int cursor = 0;
            // Files of 32 bytes or more are ignored, and unparseable text leaves the cursor at 0.
            if (File.Exists(cursorPath) && new FileInfo(cursorPath).Length < 32)
                int.TryParse(File.ReadAllText(cursorPath), out cursor);
            // Out-of-range cursors wrap: cursor 7 with 5 nodes gives 2, so the order is 2,3,4,0,1.
            cursor = Math.Max(0, cursor) % nodes.Length;
            IEnumerable<string> candidates = nodes.Skip(cursor).Concat(nodes.Take(cursor)).ToArray();
            return await TryCandidates(candidates, async node =>
            {
                using var content = new StringContent(JsonSerializer.Serialize(new
                {
                    name = node
                }), Encoding.UTF8, "application/json");
                using var response = await http.PutAsync("proxies/RenteVikCodex", content);
                bool ok = response.IsSuccessStatusCode && await Probe(proxyPort, deadline);
                int nodeIndex = Array.IndexOf(nodes, node);
                // Success keeps this node for the next run, and failure advances past it; with 5
                // nodes, a failure at index 4 stores 0.
                File.WriteAllText(cursorPath, (ok ? nodeIndex : (nodeIndex + 1) % nodes.Length).ToString(CultureInfo.InvariantCulture));
                return ok;
            }, () => DateTime.UtcNow < deadline, stage);
        }
        catch (Exception caught) when (caught is HttpRequestException || caught is OperationCanceledException || caught is JsonException || caught is InvalidOperationException)
        {
            // Controller, parse and timeout errors count as a failed connect instead of
            // propagating.
            return false;
        }
    }

    /// <summary>
    /// Tries up to 12 nodes in order, checking time before each and reporting the 1-based attempt
    /// number, and stops at the first success.
    /// </summary>
    internal static async Task<bool> TryCandidates(IEnumerable<string> nodes, Func<string, Task<bool>> tryNode, Func<bool> hasTime, Action<string> stage)
    {
        int attempted = 0;
        foreach (string node in nodes.Take(12))
        {
            if (!hasTime()) return false;
            stage((++attempted).ToString(CultureInfo.InvariantCulture));
            if (await tryNode(node)) return true;
        }
        return false;
    }

    private static Task<bool> Probe(int port, DateTime deadline)
    {
        TimeSpan remaining = deadline - DateTime.UtcNow;
        // Each probe gets the remaining time capped at 6 seconds, and a passed deadline fails
        // without probing.
        return remaining <= TimeSpan.Zero ? Task.FromResult(false) : HttpsReadiness.Probe(port, remaining < TimeSpan.FromSeconds(6) ? remaining : TimeSpan.FromSeconds(6));
    }
}
