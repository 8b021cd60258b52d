/*
 * Turns supplier response bodies into JsonElement values and reads their fields leniently. Parse
 * gives a detached root, or null when the body is malformed JSON. Property and Str look up keys
 * case-insensitively, Rows turns an object or array into a list of row objects, and Flag reads
 * yes/no text.
 */
using System.Text.Json;

namespace VelvoRix.Services.Suppliers;

internal static class SupplierJson
{
    public static JsonElement? Parse(string body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            // Clone detaches the root from the document, which is disposed on return; without it
            // the returned element could not be read.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static JsonElement? Property(this JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object) return null;
        // The first case-insensitive match wins, so with keys "Price" and "price" the one earlier
        // in the document is returned.
        foreach (var prop in obj.EnumerateObject())
            if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase)) return prop.Value;
        return null;
    }

    public static string? Str(this JsonElement obj, params string[] names)
    {
        foreach (var name in names)
        {
            var value = Property(obj, name);
            if (value is null) continue;
            switch (value.Value.ValueKind)
            {
                case JsonValueKind.String:
                    var text = value.Value.GetString();
                    // An empty string is skipped so that the next name is tried, e.g. Str(o, "a",
                    // "b") with a:"" and b:"x" gives "x".
                    if (text is { Length: > 0 }) return text;
                    break;
                // Numbers keep their raw JSON text, e.g. 12.50 stays "12.50"; null, object and
                // array values fall through to the next name.
                case JsonValueKind.Number: return value.Value.GetRawText();
                case JsonValueKind.True:
                case JsonValueKind.False: return value.Value.GetRawText();
            }
        }
        return null;
    }

    // Объект — одна строка, либо (при numbered) объект с числовыми ключами,
    // где каждое значение — строка; массив — его элементы-объекты.
    public static List<JsonElement> Rows(JsonElement data, bool numbered = false)
    {
        if (data.ValueKind == JsonValueKind.Object)
        {
            // With numbered set, {"0":{…},"1":{…}} yields two rows; an empty object, a non-integer
            // key or a non-object value makes the whole object one row.
            if (numbered && data.EnumerateObject().Any() &&
                data.EnumerateObject().All(p => p.Value.ValueKind == JsonValueKind.Object && int.TryParse(p.Name, out _)))
                return data.EnumerateObject().Select(p => p.Value).ToList();
            return new List<JsonElement> { data };
        }
        if (data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object).ToList();
        // Scalars and null give no rows.
        return new List<JsonElement>();
    }

    public static bool Flag(string? value)
    {
        var v = value?.Trim().ToLowerInvariant();
        // Null gives false; text is trimmed and lowercased first, so " YES " is true, while "0" or
        // "no" is false.
        return v is "1" or "true" or "да" or "y" or "yes";
    }
}
