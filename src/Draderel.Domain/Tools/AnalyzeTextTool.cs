using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Lets the agent summarize any block of text by passing the "text" argument straight to the AI
/// service's summarizer; no repository is involved.
/// </summary>
public class AnalyzeTextTool : IAgentTool
{
    private readonly IAiService _aiService;

    public AnalyzeTextTool(IAiService aiService)
    {
        _aiService = aiService;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "summarize_text",
            Description = "Quickly summarizes a specific block of text or a snippet extracted from a document.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "text", new() { Type = "string", Description = "The raw text to summarize." } }
                },
                Required = new List<string> { "text" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        if (!arguments.TryGetValue("text", out var textObj) || textObj == null)
            return "Error: text is required.";

        // Any non-null value is turned into text with ToString, so a JSON string element yields
        // its content.
        string text = textObj.ToString() ?? string.Empty;
        // Whitespace-only text gets a message back instead of a call to the AI service.
        if (string.IsNullOrWhiteSpace(text))
            return "No text provided to summarize.";

        return await _aiService.SummarizeAsync(text);
    }
}
