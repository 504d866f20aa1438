/*
 * Turns raw model replies into usable text. Code fences are stripped first, then a JSON analysis
 * object is split into three strings; if parsing fails, the whole cleaned reply becomes the
 * summary.
 */
using System.Text.Json;

namespace Draderel.Domain.Services;

public static class AiResponseParser
{
    /// <summary>
    /// Removes Markdown code fences (``` or ```json) around a reply.
    /// </summary>
    public static string CleanJsonResponse(string input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        var text = input.Trim();
        if (text.StartsWith("```"))
        {
            // Drops the opening fence line along with any language tag. When there is no newline,
            // only the leading backticks go; for example, ```{}``` becomes {} once the closing
            // fence is cut.
            var firstLineEnd = text.IndexOf('\n');
            text = firstLineEnd == -1 ? text.TrimStart('`') : text.Substring(firstLineEnd + 1);
        }
        if (text.EndsWith("```")) text = text.Substring(0, text.Length - 3);
        return text.Trim();
    }

    /// <summary>
    /// Reads the JSON the analysis prompt asks for. A reply that is not such JSON becomes the
    /// summary, with empty findings and methodology.
    /// </summary>
    public static (string Summary, string Findings, string Methodology) ParseAnalysisResponse(string response)
    {
        var json = CleanJsonResponse(response);
        try
        {
            using var doc = JsonDocument.Parse(json);
            // A JSON array or scalar at the root also falls back to the plain-text result.
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                return (Read(doc.RootElement, "summary"), Read(doc.RootElement, "findings"), Read(doc.RootElement, "methodology"));
            }
        }
        catch (JsonException)
        {
        }
        return (json, string.Empty, string.Empty);
    }

    private static string Read(JsonElement root, string name)
    {
        foreach (var property in root.EnumerateObject())
        {
            // Keys match without regard to case, and the first match wins.
            if (!property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            // An array becomes one item per line, with strings unquoted and other items as raw
            // JSON, so ["a",1] gives a and 1 on two lines; a number or object gives its raw JSON.
            return property.Value.ValueKind switch
            {
                JsonValueKind.String => property.Value.GetString() ?? string.Empty,
                JsonValueKind.Array => string.Join("\n", property.Value.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText())),
                _ => property.Value.GetRawText()
            };
        }
        return string.Empty;
    }
}
