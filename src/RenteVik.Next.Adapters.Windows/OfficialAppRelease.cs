/*
 * Reads release metadata for a Windows app package over HTTP without downloading the whole
 * package. ReadStoreVersion fetches a small JSON update manifest and returns its four-part build
 * version after checking identity fields. Read issues a chain of ranged GET requests against the
 * package: the tail to find the ZIP end record, the ZIP64 record when needed, the central
 * directory, the manifest entry's local header, and finally its compressed bytes. Those bytes are
 * inflated and handed to ReadIdentity. All ranged requests share one deadline and the ETag and
 * total size learned from the first response, so every slice must come from the same file.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace RenteVik.Next.Adapters.Windows;

public sealed class OfficialAppRelease
{
    public const string UpdateManifest = "https://persistent.oaistatic.com/codex-app-prod/windows-store-update.json";
    private HttpClient client;

    public OfficialAppRelease(HttpClient http) => client = http;

    /// <summary>
    /// The linked source ends the whole exchange after six seconds or when the caller cancels. The
    /// body is capped at 64 KiB while it is copied, so an oversized response fails before JSON
    /// parsing.
    /// </summary>
    public async Task<Version> ReadStoreVersion(CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        using var request = new HttpRequestMessage(HttpMethod.Get, UpdateManifest);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        PackageSources.EnsureSecureResponse(response);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
        using var bytes = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        while ((count = await input.ReadAsync(buffer, deadline.Token)) > 0)
        {
            if (bytes.Length + count > 65536) throw new IOException("UPDATE_METADATA_TOO_LARGE");
            bytes.Write(buffer, 0, count);
        }
        using var document = JsonDocument.Parse(bytes.ToArray());
        var root = document.RootElement;
        if (root.GetProperty("packageIdentity").GetString() != "OpenAI.Codex" ||
            root.GetProperty("storeProductId").GetString() != "9PLM9XGG6VKS" ||
            !Version.TryParse(root.GetProperty("buildVersion").GetString(), out Version value) ||
            value.Revision < 0) throw new IOException("UPDATE_METADATA_IDENTITY_MISMATCH");
        return value;
    }

    /// <summary>
    /// One 18-second deadline covers every ranged request made here. The package is never
    /// downloaded in full; only the ZIP structures needed to reach AppxManifest.xml are fetched.
    /// </summary>
    public async Task<PackageSource> Read(CancellationToken cancellation)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(18));
        // These stay null until the first Fetch succeeds. After that, every later request sends
        // If-Match with the ETag and must report the same total size.
        string? etag = null;
        long? size = null;
        // With start null this is a suffix range for the last end bytes; otherwise it covers
        // start..end inclusive.
        async Task<byte[]> Fetch(long? start, long end)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "https://persistent.oaistatic.com/codex-app-prod/ChatGPT-x64.msix");
            request.Headers.Range = new RangeHeaderValue(start, end);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            if (etag is not null) request.Headers.IfMatch.Add(EntityTagHeaderValue.Parse(etag));
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            PackageSources.EnsureSecureResponse(response);
            var range = response.Content.Headers.ContentRange;
            // A 206 reply must carry a full Content-Range with a span under 4 MiB that matches the
            // request. For a suffix of 65557 against a 100000-byte file, first must be 34443 and
            // last 99999. If the file is shorter than 65557 bytes, first must be 0.
            if (response.StatusCode != System.Net.HttpStatusCode.PartialContent ||
                range?.Length is not long total || range.From is not long first || range.To is not long last ||
                last < first || last - first >= 4194304 ||
                (start is null
                    ? first != Math.Max(0, total - end) || last != total - 1
                    : first != start || last != end) ||
                total is < CodexMsixVerifier.MinimumPackageBytes or > CodexMsixVerifier.MaximumPackageBytes || (size is not null && size != total))
                throw new IOException("UPDATE_METADATA_UNAVAILABLE");
            var tag = response.Headers.ETag;
            // Weak or missing ETags are refused, because If-Match needs a strong validator to pin
            // later slices to this version of the file.
            if (tag is null || tag.IsWeak || (etag is not null && etag != tag.ToString())) throw new IOException("UPDATE_METADATA_CHANGED");
            size = total;
            etag = tag.ToString();
            var bytes = new byte[(int)(last - first + 1)];
            await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
            await input.ReadExactlyAsync(bytes, deadline.Token);
            // After the exact byte count is read, one extra read must hit end of stream, so a body
            // longer than its Content-Range fails.
            if (await input.ReadAsync(new byte[1], deadline.Token) != 0) throw new IOException("UPDATE_METADATA_TOO_LARGE");
            return bytes;
        }
        // 65557 is the 22-byte end record plus the largest comment a 16-bit length field allows.
        var tail = await Fetch(null, 65557);
        int eocd = -1;
        // Scanning backward from the last possible start accepts only a record whose comment
        // length ends exactly at the buffer end. This rejects signature bytes that occur inside
        // the comment.
        for (int i = tail.Length - 22; i >= 0; i--)
            if (U32(tail, i) == 101010256 && i + 22 + U16(tail, i + 20) == tail.Length) { eocd = i; break; }
        if (eocd < 0 || U16(tail, eocd + 4) != 0 || U16(tail, eocd + 6) != 0) throw new IOException("UPDATE_METADATA_INVALID");
        long directorySize = U32(tail, eocd + 12), directoryAt = U32(tail, eocd + 16);
        if (directorySize == uint.MaxValue || directoryAt == uint.MaxValue)
        {
            // The ZIP64 locator sits 20 bytes before the end record. It must name disk 0 and a
            // single-disk archive, and its record offset is read at eocd - 12.
            if (eocd < 20 || U32(tail, eocd - 20) != 117853008 || U32(tail, eocd - 16) != 0 || U32(tail, eocd - 4) != 1)
                throw new IOException("UPDATE_METADATA_INVALID");
            var zip64RecordAt = U64(tail, eocd - 12);
            if (zip64RecordAt < 0 || zip64RecordAt > size - 56) throw new IOException("UPDATE_METADATA_INVALID");
            // The ZIP64 record is read as a fixed 56 bytes. Its 64-bit directory size at 40 and
            // offset at 48 replace the saturated 32-bit values.
            var zip64Record = await Fetch(zip64RecordAt, zip64RecordAt + 55);
            if (U32(zip64Record, 0) != 101075792 || U32(zip64Record, 16) != 0 || U32(zip64Record, 20) != 0) throw new IOException("UPDATE_METADATA_INVALID");
            directorySize = U64(zip64Record, 40);
            directoryAt = U64(zip64Record, 48);
        }
        // directorySize is the central directory's size in bytes, not its entry count; the range
        // check keeps it, plus the 22-byte end record, inside the file before anything is fetched.
        if (directorySize is < 1 or > 4194304 || directoryAt < 0 || directoryAt > size - directorySize - 22)
            throw new IOException("UPDATE_METADATA_INVALID");
        var directory = await Fetch(directoryAt, directoryAt + directorySize - 1);
        (long offset, int compressed, int uncompressed, int method)? appx = null;
        for (int at = 0; at < directory.Length;)
        {
            if (at + 46 > directory.Length || U32(directory, at) != 33639248) throw new IOException("UPDATE_METADATA_INVALID");
            // Each central entry is 46 fixed bytes plus name, extra and comment. For example, an
            // entry at 0 with name 16, extra 20 and comment 0 gives next = 82.
            int nameLength = U16(directory, at + 28), next = at + 46 + nameLength + U16(directory, at + 30) + U16(directory, at + 32);
            if (next > directory.Length) throw new IOException("UPDATE_METADATA_INVALID");
            if (Encoding.UTF8.GetString(directory, at + 46, nameLength) == "AppxManifest.xml")
            {
                // A second AppxManifest.xml entry, or one with flag bit 0 set, is rejected.
                if (appx is not null || (U16(directory, at + 8) & 1) != 0) throw new IOException("UPDATE_METADATA_INVALID");
                long compressedSize = U32(directory, at + 20), uncompressedSize = U32(directory, at + 24), localOffset = U32(directory, at + 42);
                // Extra fields are walked only up to the start of the comment, so comment bytes
                // are never parsed as fields.
                for (int item = at + 46 + nameLength, last = next - U16(directory, at + 32); item + 4 <= last;)
                {
                    int type = U16(directory, item), length = U16(directory, item + 2), itemEnd = item + 4 + length;
                    if (itemEnd > last) throw new IOException("UPDATE_METADATA_INVALID");
                    // In the type 1 field, values appear only for sizes that are saturated, in the
                    // order uncompressed, compressed, offset. Each read is bounds-checked against
                    // the field.
                    if (type == 1)
                    {
                        int valueAt = item + 4;
                        long U64At()
                        {
                            if (valueAt + 8 > itemEnd) throw new IOException("UPDATE_METADATA_INVALID");
                            long value = U64(directory, valueAt);
                            valueAt += 8;
                            return value;
                        }
                        if (uncompressedSize == uint.MaxValue) uncompressedSize = U64At();
                        if (compressedSize == uint.MaxValue) compressedSize = U64At();
                        if (localOffset == uint.MaxValue) localOffset = U64At();
                    }
                    item = itemEnd;
                }
                // The offset must leave room for the 30-byte fixed local header. The checked casts
                // throw OverflowException above int range.
                if (localOffset < 0 || localOffset > size - 30) throw new IOException("UPDATE_METADATA_INVALID");
                appx = (localOffset, checked((int)compressedSize), checked((int)uncompressedSize), U16(directory, at + 10));
            }
            at = next;
        }
        // Method 0 passes the stored bytes through, and method 8 inflates them. Both sizes are
        // capped at 256 KiB.
        if (appx is not { compressed: > 0 and <= 262144, uncompressed: > 0 and <= 262144, method: 0 or 8 })
            throw new IOException("UPDATE_METADATA_INVALID");
        var local = await Fetch(appx.Value.offset, appx.Value.offset + 29);
        if (U32(local, 0) != 67324752 || U16(local, 8) != appx.Value.method) throw new IOException("UPDATE_METADATA_INVALID");
        // Data begins after the 30-byte local header plus the local name and extra lengths, which
        // can differ from the central copy. For offset 1000, name 16 and extra 4, the data starts
        // at 1050.
        long dataAt = appx.Value.offset + 30 + U16(local, 26) + U16(local, 28);
        if (dataAt + appx.Value.compressed > size) throw new IOException("UPDATE_METADATA_INVALID");
        var compressed = await Fetch(dataAt, dataAt + appx.Value.compressed - 1);
        using var compressedInput = new MemoryStream(compressed);
        using Stream input = appx.Value.method == 8
            ? new DeflateStream(compressedInput, CompressionMode.Decompress)
            : compressedInput;
        var bytes = new byte[appx.Value.uncompressed];
        await input.ReadExactlyAsync(bytes, deadline.Token);
        // Decompressed output longer than the declared uncompressed size is rejected.
        if (input.ReadByte() != -1) throw new IOException("UPDATE_METADATA_TOO_LARGE");
        return new PackageSource(
            "Official",
            new Uri("https://persistent.oaistatic.com/codex-app-prod/ChatGPT-x64.msix"),
            ReadIdentity(bytes),
            size,
            null);
    }

    /// <summary>
    /// DTDs are prohibited and no resolver is set, so the manifest cannot pull in external content.
    /// The character cap matches the 256 KiB size limit used by Read.
    /// </summary>
    public static Version ReadIdentity(byte[] manifest)
    {
        using var bytes = new MemoryStream(manifest);
        using var reader = System.Xml.XmlReader.Create(bytes, new()
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 262144
        });
        // Only direct children of the root are searched, matched by local name regardless of
        // namespace. SingleOrDefault throws if more than one Identity element exists.
        var identity = (XDocument.Load(reader).Root ?? throw new IOException("UPDATE_METADATA_INVALID"))
            .Elements().SingleOrDefault(e => e.Name.LocalName == "Identity");
        if (identity?.Attribute("Name")?.Value != "OpenAI.Codex" ||
            identity.Attribute("Publisher")?.Value != "CN=50BDFD77-8903-4850-9FFE-6E8522F64D5B" ||
            identity.Attribute("ProcessorArchitecture")?.Value != "x64" ||
            !Version.TryParse(identity.Attribute("Version")?.Value, out var version) ||
            version.Revision < 0) throw new IOException("UPDATE_METADATA_IDENTITY_MISMATCH");
        return version;
    }
    private static ushort U16(byte[] value, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(value.AsSpan(offset, 2));
    private static uint U32(byte[] value, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(value.AsSpan(offset, 4));
    /// <summary>
    /// The checked conversion throws OverflowException for values above long.MaxValue, so callers
    /// never receive negative offsets or sizes from a wrapped cast.
    /// </summary>
    private static long U64(byte[] value, int offset) => checked((long)BinaryPrimitives.ReadUInt64LittleEndian(value.AsSpan(offset, 8)));
}
