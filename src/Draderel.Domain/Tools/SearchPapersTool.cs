using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Draderel.Domain.Tools;

/// <summary>
/// Runs a paper search for the agent and formats the hits as a numbered text list. Each hit shows
/// its title, ID, year and an abstract cut to 300 characters.
/// </summary>
public class SearchPapersTool : IAgentTool
{
    private readonly ISearchService _searchService;

    public SearchPapersTool(ISearchService searchService)
    {
        _searchService = searchService;
    }

    public ToolDefinition Definition => new()
    {
        Function = new FunctionDefinition
        {
            Name = "search_papers",
            Description = "Search for academic papers using a query string. Returns a list of papers with IDs, titles, and snippets.",
            Parameters = new ParameterDefinition
            {
                Properties = new()
                {
                    { "query", new() { Type = "string", Description = "The search query (e.g., 'quantum computing', 'machine learning in healthcare')" } },
                    { "limit", new() { Type = "integer", Description = "Maximum number of results to return (default 5)" } }
                },
                Required = new() { "query" }
            }
        }
    };

    public async Task<string> ExecuteAsync(Dictionary<string, object> arguments)
    {
        if (!arguments.TryGetProperty<string>("query", out var query) || string.IsNullOrEmpty(query))
            return "Error: Missing query parameter.";

        // A missing limit, or one that is not a JSON number fitting in an int, falls back to 5.
        int limit = arguments.TryGetProperty<int>("limit", out var l) ? l : 5;

        // The third argument is always 0 here.
        var results = await _searchService.SearchAsync(query, limit, 0);
        
        var sb = new StringBuilder();
        sb.AppendLine($"Search results for '{query}':");
        // i starts at 1 and ends one past the number of results, so it also serves as the empty
        // check at the end.
        int i = 1;
        foreach (var paper in results)
        {
            sb.AppendLine($"{i}. TITLE: {paper.Title}");
            sb.AppendLine($"   ID: {paper.Id}");
            sb.AppendLine($"   YEAR: {paper.Year}");
            // Abstracts over 300 characters become their first 300 plus "...". A null abstract
            // makes the length test false and prints as empty.
            sb.AppendLine($"   ABSTRACT: {(paper.Abstract?.Length > 300 ? paper.Abstract.Substring(0, 300) + "..." : paper.Abstract)}");
            sb.AppendLine();
            i++;
        }

        // i still at 1 means no result was written, so only the header would have been in the
        // builder.
        return i == 1 ? "No relevant papers found for this query." : sb.ToString();
    }
}
