/*
 * Pages through paper search results, or fetches one paper by id, which may be null.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface ISearchService
{
    Task<IEnumerable<Paper>> SearchAsync(string query, int limit = 10, int offset = 0);
    Task<Paper?> GetPaperDetailsAsync(string paperId);
}
