using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Lists the papers stored in one workspace as plain text for the agent. It reads them through the
/// repository and writes each paper's title, ID and whether its AI analysis has been done.
/// </summary>
public class ListPapersTool : IAgentTool
{
    private readonly IWorkspaceRepository _repository;

    public ListPapersTool(IWorkspaceRepository repository)
    {
        _repository = repository;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "list_papers_in_workspace",
            Description = "Lists all academic papers currently stored in your local workspace library. Use this to see what you have before searching externally or synthesizing.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "workspace_id", new() { Type = "string", Description = "The ID of the current workspace." } }
                },
                Required = new List<string> { "workspace_id" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        // Any non-null value is accepted and turned into text with ToString. An empty string is
        // passed on to the repository unchecked.
        if (!arguments.TryGetValue("workspace_id", out var wsObj) || wsObj == null)
            return "Error: workspace_id is required.";

        string workspaceId = wsObj.ToString() ?? string.Empty;
        var papers = await _repository.GetPapersForWorkspaceAsync(workspaceId);

        // An empty library gets a short message instead of a header with no entries.
        if (!papers.Any())
            return "Your workspace library is currently empty.";

        var sb = new StringBuilder();
        sb.AppendLine("Papers in current workspace library:");
        // Each paper takes three lines plus a blank separator, for example "- TITLE: X", "  ID:
        // 1", "  ANALYZED: No".
        foreach (var paper in papers)
        {
            sb.AppendLine($"- TITLE: {paper.Title}");
            sb.AppendLine($"  ID: {paper.Id}");
            sb.AppendLine($"  ANALYZED: {(paper.IsAnalyzed ? "Yes" : "No")}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
