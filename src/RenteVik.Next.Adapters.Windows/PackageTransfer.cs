/*
 * Streams one package response into a partial file, either from the start or appended after bytes
 * already on disk. The response status and headers are checked first against the expected length
 * and, for a 206 response, against the resume position. Each read has its own idle timeout, and
 * the running byte count is bounded by both the caller's maximum and the known total. Progress is
 * reported at most every 200 ms, and again at the end.
 */
using System.Net;
using System.Net.Http.Headers;
using RenteVik.Next.Application;

namespace RenteVik.Next.Adapters.Windows;

public sealed record PackageTransferLimits(TimeSpan Headers, TimeSpan Idle, TimeSpan Total)
{
    /// <summary>
    /// Only Idle is read in Transfer; the header and total limits are carried for callers.
    /// </summary>
    public static PackageTransferLimits Default => new(TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(45));
}

public static class PackageTransfer
{
    public static async Task Transfer(
        HttpClient http,
        PackageSource source,
        string part,
        HttpResponseMessage response,
        long existing,
        long minimum,
        long maximum,
        IProgress<OperationProgress>? progress,
        PackageTransferLimits limits,
        CancellationToken token)
    {
        PackageSources.EnsureSecureResponse(response);
        response.EnsureSuccessStatusCode();
        // A full 200 response replaces any resume, so the file is recreated instead of appended
        // to.
        if (response.StatusCode == HttpStatusCode.OK) { existing = 0; }
        // A metadata mirror may not know the update size. For direct OpenAI
        // downloads, the response header must still satisfy hard safety bounds.
        long? total = source.Length ?? response.Content.Headers.ContentLength;
        // With an unknown total, both comparisons against null are false and the check passes.
        if (total < minimum || total > maximum) { throw new InvalidDataException("PACKAGE_SIZE_INVALID"); }
        ContentRangeHeaderValue? range = response.Content.Headers.ContentRange;
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // For example, with existing 1000 and total 5000, the only accepted range is bytes
            // 1000-4999/5000, with a body length of 4000 if one is given.
            if (!source.CanResume || range?.Unit != "bytes" || range.From != existing || range.Length != total || range.To != total - 1
                || response.Content.Headers.ContentLength is long body && body != total - existing)
            { throw new InvalidDataException("PACKAGE_RANGE_INVALID"); }
        }
        else if (response.StatusCode != HttpStatusCode.OK || source.Length is long expectedLength && response.Content.Headers.ContentLength is long actualLength && actualLength != expectedLength)
        { throw new InvalidDataException("PACKAGE_SIZE_INVALID"); }
        await using Stream input = await response.Content.ReadAsStreamAsync(token);
        // Append mode is used only when resuming; otherwise the partial file is truncated.
        await using FileStream output = new(part, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true);
        byte[] buffer = new byte[128 * 1024];
        long received = existing;
        long lastReport = Environment.TickCount64;
        progress?.Report(new OperationProgress("DownloadPackage", received, total));
        while (true)
        {
            using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
            idle.CancelAfter(limits.Idle);
            int count;
            try { count = await input.ReadAsync(buffer, idle.Token); }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { throw new IOException("PACKAGE_READ_TIMEOUT"); }
            if (count == 0) { break; }
            received += count;
            // A response is limited by both the caller's maximum and the
            // trusted total. This keeps a malicious mirror from streaming to
            // disk beyond the discovered artifact size.
            if (received > maximum || total is long expectedTotal && received > expectedTotal) { throw new InvalidDataException("PACKAGE_TOO_LARGE"); }
            // The limit is checked before writing, so oversized data never reaches the file.
            await output.WriteAsync(buffer.AsMemory(0, count), token);
            if (Environment.TickCount64 - lastReport >= 200 || received == total)
            { progress?.Report(new OperationProgress("DownloadPackage", received, total)); lastReport = Environment.TickCount64; }
        }
        await output.FlushAsync(token);
        // Flush(true) pushes the data through the operating system cache to disk before the length
        // is checked.
        output.Flush(true);
        // The final count must reach minimum, and must equal the total whenever one is known.
        if (received < minimum || total is long finalTotal && received != finalTotal) { throw new IOException("PACKAGE_TRUNCATED"); }
        // With no known total, a final report uses the received count as the total so progress
        // shows completion.
        if (total is null) { progress?.Report(new OperationProgress("DownloadPackage", received, received)); }
    }
}
