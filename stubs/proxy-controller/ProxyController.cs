// Stand-in for the local proxy program the localization launcher runs (payload\Mihomo) and its
// controller API, for tests only: that program is outside code that can't be had here. The
// controller serves what TargetNodeSelection calls: GET and PUT proxies/RenteVikCodex, behind the
// bearer secret, over one selector group whose node can be switched. The proxy port answers
// CONNECT by the selected node: a failing node refuses the tunnel with 502, as a proxy does when
// its upstream can't be reached; a working node opens it. With no outside network, the far end of
// an open tunnel is this stand-in itself, speaking TLS with the certificate the test gives for the
// service host, so the HTTPS exchange completes only where the client trusts that certificate.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace RenteVik.Stubs;

public sealed class ProxyControllerStandIn : IDisposable
{
    private const string Group = "/proxies/RenteVikCodex";
    private readonly TcpListener controller = new(IPAddress.Loopback, 0), proxy = new(IPAddress.Loopback, 0);
    private readonly string secret;
    private readonly X509Certificate2 serviceCertificate;
    private readonly string[] nodes;
    private readonly HashSet<string> working;
    private volatile string selected;

    public ProxyControllerStandIn(string secret, X509Certificate2 serviceCertificate, string[] nodes, params string[] working)
    {
        this.secret = secret;
        this.serviceCertificate = serviceCertificate;
        this.nodes = nodes;
        this.working = [.. working];
        selected = nodes[0];
        controller.Start();
        proxy.Start();
        _ = Accept(controller, Control);
        _ = Accept(proxy, Tunnel);
    }

    public int ControllerPort => ((IPEndPoint)controller.LocalEndpoint).Port;
    public int ProxyPort => ((IPEndPoint)proxy.LocalEndpoint).Port;

    /// <summary>The group's current node ("now"); the first node until a PUT or the test sets it.</summary>
    public string Selected { get => selected; set => selected = value; }

    public void Dispose()
    {
        controller.Stop();
        proxy.Stop();
    }

    private static async Task Accept(TcpListener listener, Func<NetworkStream, Task> serve)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch (Exception caught) when (caught is SocketException || caught is ObjectDisposedException) { return; }
            _ = Task.Run(async () =>
            {
                using (client)
                    try { await serve(client.GetStream()); }
                    catch (Exception caught) when (caught is IOException || caught is SocketException || caught is AuthenticationException) { }
            });
        }
    }

    private async Task Control(NetworkStream stream)
    {
        var (requestLine, headers) = await ReadHead(stream);
        string[] parts = requestLine.Split(' ');
        headers.TryGetValue("content-length", out string? length);
        byte[] body = new byte[int.Parse(length ?? "0")];
        await stream.ReadExactlyAsync(body);
        headers.TryGetValue("authorization", out string? authorization);
        if (authorization != "Bearer " + secret)
            await Answer(stream, "401 Unauthorized", """{"message":"Unauthorized"}""");
        else if (parts[1] != Group)
            await Answer(stream, "404 Not Found", """{"message":"Resource not found"}""");
        else if (parts[0] == "GET")
            await Answer(stream, "200 OK", JsonSerializer.Serialize(new { name = "RenteVikCodex", type = "Selector", now = selected, all = nodes }));
        else if (parts[0] == "PUT" && JsonDocument.Parse(body).RootElement.GetProperty("name").GetString() is string node && nodes.Contains(node))
        {
            selected = node;
            await Answer(stream, "204 No Content");
        }
        else
            await Answer(stream, "400 Bad Request", """{"message":"Selector update error: not found"}""");
    }

    private async Task Tunnel(NetworkStream stream)
    {
        var (requestLine, _) = await ReadHead(stream);
        if (!requestLine.StartsWith("CONNECT ", StringComparison.Ordinal) || !working.Contains(selected))
        {
            await Answer(stream, "502 Bad Gateway");
            return;
        }
        await stream.WriteAsync("HTTP/1.1 200 Connection established\r\n\r\n"u8.ToArray());
        using var tls = new SslStream(stream);
        await tls.AuthenticateAsServerAsync(serviceCertificate);
        await ReadHead(tls);
        await Answer(tls, "200 OK");
    }

    private static async Task<(string RequestLine, Dictionary<string, string> Headers)> ReadHead(Stream stream)
    {
        var head = new StringBuilder();
        byte[] one = new byte[1];
        while (head.Length < 4 || head[^1] != '\n' || head[^3] != '\n')
        {
            if (await stream.ReadAsync(one) == 0) throw new IOException("connection closed before the request head ended");
            head.Append((char)one[0]);
        }
        string[] lines = head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        return (lines[0], lines.Skip(1).Select(line => line.Split(':', 2)).ToDictionary(pair => pair[0].Trim().ToLowerInvariant(), pair => pair[1].Trim()));
    }

    private static async Task Answer(Stream stream, string status, string json = "")
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        string head = "HTTP/1.1 " + status + "\r\nConnection: close\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head).Concat(body).ToArray());
        await stream.FlushAsync();
    }
}
