/*
 * Lets the agent import one paper into a workspace. It reads the workspace and paper IDs from the
 * call's arguments, fetches the paper's full details from the search service, and stores them
 * through the workspace repository. A missing argument or an unknown paper comes back as a text
 * message for the model.
 */
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

public class AddPaperToWorkspaceTool : IAgentTool
{
    private readonly ISearchService _searchService;
    private readonly IWorkspaceRepository _repository;

    public AddPaperToWorkspaceTool(ISearchService searchService, IWorkspaceRepository repository)
    {
        _searchService = searchService;
        _repository = repository;
    }

    /// <summary>
    /// The definition is built anew on each read, and its property names must match the keys that
    /// ExecuteAsync looks up.
    /// </summary>
    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "add_paper_to_workspace",
            Description = "Imports a specific paper (found via search) into the current workspace library. Use the paperId from search results.",
            Parameters = new ParameterDefinition
            {
                Type = "object",
                Properties = new Dictionary<string, PropertyDefinition>
                {
                    { "workspace_id", new() { Type = "string", Description = "The ID of the current workspace." } },
                    { "paper_id", new() { Type = "string", Description = "The ID of the paper to add (e.g. '12345')." } }
                },
                Required = new List<string> { "workspace_id", "paper_id" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        // TryGetProperty accepts either a JSON string or a plain string value. A missing,
        // non-string, null or empty ID ends the call before either service is used.
        if (!arguments.TryGetProperty<string>("workspace_id", out var workspaceId) || string.IsNullOrEmpty(workspaceId))
            return "Error: workspace_id is required.";

        if (!arguments.TryGetProperty<string>("paper_id", out var paperId) || string.IsNullOrEmpty(paperId))
            return "Error: paper_id is required.";

        // 1. Fetch full paper details
        var paper = await _searchService.GetPaperDetailsAsync(paperId);
        // A null from the search service means the ID is unknown there, and nothing is saved.
        if (paper == null)
            return $"Error: Could not find paper with ID {paperId}.";

        // 2. Save to repository associated with workspace
        await _repository.SavePaperToWorkspaceAsync(workspaceId, paper);

        // The message shows the title and ID from the fetched paper, not the raw argument.
        return $"Success: Paper '{paper.Title}' (ID: {paper.Id}) has been added to the workspace library.";
    }
}
