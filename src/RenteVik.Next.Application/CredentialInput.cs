/*
 * Checks credential input in a fixed order and returns the first failing code, or null when all
 * checks pass; for example, a 20-character key starting with "sk-" gets CREDENTIAL_FORMAT_INVALID.
 */
namespace RenteVik.Next.Application;

public static class CredentialInput
{
    public static string? Error(string account, string secret, bool confirmed)
    {
        if (string.IsNullOrWhiteSpace(account))
            return "CREDENTIAL_ACCOUNT_REQUIRED";
        if (string.IsNullOrWhiteSpace(secret))
            return "CREDENTIAL_KEY_REQUIRED";
        if (!secret.StartsWith("sk-", StringComparison.Ordinal)
            || secret.Length < 24
            || secret.Any(char.IsWhiteSpace))
            return "CREDENTIAL_FORMAT_INVALID";
        if (!confirmed)
            return "GROUP_CONFIRMATION_REQUIRED";
        return null;
    }
}
