// STAND-IN for rentevik-model-adapter, the outside model adapter program that ModelAdapterHost
// starts; the real one can't be had here. It keeps only the control contract that
// ModelAdapterHost and the vision tool (VisionMcp) use: one bootstrap JSON line on stdin, a ready
// line on stdout, GET /health, POST /shutdown and the vision endpoints, all behind the bootstrap's
// local token. It relays no model traffic and calls no model: vision answers are computed from the
// image bytes alone (format, pixel size, byte size, digest, crop check).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args is not (["serve"] or ["serve-fixture"])) { Console.Error.WriteLine("ADAPTER_USAGE_SERVE"); return 2; }
JsonElement boot;
try { boot = JsonDocument.Parse(Console.In.ReadLine() ?? "").RootElement; }
catch (JsonException) { Console.Error.WriteLine("ADAPTER_BOOTSTRAP_INVALID"); return 1; }
if (boot.GetProperty("contractVersion").GetString() != "1") { Console.Error.WriteLine("ADAPTER_CONTRACT_MISMATCH"); return 1; }
string generationId = boot.GetProperty("generationId").GetString()!, modelId = boot.GetProperty("modelId").GetString()!;
string engineVersion = boot.GetProperty("engineVersion").GetString()!;
byte[] localToken = Encoding.UTF8.GetBytes("Bearer " + boot.GetProperty("localToken").GetString());
string? visionModel = boot.TryGetProperty("vision", out var vision) ? vision.GetProperty("modelId").GetString() : null;
// The contract revision this stand-in keeps (ModelAdapterHost.RequiredBuild).
const string EngineBuild = "model-catalog-r1";
long active = 0;
// Nothing is relayed upstream, so the outbound count stays zero.
const long Outbound = 0;
var pending = new ConcurrentDictionary<string, CancellationTokenSource>();
var assets = new ConcurrentDictionary<string, byte[]>();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{boot.GetProperty("port").GetInt32()}");
var app = builder.Build();
app.Use(async (context, next) =>
{
    if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(context.Request.Headers.Authorization.ToString()), localToken)) { context.Response.StatusCode = 401; return; }
    await next(context);
});
app.MapGet("/health", () => Results.Json(new { generationId, contractVersion = "1", engineVersion, modelId, active = Interlocked.Read(ref active), outbound = Outbound, processId = Environment.ProcessId, engineBuild = EngineBuild, visionModel }));
app.MapPost("/shutdown", (IHostApplicationLifetime lifetime) =>
{
    if (Interlocked.Read(ref active) != 0) return Results.StatusCode(409);
    // Kestrel finishes this response before the host stops.
    lifetime.StopApplication();
    return Results.StatusCode(202);
});
app.MapPost("/v1/vision/cancel", async (HttpContext context) =>
{
    using var body = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted);
    bool found = pending.TryGetValue(body.RootElement.GetProperty("request_id").GetString() ?? "", out var request);
    request?.Cancel();
    return Results.Json(new { cancelled = found }, statusCode: 202);
});
app.MapPost("/v1/vision/analyze", async (HttpContext context) =>
{
    // A request counts as active from the first byte of its body until its answer.
    Interlocked.Increment(ref active);
    try
    {
        using var document = await JsonDocument.ParseAsync(context.Request.Body, default, context.RequestAborted);
        var body = document.RootElement;
        string requestId = body.GetProperty("request_id").GetString() ?? "";
        using var cancel = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        if (!pending.TryAdd(requestId, cancel)) return Error(409, "VISION_DUPLICATE_REQUEST");
        try
        {
            byte[]? image;
            if (body.TryGetProperty("asset_id", out var asset)) { if (!assets.TryGetValue(asset.GetString() ?? "", out image)) return Error(404, "VISION_ASSET_EXPIRED"); }
            else
            {
                string url = body.GetProperty("image_url").GetString() ?? "";
                int comma = url.IndexOf(";base64,", StringComparison.Ordinal);
                if (!url.StartsWith("data:image/", StringComparison.Ordinal) || comma < 0) return Error(400, "VISION_IMAGE_URL_INVALID");
                try { image = Convert.FromBase64String(url[(comma + 8)..]); } catch (FormatException) { return Error(400, "VISION_IMAGE_URL_INVALID"); }
            }
            string digest = Convert.ToHexStringLower(SHA256.HashData(image));
            string assetId = "asset-" + digest[..24];
            var measured = Measure(image);
            if (measured is not var (format, width, height)) return Error(415, "VISION_IMAGE_FORMAT_UNSUPPORTED");
            if ((long)width * height > 40_000_000) return Error(413, "VISION_IMAGE_EXCEEDS_40_MEGAPIXELS");
            assets[assetId] = image;
            object? crop = null;
            if (body.TryGetProperty("crop", out var c))
            {
                int x = c.GetProperty("x").GetInt32(), y = c.GetProperty("y").GetInt32(), w = c.GetProperty("width").GetInt32(), h = c.GetProperty("height").GetInt32();
                if (x < 0 || y < 0 || w < 1 || h < 1 || (long)x + w > width || (long)y + h > height) return Error(400, "VISION_CROP_OUT_OF_BOUNDS");
                crop = new { x, y, width = w, height = h };
            }
            cancel.Token.ThrowIfCancellationRequested();
            return Results.Json(new { request_id = requestId, asset_id = assetId, format, width, height, bytes = image.Length, sha256 = digest, crop, question = body.GetProperty("question").GetString(), model = visionModel, observation = "本地替身只读取了图片的格式与尺寸，没有调用视觉模型，不能描述图片内容。" });
        }
        finally { pending.TryRemove(requestId, out _); }
    }
    catch (OperationCanceledException) { return Error(499, "VISION_CANCELED"); }
    catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException) { return Error(400, "VISION_REQUEST_INVALID"); }
    finally { Interlocked.Decrement(ref active); }
});

try { await app.StartAsync(); }
catch (IOException) { Console.Error.WriteLine("ADAPTER_PORT_UNAVAILABLE"); return 1; }
Console.WriteLine(JsonSerializer.Serialize(new { @event = "ready", contractVersion = "1", generationId, port = new Uri(app.Urls.First()).Port }));
await app.WaitForShutdownAsync();
return 0;

static IResult Error(int status, string code) => Results.Json(new { error = new { code } }, statusCode: status);

// Reads the pixel size from the PNG IHDR chunk or from a JPEG start-of-frame segment.
static (string Format, int Width, int Height)? Measure(byte[] data)
{
    if (data.Length >= 24 && data.AsSpan(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }) && Encoding.ASCII.GetString(data, 12, 4) == "IHDR")
        return ("png", System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
    if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return null;
    for (int at = 2; at + 9 <= data.Length && data[at] == 0xFF; at += 2 + (data[at + 2] << 8 | data[at + 3]))
    {
        byte marker = data[at + 1];
        if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
            return ("jpeg", data[at + 7] << 8 | data[at + 8], data[at + 5] << 8 | data[at + 6]);
    }
    return null;
}
