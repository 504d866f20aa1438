/*
 * Drives claim verification for the selected research workspace. SetWorkspace restores a
 * workspace's saved chat, verdict text and paper lists. The verify command gathers the workspace's
 * papers and, when there are fewer than three, first saves papers found by a search for the claim
 * and a search for its opposite. It then asks the AI service for a verdict on each paper and for a
 * synthesis of all verdicts. The chat history, both paper lists and the result text are shared by
 * these methods and saved on the workspace as JSON, which SetWorkspace later reads back.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Constants;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Draderel.Domain.Services;

namespace Draderel.Desktop.ViewModels;

public partial class VerifyViewModel : ObservableObject
{
    /// <summary>
    /// Services passed in by the constructor; all of them except the formatter are also handed to
    /// each AnalysisViewModel that OpenPaperDetail creates.
    /// </summary>
    private readonly IAiService _aiService;
    private readonly IWorkspaceRepository _repository;
    private readonly IPdfService _pdfService;
    private readonly ISearchService _searchService;
    private readonly ILoggerService _logger;
    private readonly INotificationService _notificationService;
    private readonly IScholarAgent _scholarAgent;
    private readonly IInputSanitizer _sanitizer;
    private readonly IResponseFormatterService _formatter;

    /// <summary>
    /// Claim text bound to the input; the verify command replaces it with its sanitized form before
    /// checking that it is not blank, and reset empties it.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string claimInput = string.Empty;

    /// <summary>
    /// Holds progress messages during a run and the formatted synthesis at its end; that final text
    /// is also what gets saved as BriefAnalysis.
    /// </summary>
    [ObservableProperty]
    [NotNull]
    private string verificationResult = string.Empty;

    /// <summary>
    /// Raised only after the verify command passes its blank-claim and no-workspace check, and
    /// lowered in its finally block, so abandoned or failed runs also lower it.
    /// </summary>
    [ObservableProperty]
    private bool isVerifying;

    /// <summary>
    /// Set together with SelectedDetailPaper by OpenPaperDetail and cleared together with it by
    /// CloseFlyout.
    /// </summary>
    [ObservableProperty]
    private bool isDetailFlyoutOpen;

    [ObservableProperty]
    private AnalysisViewModel? selectedDetailPaper;

    /// <summary>
    /// Papers judged to support the claim, filled during a run or rebuilt from saved IDs by
    /// SetWorkspace.
    /// </summary>
    public ObservableCollection<Paper> SupportingPapers { get; } = [];
    public ObservableCollection<Paper> RefutingPapers { get; } = [];
    public ObservableCollection<ChatMessage> ChatHistory { get; } = [];
    /// <summary>
    /// Workspace that the commands act on; while it is null, verify, reset and paper detail do
    /// nothing.
    /// </summary>
    private ResearchWorkspace? _currentWorkspace;

    public VerifyViewModel(
        IAiService aiService,
        IWorkspaceRepository repository,
        IPdfService pdfService,
        ISearchService searchService,
        ILoggerService logger,
        INotificationService notificationService,
        IScholarAgent scholarAgent,
        IInputSanitizer sanitizer,
        IResponseFormatterService formatter)
    {
        _aiService = aiService;
        _repository = repository;
        _pdfService = pdfService;
        _searchService = searchService;
        _logger = logger;
        _notificationService = notificationService;
        _scholarAgent = scholarAgent;
        _sanitizer = sanitizer;
        _formatter = formatter;
    }

    /// <summary>
    /// Clears all view state before anything else, so a null workspace leaves everything empty.
    /// Saved IDs are matched against a fresh repository fetch, and IDs whose paper is no longer in
    /// the workspace are dropped. A JSON or repository failure is logged and shown, and whatever
    /// was restored before it stays in place.
    /// </summary>
    public async Task SetWorkspace(ResearchWorkspace? workspace)
    {
        _currentWorkspace = workspace;
        ChatHistory.Clear();
        SupportingPapers.Clear();
        RefutingPapers.Clear();
        VerificationResult = string.Empty;

        if (workspace != null)
        {
            try
            {
                // Restore Chat History
                if (!string.IsNullOrEmpty(workspace.ClaimHistoryJson))
                {
                    var history = JsonSerializer.Deserialize<List<ChatMessage>>(workspace.ClaimHistoryJson);
                    if (history != null)
                    {
                        foreach (var msg in history)
                        {
                            ChatHistory.Add(msg);
                        }
                    }
                }

                // Restore Verification Results
                if (!string.IsNullOrEmpty(workspace.LastVerificationResultsJson))
                {
                    var results = JsonSerializer.Deserialize<VerificationResults>(workspace.LastVerificationResultsJson);
                    if (results != null)
                    {
                        VerificationResult = results.BriefAnalysis;

                        // We need to map IDs back to Paper objects.
                        // The workspace itself has the papers.
                        var papers = await _repository.GetPapersForWorkspaceAsync(workspace.Id);
                        // Another workspace selected meanwhile has its own results loading.
                        if (_currentWorkspace != workspace) return;
                        foreach (var id in results.SupportingPaperIds)
                        {
                            // Linear lookup for each ID, so N papers and M IDs take up to N×M
                            // comparisons.
                            var p = papers.FirstOrDefault(x => x.Id == id);
                            if (p != null)
                            {
                                SupportingPapers.Add(p);
                            }
                        }

                        foreach (var id in results.RefutingPaperIds)
                        {
                            var p = papers.FirstOrDefault(x => x.Id == id);
                            if (p != null)
                            {
                                RefutingPapers.Add(p);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("Failed to load verification history/results for workspace.", ex);
                _notificationService.Show("Load Error", "Failed to load verification history.", NotificationType.Error);
            }
        }
    }

    /// <summary>
    /// Generated as a command for the view; the sanitized claim is written back to ClaimInput, so
    /// the input shows the text that was actually checked.
    /// </summary>
    [RelayCommand]
    private async Task VerifyClaimAsync()
    {
        // Sanitize input before use
        ClaimInput = _sanitizer.Sanitize(ClaimInput);

        if (string.IsNullOrWhiteSpace(ClaimInput) || _currentWorkspace == null) return;

        IsVerifying = true;
        // The run belongs to the workspace it started in. Once another is selected, the run stops
        // at its next step and neither shows nor saves anything in the new one.
        var workspace = _currentWorkspace;
        SupportingPapers.Clear();
        RefutingPapers.Clear();
        VerificationResult = "Scanning workspace library for evidence...";

        // The user message is added before any await, so it stays in the chat if the run fails or
        // is abandoned; it is saved only when the run reaches the save step.
        ChatHistory.Add(new ChatMessage { Role = "user", Content = $"Verify: {ClaimInput}" });

        try
        {
            // 1. Get all papers in workspace
            var workspacePapers = (await _repository.GetPapersForWorkspaceAsync(workspace.Id)).ToList();
            // Returning here still runs the finally block, so IsVerifying is lowered for the
            // abandoned run.
            if (workspace != _currentWorkspace) return;

            // 2. STRICT SEED: If library is thin, do a balanced adversarial search
            if (workspacePapers.Count < 3)
            {
                // Only a library of 0, 1 or 2 papers is seeded; with three or more, the existing
                // papers are audited as they are.
                VerificationResult = "Performing balanced evidence discovery (Claim vs Counter-claim)...";

                // Quote "aptasensor" for precision when the claim mentions it unquoted
                var mainQuery = ClaimInput;
                if (ClaimInput.Contains("aptasensor", StringComparison.OrdinalIgnoreCase) &&
                    !ClaimInput.Contains("\"aptasensor\"", StringComparison.OrdinalIgnoreCase))
                {
                    // For example, the claim 'aptasensor detects lead' gives the query
                    // '"aptasensor" aptasensor detects lead'.
                    mainQuery = $"\"aptasensor\" {ClaimInput}";
                }

                // Every word "not" is removed, ignoring case, and "cannot" becomes "can", e.g. "X
                // does not improve Y" becomes "X does  improve Y"; words that merely hold the
                // letters, such as "another", stay whole. A claim without it becomes "lack of <claim>".
                var negation = new Regex(@"\b(can)?not\b", RegexOptions.IgnoreCase);
                var opposingQuery = negation.IsMatch(ClaimInput)
                    ? negation.Replace(ClaimInput, "$1")
                    : $"lack of {ClaimInput}";

                // Both searches start before either is awaited, so they run concurrently; if
                // either faults, Task.WhenAll throws and the run goes to the catch block.
                var taskA = _searchService.SearchAsync(mainQuery, 10);
                var taskB = _searchService.SearchAsync(opposingQuery, 10);
                await Task.WhenAll(taskA, taskB);
                if (workspace != _currentWorkspace) return;

                // Reading Result does not block, because WhenAll has already finished; DistinctBy
                // keeps the first copy, so a paper found by both searches keeps its main-query
                // copy.
                var candidates = taskA.Result.Concat(taskB.Result)
                    .DistinctBy(p => p.Id)
                    .ToList();

                if (candidates.Any())
                {
                    VerificationResult = $"Found {candidates.Count} leads. Integrating balanced evidence...";

                    // Prioritize papers that explicitly match the topic (Aptasensor)
                    // and then take a balanced mix.
                    var specificKeywords = new[] { "aptasensor", "aptamer" };
                    // Ordering by a bool puts titles that contain either keyword first, and the
                    // stable sort keeps search order within each group. For example, 15 candidates
                    // with 2 matching titles save those 2 plus the first 4 of the others.
                    var seedsToSave = candidates
                        .OrderByDescending(p => specificKeywords.Any(k => p.Title.Contains(k, StringComparison.OrdinalIgnoreCase)))
                        .Take(6) // Increase cap a bit for balanced seeds
                        .ToList();

                    foreach (var sPaper in seedsToSave)
                    {
                        // Seeds already in the workspace are skipped, and the saves are awaited
                        // one after another.
                        if (!workspacePapers.Any(p => p.Id == sPaper.Id))
                        {
                            await _repository.SavePaperToWorkspaceAsync(workspace.Id, sPaper);
                        }
                    }
                    // Re-fetches the papers so that the audit covers the stored list, including
                    // the new seeds.
                    workspacePapers = (await _repository.GetPapersForWorkspaceAsync(workspace.Id)).ToList();
                    if (workspace != _currentWorkspace) return;
                }
            }

            VerificationResult = $"Beginning critical audit of {workspacePapers.Count} papers...";

            var auditResults = new List<string>();
            // A single assistant message is added, and its Content is overwritten with each
            // status; it ends up holding the formatted synthesis.
            var assistantMsg = new ChatMessage { Role = "assistant", Content = "Starting adversarial verification pipeline..." };
            ChatHistory.Add(assistantMsg);

            // 3. Audit each paper
            for (int i = 0; i < workspacePapers.Count; i++)
            {
                var paper = workspacePapers[i];
                var status = $"Critically Auditing ({i + 1}/{workspacePapers.Count}): {paper.Title}";
                VerificationResult = status;
                assistantMsg.Content = status;

                // Falls back to the title when the abstract is null or empty.
                var content = string.IsNullOrEmpty(paper.Abstract) ? paper.Title : paper.Abstract;
                var prompt = OllamaAIPrompts.VerifyPaperAgainstClaim(ClaimInput, content);

                var response = await _aiService.GenerateAsync(prompt);
                if (workspace != _currentWorkspace) return;
                // Uppercasing makes the verdict match ignore case. SUPPORT is tested first, so a
                // reply containing both verdict strings counts as support. Any other reply is
                // tagged NEUTRAL but still goes into the synthesis.
                var cleaned = response.Trim().ToUpper();

                if (cleaned.Contains("VERDICT: SUPPORT"))
                {
                    // Keeps a paper from being listed twice if its ID appears more than once in
                    // the workspace list.
                    if (!SupportingPapers.Any(x => x.Id == paper.Id)) SupportingPapers.Add(paper);
                    auditResults.Add($"[SUPPORT] {paper.Title} - {response}");
                }
                else if (cleaned.Contains("VERDICT: REFUTE"))
                {
                    if (!RefutingPapers.Any(x => x.Id == paper.Id)) RefutingPapers.Add(paper);
                    auditResults.Add($"[REFUTE] {paper.Title} - {response}");
                }
                else
                {
                    auditResults.Add($"[NEUTRAL] {paper.Title} - {response}");
                }
            }

            // 4. Final Synthesis (Rigorous)
            VerificationResult = "Generating final research synthesis...";
            assistantMsg.Content = "Generating final research synthesis...";

            // Each line holds the tag, the title and the raw response, not the uppercased one.
            var allAudits = string.Join("\n", auditResults);
            var synthPrompt = OllamaAIPrompts.SynthesizeAuditResults(ClaimInput, allAudits);
            var finalResponse = await _aiService.GenerateAsync(synthPrompt);
            if (workspace != _currentWorkspace) return;

            VerificationResult = _formatter.Format(finalResponse);
            assistantMsg.Content = VerificationResult;

            // SAVE TO WORKSPACE
            workspace.ClaimHistoryJson = JsonSerializer.Serialize(ChatHistory.ToList());
            // Only paper IDs are stored; SetWorkspace maps them back to papers through the
            // repository.
            workspace.LastVerificationResultsJson = JsonSerializer.Serialize(new VerificationResults
            {
                SupportingPaperIds = SupportingPapers.Select(x => x.Id).ToList(),
                RefutingPaperIds = RefutingPapers.Select(x => x.Id).ToList(),
                BriefAnalysis = VerificationResult
            });
            // Persists both JSON fields; no workspace check follows this await, so the success
            // notice shows even if another workspace was selected during the save.
            await _repository.UpdateWorkspaceAsync(workspace);

            _notificationService.Show("Verification Complete", "High-precision audit finished.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            // Only a run still on the current workspace overwrites the result text, but the error
            // is logged and shown either way.
            if (workspace == _currentWorkspace) VerificationResult = "An error occurred during verification.";
            _logger.LogError("Claim verification workflow failed.", ex);
            _notificationService.Show("Verification Failed", "An error occurred while verifying the claim.", NotificationType.Error);
        }
        finally
        {
            IsVerifying = false;
        }
    }

    /// <summary>
    /// Shape of LastVerificationResultsJson, written by VerifyClaimAsync and read by SetWorkspace;
    /// the property names are the JSON keys, so renaming one stops saved data of that field from
    /// loading.
    /// </summary>
    private class VerificationResults
    {
        public List<string> SupportingPaperIds { get; set; } = new();
        public List<string> RefutingPaperIds { get; set; } = new();
        public string BriefAnalysis { get; set; } = string.Empty;
    }

    private class VerdictData
    {
        [JsonPropertyName("supporting_ids")]
        public List<string> SupportingIds { get; set; } = new();

        [JsonPropertyName("refuting_ids")]
        public List<string> RefutingIds { get; set; } = new();
    }

    /// <summary>
    /// Builds a new AnalysisViewModel for the chosen paper on every call, bound to the current
    /// workspace ID; a null paper or no workspace does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenPaperDetail(Paper? paper)
    {
        if (paper == null || _currentWorkspace == null) return;

        SelectedDetailPaper = new AnalysisViewModel(
            paper,
            _currentWorkspace.Id,
            _aiService,
            _pdfService,
            _searchService,
            _repository,
            _logger,
            _notificationService,
            _scholarAgent,
            _sanitizer);

        IsDetailFlyoutOpen = true;
    }

    [RelayCommand]
    private void CloseFlyout()
    {
        IsDetailFlyoutOpen = false;
        SelectedDetailPaper = null;
    }

    /// <summary>
    /// Clears the view state, then nulls both saved JSON fields and persists the workspace, so a
    /// later SetWorkspace restores nothing for it.
    /// </summary>
    [RelayCommand]
    private async Task ResetVerificationAsync()
    {
        if (_currentWorkspace == null) return;

        ClaimInput = string.Empty;
        VerificationResult = string.Empty;
        ChatHistory.Clear();
        SupportingPapers.Clear();
        RefutingPapers.Clear();

        _currentWorkspace.ClaimHistoryJson = null;
        _currentWorkspace.LastVerificationResultsJson = null;
        await _repository.UpdateWorkspaceAsync(_currentWorkspace);

        _notificationService.Show("Verification Reset", "Claim verification history has been cleared.", NotificationType.Success);
    }
}
