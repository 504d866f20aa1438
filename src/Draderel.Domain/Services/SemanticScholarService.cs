/*
 * Fetches paper metadata from the Semantic Scholar Graph API and maps it into the domain Paper
 * model. Keyword searches and lookups by id or DOI all go through one GET helper. That helper
 * deserializes JSON and retries rate-limited calls with growing delays. The public methods turn
 * failures into empty lists or null instead of throwing.
 */
using System.Net;
using System.Net.Http.Json;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Domain.Services;

public class SemanticScholarService : ISearchService
{
    private readonly HttpClient _httpClient;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Read once, when the type is first used; changing the environment variable later has no
    /// effect on this process.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("DRADEREL_S2_URL") ?? "https://api.semanticscholar.org/graph/v1";

    public SemanticScholarService(HttpClient httpClient, ILoggerService logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("DraderelScholarAgent/1.0");
    }

    public async Task<IEnumerable<Paper>> SearchAsync(string query, int limit = 10, int offset = 0)
    {
        if (string.IsNullOrWhiteSpace(query)) return new List<Paper>();

        try
        {
            // DOI-shaped queries bypass keyword search and ignore limit, returning zero or one
            // paper on the first page and none on later ones.
            if (IsDoi(query))
            {
                var doiResult = offset == 0 ? await GetPaperByDoiAsync(query) : null;
                return doiResult != null ? new List<Paper> { doiResult } : new List<Paper>();
            }

            // Request fields include year, externalIds (for DOI), and pagination offset
            var url = $"{BaseUrl}/paper/search?query={Uri.EscapeDataString(query)}&offset={offset}&limit={limit}&fields=paperId,title,abstract,authors,year,venue,externalIds,citationCount,openAccessPdf,url";
            
            var response = await SendRequestWithRetryAsync<SemanticScholarSearchResponse>(url);

            if (response?.Data == null) return new List<Paper>();

            // Results without an abstract are dropped, so a page can hold fewer than limit papers
            // even when more exist.
            return response.Data
                .Where(d => !string.IsNullOrWhiteSpace(d.Abstract))
                .Select(MapToPaper)
                .ToList();
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
        {
            // Reached only after the retry helper rethrows a fifth consecutive 429. Other request
            // failures are already logged by the helper and returned as null.
            _logger.LogWarning($"SemanticScholar Rate Limit hit during search for: {query}");
            return new List<Paper>();
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error searching SemanticScholar for: {query}", ex);
            return new List<Paper>();
        }
    }

    public async Task<Paper?> GetPaperDetailsAsync(string paperId)
    {
        try
        {
            var fields = "paperId,title,abstract,authors,year,venue,externalIds,citationCount,openAccessPdf,url";
            var url = $"{BaseUrl}/paper/{paperId}?fields={fields}";
            
            // Null here means the request failed or the body was JSON null; both become a null
            // result.
            var dto = await SendRequestWithRetryAsync<SemanticScholarPaperDto>(url);
            return dto != null ? MapToPaper(dto) : null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error getting details for paperId: {paperId}", ex);
            return null;
        }
    }

    private async Task<Paper?> GetPaperByDoiAsync(string doi)
    {
        try
        {
            // The query is trimmed and its URL prefix stripped again here, because IsDoi cleaned
            // only a copy of it.
            doi = CleanDoi(doi.Trim());
            var fields = "paperId,title,abstract,authors,year,venue,externalIds,citationCount,openAccessPdf,url";
            var url = $"{BaseUrl}/paper/DOI:{doi}?fields={fields}";

            var dto = await SendRequestWithRetryAsync<SemanticScholarPaperDto>(url);
            return dto != null ? MapToPaper(dto) : null;
        }
        catch (Exception ex)
        {
            _logger.LogError($"Error getting paper by DOI: {doi}", ex);
            return null;
        }
    }

    private bool IsDoi(string query)
    {
        var candidate = CleanDoi(query.Trim());
        return candidate.StartsWith("10.") && candidate.Contains("/");
    }

    private string CleanDoi(string input)
    {
        if (input.StartsWith("http") || input.StartsWith("doi.org"))
        {
            // Everything before the first "10." is discarded. An http input with no "10." is
            // returned unchanged.
            var index = input.IndexOf("10.");
            if (index != -1) return input.Substring(index);
        }
        return input;
    }

    private Paper MapToPaper(SemanticScholarPaperDto dto)
    {
        // A missing id gets a fresh random GUID, so mapping the same id-less record twice gives
        // different ids. Url prefers the open-access PDF link over the paper page.
        return new Paper
        {
            Id = dto.PaperId ?? Guid.NewGuid().ToString(),
            Title = dto.Title ?? "Untitled",
            Abstract = dto.Abstract ?? "No abstract available.",
            Authors = dto.Authors?.Select(a => a.Name).ToArray() ?? Array.Empty<string>(),
            Venue = dto.Venue,
            Year = dto.Year,
            Url = dto.OpenAccessPdf?.Url ?? dto.Url,
            PdfUrl = dto.OpenAccessPdf?.Url,
            Doi = dto.ExternalIds?.Doi,
            CitationsCount = dto.CitationCount
        };
    }

    private async Task<T?> SendRequestWithRetryAsync<T>(string url)
    {
        int maxRetries = 5;
        // Over five attempts, the waits between them are 2000, 4000, 8000 and 16000 ms, about 30
        // seconds in total before the fifth 429 is rethrown.
        int delay = 2000;

        for (int i = 0; i < maxRetries; i++)
        {
            try
            {
                return await _httpClient.GetFromJsonAsync<T>(url);
            }
            catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.TooManyRequests)
            {
                _logger.LogWarning($"SemanticScholar Rate Limit (429). Retry {i + 1}/{maxRetries} in {delay}ms.");
                
                if (i == maxRetries - 1)
                {
                    _logger.LogError("SemanticScholar Rate Limit exceeded max retries.", ex);
                    throw;
                }

                await Task.Delay(delay);
                delay *= 2; 
            }
            catch (Exception ex)
            {
                // Any error other than a 429, including other HTTP status errors and JSON parse
                // failures, is logged and returns default without a retry.
                _logger.LogError($"SemanticScholar request failed: {url}", ex);
                return default;
            }
        }
        return default;
    }
}
