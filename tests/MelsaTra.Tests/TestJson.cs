using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelsaTra.Tests;

/// <summary>
/// Commands as the helper's read loop hands them on: a parsed JSON line. Single quotes stand for
/// double quotes so the literals stay readable.
/// </summary>
internal static class TestJson
{
    internal static JsonElement Parse(string json) =>
        JsonDocument.Parse(json.Replace('\'', '"')).RootElement;

    internal static JsonElement Of(object value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// A copy with the value at a dotted path ("candidates.0.objective") set to the given JSON,
    /// or removed when it is null.
    /// </summary>
    internal static JsonElement With(JsonElement json, string path, string? value)
    {
        var root = JsonNode.Parse(json.GetRawText())!;
        var parts = path.Split('.');
        var parent = root;
        foreach (var part in parts[..^1])
            parent = int.TryParse(part, out var index) ? parent[index]! : parent[part]!;
        var node = value is null ? null : JsonNode.Parse(value.Replace('\'', '"'));
        if (parent is JsonArray array) array[int.Parse(parts[^1])] = node;
        else if (value is null) parent.AsObject().Remove(parts[^1]);
        else parent[parts[^1]] = node;
        return JsonDocument.Parse(root.ToJsonString()).RootElement;
    }
}
