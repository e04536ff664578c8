/*
 * Loads per-model context budgets once from an embedded JSON resource, validates every entry and
 * serves them by id. Each spec derives a compaction limit and an output reserve from its window
 * figures and writes them into a configuration entry.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenteVik.Next.Domain;
namespace RenteVik.Configurator;

/// <summary>Reviewed per-model context budgets, compiled into the installer.</summary>
public sealed record ModelContextSpec(string Id,int ContextWindow,int? MaxInputTokens,string Source,string Evidence,string Note)
{
    [JsonIgnore] public int InputCeiling=>MaxInputTokens??ContextWindow;
    /// <summary>
    /// Compaction starts at 85% of the window or 16384 below the input ceiling, whichever is lower,
    /// and the long arithmetic keeps large windows from overflowing. Example: a window of 400000
    /// with max input 272000 gives min(340000, 255616) = 255616, and the reserve is min(65536,
    /// 144384) = 65536.
    /// </summary>
    [JsonIgnore] public int CompactAt=>Math.Min((int)(ContextWindow*85L/100L),InputCeiling-16384);
    [JsonIgnore] public int OutputReserve=>Math.Min(65536,ContextWindow-CompactAt);
    [JsonIgnore]
    public string Description=>$"{Evidence}; {ModelContextCatalog.ReviewedAt}; {Source}; {Note}";

    public void Write(JsonObject entry)
    {
        entry["context_window"]=ContextWindow;
        // Both keys get the same window, and this method leaves other keys in the entry untouched.
        entry["max_context_window"]=ContextWindow;
        entry["auto_compact_token_limit"]=CompactAt;
    }
}

public static class ModelContextCatalog
{
    public const string ReviewedAt="2026-10-05";
    public static IEnumerable<ModelContextSpec> All=>models.Values.OrderBy(m=>m.Id,StringComparer.Ordinal);
    public static ModelContextSpec? Find(string id)=>models.GetValueOrDefault(id);

    private static ImmutableDictionary<string,ModelContextSpec> Load()
    {
        using var stream=typeof(ModelContextCatalog).Assembly.GetManifestResourceStream("RenteVik.Configurator.ModelContexts.json")??throw new InvalidDataException("MODEL_CONTEXT_CATALOG_MISSING");
        var specs=System.Text.Json.JsonSerializer.Deserialize<ModelContextSpec[]>(stream,new System.Text.Json.JsonSerializerOptions{PropertyNameCaseInsensitive=true})?? throw new InvalidDataException("MODEL_CONTEXT_CATALOG_INVALID");
        var values=ImmutableDictionary.CreateBuilder<string,ModelContextSpec>(StringComparer.Ordinal);
        foreach(var model in specs)
        {
            // Rejects non-conversation ids, the excluded family, non-positive or inconsistent
            // budgets, non-https sources and unknown evidence kinds. The next line rejects
            // duplicate ids, and a single bad entry fails the whole load.
            if(!ProductModels.IsConversation(model.Id)||ProductModels.FamilyOf(model.Id)=="GPT"||model.ContextWindow<=0||model.InputCeiling<=0||model.InputCeiling>model.ContextWindow||model.CompactAt<=0||model.OutputReserve<=0||!Uri.TryCreate(model.Source,UriKind.Absolute,out var source)||source.Scheme!="https"||model.Evidence is not "official" and not "alias-reference")throw new InvalidDataException("MODEL_CONTEXT_CATALOG_INVALID");
            if(!values.TryAdd(model.Id,model))throw new InvalidDataException("MODEL_CONTEXT_CATALOG_INVALID");
        }
        return values.ToImmutable();
    }

    /// <summary>
    /// The catalog is built in the static initializer, so a failed Load surfaces as a
    /// TypeInitializationException on first use of the catalog.
    /// </summary>
    private static readonly ImmutableDictionary<string,ModelContextSpec> models=Load();
}
