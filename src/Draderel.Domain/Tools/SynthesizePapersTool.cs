using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Lets the agent ask for consensus, contradictions and gaps across papers. It loads a workspace's
/// papers through the repository, keeps only the listed IDs when a JSON array is given, and returns
/// the AI service's synthesis of what is left. The flow matches the summarize and pattern tools;
/// only the AI call and the messages differ.
/// </summary>
public class SynthesizePapersTool : IAgentTool
{
    private readonly IAiService _aiService;
    private readonly IWorkspaceRepository _repository;

    public SynthesizePapersTool(IAiService aiService, IWorkspaceRepository repository)
    {
        _aiService = aiService;
        _repository = repository;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "synthesize_papers",
            Description = "Synthesizes findings from multiple papers to find consensus, contradictions, and gaps. Best for answering high-level research questions.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "workspace_id", new() { Type = "string", Description = "The ID of the current workspace." } },
                    { "paper_ids", new() { Type = "array", Description = "Optional list of specific paper IDs to synthesize. If omitted, all papers in the workspace are used." } }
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

        // The ID filter is used only when the argument is a JsonElement whose kind is Array.
        // Otherwise the whole workspace is synthesized.
        if (arguments.TryGetValue("paper_ids", out var pIdsObj) && pIdsObj is JsonElement jsonElement)
        {
            if (jsonElement.ValueKind == JsonValueKind.Array)
            {
                // JSON null entries are dropped, so ["a", null] keeps only "a".
                var targetIds = jsonElement.EnumerateArray()
                    .Select(x => x.GetString())
                    .Where(x => x != null)
                    .ToList();
                
                // The filter is deferred and is enumerated by Any and again by the AI service.
                // Unknown IDs simply match no paper.
                papers = papers.Where(p => targetIds.Contains(p.Id));
            }
        }

        // An empty workspace and a filter with no matches both end here, before any AI call is
        // made.
        if (!papers.Any())
            return "No papers found to synthesize.";

        return await _aiService.SynthesizeFindingsAsync(papers);
    }
}
