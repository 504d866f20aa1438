/*
 * JSON shapes for a tool call that the model requests: an id, a type, and a function name with its
 * arguments. The arguments converter accepts either a JSON object or a string holding one, so both
 * reply styles read into the same dictionary.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Draderel.Domain.Models;

public class ToolCall
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("type")]
    public string Type { get; set; } = "function";

    [JsonPropertyName("function")]
    public ToolCallFunction Function { get; set; } = new();
}

public class ToolCallFunction
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Ollama sends the arguments as a JSON object, OpenAI-compatible endpoints as a string that
    /// holds one; both read into JsonElement values.
    /// </summary>
    [JsonPropertyName("arguments")]
    [JsonConverter(typeof(ToolArgumentsConverter))]
    public Dictionary<string, object> Arguments { get; set; } = new();
}

public class ToolArgumentsConverter : JsonConverter<Dictionary<string, object>>
{
    public override Dictionary<string, object> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A string token is parsed again as JSON, and blank text gives an empty dictionary; for
        // example, the string {"q":"x"} yields one entry, q.
        if (reader.TokenType == JsonTokenType.String)
        {
            var text = reader.GetString();
            return string.IsNullOrWhiteSpace(text)
                ? new Dictionary<string, object>()
                : JsonSerializer.Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>();
        }
        // A JSON null gives an empty dictionary rather than null, so Arguments is never null after
        // reading.
        if (reader.TokenType == JsonTokenType.Null) return new Dictionary<string, object>();
        return JsonSerializer.Deserialize<Dictionary<string, object>>(ref reader) ?? new Dictionary<string, object>();
    }

    public override void Write(Utf8JsonWriter writer, Dictionary<string, object> value, JsonSerializerOptions options)
    {
        // Writing always emits a JSON object, never the string form.
        JsonSerializer.Serialize(writer, value);
    }
}
