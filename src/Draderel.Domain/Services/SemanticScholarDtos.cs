/*
 * Plain classes that System.Text.Json fills from the paper-search API's JSON. A search response
 * wraps a list of papers, and each paper nests its authors, external ids and open-access PDF link.
 * Fields missing from the reply stay null, except the citation count and the author name, which
 * get 0 and an empty string.
 */
using System.Text.Json.Serialization;

namespace Draderel.Domain.Services;

/// <summary>
/// The JSON shapes the paper-search API returns for /paper/search and /paper/{id}.
/// </summary>
public class SemanticScholarSearchResponse
{
    [JsonPropertyName("data")]
    public List<SemanticScholarPaperDto>? Data { get; set; }
}

public class SemanticScholarPaperDto
{
    [JsonPropertyName("paperId")]
    public string? PaperId { get; set; }

    [JsonPropertyName("title")]
    public string? Title { get; set; }

    [JsonPropertyName("abstract")]
    public string? Abstract { get; set; }

    [JsonPropertyName("authors")]
    public List<SemanticScholarAuthorDto>? Authors { get; set; }

    [JsonPropertyName("year")]
    public int? Year { get; set; }

    [JsonPropertyName("venue")]
    public string? Venue { get; set; }

    [JsonPropertyName("externalIds")]
    public SemanticScholarExternalIdsDto? ExternalIds { get; set; }

    /// <summary>
    /// This is a plain int, so a missing key gives 0, while an explicit JSON null here makes
    /// deserialization throw.
    /// </summary>
    [JsonPropertyName("citationCount")]
    public int CitationCount { get; set; }

    [JsonPropertyName("openAccessPdf")]
    public SemanticScholarOpenAccessPdfDto? OpenAccessPdf { get; set; }

    [JsonPropertyName("url")]
    public string? Url { get; set; }
}

public class SemanticScholarAuthorDto
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}

public class SemanticScholarExternalIdsDto
{
    /// <summary>
    /// The key is the upper-case DOI, which default serializer options match case-sensitively.
    /// </summary>
    [JsonPropertyName("DOI")]
    public string? Doi { get; set; }
}

public class SemanticScholarOpenAccessPdfDto
{
    [JsonPropertyName("url")]
    public string? Url { get; set; }
}
