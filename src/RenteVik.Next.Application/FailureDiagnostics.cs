/*
 * Carries structured failure details inside an IOException subclass. Describe turns any exception
 * into details: an OperationFailure yields its embedded details unchanged, and any other exception
 * gets a derived code, its type name and a hex HResult.
 */
using System.Text.Json;
namespace RenteVik.Next.Application;
public sealed record FailureDetails(
    string Code, string Component, string Stage, string ExceptionType, string HResult,
    int? HttpStatus = null, string? NativeCode = null, string? RequestId = null,
    string? SourceId = null, string? DeploymentEventIds = null, string? DeploymentHResults = null,
    string? UpstreamFailureClassifier = null, string? RawCode = null);
public sealed class OperationFailure(
    FailureDetails details, Exception? inner = null)
    : IOException(details.Code + ".", inner)
{
    public FailureDetails Details { get; } = details;
}
public static class Failures
{
    public static bool IsCode(string? text)
    {
        // A code has 1 to 100 characters, all ASCII letters, digits or underscores. For example,
        // "CLIENT_RUNNING" passes, while "Access denied." fails on the space and the period.
        if (text is null or { Length: < 1 or > 100 }) return false;
        return text.All(c => char.IsAsciiLetterOrDigit(c) || c == '_');
    }

    public static FailureDetails Describe(
        Exception error, string component, string stage,
        string? code = null, string? source = null)
    {
        if (error is OperationFailure failure) return failure.Details;
        var exceptionType = error.GetType().Name;
        // The code is chosen in order: an explicit code, then the message if it is code-shaped,
        // otherwise the type name. An HResult of -1 formats as "0xFFFFFFFF".
        return new FailureDetails(
            code ?? (IsCode(error.Message) ? error.Message : exceptionType),
            component, stage, exceptionType, "0x" + error.HResult.ToString("X8"),
            SourceId: source);
    }
}
