/*
 * Turns a JSON-RPC error element into an OperationFailure that carries only an operation name, a
 * category and an optional integer code. The method name is kept only if it is one of the three
 * allowed methods.
 */
using System.Globalization;
using System.Text.Json;
using RenteVik.Next.Application;

namespace RenteVik.Configurator;

/// <summary>Converts app-server errors to OperationFailure without streams, requested IDs, prompts, or free text.</summary>
public static class CoreThreadErrors
{
    public static OperationFailure Describe(string method, JsonElement error)
    {
        // Any other method name is reported as UnknownRpc.
        var operation = method is "initialize" or "thread/list" or "thread/resume" ? method : "UnknownRpc";
        var category = "THREAD_CORE_REQUEST_FAILED";
        string? code = null;
        if (error.ValueKind == JsonValueKind.Object)
        {
            // The code is kept only when it is a whole number that fits in Int32; for example,
            // -32601 becomes "-32601". Fractional or out-of-range codes leave it null.
            if (error.TryGetProperty("code", out var number) && number.ValueKind == JsonValueKind.Number && number.TryGetInt32(out var value))
            {
                code = value.ToString(CultureInfo.InvariantCulture);
            }

            // Only a data object whose type is exactly modelProviderMismatch changes the category;
            // any other shape keeps the generic one.
            if (error.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object &&
                data.TryGetProperty("type", out var type) &&
                type.ValueKind == JsonValueKind.String &&
                type.GetString() == "modelProviderMismatch")
            {
                category = "THREAD_CORE_MODEL_PROVIDER_MISMATCH";
            }
        }

        return new OperationFailure(new FailureDetails(category, "CodexCore", operation, "JsonRpcError", "0x00000000", RawCode: code));
    }
}
