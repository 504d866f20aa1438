using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Linq;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Finds a paper by ID in any workspace and returns the text extracted from its downloaded PDF, cut
/// to a fixed length for the agent. It walks the workspaces through the repository, asks for each
/// one's papers in turn, and stops at the first paper whose ID matches exactly.
/// </summary>
public class ReadDocumentTool : IAgentTool
{
    private readonly IStorageService _storageService;
    private readonly IPdfService _pdfService;
    private readonly IWorkspaceRepository _workspaceRepository;

    public ReadDocumentTool(IStorageService storageService, IPdfService pdfService, IWorkspaceRepository workspaceRepository)
    {
        _storageService = storageService;
        _pdfService = pdfService;
        _workspaceRepository = workspaceRepository;
    }

    /// <summary>
    /// The argument key here is "paperId", unlike the snake_case keys of the workspace tools, and
    /// ExecuteAsync reads the same key.
    /// </summary>
    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "read_document",
            Description = "Read the full content of a document/paper provided its ID. Useful for deep analysis of locally stored papers.",
            Parameters = new ParameterDefinition
            {
                Properties = new()
                {
                    { "paperId", new() { Type = "string", Description = "The unique ID (Guid) of the paper to read." } }
                },
                Required = new() { "paperId" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        if (!arguments.TryGetValue("paperId", out var pid) || pid == null) return "Error: Missing paperId parameter.";
        string paperId = pid.ToString() ?? string.Empty;
        if (string.IsNullOrEmpty(paperId)) return "Error: Invalid paperId.";

        // The search costs one repository call per workspace until a match is found. A paper saved
        // in several workspaces is read from the first workspace returned.
        var workspaces = await _workspaceRepository.GetAllWorkspacesAsync();
        foreach (var ws in workspaces)
        {
            var papers = await _workspaceRepository.GetPapersForWorkspaceAsync(ws.Id);
            var paper = papers.FirstOrDefault(p => p.Id == paperId);
            if (paper != null)
            {
                // Only locally downloaded PDFs can be read.
                if (string.IsNullOrEmpty(paper.LocalPdfPath))
                {
                    return $"Error: This paper does not have a local PDF version downloaded.";
                }

                // A recorded path whose file is not on disk leads to the error below rather than a
                // failed extraction.
                if (System.IO.File.Exists(paper.LocalPdfPath))
                {
                    // Extracted text longer than 10000 characters is cut to its first 10000 plus
                    // "...", so a 25000-character paper returns 10003 characters.
                    string text = await _pdfService.ExtractTextAsync(paper.LocalPdfPath);
                    // Limit text length to avoid context overflow
                    return text.Length > 10000 ? text.Substring(0, 10000) + "..." : text;
                }
                
                return $"Error: Physical PDF file not found for this paper.";
            }
        }

        // This is reached only when no workspace holds a paper with this exact ID.
        return "Error: Paper or Document not found. Ensure the ID is correct and it exists in a workspace.";
    }
}
