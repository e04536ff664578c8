using System.Text.Json.Nodes;
using RenteVik.Next.Adapters.Codex;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator;
/// <summary>
/// Decides whether the built-in web search can be used and disables the lite Responses mode for
/// gpt- models.
/// </summary>
internal static class ProductSearchPolicy
{
    public static string Apply(
        string config, JsonArray models, DeploymentPlan plan, SearchMode mode)
    {
        if (!Enum.IsDefined(mode)) throw new InvalidDataException("SEARCH_MODE_INVALID");
        // Native search needs all four: NativeForGpt mode requested, no adapter host, the Responses
        // protocol and a model id starting with "gpt-".
        bool native = mode is SearchMode.NativeForGpt && !plan.NeedsAdapterHost &&
            plan.Route.Protocol == WireProtocol.Responses &&
            plan.Profile.ModelId.StartsWith("gpt-", StringComparison.Ordinal);
        foreach (JsonObject model in models.OfType<JsonObject>())
        {
            // Applied to every gpt- slug whatever the search mode, so the catalog is changed even
            // when native is false.
            if (model["slug"]?.GetValue<string>()?.StartsWith("gpt-", StringComparison.Ordinal) == true)
            {
                model["use_responses_lite"] = false;
            }
        }
        return ConfigArtifactBuilder.ConfigureSearch(config, native);
    }
}
