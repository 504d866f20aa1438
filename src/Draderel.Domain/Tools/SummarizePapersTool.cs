using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Gives the agent one combined summary of several papers. It loads the workspace's papers from the
/// repository, narrows them to the requested IDs when a JSON array of IDs is supplied, and hands
/// the rest to the AI service's collection summarizer. The returned text goes back unchanged.
/// </summary>
public class SummarizePapersTool : IAgentTool
{
    private readonly IAiService _aiService;
    private readonly IWorkspaceRepository _repository;

    public SummarizePapersTool(IAiService aiService, IWorkspaceRepository repository)
    {
        _aiService = aiService;
        _repository = repository;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "summarize_papers",
            Description = "Creates a unified summary of a collection of papers. Useful for getting an overview of a specific research area.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "workspace_id", new() { Type = "string", Description = "The ID of the current workspace." } },
                    { "paper_ids", new() { Type = "array", Description = "Optional list of specific paper IDs to summarize. If omitted, all papers in the workspace are used." } }
                },
                Required = new List<string> { "workspace_id" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        if (!arguments.TryGetValue("workspace_id", out var wsObj) || wsObj == null)
            return "Error: workspace_id is required.";

        // Any non-null value is accepted and turned into text with ToString, so a JSON string
        // element yields its content.
        string workspaceId = wsObj.ToString() ?? string.Empty;
        IEnumerable<Paper> papers = await _repository.GetPapersForWorkspaceAsync(workspaceId);

        // Only a JsonElement holding an array narrows the set. Any other value, or a non-array
        // element, leaves every workspace paper in play.
        if (arguments.TryGetValue("paper_ids", out var pIdsObj) && pIdsObj is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                // JSON null entries are removed, so ["a", null] filters on "a" alone.
                var targetIds = jsonElement.EnumerateArray()
                    .Select(x => x.GetString())
                    .Where(x => x != null)
                    .ToList();
                
                // The filter is lazy and is evaluated by Any below and again by the AI service.
                // IDs absent from the workspace just match nothing.
                papers = papers.Where(p => targetIds.Contains(p.Id));
            }
        }

        // This catches both an empty workspace and an ID list that matched nothing, so the
        // summarizer always gets at least one paper.
        if (!papers.Any())
            return "No papers found to summarize.";

        return await _aiService.SummarizeCollectionAsync(papers);
    }
}
