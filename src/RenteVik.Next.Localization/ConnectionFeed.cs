/*
 * Defines immutable record shapes for a signed connection feed (envelope, payload, sources,
 * snapshot, credential) and an IOException subtype carrying an error code.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;

namespace RenteVik.Next.Localization;

internal sealed record ConnectionSource(string Id, string Content);

internal sealed record ConnectionPayload(
    int SchemaVersion,
    long Revision,
    long IssuedAt,
    long ExpiresAt,
    ConnectionSource[] Sources);

internal sealed record ConnectionEnvelope(string Payload, string Signature);
internal sealed record ConnectionSnapshot(
    ConnectionPayload Payload,
    string CredentialRevision,
    bool FromCache);

internal sealed record ConnectionCredential(string Revision, string Secret)
{
    /// <summary>
    /// Replaces the record-generated ToString so that logging or formatting a credential prints
    /// fixed text instead of exposing Secret.
    /// </summary>
    public override string ToString()
        => "[protected connection credential]";
}

internal sealed class ConnectionFeedException(string code) : IOException(code)
{
    /// <summary>
    /// Holds the same string that is also passed to the base IOException as its message.
    /// </summary>
    public string Code { get; } = code;
}
