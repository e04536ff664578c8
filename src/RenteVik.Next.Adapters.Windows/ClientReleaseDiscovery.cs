/*
 * Works out the newest client release by querying several metadata sources and logging a
 * diagnostic event for each one that fails. The official store is asked first under the caller's
 * token alone, and a version from it ends the search as confirmed. Otherwise the official package
 * feed, the store through the system proxy and the package mirrors run concurrently, each under
 * its own time budget. The highest version among them is chosen. It counts as confirmed only when
 * a store source reported that same version.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Xml;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

/// <summary>
/// Version is null when no source answered, and LatestConfirmed is false in that case. Package
/// stays null when the first store query succeeds or when the chosen candidate came from a store
/// source.
/// </summary>
public sealed record ClientReleaseResult(
    Version? Version,
    bool LatestConfirmed,
    PackageSource? Package,
    IReadOnlyList<DiagnosticEvent> Events);

/// <summary>Report every metadata attempt independently; pure packages remain last-resort.</summary>
public sealed class ClientReleaseDiscovery(
    HttpClient direct,
    HttpClient systemProxy,
    TimeSpan? fallbackBudget = null)
{
    public async Task<ClientReleaseResult> Read(CancellationToken token)
    {
        // A concurrent queue is used because the parallel fallback attempts and the mirror
        // progress callback all enqueue events at the same time.
        var events = new ConcurrentQueue<DiagnosticEvent>();
        var official = new OfficialAppRelease(direct);
        // This first attempt gets no fallback budget, so it waits as long as the caller's token
        // allows.
        var primary = await AttemptWithin("OfficialStoreDirect",
            async ct => new Candidate(await official.ReadStoreVersion(ct), null, true), token);
        if (primary.Version is not null)
            return new(primary.Version, true, null, events.ToArray());

        // A failed attempt returns an empty candidate instead of faulting, so one broken source
        // does not stop the others from being compared.
        var candidates = await Task.WhenAll(
            Attempt("OfficialPackageDirect",
                async ct => { var package = await official.Read(ct); return new Candidate(package.Version, package, false); }),
            Attempt("OfficialStoreSystemProxy",
                async ct => new Candidate(await new OfficialAppRelease(systemProxy).ReadStoreVersion(ct), null, true)),
            Attempt("PackageMirrors",
                async ct =>
                {
                    var watch = Stopwatch.StartNew();
                    // Each failure that a mirror reports is logged as soon as it happens, stamped
                    // with the time elapsed since the mirror search began.
                    IProgress<OperationProgress> report = new InlineProgress<OperationProgress>(progress =>
                    {
                        if (progress.Failure is { } failure)
                            events.Enqueue(new DiagnosticEvent(DateTimeOffset.UtcNow, "CheckUpdate", "UPDATE_SOURCE_FAILED",
                                null, null, watch.ElapsedMilliseconds, null, null, null, null, failure));
                    });
                    var mirrors = await new PackageSources(direct).Discover(report, ct);
                    return new Candidate(mirrors.Where(p => p.Version is not null)
                                                .OrderByDescending(p => p.Version).FirstOrDefault()?.Version, mirrors.Where(p => p.Version is not null).OrderByDescending(p => p.Version).FirstOrDefault(), false);
                }));
        // Cancellation that arrives after all attempts have finished still aborts the call before
        // a result is chosen.
        token.ThrowIfCancellationRequested();
        // For example, with the candidates store 2.1, package 2.1 and mirror 2.0, both 2.1 entries
        // tie and the one carrying a package is chosen. The store's 2.1 then marks the result as
        // confirmed.
        var selected = candidates.Where(c => c.Version is not null).OrderByDescending(c => c.Version).ThenByDescending(c => c.Package is not null).FirstOrDefault();
        var confirmed = selected is not null && candidates.Any(c => c.Store && c.Version == selected.Version);
        if (selected is null) events.Enqueue(new DiagnosticEvent(DateTimeOffset.UtcNow, "CheckUpdate", "UPDATE_CHECK_UNAVAILABLE", null, null, null, null, null, null, null,
            null));
        else events.Enqueue(new DiagnosticEvent(DateTimeOffset.UtcNow, "CheckUpdate",
            confirmed ? "UPDATE_VERSION_CONFIRMED" : "UPDATE_AVAILABLE_VERSION_FOUND", null, null, null, null, null, null, null, null, null, null, null,
            null, CoreVersion: selected.Version.ToString()));
        return new(selected?.Version, confirmed, selected?.Package, events.ToArray());

        async Task<Candidate> Attempt(string source, Func<CancellationToken, Task<Candidate>> read)
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Each fallback source gets 12 seconds unless a budget was supplied. The linked source
            // still honours cancellation by the caller.
            deadline.CancelAfter(fallbackBudget ?? TimeSpan.FromSeconds(12));
            return await AttemptWithin(source, read, deadline.Token);
        }

        async Task<Candidate> AttemptWithin(string source, Func<CancellationToken, Task<Candidate>> read,
            CancellationToken attempt)
        {
            var watch = Stopwatch.StartNew();
            // If the caller cancels, the exception is rethrown. If only this attempt's deadline
            // expires, it is logged as a failure with the code TIMEOUT. Exception types not listed
            // in IsMetadataFailure propagate out of Read.
            try { return await read(attempt); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception error) when (IsMetadataFailure(error))
            {
                var failure = NetworkFailure.Describe(error, "ClientReleaseDiscovery", "CheckUpdate", source);
                if (error is OperationCanceledException) failure = failure with { NativeCode = "TIMEOUT" };
                events.Enqueue(new DiagnosticEvent(DateTimeOffset.UtcNow, "CheckUpdate", "UPDATE_SOURCE_FAILED",
                    null, null, watch.ElapsedMilliseconds, null, null, null, null, failure));
                return new(null, null, false);
            }
        }
    }

    /// <summary>
    /// These exception types are treated as an unusable source rather than as an error that ends
    /// the check.
    /// </summary>
    public static bool IsMetadataFailure(Exception error) => error is IOException or InvalidDataException or HttpRequestException
        or TaskCanceledException or OperationCanceledException or XmlException
        or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException
        or OverflowException or ArgumentException or FormatException;

    /// <summary>
    /// Store is true only for candidates read from the store listing, and only those can confirm a
    /// version.
    /// </summary>
    private sealed record Candidate(Version? Version, PackageSource? Package, bool Store);
    /// <summary>
    /// Calls the callback directly on whichever thread reports, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context.
    /// </summary>
    private sealed class InlineProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
