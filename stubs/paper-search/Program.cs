// Stand-in for the paper-search API (graph v1): GET /graph/v1/paper/search, /graph/v1/paper/{id}
// and /graph/v1/paper/DOI:{doi}, answered from the made-up papers in papers.json.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

// Answers paper search and single-paper lookup from the papers array of a JSON file read once at
// startup, and prints each request with its resulting status.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("DRADEREL_PAPER_SEARCH_URL") ?? "http://127.0.0.1:8765");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

var dataFile = builder.Configuration["papers"] ?? Path.Combine(AppContext.BaseDirectory, "papers.json");
var papers = (JsonNode.Parse(File.ReadAllText(dataFile))?["papers"] as JsonArray ?? []).OfType<JsonObject>().ToList();
var stopWords = new HashSet<string> { "the", "and", "for", "with", "from", "about", "into", "its", "that", "this", "these", "are", "was", "not" };

app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{context.Request.Method} {context.Request.Path}{context.Request.QueryString} -> {context.Response.StatusCode}");
});

// Papers holding at least one query word (case-insensitive, in title or abstract), ranked by the
// words found, a title hit counting double; ties keep the file order.
app.MapGet("/graph/v1/paper/search", (string? query, int? offset, int? limit, string? fields) =>
{
    var words = Regex.Matches((query ?? string.Empty).ToLowerInvariant(), @"[\p{L}\p{N}]+")
        .Select(m => m.Value)
        .Where(w => w.Length >= 3 && !stopWords.Contains(w))
        .Distinct()
        .ToList();
    var ranked = papers
        .Select(p => (Paper: p, Score: words.Sum(w => (Holds(p, "title", w) ? 2 : 0) + (Holds(p, "abstract", w) ? 1 : 0))))
        .Where(x => x.Score > 0)
        .OrderByDescending(x => x.Score)
        .Select(x => x.Paper)
        .ToList();

    var from = Math.Max(0, offset ?? 0);
    var count = Math.Clamp(limit ?? 10, 1, 100);
    var reply = new JsonObject
    {
        ["total"] = ranked.Count,
        ["offset"] = from,
        ["data"] = new JsonArray(ranked.Skip(from).Take(count).Select(p => (JsonNode)WithFields(p, fields)).ToArray())
    };
    if (from + count < ranked.Count) reply["next"] = from + count;
    return Results.Json(reply);
});

// A catch-all, because a DOI holds slashes: /graph/v1/paper/DOI:10.5555/abc.123
app.MapGet("/graph/v1/paper/{**id}", (string id, string? fields) =>
{
    id = Uri.UnescapeDataString(id);
    var paper = id.StartsWith("DOI:", StringComparison.OrdinalIgnoreCase)
        ? papers.FirstOrDefault(p => string.Equals(p["externalIds"]?["DOI"]?.ToString(), id[4..], StringComparison.OrdinalIgnoreCase))
        : papers.FirstOrDefault(p => p["paperId"]?.ToString() == id);
    return paper == null
        ? Results.Json(new { error = "Paper not found" }, statusCode: 404)
        : Results.Json(WithFields(paper, fields));
});

app.Lifetime.ApplicationStarted.Register(() =>
    Console.WriteLine($"Paper-search stand-in listening on {string.Join(", ", app.Urls)} ({papers.Count} papers)"));
app.Run();

static bool Holds(JsonObject paper, string field, string word) =>
    paper[field]?.ToString().Contains(word, StringComparison.OrdinalIgnoreCase) == true;

/// <summary>paperId plus the fields asked for (all when none are named).</summary>
static JsonObject WithFields(JsonObject paper, string? fields)
{
    // With no fields named, the whole record comes back, unlike the public graph API, which then
    // returns only paperId and title.
    if (string.IsNullOrWhiteSpace(fields)) return (JsonObject)paper.DeepClone();
    var result = new JsonObject { ["paperId"] = paper["paperId"]?.DeepClone() };
    foreach (var field in fields.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
    {
        if (field != "paperId" && paper.TryGetPropertyValue(field, out var value)) result[field] = value?.DeepClone();
    }
    return result;
}
