using System.Text.Json;
using System.Text.Json.Nodes;
using Tomlyn;
using Tomlyn.Model;
using RenteVik.Next.Adapters.Windows;
using RenteVik.Next.Application;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator;

/// <summary>Reads recorded plan documents, whose tables carry the plan's and binding's own field names.</summary>
public static class AdapterPlanStore
{
    /// <summary>
    /// A plan document must be a plain file of at most 4 MiB, the cap every other plan read uses.
    /// </summary>
    public static void Verify(string planJsonPath)
    {
        ManagedPaths.RejectLinks(planJsonPath);
        if (!File.Exists(planJsonPath) || new FileInfo(planJsonPath).Length > 4 * 1024 * 1024)
            throw new InvalidDataException("PLAN_DOCUMENT_INVALID");
    }

    /// <summary>
    /// Only a table is a binding; any other value means the envelope has none.
    /// </summary>
    public static AdapterRuntimeBinding? ReadBinding(object? tomlValue) =>
        tomlValue is TomlTable table ? TomlContract.Read<AdapterRuntimeBinding>(table) : null;
}

public static class TomlContract
{
    public static DeploymentPlan Plan(TomlTable table) =>
        Read<DeploymentPlan>(table) ?? throw new InvalidDataException("PLAN_DOCUMENT_INVALID");

    internal static T? Read<T>(TomlTable table) => Node(table).Deserialize<T>();

    /// <summary>
    /// Plan documents are the JSON the product writes; they are read into the table model a TOML
    /// document gives, so one set of ownership rules reads them. JSON nulls have no TOML form and
    /// are left out.
    /// </summary>
    public static TomlTable Document(string path) =>
        Model(JsonNode.Parse(File.ReadAllBytes(path))) as TomlTable ?? throw new InvalidDataException("PLAN_DOCUMENT_INVALID");

    private static object Model(JsonNode? node) => node switch
    {
        JsonObject table => table.Where(p => p.Value is not null).Aggregate(new TomlTable(), (t, p) => { t[p.Key] = Model(p.Value); return t; }),
        JsonArray array => array.Aggregate(new TomlArray(), (a, item) => { a.Add(Model(item)); return a; }),
        JsonValue value when value.GetValueKind() == JsonValueKind.String => value.GetValue<string>(),
        JsonValue value when value.GetValueKind() == JsonValueKind.Number => value.TryGetValue<long>(out var whole) ? whole : value.GetValue<double>(),
        JsonValue value when value.GetValueKind() is JsonValueKind.True or JsonValueKind.False => value.GetValue<bool>(),
        _ => throw new InvalidDataException("PLAN_DOCUMENT_INVALID"),
    };

    private static JsonNode? Node(object? value) => value switch
    {
        TomlTable table => new JsonObject(table.Select(p => KeyValuePair.Create(p.Key, Node(p.Value)))),
        TomlTableArray tables => new JsonArray(tables.Select(Node).ToArray()),
        TomlArray array => new JsonArray(array.Select(Node).ToArray()),
        TomlDateTime date => JsonValue.Create(date.DateTime),
        null => null,
        _ => JsonValue.Create(value),
    };
}

public static class ConversationGeneration
{
    /// <summary>
    /// Refuses serializer reference metadata ($id, $ref, $values) at any depth, so one part of an
    /// envelope can never stand in for another.
    /// </summary>
    public static void AssertNoNestedReferences(object root)
    {
        switch (root)
        {
            case TomlTable table:
                foreach (var (key, value) in table)
                {
                    if (key.StartsWith('$')) throw new InvalidDataException("PLAN_REFERENCE_NOT_ALLOWED");
                    if (value is not null) AssertNoNestedReferences(value);
                }
                break;
            case TomlTableArray tables:
                foreach (var table in tables) AssertNoNestedReferences(table);
                break;
            case TomlArray array:
                foreach (var value in array) if (value is not null) AssertNoNestedReferences(value);
                break;
        }
    }
}
