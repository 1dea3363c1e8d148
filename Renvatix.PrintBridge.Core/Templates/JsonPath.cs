/*
 * Resolves dot-separated paths such as "items.0.name" against a JsonElement and turns the value it
 * finds into display text.
 */
using System.Text.Json;

namespace Renvatix.PrintBridge.Core.Templates;

public static class JsonPath
{
    public static JsonElement? Select(JsonElement root, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        JsonElement cur = root;
        // Segments are trimmed and empty ones dropped, so "a..b" and "a. b" both resolve like
        // "a.b".
        foreach (string part in path.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A numeric segment indexes only into an array; on an object, "0" is looked up as a
            // property name.
            if (cur.ValueKind == JsonValueKind.Array && int.TryParse(part, out int idx))
            {
                // An out-of-range index yields null instead of throwing.
                if (idx < 0 || idx >= cur.GetArrayLength()) return null;
                cur = cur[idx];
            }
            else if (cur.ValueKind == JsonValueKind.Object && cur.TryGetProperty(part, out JsonElement child))
            {
                cur = child;
            }
            else
            {
                return null;
            }
        }

        return cur;
    }

    /// <summary>
    /// Numbers keep at most two decimals, so 3.10 shows as "3.1" and 7.00 as "7", and numbers that
    /// don't fit a decimal fall back to raw text. Booleans become "Evet" or "Hayır", and objects
    /// and arrays come back as raw JSON.
    /// </summary>
    public static string? AsDisplay(JsonElement? el) => el is not { } v ? null : v.ValueKind switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        JsonValueKind.String => v.GetString(),
        JsonValueKind.Number => v.TryGetDecimal(out decimal d) ? d.ToString("0.##") : v.GetRawText(),
        JsonValueKind.True => "Evet",
        JsonValueKind.False => "Hayır",
        _ => v.GetRawText()
    };
}
