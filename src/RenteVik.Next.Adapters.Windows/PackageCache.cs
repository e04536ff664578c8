/*
 * Keeps one verified Codex.msix in a managed directory and obtains a missing or newer one. Obtain
 * holds an exclusive lock file for the whole call and checks the cached package with the verify
 * delegate, returning it when no update check is wanted. Otherwise it may recover leftover
 * downloads, then walks the candidate sources with up to two attempts each. A download lands in a
 * part file, is renamed to a .verifying.msix name, and is checked by digest and signature. It is
 * then promoted over the cache together with a JSON stamp of source, ETag and length, which later
 * allows conditional requests.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed record PackageSource(string Id, Uri Url, Version? Version = null, long? Length = null, string? Sha256 = null)
{
    /// <summary>
    /// Resumable only with a version, a positive length and a 64-character digest, which is the hex
    /// length of a SHA-256 hash; these drive the stable partial file name, the Range resume and the
    /// digest check.
    /// </summary>
    public bool CanResume => Version is not null && Length is > 0 && Sha256 is { Length: 64 };
}

public sealed class PackageCache : IVerifiedPackageCache
{
    private string directory;
    private HttpClient http;
    private IReadOnlyList<Uri> sources;
    private Func<string, CodexPackageIdentity> verify;
    /// <summary>
    /// Size bounds in bytes, applied to recovered leftovers and passed to the transfer.
    /// </summary>
    private long minimumLength;
    private long maximumLength;
    /// <summary>
    /// When set, it replaces the fixed URI list as the source of candidates on each Obtain call.
    /// </summary>
    private Func<IProgress<OperationProgress>?,CancellationToken,Task<IReadOnlyList<PackageSource>>>? loadSources;
    private PackageTransferLimits? limits;

    public PackageCache(string directory, HttpClient http, IReadOnlyList<Uri> sources, Func<string, CodexPackageIdentity> verify, long minimum = CodexMsixVerifier.MinimumPackageBytes, long maximum = CodexMsixVerifier.MaximumPackageBytes, Func<IProgress<OperationProgress>?,CancellationToken,Task<IReadOnlyList<PackageSource>>>? loadSources = null, PackageTransferLimits? limits = null)
    {
        this.directory = directory;
        this.http = http;
        this.sources = sources;
        this.verify = verify;
        this.minimumLength = minimum;
        this.maximumLength = maximum;
        this.loadSources = loadSources;
        this.limits = limits;
    }

    public async Task<VerifiedPackage> Obtain(bool checkUpdates, IProgress<OperationProgress>? progress, CancellationToken cancellation)
    {
        _ = Directory.CreateDirectory(directory);
        ManagedPaths.RejectLinks(directory);
        ManagedPaths.Restrict(directory);
        // Opened with FileShare.None before anything else, so a second concurrent Obtain on the
        // same directory fails to open it instead of racing on the same files; it is released only
        // in the finally block.
        var lease = new FileStream(Path.Combine(directory, "download.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
        var path = Path.Combine(directory, "Codex.msix");
        var stampFile = path + ".json";
        CodexPackageIdentity? cached = null;
        Stamp? stamp = null;
        if (File.Exists(path))
        {
            progress?.Report(new OperationProgress("ValidateCache", null, null));
            // Verification runs on the thread pool; an IOException, InvalidDataException or
            // CryptographicException leaves cached null, so the cache counts as unusable instead
            // of failing the call.
            try { cached = await Task.Run(()=>verify(path), cancellation); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException)
            {
                progress?.Report(new OperationProgress("CacheValidationFailed", null, null, true, NetworkFailure.Describe(ex, "PackageVerifier", "ValidateCache", "local_cache")));
            }
            if (cached is not null && !checkUpdates) return new(path, cached.Version, true);
            if (cached is not null && File.Exists(stampFile))
            {
                try
                {
                    stamp = JsonSerializer.Deserialize<Stamp>(File.ReadAllBytes(stampFile));
                    // A stamp is kept only if its recorded length equals the current package size,
                    // so a stale stamp is never used for If-None-Match.
                    if (stamp?.Length != new FileInfo(path).Length) stamp = null;
                }
                catch (JsonException) { }
            }
        }
        if (cached is null && !checkUpdates)
        {
            // Only names of the form Codex-<32 hex>.part or .verifying.msix match, so resumable
            // .partial files are left to the download loop. At most the 8 newest are tried, and
            // the first one that verifies becomes the cache.
            foreach (var file in Directory.EnumerateFiles(directory, "Codex-*")
                         .Where(file=>Regex.IsMatch(Path.GetFileName(file),@"\ACodex-[0-9a-f]{32}\.(part|verifying\.msix)\z"))
                         .OrderByDescending(File.GetLastWriteTimeUtc).Take(8).ToArray())
            {
                cancellation.ThrowIfCancellationRequested();
                try
                {
                    ManagedPaths.RejectLinks(file);
                    var length=new FileInfo(file).Length;
                    if (length<minimumLength || length>maximumLength) continue;
                    progress?.Report(new OperationProgress("RecoverDownloadedPackage",null,null));
                    var verificationPath=PrepareForVerification(file);
                    var recoveredIdentity=await Task.Run(()=>verify(verificationPath),cancellation);
                    cancellation.ThrowIfCancellationRequested();
                    // Recovered packages get the source "recovered" and no ETag, so no later
                    // request sends If-None-Match for them.
                    Promote(verificationPath,path,stampFile,new("recovered",null,length));
                    return new(path,recoveredIdentity.Version,true);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException)
                {
                    progress?.Report(new OperationProgress("RecoveryValidationFailed",null,null,true,NetworkFailure.Describe(ex,"PackageVerifier","RecoverDownloadedPackage","local_download")));
                }
            }
        }
        FailureDetails? lastFailure = null;
        // Without a loader, each fixed URI becomes a candidate named source_1, source_2 and so on,
        // with no version, so none of them is resumable.
        var candidates = loadSources is null ? sources.Select((uri,index)=>new PackageSource("source_"+(index+1),uri)).ToArray() : await loadSources(progress, cancellation);
        var timeouts = limits ?? PackageTransferLimits.Default;
        // Only the first candidate's version is compared; for example, a cached 2.1 against an
        // advertised 2.0 returns the cache without any request.
        if (cached is not null && candidates.FirstOrDefault()?.Version is { } sourceVersion && cached.Version >= sourceVersion) return new(path,cached.Version,true);
        foreach (var candidate in candidates)
        {
            cancellation.ThrowIfCancellationRequested();
            var source=candidate.Url;
            // This check sits outside the per-attempt try, so a candidate that is neither HTTPS
            // nor loopback ends Obtain with an exception instead of moving on to the next source.
            if (source.Scheme!=Uri.UriSchemeHttps && !source.IsLoopback) throw new InvalidDataException("PACKAGE_HTTPS_REQUIRED");
            // A resumable candidate gets a name built from its version and digest, so a later call
            // continues the same file; other candidates get a fresh random name each time.
            var part = Path.Combine(directory, candidate.CanResume
                ? "Codex-"+candidate.Version+"-"+candidate.Sha256+".partial"
                : "Codex-" + Guid.NewGuid().ToString("N") + ".part");
            ManagedPaths.RejectLinks(part);
            // A handled failure moves on to the next attempt; a failure on the second attempt
            // moves on to the next candidate.
            for (var attempt=0; attempt<2; attempt++)
            try
            {
                progress?.Report(new OperationProgress("ConnectPackageSource",null,null));
                using var whole = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
                whole.CancelAfter(timeouts.Total);
                // For example, a 40,000,000-byte partial file of a 100,000,000-byte package
                // resumes at byte 40,000,000; a file longer than the advertised length restarts
                // from zero.
                var length = candidate.CanResume && File.Exists(part) ? new FileInfo(part).Length : 0;
                if (length > candidate.Length) length=0;
                var verificationPath=Path.ChangeExtension(part,"verifying.msix");
                string? etag=null;
                // An existing verification file, such as one left by an interrupted run, skips the
                // download; a partial file already at full length skips only the request.
                if (!File.Exists(verificationPath))
                {
                    if (length != candidate.Length)
                    {
                        using var request = new HttpRequestMessage(HttpMethod.Get, source);
                        // If-None-Match is sent only when the stamp came from this same URI and
                        // holds a parseable ETag.
                        if (cached is not null && stamp?.Source == source.AbsoluteUri && EntityTagHeaderValue.TryParse(stamp.ETag, out var cachedTag)) request.Headers.IfNoneMatch.Add(cachedTag);
                        if (length > 0) request.Headers.Range = new(length, null);
                        using var headers = CancellationTokenSource.CreateLinkedTokenSource(whole.Token);
                        headers.CancelAfter(timeouts.Headers);
                        HttpResponseMessage response;
                        try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, headers.Token); }
                        catch (OperationCanceledException) when (!whole.IsCancellationRequested) { throw new IOException("PACKAGE_HEADERS_TIMEOUT"); }
                        // Stops the header timer once headers have arrived.
                        headers.CancelAfter(Timeout.InfiniteTimeSpan);
                        using (response)
                        {
                            PackageSources.EnsureSecureResponse(response);
                            // A 304 reuses the cache only when the stamp matches this URI;
                            // otherwise the response goes to the transfer like any other.
                            if (response.StatusCode == HttpStatusCode.NotModified && cached is not null)
                            {
                                if(stamp?.Source==source.AbsoluteUri) return new(path, cached.Version, true);
                            }
                            await PackageTransfer.Transfer(http, candidate, part, response, length,
                                minimumLength, maximumLength, progress, timeouts, whole.Token);
                            // The ETag of the response that completed the file is stored in the
                            // stamp on promotion.
                            etag=response.Headers.ETag?.ToString();
                        }
                    }
                    verificationPath=PrepareForVerification(part);
                }
                ManagedPaths.RejectLinks(verificationPath);
                if (candidate.CanResume)
                {
                    progress?.Report(new OperationProgress("ValidatePackageDigest",null,null));
                    // Convert.ToHexString yields uppercase hex, hence the case-insensitive
                    // comparison with the advertised digest.
                    await using var file=File.OpenRead(verificationPath);
                    if(file.Length!=candidate.Length) throw new InvalidDataException("PACKAGE_SIZE_INVALID");
                    if(!string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(file,cancellation)),candidate.Sha256,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("PACKAGE_DIGEST_MISMATCH");
                }
                progress?.Report(new OperationProgress("ValidateSignature", null, null));
                var identity = await Task.Run(() => verify(verificationPath), cancellation);
                cancellation.ThrowIfCancellationRequested();
                // The signed version must equal the advertised one and may not be lower than the
                // cached one, so an update check never replaces the cache with an older package.
                if (candidate.Version is not null && candidate.Version!=identity.Version) throw new InvalidDataException("PACKAGE_VERSION_MISMATCH");
                if(cached is not null && identity.Version<cached.Version) throw new InvalidDataException("PACKAGE_DOWNGRADE_REJECTED");
                Promote(verificationPath, path, stampFile, new(source.AbsoluteUri, etag, new FileInfo(verificationPath).Length));
                return new(path, identity.Version, false);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or HttpRequestException or CryptographicException or OperationCanceledException)
            {
                // The verification file is always moved aside, so neither the next attempt nor
                // recovery reuses it; the part file is moved only for invalid content, so network
                // or I/O failures keep it for a Range resume.
                var rejected = Path.ChangeExtension(part, "verifying.msix");
                if (File.Exists(rejected)) File.Move(rejected, rejected+".rejected-"+Guid.NewGuid().ToString("N"));
                if (exception is InvalidDataException && File.Exists(part)) File.Move(part, part + ".rejected-" + Guid.NewGuid().ToString("N"));
                lastFailure=NetworkFailure.Describe(exception,"PackageDownload","PackageSourceFailed",candidate.Id);
                // Cancellation that reaches this handler was not the caller's, so it is reported
                // as the total timeout.
                if(exception is OperationCanceledException) lastFailure=lastFailure with { Code="PACKAGE_TOTAL_TIMEOUT" };
                progress?.Report(new OperationProgress("PackageSourceFailed",null,null,true,lastFailure));
            }
        }
        // The cached package stays in place when every source fails, but Obtain still throws
        // instead of returning it.
        if(lastFailure is not null) throw new OperationFailure(lastFailure);
        throw new IOException("NO_VERIFIED_PACKAGE_AVAILABLE_PREVIOUS_CACHE_RETAINED");
        }
        finally
        {
            lease.Dispose();
        }
    }

    private static string PrepareForVerification(string candidate)
    {
        // A name already ending in .msix is the verification file itself; other files are renamed
        // so the verifier sees an .msix name, e.g. Codex-abc.part becomes
        // Codex-abc.verifying.msix.
        if (candidate.EndsWith(".msix", StringComparison.OrdinalIgnoreCase)) return candidate;
        var verification = Path.ChangeExtension(candidate, "verifying.msix");
        File.Move(candidate,verification);
        return verification;
    }

    private void Promote(string candidate,string path,string stampFile,Stamp stamp)
    {
        // The package is swapped in first, and the old one is kept as previous-<guid>.msix. The
        // stamp follows through a temporary file, so it is never half written. A crash between the
        // two steps leaves the old stamp, which is dropped on read when its length differs from
        // the new package.
        if (File.Exists(path)) File.Replace(candidate,path,Path.Combine(directory,"previous-"+Guid.NewGuid().ToString("N")+".msix"));
        else File.Move(candidate,path);
        var next=stampFile+".next-"+Guid.NewGuid().ToString("N");
        File.WriteAllBytes(next,JsonSerializer.SerializeToUtf8Bytes(stamp));
        if(File.Exists(stampFile)) File.Replace(next,stampFile,null);
        else File.Move(next,stampFile);
    }

    /// <summary>
    /// Source is the download URI or "recovered"; Length ties the stamp to the package file it
    /// describes.
    /// </summary>
    private sealed record Stamp(string Source,string? ETag,long Length);
}
