/*
 * Contract for the AI back end. It covers the current model and language, checks for the local
 * server and its installed models, and model installs. It also covers one-shot tasks that return
 * whole text or a tool-aware chat message, and three review tasks that stream their reply as text
 * chunks.
 */
using Draderel.Domain.Models;

namespace Draderel.Domain.Interfaces;

public interface IAiService
{
    string CurrentModel { get; set; }
    string PreferredLanguage { get; set; }

    Task InitializeAsync();
    Task<bool> IsAvailableAsync();
    Task<bool> IsOllamaInstalledAsync();
    Task<bool> IsModelInstalledAsync(string modelName);
    Task InstallModelAsync(string modelName);
    Task<List<string>> GetInstalledModelsAsync();

    Task<string> SummarizeAsync(string text);
    Task<(string Summary, string Findings, string Methodology)> AnalyzePaperAsync(string text);
    Task<ChatMessage> ChatWithToolsAsync(IEnumerable<ChatMessage> messages, IEnumerable<ToolDefinition>? tools = null);
    Task<string> SynthesizeFindingsAsync(IEnumerable<Paper> papers);
    Task<string> SummarizeCollectionAsync(IEnumerable<Paper> papers);
    Task<string> AnalyzeCommonalitiesAsync(IEnumerable<Paper> papers);
    Task<string> GenerateAsync(string prompt);

    IAsyncEnumerable<string> PeerReviewAsync(string text);
    IAsyncEnumerable<string> ParaphraseAsync(string text);
    IAsyncEnumerable<string> GrammarCheckAsync(string text);
}
