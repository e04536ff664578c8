/*
 * Resolves where the x64 MSIX package can be downloaded from, and with what expected version, size
 * and SHA-256 digest. Two mirror manifests are fetched concurrently through Metadata, checked by
 * ParseAgents or ParseRoiBest, and sorted newest first. The fixed Official address is always
 * appended last, with no version, size or digest. A mirror that fails is reported through progress
 * and dropped, so the list can hold only Official. EnsureSecureResponse is shared with
 * PackageTransfer to reject a response whose final address left HTTPS.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed class PackageSources(HttpClient http)
{
    private readonly HttpClient http = http;
    public const string Official = "https://persistent.oaistatic.com/codex-app-prod/ChatGPT-x64.msix";

    /// <summary>
    /// The client has no overall timeout, so each caller must bound its own requests with tokens,
    /// as Read and PackageTransfer do. The system proxy is off unless requested.
    /// </summary>
    public static HttpClient CreateHttpClient(bool useSystemProxy = false)
    {
        HttpClient client = new(new SocketsHttpHandler { UseProxy = useSystemProxy, AllowAutoRedirect = true, ConnectTimeout = TimeSpan.FromSeconds(12) });
        client.Timeout = Timeout.InfiniteTimeSpan;
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RenteVik-Installer", "0.4"));
        return client;
    }

    // Conditional mirrors are useful, but neither metadata endpoint nor the
    // mirror package host is the source of update truth. OpenAI remains.
    public Task<IReadOnlyList<PackageSource>> Load(IProgress<OperationProgress>? progress, CancellationToken token) => Load(progress, token, 2, TimeSpan.FromSeconds(20));

    /// <summary>
    /// Discover makes one 10-second attempt per mirror, while the public Load makes two 20-second
    /// attempts.
    /// </summary>
    public Task<IReadOnlyList<PackageSource>> Discover(IProgress<OperationProgress>? progress, CancellationToken token) => Load(progress, token, 1, TimeSpan.FromSeconds(10));

    private async Task<IReadOnlyList<PackageSource>> Load(IProgress<OperationProgress>? progress, CancellationToken token, int attempts, TimeSpan budget)
    {
        progress?.Report(new OperationProgress("LoadPackageSources", null, null, true));
        PackageSource?[] sources = await Task.WhenAll(
            Read("AgentsMirror", async ct => ParseAgents(
                await Metadata("https://codexapp.agentsmirror.com/latest/manifest", ct),
                await Metadata("https://codexapp.agentsmirror.com/latest/checksums", ct))),
            Read("RoiBest", async ct => ParseRoiBest(await Metadata("https://downloads.roibest.com/latest.json", ct))));
        return [.. sources.OfType<PackageSource>().OrderByDescending(s => s.Version), new PackageSource("Official", new Uri(Official), null, null, null)];

        async Task<PackageSource?> Read(string id, Func<CancellationToken, Task<PackageSource>> reader)
        {
            // Each attempt gets a fresh timer linked to the caller's token, so only the current
            // attempt is bounded by the budget.
            for (int attempt = 0; attempt < attempts; attempt++)
            {
                using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                timeout.CancelAfter(budget);
                // Cancellation by the caller is rethrown. A budget timeout or a metadata failure
                // is reported, and the next attempt starts.
                try { return await reader(timeout.Token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch (Exception error) when (ClientReleaseDiscovery.IsMetadataFailure(error))
                {
                    FailureDetails details = NetworkFailure.Describe(error, nameof(PackageSources), "LoadPackageSources", id);
                    // A cancellation at this point can only come from the budget timer, because
                    // the caller's cancellation was rethrown above.
                    if (error is OperationCanceledException) { details = details with { NativeCode = "TIMEOUT" }; }
                    progress?.Report(new OperationProgress("PackageMetadataFailed", null, null, true, details));
                }
            }
            // Null means every attempt failed, and Load then drops the mirror.
            return null;
        }
    }

    private async Task<string> Metadata(string url, CancellationToken token)
    {
        using HttpRequestMessage request = new(HttpMethod.Get, url);
        // no-cache asks caches to revalidate, so a stale manifest is less likely to be served.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        // The address is checked before the status, so a redirect away from HTTPS is rejected even
        // if it ends in success.
        EnsureSecureResponse(response);
        response.EnsureSuccessStatusCode();
        using MemoryStream output = new();
        await using Stream input = await response.Content.ReadAsStreamAsync(token);
        byte[] buffer = new byte[8192];
        int count;
        while ((count = await input.ReadAsync(buffer, token)) > 0)
        {
            // A stream without a declared length must not grow until the client
            // exhausts memory before the manifest can even be parsed.
            if (output.Length + count > 1_048_576) { throw new InvalidDataException("PACKAGE_METADATA_TOO_LARGE"); }
            output.Write(buffer, 0, count);
        }
        // A leading UTF-8 byte order mark is stripped because JsonDocument.Parse would otherwise
        // reject the text.
        return System.Text.Encoding.UTF8.GetString(output.ToArray()).TrimStart('\uFEFF');
    }

    public static PackageSource ParseAgents(string manifest, string checksums)
    {
        using JsonDocument document = JsonDocument.Parse(manifest);
        JsonElement value = document.RootElement.GetProperty("sources").GetProperty("windows").GetProperty("architectures").GetProperty("x64");
        Version version = ParseVersion(value.GetProperty("version").GetString());
        long size = value.GetProperty("contentLength").GetInt64();
        ValidateLength(size);
        // The expected moniker embeds the four-part version that was just parsed. The manifest's
        // own moniker and the catalog's full name must both equal it exactly.
        string moniker = $"OpenAI.Codex_{version}_x64__2p2nqsd0c76g0";
        JsonElement catalog = value.GetProperty("catalog");
        if (value.GetProperty("architecture").GetString() != "x64"
            || value.GetProperty("status").GetString() != "downloadable"
            || !value.GetProperty("downloadable").GetBoolean()
            || value.GetProperty("packageMoniker").GetString() != moniker
            || catalog.GetProperty("packageFullName").GetString() != moniker
            || catalog.GetProperty("hashAlgorithm").GetString() != "SHA256"
            || catalog.GetProperty("contentLength").GetInt64() != size)
        { throw new InvalidDataException("PACKAGE_METADATA_MISMATCH"); }
        // The catalog hash is Base64. Converting it to hex yields uppercase, which is the form
        // ValidateDigest requires and the form that is returned.
        string expected = Convert.ToHexString(Convert.FromBase64String(catalog.GetProperty("hash").GetString() ?? ""));
        ValidateDigest(expected);
        // Only checksum lines whose file name is the moniker plus ".Msix" count. Exactly one such
        // line must exist, and its digest must match regardless of case.
        var matches = checksums.Split('\n').Select(line => Regex.Match(line.Trim(), @"^([0-9a-fA-F]{64})\s+(.+)$"))
            .Where(m => m.Success && m.Groups[2].Value == moniker + ".Msix").ToArray();
        if (matches.Length != 1 || !matches[0].Groups[1].Value.Equals(expected, StringComparison.OrdinalIgnoreCase))
        { throw new InvalidDataException("PACKAGE_METADATA_DIGEST_MISMATCH"); }
        return new PackageSource("AgentsMirror", new Uri("https://codexapp.agentsmirror.com/latest/win-x64"), version, size, expected);
    }

    public static PackageSource ParseRoiBest(string manifest)
    {
        using JsonDocument document = JsonDocument.Parse(manifest);
        // Single throws if the product or the win32-x64 artifact is missing or appears more than
        // once.
        JsonElement artifact = document.RootElement.GetProperty("products").EnumerateArray()
            .Single(p => p.GetProperty("id").GetString() == "chatgpt").GetProperty("artifacts").EnumerateArray().Single(a => a.GetProperty("platform").GetString() == "win32-x64");
        Version version = ParseVersion(artifact.GetProperty("version").GetString());
        long size = artifact.GetProperty("size").GetInt64();
        ValidateLength(size);
        // The digest is uppercased first, so a lowercase sha256 value is still accepted.
        string hash = (artifact.GetProperty("sha256").GetString() ?? "").ToUpperInvariant();
        ValidateDigest(hash);
        // The download address must be plain HTTPS on the mirror's host, with a path tied to the
        // parsed version and ending in the same file name as Official. Its sourceUrl must equal
        // Official.
        if (!Uri.TryCreate(artifact.GetProperty("url").GetString(), UriKind.Absolute, out Uri? uri) || uri.Scheme != "https"
            || uri.Host != "downloads.roibest.com" || !uri.IsDefaultPort || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            || !uri.AbsolutePath.StartsWith($"/chatgpt/{version}/", StringComparison.Ordinal)
            || !uri.AbsolutePath.EndsWith("/ChatGPT-x64.msix", StringComparison.Ordinal)
            || artifact.GetProperty("sourceUrl").GetString() != Official)
        { throw new InvalidDataException("PACKAGE_METADATA_SOURCE_MISMATCH"); }
        return new PackageSource("RoiBest", uri, version, size, hash);
    }

    private static Version ParseVersion(string? text)
    {
        if (!Version.TryParse(text, out Version? version) || version.Revision < 0) { throw new InvalidDataException("PACKAGE_METADATA_VERSION_INVALID"); }
        return version;
    }

    private static void ValidateLength(long value)
    {
        if (value is < CodexMsixVerifier.MinimumPackageBytes or > CodexMsixVerifier.MaximumPackageBytes) { throw new InvalidDataException("PACKAGE_METADATA_SIZE_INVALID"); }
    }

    private static void ValidateDigest(string value)
    {
        if (!Regex.IsMatch(value,"\\A[0-9A-F]{64}\\z")) { throw new InvalidDataException("PACKAGE_METADATA_DIGEST_INVALID"); }
    }

    public static void EnsureSecureResponse(HttpResponseMessage response)
    {
        // With automatic redirects, RequestUri is the final address. Plain http is allowed only
        // for loopback.
        Uri? uri = response.RequestMessage?.RequestUri;
        if (uri is not null && uri.Scheme != "https" && !uri.IsLoopback) { throw new InvalidDataException("PACKAGE_REDIRECT_NOT_SECURE"); }
    }
}
