/*
 * Tests TargetNodeSelection.Connect and HttpsReadiness.Probe against a ProxyControllerStandIn
 * given a node list and the one node that works. Each run records a stage list: AUTO first,
 * checking the node already selected, then the count of nodes tried so far. The cursor for group
 * main is saved in node-cursor-main.txt in the state folder, so later runs start where earlier
 * ones stopped. The cursor counts from zero over the nodes, skipping an entry named RenteVikAuto,
 * as the first test shows with C at cursor 2.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RenteVik.Next.Localization;
using RenteVik.Stubs;

namespace RenteVik.Tests;

/// <summary>
/// The stand-in proxy ends a working node's tunnel in TLS with a certificate made here for the
/// service host; each test trusts it in the current user's root store and removes it afterwards.
/// </summary>
public sealed class LocalizationTests : IDisposable
{
    private const string Secret = "controller-secret";
    /// <summary>
    /// The certificate the proxy presents, made once per test instance for
    /// HttpsReadiness.ServiceHost.
    /// </summary>
    private readonly X509Certificate2 service = Certificate(HttpsReadiness.ServiceHost);
    private readonly string state = AdaptersWindowsTests.Folder();
    private readonly List<string> stages = [];

    public LocalizationTests()
    {
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        // Only the public certificate bytes are added to the store.
        root.Add(X509CertificateLoader.LoadCertificate(service.RawData));
    }

    public void Dispose()
    {
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        // Reloads the same RawData so the store matches and removes the certificate that was
        // added.
        root.Remove(X509CertificateLoader.LoadCertificate(service.RawData));
    }

    private static X509Certificate2 Certificate(string host)
    {
        using var key = ECDsa.Create();
        // An ECDSA key signed with SHA-256. The subject alternative name carries the host, as TLS
        // host checks match against it.
        var request = new CertificateRequest("CN=" + host, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        // The validity window starts five minutes back and runs one hour ahead, covering the test
        // run.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        // Round-tripping through PFX gives a certificate that carries its private key, which the
        // proxy needs to end TLS.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// The deadline defaults to 60 seconds ahead, each stage is appended to stages, and group main
    /// selects node-cursor-main.txt.
    /// </summary>
    private Task<bool> Connect(ProxyControllerStandIn proxy, string secret = Secret, DateTime? deadline = null) =>
        TargetNodeSelection.Connect(proxy.ControllerPort, secret, proxy.ProxyPort, deadline ?? DateTime.UtcNow.AddSeconds(60), stages.Add, "main", state);

    private string Cursor => File.ReadAllText(Path.Combine(state, "node-cursor-main.txt"));

    [Fact]
    public async Task Connect_SwitchesToTheFirstWorkingNodeAndStartsThereNextRun()
    {
        using var proxy = new ProxyControllerStandIn(Secret, service, ["RenteVikAuto", "A", "B", "C", "D"], "C");
        Assert.True(await Connect(proxy));
        // AUTO fails on the first node, then A, B and C are tried as stages 1 to 3. C works, so
        // the cursor is saved as 2.
        Assert.Equal(["AUTO", "1", "2", "3"], stages);
        Assert.Equal(("C", "2"), (proxy.Selected, Cursor));

        // A proxy that already answers keeps its node.
        stages.Clear();
        Assert.True(await Connect(proxy));
        // C is still selected and working, so only the AUTO check runs.
        Assert.Equal(["AUTO"], stages);

        // The proxy restarted on another node: the remembered one is tried first.
        proxy.Selected = "A";
        stages.Clear();
        Assert.True(await Connect(proxy));
        Assert.Equal(["AUTO", "1"], stages);
        Assert.Equal(("C", "2"), (proxy.Selected, Cursor));
    }

    [Fact]
    public async Task Connect_StartsAtAStaleCursorWrappedIntoTheListAndRotatesPastTheEnd()
    {
        File.WriteAllText(Path.Combine(state, "node-cursor-main.txt"), "7");
        using var proxy = new ProxyControllerStandIn(Secret, service, ["A", "B", "C", "D"], "A");
        proxy.Selected = "B";
        Assert.True(await Connect(proxy));
        // 7 of 4 nodes starts at D; its failure moves the cursor round to A, which works.
        Assert.Equal(["AUTO", "1", "2"], stages);
        // 7 wraps to 7 mod 4 = 3, which is D. D fails as stage 1 and A works as stage 2 with
        // cursor 0.
        Assert.Equal(("A", "0"), (proxy.Selected, Cursor));
    }

    [Fact]
    public async Task Connect_TriesAtMostTwelveNodesAndNothingPastTheDeadline()
    {
        string[] nodes = [.. Enumerable.Range(1, 14).Select(i => "N" + i)];
        using var proxy = new ProxyControllerStandIn(Secret, service, nodes, "N14");
        // Twelve tries, N1 to N12, all fail. Connect returns false with N12 selected and the
        // cursor at 12, the index of N13.
        Assert.False(await Connect(proxy));
        Assert.Equal(["AUTO", .. Enumerable.Range(1, 12).Select(i => i.ToString())], stages);
        Assert.Equal(("N12", "12"), (proxy.Selected, Cursor));

        // Past the deadline no node is tried; the next run in time goes on from the thirteenth.
        stages.Clear();
        Assert.False(await Connect(proxy, deadline: DateTime.UtcNow.AddSeconds(-1)));
        Assert.Equal(["AUTO"], stages);
        Assert.Equal("N12", proxy.Selected);
        stages.Clear();
        // From cursor 12, N13 fails as stage 1 and N14 works as stage 2, so the cursor becomes 13.
        Assert.True(await Connect(proxy));
        Assert.Equal(["AUTO", "1", "2"], stages);
        Assert.Equal(("N14", "13"), (proxy.Selected, Cursor));
    }

    [Fact]
    public async Task Connect_FailsWhenTheControllerRefusesTheSecretOrIsUnreachable()
    {
        using var proxy = new ProxyControllerStandIn(Secret, service, ["A", "B"], "B");
        // With the wrong secret nothing is switched, so the first node stays selected.
        Assert.False(await Connect(proxy, "wrong-secret"));
        Assert.Equal("A", proxy.Selected);

        // Binds port 0 to get a free port and stops the listener at once, so nothing should answer
        // there for either the controller or the proxy.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.False(await TargetNodeSelection.Connect(port, Secret, port, DateTime.UtcNow.AddSeconds(60), stages.Add, "main", state));
    }

    [Fact]
    public async Task Probe_FailsOnAnUntrustedServiceCertificateOrAProxyThatNeverAnswers()
    {
        using var untrusted = new ProxyControllerStandIn(Secret, Certificate(HttpsReadiness.ServiceHost), ["A"], "A");
        // This freshly made certificate was never added to the root store, so TLS validation fails
        // and Probe returns false.
        Assert.False(await HttpsReadiness.Probe(untrusted.ProxyPort, TimeSpan.FromSeconds(6)));

        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var started = DateTime.UtcNow;
            // The listener takes connections but never replies. With a 500 millisecond budget,
            // Probe must give up well inside the 5 seconds checked below.
            Assert.False(await HttpsReadiness.Probe(((IPEndPoint)silent.LocalEndpoint).Port, TimeSpan.FromMilliseconds(500)));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(5));
        }
        finally { silent.Stop(); }
    }
}
