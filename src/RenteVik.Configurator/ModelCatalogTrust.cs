/*
 * Reads a signed online model catalog, checks it against fixed limits and the running configurator
 * version, and decides whether it may replace a previously accepted catalog. Verify opens the
 * signed envelope, passes the payload to Validate, and pairs the resulting release with the raw
 * envelope bytes. RequireSuccessor then compares that pair with the last accepted one. Every
 * rejection is an InvalidDataException whose message is a short code naming the broken rule, so
 * callers can tell signature, expiry, update and rollback failures apart.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

using RenteVik.Next.Domain;

namespace RenteVik.Configurator;

public sealed record OnlineModelSpec(string Id, string Revision, string Status, ModelContextSpec Context,
        ModelReasoningSpec Reasoning, bool Images, ModelAcceptance Acceptance)
{
    /// <summary>
    /// Only a verified entry counts as ready, and only ready entries must carry the acceptance
    /// checks enforced in Validate. These derived properties are ignored by the serializer, so they
    /// play no part in the serialized comparison in RequireSuccessor.
    /// </summary>
    [JsonIgnore] public bool Ready => Status == "verified";
    [JsonIgnore]
    public ModelModalitySpec Modality =>
        new(Id, Images, Context.Source, Context.Note);
    [JsonIgnore]
    public ModelRuntimePolicy RuntimePolicy =>
        new(Id, Revision, Reasoning.Control, Reasoning.Values, Reasoning.Thinking);
}

public sealed record ModelCatalogRelease(int SchemaVersion, string Product, string Channel, long Revision,
        string MinimumConfigurator, DateTimeOffset PublishedAt, DateTimeOffset ExpiresAt, OnlineModelSpec[] Models);
public sealed record VerifiedModelCatalog(ModelCatalogRelease Release, byte[] Envelope)
{
    /// <summary>
    /// SingleOrDefault throws on duplicate ids. Validate rejects duplicates with an ordinal check,
    /// so a validated catalog yields one match or null.
    /// </summary>
    public OnlineModelSpec? Find(string id) => Release.Models.SingleOrDefault(m => m.Id == id);
}

public static class ModelCatalogTrust
{
    public const string Product = "RenteVik.Configurator.ModelCatalog";
    public const int MaximumBytes = 2 * 1024 * 1024;
    public static readonly Uri Feed =
        new("https://updates.example/codex-configurator/models/stable.json");
    /// <summary>
    /// Web defaults match property names case-insensitively, which is why Unique rejects names that
    /// differ only by case. Any JSON property without a matching member fails deserialization.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    public static ModelCatalogRelease Validate(byte[] payload, string version, DateTimeOffset now,
        bool downloading)
    {
        // An empty payload or one over 2 MiB is refused before any parsing.
        if (payload.Length is > MaximumBytes or 0)
            throw new InvalidDataException("MODEL_CATALOG_INVALID");
        // The payload is first parsed as a document so that duplicate or case-variant names are
        // refused before the bytes are bound to the record.
        using var document = JsonDocument.Parse(payload);
        Unique(document.RootElement);
        var release = JsonSerializer.Deserialize<ModelCatalogRelease>(payload, Json)
            ?? throw new InvalidDataException("MODEL_CATALOG_INVALID");
        // A release dated up to ten minutes ahead of now is tolerated. The validity window must be
        // positive and at most 90 days: a release published at day 0 may expire at any instant
        // after that, up to day 90.
        if (release.SchemaVersion != 1 || release.Product != Product
            || release.Channel != "stable" || release.Revision < 1
            || release.PublishedAt == default || release.PublishedAt > now.AddMinutes(10)
            || release.ExpiresAt <= release.PublishedAt
            || release.ExpiresAt > release.PublishedAt.AddDays(90)
            || release.Models is null || release.Models.Length > 500)
            throw new InvalidDataException("MODEL_CATALOG_INVALID");
        if (RenteVik.Configurator.Updates.UpdateTrust.ParseVersion(release.MinimumConfigurator)
            > RenteVik.Configurator.Updates.UpdateTrust.ParseVersion(version))
            throw new InvalidDataException("MODEL_CATALOG_REQUIRES_UPDATE");
        // Expiry blocks only a fresh download. With downloading false, an expired catalog still
        // validates.
        if (downloading && release.ExpiresAt <= now)
            throw new InvalidDataException("MODEL_CATALOG_EXPIRED");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Ids must be new within this catalog and absent from the bundled product models, so
        // online entries can only add models and never override bundled or GPT-family ones.
        var bundled = new ProductModels().All.Select(m => m.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var m in release.Models)
        {
            if (m is null || !Reference(m.Id) || !ProductModels.IsConversation(m.Id)
                || ProductModels.FamilyOf(m.Id) == "GPT" || bundled.Contains(m.Id)
                || !ids.Add(m.Id) || !Reference(m.Revision)
                || m.Status is not ("pending" or "verified" or "blocked")
                || m.Context is null || m.Reasoning is null || m.Acceptance is null)
                throw new InvalidDataException("MODEL_CATALOG_INVALID");
            // The context window must lie between 32,768 and 2,097,152 tokens, with an input
            // ceiling of at least 32,768 and no larger than the window.
            var c = m.Context;
            // Precedence groups the effort/budget line as (Control is effort or budget) != (Values
            // non-empty), so effort and budget need at least one value while automatic and
            // fixed-model need none. For budget, the Where drops a trailing string "default"
            // before the numeric check. That makes [1024, 8192, "default"] pass, while ["default",
            // 1024] fails because its leading string is not a number. Distinctness compares each
            // value's text form.
            if (c.Id != m.Id || c.ContextWindow is < 32_768 or > 2 * 1024 * 1024
                || c.InputCeiling is < 32_768 || c.InputCeiling > c.ContextWindow
                || c.CompactAt <= 0 || c.OutputReserve <= 0 || !Https(c.Source)
                || c.Evidence is not ("official" or "alias-reference")
                || c.Note is null or { Length: 0 } or { Length: > 2000 }
                || m.Reasoning.Models?.Length != 1 || m.Reasoning.Models[0] != m.Id
                || m.Reasoning.Control is not ("effort" or "budget" or "automatic" or "fixed-model")
                || m.Reasoning.Values is null || m.Reasoning.Values.Length > 5
                || m.Reasoning.Control is "effort" or "budget"
                    != (m.Reasoning.Values.Length > 0)
                || !Https(m.Reasoning.Source) || m.Reasoning.Note is null or { Length: 0 }
                    or { Length: > 2000 }
                || m.Reasoning.Thinking is not null and not ("enabled" or "adaptive")
                || m.Reasoning.Values.Select(v => v.ToString()).Distinct().Count()
                    != m.Reasoning.Values.Length
                || (m.Reasoning.Control == "effort" && m.Reasoning.Values.Any(v =>
                    v.ValueKind != JsonValueKind.String || v.GetString() is not
                    ("minimal" or "low" or "medium" or "high" or "xhigh" or "max")))
                || (m.Reasoning.Control == "budget" && m.Reasoning.Values.Where((v, i) =>
                    i != m.Reasoning.Values.Length - 1 || v.ValueKind != JsonValueKind.String
                    || v.GetString() != "default").Any(v =>
                    v.ValueKind != JsonValueKind.Number
                    || !v.TryGetInt32(out var budget) || budget is < 1 or > 262_144))
                || (m.Reasoning.Control == "fixed-model"
                    && m.Reasoning.Thinking is not null))
                throw new InvalidDataException("MODEL_CATALOG_INVALID");
            // Ready entries need passed chat, streaming and tool round-trip checks, plus an image
            // check when the model claims images. The checks must be dated within the 30 days up
            // to publication: for a release published at day 40, checks dated day 10 through day
            // 40 pass.
            if (m.Ready)
            {
                var a = m.Acceptance;
                if (a.Chat is not true || a.Streaming is not true || a.ToolRoundTrip is not true
                    || m.Images && a.Images is not true || !Https(a.Reference)
                    || a.CheckedAt == default || a.CheckedAt > release.PublishedAt
                    || a.CheckedAt < release.PublishedAt.AddDays(-30))
                    throw new InvalidDataException("MODEL_CATALOG_ACCEPTANCE_REQUIRED");
            }
        }
        return release;
    }
    /// <summary>
    /// The signature is checked before the catalog is read; the envelope is kept so a later
    /// republication can be compared byte for byte.
    /// </summary>
    public static VerifiedModelCatalog Verify(byte[] data, string publicKeyPem, string version, DateTimeOffset now,
        bool downloading)
    {
        if (data.Length is > MaximumBytes or 0) throw new InvalidDataException("MODEL_CATALOG_INVALID");
        // The error code passed in is the one reported for a failed signature, keeping it distinct
        // from format errors.
        var payload = RenteVik.Configurator.Updates.UpdateTrust.OpenEnvelope(data, publicKeyPem, "MODEL_CATALOG_SIGNATURE_INVALID");
        return new(Validate(payload, version, now, downloading), data);
    }
    public static void RequireSuccessor(VerifiedModelCatalog? previous, VerifiedModelCatalog next)
    {
        // With no earlier catalog, any verified release is accepted as the first.
        if (previous is null) return;
        // Revisions may only rise, and the same revision may be republished only when the envelope
        // is byte-identical. With a previous revision of 7, a next revision of 6 is rejected, and
        // so is a 7 whose signed bytes differ.
        if (next.Release.Revision < previous.Release.Revision || next.Release.Revision ==
                previous.Release.Revision
                && !next.Envelope.AsSpan().SequenceEqual(previous.Envelope))
            throw new InvalidDataException("MODEL_CATALOG_ROLLBACK_REJECTED");
        // Every model id from the previous catalog must still be listed in the next one. A model
        // revision may be kept only if its serialized entry is unchanged, so any edit needs a new
        // revision string.
        foreach (var old in previous.Release.Models)
        {
            var current = next.Find(old.Id)
                ?? throw new InvalidDataException("MODEL_CATALOG_TOMBSTONE_REQUIRED");
            if (old.Revision == current.Revision && JsonSerializer.Serialize(old, Json)
                    != JsonSerializer.Serialize(current, Json))
                throw new InvalidDataException("MODEL_CATALOG_MODEL_REVISION_REUSED");
        }
    }
    /// <summary>
    /// Rejects relative URIs, other schemes and any URI carrying user info.
    /// </summary>
    private static bool Https(string text) => Uri.TryCreate(text, UriKind.Absolute, out var u)
        && u.Scheme == "https" && u.UserInfo.Length == 0;
    private static bool Reference(string? text) =>
        text is { Length: > 0 and <= 200 } && ProfileValidator.IsReference(text);
    /// <summary>
    /// Walks every nested object and array. Names are compared ignoring case to match the
    /// case-insensitive binding, so {"id":1,"ID":2} is rejected.
    /// </summary>
    private static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in element.EnumerateObject())
            {
                if (!names.Add(p.Name)) throw new InvalidDataException("MODEL_CATALOG_INVALID");
                Unique(p.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var x in element.EnumerateArray()) Unique(x);
    }
}
