/*
 * Checks update announcements before use. Verify opens a signed envelope with a public key, parses
 * the payload into a release and holds it to fixed product, channel, platform, size, digest and
 * address rules. It returns a SignedUpdate, and RequireCompatible then requires a newer version
 * and a new enough Windows build. Every failure is an exception whose message is a fixed code.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenteVik.Configurator.Updates;

/// <summary>
/// With the web serializer defaults, a property missing from the payload arrives as null or zero,
/// so Verify checks those fields itself.
/// </summary>
public sealed record UpdateRelease(int SchemaVersion, string Product, string Channel, string Platform, string Version, string Url, long Bytes, string Sha256, string Notes, int MinimumWindowsBuild, int UpdaterProtocol, DateTimeOffset PublishedAt);
/// <summary>
/// Envelope holds the exact bytes that passed verification, not a reserialized copy.
/// </summary>
public sealed record SignedUpdate(UpdateRelease Release, byte[] Envelope);
public static class UpdateTrust {
    public const string Product="RenteVik.Codex.Configurator", DownloadHost="download.updates.example";
    public static readonly Uri Feed=new("https://download.updates.example/codex-configurator/stable/latest.json");
    /// <summary>
    /// Verify rejects empty envelopes and any over 131,072 bytes before parsing.
    /// </summary>
    public const int MaximumManifestBytes=128*1024;
    /// <summary>
    /// 536,870,912 bytes; a release's Bytes must fall from 1 to this value.
    /// </summary>
    public const long MaximumPackageBytes=512L*1024*1024;
    public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
    public static string CurrentVersion=>typeof(UpdateTrust).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// Read from the embedded resource on every access; a missing resource throws
    /// UPDATE_TRUST_MISSING.
    /// </summary>
    public static string PublicKey{get{using var stream=typeof(UpdateTrust).Assembly.GetManifestResourceStream("RenteVik.Configurator.UpdatePublicKey.pem")??throw new IOException("UPDATE_TRUST_MISSING");using var reader=new StreamReader(stream);return reader.ReadToEnd();}}
    /// <summary>
    /// Each part is 0 or up to five digits without a leading zero, so "1.02.3" fails. Parsed
    /// versions compare numerically: 1.4.10 is above 1.4.9.
    /// </summary>
    public static Version ParseVersion(string? value){if(value is null||!Regex.IsMatch(value,"^(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})\\.(0|[1-9][0-9]{0,4})$"))throw new InvalidDataException("UPDATE_MANIFEST_INVALID");return Version.Parse(value);}
    /// <summary>
    /// Any single mismatch rejects the address; for example, an explicit port 8443 fails the
    /// default-port test.
    /// </summary>
    public static void RequireDownloadUri(Uri uri){if(!uri.IsAbsoluteUri||uri.Scheme!=Uri.UriSchemeHttps||uri.Host!=DownloadHost||!uri.IsDefaultPort||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0||!uri.AbsolutePath.StartsWith("/codex-configurator/",StringComparison.Ordinal))throw new InvalidDataException("UPDATE_URL_INVALID");}
    /// <summary>
    /// Fields missing from the JSON become null, and decoding them throws ArgumentNullException,
    /// which OpenEnvelope turns into its error code.
    /// </summary>
    private sealed record Envelope(string Payload,string Signature);
    /// <summary>
    /// Opens a signed envelope {"payload":base64,"signature":base64}; the payload is returned only
    /// when its ECDSA P-256 / SHA-256 signature verifies with the given public key, and every
    /// malformed or unsigned envelope fails with the same code.
    /// </summary>
    internal static byte[] OpenEnvelope(byte[] envelope,string publicKeyPem,string code){byte[] payload,signature;try{var parsed=JsonSerializer.Deserialize<Envelope>(envelope,Json)??throw new InvalidDataException(code);payload=Convert.FromBase64String(parsed.Payload);signature=Convert.FromBase64String(parsed.Signature);}catch(Exception error) when(error is JsonException or FormatException or ArgumentNullException){throw new InvalidDataException(code);}using var key=System.Security.Cryptography.ECDsa.Create();key.ImportFromPem(publicKeyPem);if(!key.VerifyData(payload,signature,System.Security.Cryptography.HashAlgorithmName.SHA256))throw new InvalidDataException(code);return payload;}
    /// <summary>
    /// Opens the signed feed envelope and accepts only a release for this product, channel, platform
    /// and updater protocol, with a three-part version, an allowed download address, a package size
    /// within the limit and a SHA-256 digest in hex; anything else fails as UPDATE_MANIFEST_INVALID.
    /// </summary>
    public static SignedUpdate Verify(byte[] envelope,string publicKeyPem){if(envelope.Length is 0 or >MaximumManifestBytes)throw new InvalidDataException("UPDATE_MANIFEST_INVALID");var payload=OpenEnvelope(envelope,publicKeyPem,"UPDATE_SIGNATURE_INVALID");UpdateRelease? release;try{release=JsonSerializer.Deserialize<UpdateRelease>(payload,Json);}catch(JsonException){throw new InvalidDataException("UPDATE_MANIFEST_INVALID");}if(release is null||release.SchemaVersion!=1||release.Product!=Product||release.Channel!="stable"||release.Platform!="windows-x64"||release.UpdaterProtocol!=1||release.Bytes is <1 or >MaximumPackageBytes||release.Sha256 is null||!Regex.IsMatch(release.Sha256,"^[0-9a-fA-F]{64}$")||release.Notes is null||release.PublishedAt==default)throw new InvalidDataException("UPDATE_MANIFEST_INVALID");ParseVersion(release.Version);RequireDownloadUri(Uri.TryCreate(release.Url,UriKind.Absolute,out var uri)?uri:throw new InvalidDataException("UPDATE_URL_INVALID"));return new(release,envelope);}
    /// <summary>
    /// An equal version fails as not newer. A current version outside the three-part form throws
    /// UPDATE_MANIFEST_INVALID from ParseVersion.
    /// </summary>
    public static void RequireCompatible(UpdateRelease release,string currentVersion,int windowsBuild){if(ParseVersion(release.Version)<=ParseVersion(currentVersion))throw new InvalidOperationException("UPDATE_NOT_NEWER");if(windowsBuild<release.MinimumWindowsBuild)throw new InvalidOperationException("UPDATE_WINDOWS_UNSUPPORTED");}
}
