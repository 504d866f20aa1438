/*
 * Holds the papers chosen as sources for the current workspace, the generated report text and a
 * chat history, and writes the report and the chosen paper ids back to that workspace through the
 * repository. SetWorkspace supplies the workspace; the report and chat commands do nothing until
 * one is set. The three report commands stream agent messages, show them only while the run's
 * workspace is still selected, and save the final text to the workspace the run started in. Chat
 * sends the user's prompt with the earlier history and appends the agent's last non-tool reply.
 * The shared IsSynthesizing flag is set for the length of any of these runs.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System.Text.Json;

namespace Draderel.Desktop.ViewModels;

public partial class SynthesisViewModel : SearchableViewModel
{
    private readonly IAiService _aiService;
    /// <summary>
    /// Kept here as well as passed to the base class, and used for loading, saving and attaching
    /// papers.
    /// </summary>
    private readonly IWorkspaceRepository _repository;
    private readonly ILoggerService _logger;
    private readonly INotificationService _notificationService;
    private readonly IScholarAgent _scholarAgent;
    private readonly IInputSanitizer _sanitizer;
    private readonly IResponseFormatterService _formatter;
    /// <summary>
    /// The workspace whose state is on screen. Async methods compare it by reference with a
    /// captured copy after each await to detect that the user switched workspaces meanwhile.
    /// </summary>
    private ResearchWorkspace? _currentWorkspace;

    [ObservableProperty]
    private string synthesisResult = string.Empty;

    [ObservableProperty]
    private string chatInput = string.Empty;

    [ObservableProperty]
    private bool isSynthesizing;

    [ObservableProperty]
    private Paper? focusedPaper;

    /// <summary>
    /// Order matters: ids are saved in this order and SetWorkspace restores them in the stored
    /// order.
    /// </summary>
    public ObservableCollection<Paper> SelectedSources { get; } = new();
    /// <summary>
    /// Not persisted; it is cleared on every workspace switch and on reset.
    /// </summary>
    public ObservableCollection<ChatMessage> ChatHistory { get; } = new();

    public SynthesisViewModel(
        ISearchService searchService,
        IAiService aiService,
        IWorkspaceRepository repository,
        ILoggerService logger,
        INotificationService notificationService,
        IScholarAgent scholarAgent,
        IInputSanitizer sanitizer,
        IResponseFormatterService formatter)
        : base(searchService, repository, sanitizer)
    {
        _aiService = aiService;
        _repository = repository;
        _logger = logger;
        _notificationService = notificationService;
        _scholarAgent = scholarAgent;
        _sanitizer = sanitizer;
        _formatter = formatter;
    }

    /// <summary>
    /// The report is restored at once, while sources are restored after an await, so a switch in
    /// between must not fill the new workspace's list. A null workspace clears everything and
    /// leaves no current workspace. Malformed id JSON or a repository failure is caught, logged and
    /// reported; by then the report is already set and both lists are empty.
    /// </summary>
    public async Task SetWorkspace(ResearchWorkspace workspace)
    {
        try
        {
            _currentWorkspace = workspace;
            SynthesisResult = workspace?.SynthesisReport ?? string.Empty;
            SelectedSources.Clear();
            ChatHistory.Clear();

            if (workspace != null && !string.IsNullOrEmpty(workspace.SynthesisSelectedPaperIds))
            {
                var ids = JsonSerializer.Deserialize<List<string>>(workspace.SynthesisSelectedPaperIds);
                if (ids != null && ids.Count > 0)
                {
                    // Stored ids are matched against the papers attached to the workspace; an id
                    // with no matching paper is skipped without notice.
                    var allPapers = await _repository.GetPapersForWorkspaceAsync(workspace.Id);
                    // Another workspace selected meanwhile has its own sources loading.
                    if (_currentWorkspace != workspace) return;
                    foreach (var id in ids)
                    {
                        var match = allPapers.FirstOrDefault(x => x.Id == id);
                        if (match != null)
                        {
                            SelectedSources.Add(match);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to set synthesis workspace content.", ex);
            _notificationService.Show("Load Error", "Failed to load synthesis state for this workspace.", NotificationType.Error);
        }
    }

    /// <summary>
    /// Stores the report and the ids as a JSON array, for example ["a","b"], or [] when no source
    /// is chosen, which SetWorkspace treats as nothing to restore. The workspace object is changed
    /// before the update call, so it keeps the new values in memory even if saving fails; failures
    /// are only logged, with no notification.
    /// </summary>
    private async Task SaveCurrentStateAsync()
    {
        if (_currentWorkspace == null) return;
        try
        {
            _currentWorkspace.SynthesisReport = SynthesisResult;
            var ids = SelectedSources.Select(x => x.Id).ToList();
            _currentWorkspace.SynthesisSelectedPaperIds = JsonSerializer.Serialize(ids);
            await _repository.UpdateWorkspaceAsync(_currentWorkspace);
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to save synthesis state to repository.", ex);
        }
    }

    /// <summary>
    /// Saves a finished report. While its workspace is selected this is the usual save; after a
    /// switch only that workspace's stored report changes.
    /// </summary>
    private async Task SaveReportAsync(ResearchWorkspace workspace, string report)
    {
        // Reference comparison: a run whose workspace is no longer selected must not touch
        // SynthesisResult, which now belongs to another workspace.
        if (workspace != _currentWorkspace)
        {
            workspace.SynthesisReport = report;
            await _repository.UpdateWorkspaceAsync(workspace);
            return;
        }
        // Set first because SaveCurrentStateAsync reads the report from SynthesisResult.
        SynthesisResult = report;
        await SaveCurrentStateAsync();
    }

    [RelayCommand]
    public async Task AddToSynthesis(Paper paper)
    {
        if (paper == null) return;
        // Duplicates are detected by Id, so adding the same paper twice has no effect.
        if (!SelectedSources.Any(x => x.Id == paper.Id))
        {
            if (_currentWorkspace != null)
            {
                // Attaching the paper to the workspace lets SetWorkspace find it again through
                // GetPapersForWorkspaceAsync; otherwise its saved id would have no match and be
                // dropped on the next load.
                await _repository.SavePaperToWorkspaceAsync(_currentWorkspace.Id, paper);
            }
            SelectedSources.Add(paper);
            await SaveCurrentStateAsync();
        }
    }

    [RelayCommand]
    public async Task RemoveFromSynthesis(Paper paper)
    {
        if (paper == null) return;
        // Matching by Id rather than by reference, since a paper restored from the repository and
        // one passed in from a search can be different instances.
        var match = SelectedSources.FirstOrDefault(x => x.Id == paper.Id);
        if (match != null)
        {
            SelectedSources.Remove(match);
            await SaveCurrentStateAsync();
        }
    }

    /// <summary>
    /// Saves an empty report and [] as the id list, so the cleared state survives a reload.
    /// </summary>
    [RelayCommand]
    public async Task ResetSynthesis()
    {
        SelectedSources.Clear();
        SynthesisResult = string.Empty;
        ChatHistory.Clear();
        ChatInput = string.Empty;
        await SaveCurrentStateAsync();
    }

    [RelayCommand]
    private async Task GenerateSynthesisAsync()
    {
        if (SelectedSources.Count == 0 || _currentWorkspace == null) return;

        IsSynthesizing = true;
        SynthesisResult = "Identifying consensus and contradictions via Scholar Agent...";
        // Captured before any await so later checks and the final save target the workspace the
        // run began in.
        var workspace = _currentWorkspace;
        var report = SynthesisResult;

        try
        {
            var idsList = SelectedSources.Select(p => p.Id).ToList();
            var idsStr = JsonSerializer.Serialize(idsList);
            // The ids travel inside the prompt text, for example ids ["p1","p2"] give
            // "...workspace: [\"p1\",\"p2\"]. Workspace ID: " followed by the workspace id. This
            // runs before any await, so _currentWorkspace is still the captured workspace.
            var prompt = "Synthesize these specific papers from my workspace: " + idsStr + ". Workspace ID: " + _currentWorkspace.Id;

            // An empty history makes each report run independent of the chat conversation.
            await foreach (var msg in _scholarAgent.ExecuteTaskAsync(prompt, new List<ChatMessage>()))
            {
                // Each streamed non-tool message replaces the report, so the final text is the last
                // such message. It is shown only while the run's workspace is selected.
                if (msg.Role != "tool" && !string.IsNullOrEmpty(msg.Content))
                {
                    report = _formatter.Format(msg.Content);
                    if (workspace == _currentWorkspace) SynthesisResult = report;
                }
            }
            // The report is saved only after the stream ends without error, to the workspace the
            // run started in. On failure the error text is shown but not saved, so the stored
            // report keeps its earlier value.
            await SaveReportAsync(workspace, report);

            _notificationService.Show("Synthesis Complete", "The literature review has been generated by the agent.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            // The error text is shown only if the run's workspace is still selected, and it is not
            // saved.
            if (workspace == _currentWorkspace) SynthesisResult = "Error generating synthesis.";
            _logger.LogError("Batch synthesis generation failed.", ex);
            _notificationService.Show("Synthesis Failed", "Agent error during generation.", NotificationType.Error);
        }
        finally
        {
            // Cleared in finally so chat is unblocked whether the run succeeds or fails.
            IsSynthesizing = false;
        }
    }

    /// <summary>
    /// Same flow as GenerateSynthesisAsync with a summary prompt: stream, show while selected, save
    /// the last formatted message to the starting workspace.
    /// </summary>
    [RelayCommand]
    private async Task GenerateSummaryAsync()
    {
        if (SelectedSources.Count == 0 || _currentWorkspace == null) return;

        IsSynthesizing = true;
        SynthesisResult = "Generating agentic batch summary...";
        var workspace = _currentWorkspace;
        var report = SynthesisResult;
        try
        {
            var idsList = SelectedSources.Select(p => p.Id).ToList();
            var idsStr = JsonSerializer.Serialize(idsList);
            var prompt = "Summarize these specific papers from my workspace: " + idsStr + ". Workspace ID: " + _currentWorkspace.Id;

            await foreach (var msg in _scholarAgent.ExecuteTaskAsync(prompt, new List<ChatMessage>()))
            {
                if (msg.Role != "tool" && !string.IsNullOrEmpty(msg.Content))
                {
                    report = _formatter.Format(msg.Content);
                    if (workspace == _currentWorkspace) SynthesisResult = report;
                }
            }
            await SaveReportAsync(workspace, report);

            _notificationService.Show("Summary Complete", "Batch summary generated successfully by the agent.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            if (workspace == _currentWorkspace) SynthesisResult = "Error generating summary.";
            _logger.LogError("Batch summary generation failed.", ex);
            _notificationService.Show("Summary Failed", "Agent error during summary generation.", NotificationType.Error);
        }
        finally
        {
            IsSynthesizing = false;
        }
    }

    /// <summary>
    /// Same flow again, with a prompt asking for shared methodologies and themes.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeCommonalitiesAsync()
    {
        if (SelectedSources.Count == 0 || _currentWorkspace == null) return;

        IsSynthesizing = true;
        SynthesisResult = "Identifying common themes with Scholar Agent...";
        var workspace = _currentWorkspace;
        var report = SynthesisResult;
        try
        {
            var idsList = SelectedSources.Select(p => p.Id).ToList();
            var idsStr = JsonSerializer.Serialize(idsList);
            var prompt = "Identify common methodologies and themes in these specific papers: " + idsStr + ". Workspace ID: " + _currentWorkspace.Id;

            await foreach (var msg in _scholarAgent.ExecuteTaskAsync(prompt, new List<ChatMessage>()))
            {
                if (msg.Role != "tool" && !string.IsNullOrEmpty(msg.Content))
                {
                    report = _formatter.Format(msg.Content);
                    if (workspace == _currentWorkspace) SynthesisResult = report;
                }
            }
            await SaveReportAsync(workspace, report);

            _notificationService.Show("Analysis Complete", "Agent identified common themes successfully.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            if (workspace == _currentWorkspace) SynthesisResult = "Error identifying commonalities.";
            _logger.LogError("Commonalities analysis failed.", ex);
            _notificationService.Show("Analysis Failed", "Agent error during analysis.", NotificationType.Error);
        }
        finally
        {
            IsSynthesizing = false;
        }
    }

    [RelayCommand]
    private async Task SendChatActionAsync()
    {
        // Chat is refused while any run holds IsSynthesizing, when the input is blank, or when no
        // workspace is set.
        if (string.IsNullOrWhiteSpace(ChatInput) || IsSynthesizing || _currentWorkspace == null) return;

        var userPrompt = ChatInput;
        // The input box is emptied before the await, so the user sees the prompt move into the
        // history right away.
        ChatInput = string.Empty;

        ChatHistory.Add(new ChatMessage { Role = "user", Content = userPrompt });
        IsSynthesizing = true;

        try
        {
            var response = string.Empty;
            // Leaves out the user message just added, because the prompt is passed separately;
            // with three entries after the add, only the first two are sent as history.
            var history = ChatHistory.Take(ChatHistory.Count - 1).ToList();

            await foreach (var msg in _scholarAgent.ExecuteTaskAsync(userPrompt, history))
            {
                // Unlike the report commands, empty content is not skipped: a last non-tool
                // message with no content leaves response empty, and then no reply is added.
                if (msg.Role != "tool")
                {
                    response = msg.Content;
                }
            }

            if (!string.IsNullOrEmpty(response))
            {
                var formattedResponse = _formatter.Format(response);
                ChatHistory.Add(new ChatMessage { Role = "assistant", Content = formattedResponse });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Synthesis chat request failed.", ex);
            // The error reply goes into ChatHistory, so it is also sent as history with the next
            // prompt.
            ChatHistory.Add(new ChatMessage { Role = "assistant", Content = "Sorry, I encountered an error processing your request." });
            _notificationService.Show("Chat Error", "Failed to get AI response.", NotificationType.Error);
        }
        finally
        {
            IsSynthesizing = false;
        }
    }

    /// <summary>
    /// Selecting a paper in search results only focuses it; adding it as a source is the separate
    /// AddToSynthesis command.
    /// </summary>
    protected override void OnPaperSelected(Paper paper)
    {
        FocusedPaper = paper;
    }
}
