/*
 * Shared fixed values: relative paths for the proxy executable and subscription blob, a seed
 * string, and proxy timeout, interval and attempt-count settings.
 */
namespace RenteVik.Next.Localization;

internal static class BundleConstants
{
    public const string SubscriptionSeed = "RenteVik-Codex-Subscription-v1";
    public const string MihomoPath = @"payload\Mihomo\mihomo.exe";
    public const string SubscriptionBlob = @"config\subscription.blob";
    public const int ProxyInitialReadyTimeoutSeconds = 180;
    public const int ProxyHealthIntervalSeconds = 60;
    public const int ProxyIdleExitSeconds = 300;
    public const int ProxyProcessAttempts = 3;
    public const int ProxyProviderReadyTimeoutSeconds = 90;
    public const int ProxyTunnelAttempts = 5;
    public const int ProxySubscriptionAttempts = 4;
}
