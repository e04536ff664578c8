/*
 * Holds a generation's adapter port and credential pointers, and derives a loopback endpoint from
 * the port.
 */
namespace RenteVik.Next.Application;

public sealed record AdapterRuntimeBinding(
    string Generation,
    int Port,
    CredentialPointer Upstream,
    CredentialPointer Local)
{
    public Uri Endpoint => new($"http://127.0.0.1:{Port}/v1");
}
