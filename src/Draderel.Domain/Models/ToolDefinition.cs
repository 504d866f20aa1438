/*
 * Serializable schema for a tool offered to the model. It holds a type, then a function with a
 * name, a description, and JSON-Schema-style parameters that list each property's type and
 * description and the names that are required.
 */
using System.Text.Json.Serialization;

namespace Draderel.Domain.Models;

/// <summary>
/// A tool offered to the chat API, in the shape both Ollama and OpenAI-compatible endpoints take.
/// </summary>
public class ToolDefinition
{
    [JsonPropertyName("type")]
    public string Type { get; set; } = "function";

    [JsonPropertyName("function")]
    public FunctionDefinition Function { get; set; } = new();
}

public class FunctionDefinition
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("parameters")]
    public ParameterDefinition Parameters { get; set; } = new();
}

public class ParameterDefinition
{
    /// <summary>
    /// By default the parameters form an object schema with no properties and nothing required, so
    /// a tool without arguments needs no further setup.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "object";

    [JsonPropertyName("properties")]
    public Dictionary<string, PropertyDefinition> Properties { get; set; } = new();

    [JsonPropertyName("required")]
    public List<string> Required { get; set; } = new();
}

public class PropertyDefinition
{
    /// <summary>
    /// Each property is typed string unless set otherwise.
    /// </summary>
    [JsonPropertyName("type")]
    public string Type { get; set; } = "string";

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;
}
