/*
 * Builds a model catalog for a deployment from a bundled JSON catalog. Template parses the bundled
 * text, which may be a bare array or an object holding a "models" array, and picks one entry as a
 * template. Build clones that entry and overwrites its identity, context limits, reasoning levels,
 * instructions, tool mode and input modalities from the plan and policy. It then returns the JSON
 * text of an object holding a "models" array. When the plan's model is a tuned profile, each other
 * tuned profile is added as a hidden entry with its own limits.
 */
namespace RenteVik.Next.Adapters.Codex;

using System.Text.Json.Nodes;
using RenteVik.Next.Domain;
using RenteVik.Next.Application;

public sealed record CatalogPolicy(CodexToolSurface Tools, bool NativeImages, string Instructions);

public static class CatalogWriter
{
    internal static JsonObject Template(string bundledCatalog)
    {
        JsonNode? root;
        // Parse failures are rethrown as InvalidDataException, so callers get one exception type
        // for every malformed catalog.
        try { root = JsonNode.Parse(bundledCatalog); } catch (System.Text.Json.JsonException) { throw new System.IO.InvalidDataException("INVALID_BUNDLED_CATALOG"); }
        var models = root as JsonArray ?? (root as JsonObject)?["models"] as JsonArray;
        if (models is null) throw new System.IO.InvalidDataException("INVALID_BUNDLED_CATALOG");
        if (models.Count == 0) throw new System.IO.InvalidDataException("CORE_CATALOG_EMPTY");
        var entries = models.OfType<JsonObject>().Where(m => (m["slug"] as JsonValue)?.TryGetValue<string>(out var s) == true && !string.IsNullOrWhiteSpace(s)).ToArray();
        // Any element that is not an object with a non-blank string slug rejects the whole catalog
        // instead of being skipped; for example, 3 models with one slug missing give 2 entries and
        // throw.
        if (entries.Length != models.Count) throw new System.IO.InvalidDataException("INVALID_BUNDLED_CATALOG");
        // The lookup tries a fixed slug, then the first slug with a fixed prefix, then the first
        // entry, which exists because an empty list has already thrown.
        return entries.FirstOrDefault(m => m["slug"]!.GetValue<string>() == "gpt-5.6-sol")
            ?? entries.FirstOrDefault(m => m["slug"]!.GetValue<string>().StartsWith("gpt-", System.StringComparison.Ordinal))
            ?? entries[0];
    }

    public static string Build(DeploymentPlan plan, string bundledCatalog, CatalogPolicy policy)
    {
        // Cloning detaches the entry from the parsed array, since a node that already has a parent
        // cannot be added to the new catalog array.
        var entry = Template(bundledCatalog).DeepClone().AsObject();
        var model = plan.Profile;
        entry["slug"] = model.ModelId; entry["display_name"] = model.DisplayName; entry["description"] = model.DisplayName;
        entry["context_window"] = model.ContextWindow; entry["max_context_window"] = model.ContextWindow; entry["auto_compact_token_limit"] = model.AutoCompactLimit;
        entry["default_reasoning_level"] = plan.Effort;
        entry["supported_reasoning_levels"] = new JsonArray(model.Efforts.Select(e => (JsonNode)new JsonObject { ["effort"] = e, ["description"] = e }).ToArray());
        entry["base_instructions"] = policy.Instructions;
        entry.Remove("model_messages");
        entry.Remove("comp_hash");
        // Only the code-mode surface sets tool_mode; any other surface removes a value inherited
        // from the template.
        if (policy.Tools == CodexToolSurface.CodeMode) entry["tool_mode"] = "code_mode_only"; else entry.Remove("tool_mode");
        entry["input_modalities"] = policy.NativeImages ? new JsonArray("text", "image") : new JsonArray("text");
        entry["prefer_websockets"] = false; entry["supports_search_tool"] = false; entry["use_responses_lite"] = false;
        entry["visibility"] = "list";
        var catalog = new JsonArray(entry);
        var profiles = new TunedProfiles().Models;
        // Hidden entries are added only when the active model is a tuned profile; otherwise the
        // catalog holds one entry.
        if (profiles.Any(choice => choice.Id == model.ModelId))
        {
            foreach (var choice in profiles.Where(choice => choice.Id != model.ModelId))
            {
                // Each hidden entry clones the configured entry, so it keeps the same instructions
                // and tool settings and changes only its limits, efforts and modalities.
                var historical = entry.DeepClone().AsObject();
                historical["slug"] = choice.Id; historical["display_name"] = choice.Name;
                historical["description"] = choice.Name + "（旧会话保存的型号；重新配置后请明确选择当前已应用的型号）";
                historical["context_window"] = choice.ContextWindow; historical["max_context_window"] = choice.ContextWindow; historical["auto_compact_token_limit"] = choice.CompactAt; historical["default_reasoning_level"] = choice.DefaultEffort;
                historical["supported_reasoning_levels"] = new JsonArray(choice.Efforts.Select(e => (JsonNode)new JsonObject { ["effort"] = e, ["description"] = e }).ToArray());
                historical["input_modalities"] = choice.SupportsImages ? new JsonArray("text", "image") : new JsonArray("text");
                historical["visibility"] = "hide";
                catalog.Add(historical);
            }
        }
        return new JsonObject { ["models"] = catalog }.ToJsonString();
    }
}
