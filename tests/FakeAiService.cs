/*
 * Lets tests script the AI service. Each chat call stores a copy of the messages it was sent and
 * returns the next reply queued in ChatReplies. The three paper methods all store the papers they
 * get and return one text naming the paper ids. Every other member throws NotSupportedException,
 * so a test that reaches one fails at once.
 */
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Tests;

/// <summary>
/// Answers chat turns from a script and records what the tools hand it; members no test uses throw.
/// </summary>
internal class FakeAiService : IAiService
{
    /// <summary>
    /// Replies are taken in the order they were queued. A chat call made while the queue is empty
    /// throws InvalidOperationException from Dequeue, so a test must queue one reply for each call
    /// it expects.
    /// </summary>
    public Queue<ChatMessage> ChatReplies { get; } = new();
    public List<List<ChatMessage>> ChatRequests { get; } = new();
    public List<Paper> PapersReceived { get; } = new();

    public string CurrentModel { get; set; } = "fake";
    public string PreferredLanguage { get; set; } = "EN";

    public Task<ChatMessage> ChatWithToolsAsync(IEnumerable<ChatMessage> messages, IEnumerable<ToolDefinition>? tools = null)
    {
        // ToList copies the messages at the moment of the call, so later changes to the caller's
        // sequence do not alter what was recorded.
        ChatRequests.Add(messages.ToList());
        return Task.FromResult(ChatReplies.Dequeue());
    }

    public Task<string> SynthesizeFindingsAsync(IEnumerable<Paper> papers)
    {
        PapersReceived.AddRange(papers);
        // For papers with ids "a" and "b" the result is "synthesis of a,b". The papers sequence is
        // enumerated twice, once by AddRange and once here.
        return Task.FromResult("synthesis of " + string.Join(",", papers.Select(p => p.Id)));
    }

    /// <summary>
    /// Both methods route through SynthesizeFindingsAsync, so their papers also land in
    /// PapersReceived and their text also starts with "synthesis of".
    /// </summary>
    public Task<string> SummarizeCollectionAsync(IEnumerable<Paper> papers) => SynthesizeFindingsAsync(papers);
    public Task<string> AnalyzeCommonalitiesAsync(IEnumerable<Paper> papers) => SynthesizeFindingsAsync(papers);

    public Task InitializeAsync() => throw new NotSupportedException();
    public Task<bool> IsAvailableAsync() => throw new NotSupportedException();
    public Task<bool> IsOllamaInstalledAsync() => throw new NotSupportedException();
    public Task<bool> IsModelInstalledAsync(string modelName) => throw new NotSupportedException();
    public Task InstallModelAsync(string modelName) => throw new NotSupportedException();
    public Task<List<string>> GetInstalledModelsAsync() => throw new NotSupportedException();
    public Task<string> SummarizeAsync(string text) => throw new NotSupportedException();
    public Task<(string Summary, string Findings, string Methodology)> AnalyzePaperAsync(string text) => throw new NotSupportedException();
    public Task<string> GenerateAsync(string prompt) => throw new NotSupportedException();
    public IAsyncEnumerable<string> PeerReviewAsync(string text) => throw new NotSupportedException();
    public IAsyncEnumerable<string> ParaphraseAsync(string text) => throw new NotSupportedException();
    public IAsyncEnumerable<string> GrammarCheckAsync(string text) => throw new NotSupportedException();
}
