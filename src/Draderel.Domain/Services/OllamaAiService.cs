/*
 * Wraps a local model server reached over HTTP at localhost port 11434, together with its `ollama`
 * command-line tool, behind IAiService. The /api/tags endpoint answers availability and
 * model-listing questions. Process calls to the executable check its version, list models when the
 * server is down, and pull new models. Each text task builds a prompt with OllamaAIPrompts and
 * runs it through GenerateStreamAsync; GenerateAsync joins that stream into one string, and the
 * review, paraphrase and grammar methods return the stream itself. CurrentModel and
 * PreferredLanguage are read on every request, so a change applies to the next call, and
 * tool-aware chat instead sends one non-streaming request to /api/chat.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Domain.Services;

public class OllamaAiService : IAiService
{
    public string CurrentModel { get; set; } = "qwen3:8b";
    public string PreferredLanguage { get; set; } = "EN";
    private readonly HttpClient _httpClient;
    private readonly ILoggerService _logger;
    /// <summary>
    /// Starts at MinValue so the first unreachable-server warning is always logged; after that
    /// IsAvailableAsync logs at most one warning per LogThrottleMinutes window, so failures at
    /// minutes 0, 4 and 11 log only at 0 and 11.
    /// </summary>
    private DateTime _lastOllamaErrorLogged = DateTime.MinValue;
    private const int LogThrottleMinutes = 10;

    public OllamaAiService(HttpClient httpClient, ILoggerService logger)
    {
        _httpClient = httpClient;
        _logger = logger;
        // Setting BaseAddress here lets every request below use relative paths such as /api/tags
        // and /api/generate.
        _httpClient.BaseAddress = new Uri("http://localhost:11434");
        _httpClient.Timeout = TimeSpan.FromMinutes(5);
    }

    public Task InitializeAsync()
    {
        // There is nothing to prepare, since the constructor already configured the client, so
        // calling this once, many times or never makes no difference.
        return Task.CompletedTask;
    }

    public async Task<bool> IsAvailableAsync()
    {
        try 
        {
            // Any success status counts as reachable; a non-success status returns false without
            // logging, and only exceptions reach the throttled warning.
            var response = await _httpClient.GetAsync("/api/tags");
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            if (DateTime.Now - _lastOllamaErrorLogged > TimeSpan.FromMinutes(LogThrottleMinutes))
            {
                _logger.LogWarning($"Ollama service not reachable: {ex.Message}");
                _lastOllamaErrorLogged = DateTime.Now;
            }
            return false;
        }
    }

    public async Task<bool> IsOllamaInstalledAsync()
    {
        try
        {
            // Exit code 0 from `ollama --version` means installed; a missing executable makes
            // Process.Start throw, which the catch turns into false.
            var processInfo = new ProcessStartInfo
            {
                FileName = "ollama",
                Arguments = "--version",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = processInfo };
            process.Start();
            await process.WaitForExitAsync();
            return process.ExitCode == 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning($"Ollama not found in PATH: {ex.Message}");
            return false;
        }
    }

    public async Task<bool> IsModelInstalledAsync(string modelName)
    {
        try
        {
            // Try API first as it's more reliable for service-based checks
            if (await IsAvailableAsync())
            {
                var models = await GetInstalledModelsAsync();
                return models.Contains(modelName) || models.Contains(modelName + ":latest");
            }

            // Fallback to CLI if API is down
            var processInfo = new ProcessStartInfo
            {
                FileName = "ollama",
                Arguments = "list",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = new Process { StartInfo = processInfo };
            process.Start();
            
            // Standard output is read to the end before waiting for exit, so the child never
            // stalls on a full output pipe while this method waits.
            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            
            // The first column of the CLI table holds the names; they are matched as the API's are.
            var names = output.Split('\n').Select(line => line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault());
            return names.Contains(modelName) || names.Contains(modelName + ":latest");
        }
        catch (Exception ex)
        {
            // Any failure returns false, so a broken check looks the same to callers as a model
            // that is not installed.
            _logger.LogError($"Error checking if model {modelName} is installed", ex);
            return false;
        }
    }

    public async Task InstallModelAsync(string modelName)
    {
        try 
        {
            _logger.LogInfo($"Starting pull for model: {modelName}");
            
            var processInfo = new ProcessStartInfo
            {
                FileName = "ollama",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes the model name as one argument, with no quoting needed.
            processInfo.ArgumentList.Add("pull");
            processInfo.ArgumentList.Add(modelName);

            using var process = new Process { StartInfo = processInfo };
            process.Start();
            // The progress output is read and dropped, so a long pull never blocks on full pipes.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            await process.WaitForExitAsync();
            // A nonzero exit code is only logged, not thrown, so this method completes normally
            // whether or not the pull succeeded.
            _logger.LogInfo($"Model pull finished: {modelName} (Exit Code: {process.ExitCode})");
        }
        catch (Exception ex)
        {
            _logger.LogError($"Failed to install model: {modelName}", ex);
        }
    }

    public async Task<List<string>> GetInstalledModelsAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("/api/tags");
            if (!response.IsSuccessStatusCode) 
            {
                _logger.LogWarning($"Ollama tags API returned {response.StatusCode}");
                return new List<string>();
            }

            var json = await response.Content.ReadAsStringAsync();
            // Expects a root object with a models array whose entries carry a name. Entries
            // without a name are skipped, and a null name becomes "unknown". A missing models
            // property, a failed status and any exception all give an empty list.
            var doc = JsonDocument.Parse(json);
            var models = new List<string>();
            if (doc.RootElement.TryGetProperty("models", out var modelsElement))
            {
                foreach (var element in modelsElement.EnumerateArray())
                {
                    if (element.TryGetProperty("name", out var nameElement))
                    {
                        models.Add(nameElement.GetString() ?? "unknown");
                    }
                }
            }
            return models;
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to get installed models via API", ex);
            return new List<string>();
        }
    }

    public async Task<string> SummarizeAsync(string text)
    {
        var prompt = OllamaAIPrompts.Summarize(text);

        return await GenerateAsync(prompt);
    }

    public async Task<(string Summary, string Findings, string Methodology)> AnalyzePaperAsync(string text)
    {
        // Truncate text if it's too long to avoid context window errors
        string refinedText = text.Length > 12000 
            ? text.Substring(0, 8000) + "\n[...]\n" + text.Substring(text.Length - 4000)
            : text;

        var prompt = OllamaAIPrompts.AnalyzePaper(refinedText);

        var response = await GenerateAsync(prompt);
        // AiResponseParser splits the single reply into the summary, findings and methodology
        // parts of the returned tuple.
        return AiResponseParser.ParseAnalysisResponse(response);
    }

    public async Task<ChatMessage> ChatWithToolsAsync(IEnumerable<ChatMessage> messages, IEnumerable<ToolDefinition>? tools = null)
    {
        // The anonymous objects' property names become the JSON keys sent to the chat endpoint,
        // and stream false asks for one complete JSON reply instead of a line stream.
        var requestBody = new
        {
            model = CurrentModel,
            messages = messages.Select(m => new { role = m.Role, content = m.Content, tool_calls = m.ToolCalls, tool_call_id = m.ToolCallId }),
            tools = tools,
            stream = false
        };

        var response = await _httpClient.PostAsync("/api/chat", new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json"));
        
        // A failed status is logged with its body and becomes an assistant message carrying an
        // error text, so callers still get a ChatMessage; transport errors and malformed replies
        // are not caught here and propagate.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync();
            _logger.LogError($"Ollama Chat Error: {response.StatusCode} - {error} | Model: {CurrentModel}");
            return new ChatMessage { Role = "assistant", Content = "Error: Failed to get response from AI." };
        }

        var json = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        // GetProperty throws if message, role or content is absent, while tool_calls is optional
        // and ToolCalls stays unset without it.
        var messageElement = root.GetProperty("message");
        var result = new ChatMessage
        {
            Role = messageElement.GetProperty("role").GetString() ?? "assistant",
            Content = messageElement.GetProperty("content").GetString() ?? string.Empty
        };

        if (messageElement.TryGetProperty("tool_calls", out var toolCallsElement))
        {
            // The raw tool_calls JSON is deserialized into ToolCall objects, so its shape must
            // match ToolCall's serialized property names.
            result.ToolCalls = JsonSerializer.Deserialize<List<ToolCall>>(toolCallsElement.GetRawText());
        }

        return result;
    }

    public async Task<string> SynthesizeFindingsAsync(IEnumerable<Paper> papers)
    {
        // Each paper becomes one line such as "- Title: Findings", and an empty collection yields
        // an empty string that still goes into the prompt; the two methods below join papers the
        // same way.
        var combined = string.Join("\n", papers.Select(p => $"- {p.Title}: {p.Findings}"));
        var prompt = OllamaAIPrompts.SynthesizeFindings(combined);

        return await GenerateAsync(prompt);
    }

    public async Task<string> SummarizeCollectionAsync(IEnumerable<Paper> papers)
    {
        var combined = string.Join("\n", papers.Select(p => $"- {p.Title}: {p.Summary}"));
        var prompt = OllamaAIPrompts.SummarizeCollection(combined);

        return await GenerateAsync(prompt);
    }

    public async Task<string> AnalyzeCommonalitiesAsync(IEnumerable<Paper> papers)
    {
        var combined = string.Join("\n", papers.Select(p => $"- {p.Title}: Findings: {p.Findings}, Methodology: {p.Methodology}"));
        var prompt = OllamaAIPrompts.AnalyzeCommonalities(combined);

        return await GenerateAsync(prompt);
    }

    public async Task<string> ChatAsync(string message, string context)
    {
        var prompt = OllamaAIPrompts.Chat(message, context);

        return await GenerateAsync(prompt);
    }

    private string CleanJsonResponse(string input)
    {
        return AiResponseParser.CleanJsonResponse(input);
    }

    private StringContent CreateRequestContent(string prompt, bool stream) 
    {
        // The language instruction is appended to every generate prompt, so "EN" adds "Give your
        // response in EN." after a blank line.
        string fullPrompt = prompt + $"\n\nGive your response in {PreferredLanguage}.";
        var requestBody = new
        {
            model = CurrentModel,
            prompt = fullPrompt,
            stream = stream
        };

        return new StringContent(JsonSerializer.Serialize(requestBody), Encoding.UTF8, "application/json");
    }

    public async Task<string> GenerateAsync(string prompt)
    {
        var sb = new StringBuilder();
        // Joins the streamed chunks; on a failed status the stream yields nothing, so the result
        // is an empty string rather than an exception.
        await foreach (var token in GenerateStreamAsync(prompt))
        {
            sb.Append(token);
        }
        return sb.ToString();
    }

    public async IAsyncEnumerable<string> GenerateStreamAsync(string prompt)
    {
        var content = CreateRequestContent(prompt, true);
        var request = new HttpRequestMessage(HttpMethod.Post, "/api/generate") { Content = content };
        
        // ResponseHeadersRead returns once headers arrive, so lines can be read while the server
        // is still generating, and the response stays open until enumeration ends.
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        if (!response.IsSuccessStatusCode)
        {
            _logger.LogError($"AI Stream Error: {response.StatusCode}");
            yield break;
        }

        using var stream = await response.Content.ReadAsStreamAsync();
        using var reader = new StreamReader(stream);
        
        var buffer = new StringBuilder();
        var tokenCount = 0;
        const int tokensPerEvent = 5; // Emit tokens every N chunks to reduce UI event pressure

        // Each non-blank line is parsed as its own JSON object carrying one piece of the reply.
        while (await reader.ReadLineAsync() is string line)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            
            string token = "";
            try {
                using var doc = JsonDocument.Parse(line);
                
                if (doc.RootElement.TryGetProperty("response", out var tokenElement))
                {
                    token = tokenElement.GetString() ?? "";
                }

                if (doc.RootElement.TryGetProperty("done", out var doneElement))
                {
                    doneElement.GetBoolean();
                }
            } catch (Exception ex) {
                // A line that fails to parse is logged and leaves the token empty, so the stream
                // continues with the next line.
                _logger.LogWarning($"Failed to parse AI response line: {ex.Message}");
            }

            // Lines with no response text are skipped and do not count toward the batch size.
            if (string.IsNullOrEmpty(token)) continue;

            buffer.Append(token);
            // With five tokens per batch, twelve tokens produce chunks after the fifth and tenth
            // tokens, and the last two come out after the loop.
            if (++tokenCount >= tokensPerEvent)
            {
                yield return buffer.ToString();
                buffer.Clear();
                tokenCount = 0;
            }
        }
        
        // Emit any remaining buffered tokens
        if (buffer.Length > 0)
        {
            yield return buffer.ToString();
        }
    }

    public IAsyncEnumerable<string> PeerReviewAsync(string text)
    {
        // The prompt is built at once, but no request is sent until the caller begins enumerating
        // the returned stream; the two methods below work the same way.
        var prompt = OllamaAIPrompts.PeerReview(text);
        return GenerateStreamAsync(prompt);
    }

    public IAsyncEnumerable<string> ParaphraseAsync(string text)
    {
        var prompt = OllamaAIPrompts.Paraphrase(text);
        return GenerateStreamAsync(prompt);
    }

    public IAsyncEnumerable<string> GrammarCheckAsync(string text)
    {
        var prompt = OllamaAIPrompts.GrammarCheck(text);
        return GenerateStreamAsync(prompt);
    }
}
