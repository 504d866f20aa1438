using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Runs the AI service's structured analysis on the supplied text and flattens its three parts into
/// one labelled text block for the agent.
/// </summary>
public class DeepAnalyzePaperTool : IAgentTool
{
    private readonly IAiService _aiService;

    public DeepAnalyzePaperTool(IAiService aiService)
    {
        _aiService = aiService;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "analyze_paper_deep",
            Description = "Performs a structured deep analysis of a paper's content, extracting its summary, methodology, and core findings separately.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "text", new() { Type = "string", Description = "The full text or abstract of the paper to analyze." } }
                },
                Required = new List<string> { "text" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        if (!arguments.TryGetValue("text", out var textObj) || textObj == null)
            return "Error: text is required.";

        string text = textObj.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return "No text provided to analyze.";

        // The tuple is deconstructed by position as summary, findings, methodology. The output
        // below reorders the parts so that methodology comes before findings.
        var (summary, findings, methodology) = await _aiService.AnalyzePaperAsync(text);

        // For example, summary S, methodology M and findings F come back as "SUMMARY:" then S, a
        // blank line, "METHODOLOGY:" then M, a blank line, "FINDINGS:" then F.
        return $"SUMMARY:\n{summary}\n\nMETHODOLOGY:\n{methodology}\n\nFINDINGS:\n{findings}";
    }
}
