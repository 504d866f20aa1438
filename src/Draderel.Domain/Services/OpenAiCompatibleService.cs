/*
 * Sends prompts and chat histories to an OpenAI-style chat completions endpoint and returns the
 * reply text or message. Configure sets the key and base address that later requests use. Until it
 * runs, the key is empty, IsAvailableAsync reports false, and requests go out without a bearer
 * header. The task-specific methods build a prompt, either through OllamaAIPrompts or from a
 * bullet list of paper titles and fields, and pass it to GenerateAsync, which sends one user
 * message and reads the first choice's content. ChatWithToolsAsync sends a whole message list with
 * optional tool definitions and returns role, content and any tool calls. The model-management
 * members return fixed results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Domain.Services;

public class OpenAiCompatibleService : IAiService
{
    private readonly HttpClient _httpClient;
    private readonly ILoggerService _logger;
    private string _apiKey = "";
    // Requests are sent to absolute addresses under this one: a used HttpClient's BaseAddress
    // cannot change, and Configure may run again.
    private Uri _baseAddress = new("https://api.openai.com/v1/");
    
    public string CurrentModel { get; set; } = "gpt-4o";
    public string PreferredLanguage { get; set; } = "EN";

    public OpenAiCompatibleService(HttpClient httpClient, ILoggerService logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public void Configure(string apiKey, string baseUrl)
    {
        _apiKey = apiKey;
        if (!string.IsNullOrEmpty(baseUrl))
        {
            _baseAddress = new Uri(baseUrl);
        }
        else
        {
            _baseAddress = new Uri("https://api.openai.com/v1/");
        }
        
        _httpClient.DefaultRequestHeaders.Authorization = 
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
    }

    /// <summary>
    /// An empty key returns false without sending anything. Any thrown error, such as a network
    /// failure, a timeout or an unreachable host, also yields false instead of propagating.
    /// </summary>
    public async Task<bool> IsAvailableAsync()
    {
        if (string.IsNullOrEmpty(_apiKey)) return false;
        try
        {
            var response = await _httpClient.GetAsync(new Uri(_baseAddress, "models"));
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<string> SummarizeAsync(string text)
    {
        var prompt = OllamaAIPrompts.Summarize(text);
        return await GenerateAsync(prompt);
    }

    public async Task<(string Summary, string Findings, string Methodology)> AnalyzePaperAsync(string text)
    {
        var prompt = OllamaAIPrompts.AnalyzePaper(text);
        var response = await GenerateAsync(prompt);
        return AiResponseParser.ParseAnalysisResponse(response);
    }

    public async Task<ChatMessage> ChatWithToolsAsync(IEnumerable<ChatMessage> messages, IEnumerable<ToolDefinition>? tools = null)
    {
        // The default serializer options keep null members. A null tools argument is therefore
        // sent as "tools": null, and messages without tool calls carry null tool_calls and
        // tool_call_id.
        var requestBody = new
        {
            model = CurrentModel,
            messages = messages.Select(m => new { 
                role = m.Role, 
                content = m.Content,
                tool_calls = m.ToolCalls,
                tool_call_id = m.ToolCallId
            }),
            tools = tools?.Select(t => new { type = "function", function = t.Function }),
            stream = false
        };

        var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(new Uri(_baseAddress, "chat/completions"), content);

        // A non-success status throws with the endpoint's reply, so callers report a failure
        // instead of taking it for a model reply.
        if (!response.IsSuccessStatusCode) 
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}", null, response.StatusCode);

        var responseString = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseString);
        // Only the first choice is read; a body without "choices" or "message" throws here too.
        var messageObj = doc.RootElement.GetProperty("choices")[0].GetProperty("message");
        
        // A JSON null content becomes an empty string and a null role becomes "assistant", but a
        // missing content or role property throws.
        var result = new ChatMessage {
            Role = messageObj.GetProperty("role").GetString() ?? "assistant",
            Content = messageObj.GetProperty("content").GetString() ?? string.Empty
        };

        // When the reply has no tool_calls property, ToolCalls keeps whatever default ChatMessage
        // gives it.
        if (messageObj.TryGetProperty("tool_calls", out var toolCallsElement))
        {
            result.ToolCalls = JsonSerializer.Deserialize<List<ToolCall>>(toolCallsElement.GetRawText());
        }
        
        return result;
    }

    private string CleanJsonResponse(string input) => AiResponseParser.CleanJsonResponse(input);

    /// <summary>
    /// Each call is stateless: only this single user message is sent, with no earlier turns. For
    /// example, PreferredLanguage "TR" appends a blank line and "Give your response in TR." to the
    /// prompt.
    /// </summary>
    public async Task<string> GenerateAsync(string prompt)
    {
        var requestBody = new
        {
            model = CurrentModel,
            // The same language line the local service adds to every prompt.
            messages = new[] { new { role = "user", content = prompt + $"\n\nGive your response in {PreferredLanguage}." } },
            stream = false
        };

        var content = new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
        var response = await _httpClient.PostAsync(new Uri(_baseAddress, "chat/completions"), content);
        
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"API Error {(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}", null, response.StatusCode);

        var responseString = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(responseString);
        // Null content yields an empty string. A reply missing choices, message or content throws,
        // as does an empty choices array on the index.
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
    }

    public async Task<string> SynthesizeFindingsAsync(IEnumerable<Paper> papers)
    {
        // Each paper becomes one "- Title: Findings" line. An empty collection gives an empty
        // context that is still sent.
        var paperContext = string.Join("\n", papers.Select(p => $"- {p.Title}: {p.Findings}"));
        var prompt = OllamaAIPrompts.SynthesizeFindings(paperContext);
        return await GenerateAsync(prompt);
    }

    public async Task<string> SummarizeCollectionAsync(IEnumerable<Paper> papers)
    {
        var paperContext = string.Join("\n", papers.Select(p => $"- {p.Title}: {p.Summary}"));
        var prompt = OllamaAIPrompts.SummarizeCollection(paperContext);
        return await GenerateAsync(prompt);
    }

    public async Task<string> AnalyzeCommonalitiesAsync(IEnumerable<Paper> papers)
    {
        var paperContext = string.Join("\n", papers.Select(p => $"- {p.Title}: Findings: {p.Findings}, Methodology: {p.Methodology}"));
        var prompt = OllamaAIPrompts.AnalyzeCommonalities(paperContext);
        return await GenerateAsync(prompt);
    }

    public async Task<string> ChatAsync(string message, string context)
    {
        var prompt = OllamaAIPrompts.Chat(message, context);
        return await GenerateAsync(prompt);
    }

    /// <summary>
    /// The whole reply arrives as a single item after the request completes, so the three streaming
    /// members below each yield exactly one string.
    /// </summary>
    public async IAsyncEnumerable<string> GenerateStreamAsync(string prompt)
    {
        yield return await GenerateAsync(prompt);
    }

    public IAsyncEnumerable<string> PeerReviewAsync(string text) => GenerateStreamAsync(OllamaAIPrompts.PeerReview(text));
    public IAsyncEnumerable<string> ParaphraseAsync(string text) => GenerateStreamAsync(OllamaAIPrompts.Paraphrase(text));
    public IAsyncEnumerable<string> GrammarCheckAsync(string text) => GenerateStreamAsync(OllamaAIPrompts.GrammarCheck(text));

    /// <summary>
    /// These report the endpoint as ready with CurrentModel as its only model, and
    /// InstallModelAsync does nothing.
    /// </summary>
    public Task<bool> IsOllamaInstalledAsync() => Task.FromResult(true);
    public Task<bool> IsModelInstalledAsync(string modelName) => Task.FromResult(true);
    public Task<List<string>> GetInstalledModelsAsync() => Task.FromResult(new List<string> { CurrentModel });
    public Task InstallModelAsync(string modelName) => Task.CompletedTask;
}
