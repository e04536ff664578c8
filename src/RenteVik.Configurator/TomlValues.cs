/*
 * Adds a lookup to Tomlyn tables that returns null when the key is absent.
 */
using Tomlyn.Model;

namespace RenteVik.Configurator;

/// <summary>Extension methods for TomlTable.</summary>
internal static class TomlValues
{
    public static object? GetValueOrDefault(this TomlTable table, string key) => table.TryGetValue(key, out var v) ? v : null;
}
