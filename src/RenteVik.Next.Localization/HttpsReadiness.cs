using System.Net;

namespace RenteVik.Next.Localization;

/// <summary>
/// The proxy is ready when an HTTPS request to the client's service host, sent through the local
/// proxy port, gets a response within the timeout: the proxy opened the tunnel and the TLS exchange
/// completed against a certificate valid for that host. Any HTTP status counts, since the host may
/// turn away a request that is not the client's own.
/// </summary>
internal static class HttpsReadiness
{
    public const string ServiceHost = "chatgpt.com";

    public static async Task<bool> Probe(int port, TimeSpan timeout)
    {
        // A new handler per probe, so a tunnel opened through an earlier node is never reused.
        using var http = new HttpClient(new SocketsHttpHandler
        {
            Proxy = new WebProxy("127.0.0.1", port),
            UseProxy = true,
            AllowAutoRedirect = false
        })
        {
            Timeout = timeout
        };
        try
        {
            using var response = await http.GetAsync("https://" + ServiceHost + "/", HttpCompletionOption.ResponseHeadersRead);
            return true;
        }
        catch (Exception caught) when (caught is HttpRequestException || caught is OperationCanceledException)
        {
            return false;
        }
    }
}
