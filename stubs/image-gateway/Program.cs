// STAND-IN for the model gateway that the image skill's Key is checked against (the "api_base" in
// the skill's package-manifest.json); the real service can't be had here. It keeps only the one
// free request ImageSkillSupport makes, GET {api_base}/models with a bearer Key, and answers it
// from that Key alone: a Key of the product's form ("sk-", at least 24 characters, no whitespace)
// sees a conversation model and an image model, any other is refused with 401. It generates
// nothing and charges nothing.
// Usage: image-gateway [port]; port 0 or none picks a free one. The first stdout line is the API
// base to put in the manifest.
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{(args is [var port] ? int.Parse(port) : 0)}");
var app = builder.Build();
app.MapGet("/v1/models", (HttpContext context) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    var key = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization["Bearer ".Length..] : "";
    if (!key.StartsWith("sk-", StringComparison.Ordinal) || key.Length < 24 || key.Any(char.IsWhiteSpace))
        return Results.Json(new { error = new { code = "invalid_api_key" } }, statusCode: 401);
    return Results.Json(new { @object = "list", data = new[] { "deepseek-v4", "gpt-image-2" }.Select(id => new { id, @object = "model" }) });
});
await app.StartAsync();
Console.WriteLine(app.Urls.First() + "/v1");
await app.WaitForShutdownAsync();
