using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Gives the agent a comparison across papers. It loads a workspace's papers from the repository
/// and narrows them to the requested IDs when a list is given. It then passes what remains to the
/// AI service's commonality analysis and returns that text as is.
/// </summary>
public class AnalyzePatternsTool : IAgentTool
{
    private readonly IAiService _aiService;
    private readonly IWorkspaceRepository _repository;

    public AnalyzePatternsTool(IAiService aiService, IWorkspaceRepository repository)
    {
        _aiService = aiService;
        _repository = repository;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "analyze_patterns",
            Description = "Identifies common themes, methodologies, or findings across multiple papers. Useful for comparative research.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "workspace_id", new() { Type = "string", Description = "The ID of the current workspace." } },
                    { "paper_ids", new() { Type = "array", Description = "Optional list of specific paper IDs to analyze. If omitted, all papers in the workspace are used." } }
                },
                Required = new List<string> { "workspace_id" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        // Any non-null value is accepted here and turned into text with ToString, so a JSON string
        // element yields its content.
        if (!arguments.TryGetValue("workspace_id", out var wsObj) || wsObj == null)
            return "Error: workspace_id is required.";

        string workspaceId = wsObj.ToString() ?? string.Empty;
        IEnumerable<Paper> papers = await _repository.GetPapersForWorkspaceAsync(workspaceId);

        // The filter applies only when the value arrived as a JsonElement holding an array. Any
        // other value is ignored, and every paper in the workspace is used.
        if (arguments.TryGetValue("paper_ids", out var pIdsObj) && pIdsObj is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                // JSON null entries are dropped, so ["a", null] leaves only "a" to match against.
                var targetIds = jsonElement.EnumerateArray()
                    .Select(x => x.GetString())
                    .Where(x => x != null)
                    .ToList();
                
                // The filter is lazy and runs when Any and the AI service enumerate it. IDs that
                // are not in the workspace simply match nothing.
                papers = papers.Where(p => targetIds.Contains(p.Id));
            }
        }

        // This covers both an empty workspace and a filter that matched no paper, so the AI
        // service is not called with an empty set.
        if (!papers.Any())
            return "No papers found to analyze.";

        return await _aiService.AnalyzeCommonalitiesAsync(papers);
    }
}
