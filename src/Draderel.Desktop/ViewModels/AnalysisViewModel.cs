/*
 * Drives the screen for a single paper. It holds the selected paper, runs a structured analysis
 * and a follow-up chat through the scholar agent, opens the paper's link, and copies a citation.
 * Changing the selected paper clears the chat and the three analysis texts. Analysis streams agent
 * messages and splits the latest one into summary, methodology and findings by marker text, then
 * writes these onto the paper and saves it to the workspace. Chat sends the sanitized input with
 * the earlier history and keeps overwriting one assistant entry as content arrives.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Models;
using Draderel.Domain.Interfaces;

namespace Draderel.Desktop.ViewModels;

public partial class AnalysisViewModel : ObservableObject
{
    private readonly IAiService _aiService;
    private readonly IPdfService _pdfService;
    private readonly ISearchService _searchService;
    private readonly IWorkspaceRepository _repository;
    private readonly ILoggerService _logger;
    private readonly INotificationService _notificationService;
    private readonly IScholarAgent _scholarAgent;
    private readonly IInputSanitizer _sanitizer;
    /// <summary>
    /// Passed unchanged to the repository when the analyzed paper is saved.
    /// </summary>
    private readonly string _workspaceId;

    [ObservableProperty]
    private Paper? selectedPaper;

    [ObservableProperty]
    private bool isAnalyzing;

    [ObservableProperty]
    private string chatInput = string.Empty;

    [ObservableProperty]
    private bool isChatBusy;

    [ObservableProperty]
    private string analysisSummary = string.Empty;

    [ObservableProperty]
    private string methodology = string.Empty;

    [ObservableProperty]
    private string findings = string.Empty;

    public ObservableCollection<ChatMessage> ChatHistory { get; } = new();

    public AnalysisViewModel(Paper paper, string workspaceId, IAiService aiService, IPdfService pdfService, ISearchService searchService, IWorkspaceRepository repository, ILoggerService logger, INotificationService notificationService, IScholarAgent scholarAgent, IInputSanitizer sanitizer)
    {
        // Assigning through the generated property runs OnSelectedPaperChanged, which clears the
        // still-empty chat and analysis fields.
        SelectedPaper = paper;
        _workspaceId = workspaceId;
        _aiService = aiService;
        _pdfService = pdfService;
        _searchService = searchService;
        _repository = repository;
        _logger = logger;
        _notificationService = notificationService;
        _scholarAgent = scholarAgent;
        _sanitizer = sanitizer;
    }

    /// <summary>
    /// Called by the generated SelectedPaper setter after each change, so results from the previous
    /// paper are not left showing against the new one.
    /// </summary>
    partial void OnSelectedPaperChanged(Paper? value)
    {
        ChatHistory.Clear();
        AnalysisSummary = string.Empty;
        Methodology = string.Empty;
        Findings = string.Empty;
    }

    [RelayCommand]
    private void ToggleAbstract()
    {
        if (SelectedPaper != null)
        {
            SelectedPaper.IsAbstractExpanded = !SelectedPaper.IsAbstractExpanded;
            // Flipping a flag on the same Paper instance leaves the property's reference
            // unchanged, so the change notice is raised by hand to make bindings on SelectedPaper
            // re-read it.
            OnPropertyChanged(nameof(SelectedPaper));
        }
    }

    [RelayCommand]
    private async Task AnalyzePaperAsync()
    {
        if (SelectedPaper == null) return;

        IsAnalyzing = true;
        try
        {
            // Agentic Request: Ask the agent to perform a structured analysis
            // We explicitly tell it which tool is most efficient
            var analysisPrompt = $"Perform a structured deep analysis of this paper. " +
                                 $"Title: {SelectedPaper.Title}. " +
                                 $"Abstract: {SelectedPaper.Abstract} " +
                                 $"Use the 'analyze_paper_deep' tool on the abstract if provided, " +
                                 $"OR use 'read_document' if you need the full text for a better analysis.";

            var response = "";
            // The agent gets an empty history, so the analysis is independent of the chat. Each
            // non-tool message with content replaces the previous one, so the last such message
            // decides the final field values.
            await foreach (var message in _scholarAgent.ExecuteTaskAsync(analysisPrompt, new List<ChatMessage>()))
            {
                if (message.Role != "tool" && !string.IsNullOrEmpty(message.Content))
                {
                    response = message.Content;
                    // Any one marker triggers re-extraction of all three sections, and a missing
                    // marker gives an empty section. Text without markers goes to the summary
                    // only, and methodology and findings keep what an earlier message set.
                    if (response.Contains("SUMMARY:") || response.Contains("METHODOLOGY:") || response.Contains("FINDINGS:"))
                    {
                        AnalysisSummary = ExtractSection(response, "SUMMARY:");
                        Methodology = ExtractSection(response, "METHODOLOGY:");
                        Findings = ExtractSection(response, "FINDINGS:");
                    }
                    else
                    {
                        AnalysisSummary = response; // Fallback
                    }
                }
            }

            // Copies the extracted texts onto the paper, marks it analyzed and persists it, so the
            // success notice appears only after the save returns.
            if (SelectedPaper != null)
            {
                SelectedPaper.Summary = AnalysisSummary;
                SelectedPaper.Methodology = Methodology;
                SelectedPaper.Findings = Findings;
                SelectedPaper.IsAnalyzed = true;
                await _repository.SavePaperToWorkspaceAsync(_workspaceId, SelectedPaper);
            }

            _notificationService.Show("Analysis Complete", "Paper has been processed by the Scholar Agent.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            // Failures from either the agent stream or the save end up here, and the fields keep
            // whatever was extracted before the error.
            _logger.LogError("Agentic paper analysis failed", ex);
            _notificationService.Show("Analysis Failed", "Scholar Agent error.", NotificationType.Error);
        }
        finally
        {
            IsAnalyzing = false;
        }
    }

    /// <summary>
    /// Returns the text between the marker, matched case-insensitively, and the nearest other
    /// marker after it, trimmed. Example: for "SUMMARY: A METHODOLOGY: B FINDINGS: C" and
    /// "METHODOLOGY:", the nearest later marker is "FINDINGS:", giving "B". Other markers are
    /// searched only after this one, so one appearing earlier never cuts the section short.
    /// </summary>
    private string ExtractSection(string text, string marker)
    {
        int start = text.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (start == -1) return string.Empty;
        start += marker.Length;
        
        int end = -1;
        string[] markers = { "SUMMARY:", "METHODOLOGY:", "FINDINGS:" };
        foreach (var m in markers)
        {
            if (m == marker) continue;
            int idx = text.IndexOf(m, start, StringComparison.OrdinalIgnoreCase);
            // Keeps the smallest index found, so the section ends at the first following marker
            // whatever order the markers are listed in.
            if (idx != -1 && (end == -1 || idx < end)) end = idx;
        }

        return (end != -1 ? text.Substring(start, end - start) : text.Substring(start)).Trim();
    }

    [RelayCommand]
    private async Task SendChatActionAsync()
    {
        // The IsChatBusy check keeps a second send from starting another stream over the same
        // history while one is running.
        if (SelectedPaper == null || string.IsNullOrWhiteSpace(ChatInput) || IsChatBusy) return;

        // The sanitized text is what is both shown in the history and sent, and the input box is
        // emptied before the agent is called.
        var sanitizedInput = _sanitizer.SanitizeForAi(ChatInput);
        ChatInput = string.Empty;
        ChatHistory.Add(new ChatMessage { Role = "user", Content = sanitizedInput });
        
        IsChatBusy = true;
        try
        {
            // SkipLast(1) drops the user message just added, since it is passed separately as the
            // task; ToList takes a snapshot, so later Adds to ChatHistory don't change the list
            // the agent reads.
            await foreach (var message in _scholarAgent.ExecuteTaskAsync(sanitizedInput, ChatHistory.SkipLast(1).ToList()))
            {
                if (message.Role == "tool")
                {
                    // Tool messages are only logged and never appear in the chat.
                    _logger.LogInfo($"Agent used tool: {message.ToolCallId}");
                }
                else if (!string.IsNullOrEmpty(message.Content))
                {
                    // Update the final assistant response
                    var last = ChatHistory.LastOrDefault();
                    // The first content message is added as a new entry (the last entry is then
                    // the user's), and later ones overwrite that entry's Content in place.
                    if (last != null && last.Role == "assistant")
                        last.Content = message.Content;
                    else
                        ChatHistory.Add(message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Chat interaction failed", ex);
            // Errors are shown inside the conversation as an assistant message instead of a
            // notification.
            ChatHistory.Add(new ChatMessage { Role = "assistant", Content = "I encountered an error while processing your request. Please check AI connection." });
        }
        finally
        {
            IsChatBusy = false;
        }
    }

    [RelayCommand]
    private void OpenUrl()
    {
        if (SelectedPaper == null) return;
        
        // The PDF link takes precedence over the landing page. Only a web link is opened, so a
        // local path or another scheme in the paper's data starts nothing.
        var url = SelectedPaper.PdfUrl ?? SelectedPaper.Url;
        // TryCreate fails on null, so a paper with neither link opens nothing.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            try
            {
                // On Linux xdg-open is run directly with shell execution off, and ArgumentList
                // passes the URL as one argument without quoting.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "xdg-open",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    startInfo.ArgumentList.Add(url);
                    // Disposing only releases the process handle; the opener is not waited on.
                    Process.Start(startInfo)?.Dispose();
                }
                else
                {
                    // Elsewhere, shell execution hands the URL to the system's default handler.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    })?.Dispose();
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error opening URL: {url}", ex);
                _notificationService.Show("Error", "Could not open URL.", NotificationType.Error);
            }
        }
    }

    [RelayCommand]
    private async Task CopyApaCitationAsync()
    {
        if (SelectedPaper == null) return;
        try
        {
            // Up to three authors are joined, with " et al." when there are more: five authors
            // give "A, B, C et al.". An empty array gives "Unknown Author".
            var authors = SelectedPaper.Authors.Length > 0 
                ? string.Join(", ", SelectedPaper.Authors.Take(3)) + (SelectedPaper.Authors.Length > 3 ? " et al." : "")
                : "Unknown Author";
            
            // A DOI is written as a doi.org link and takes precedence over the paper's Url.
            var citation = $"{authors} ({SelectedPaper.Year}). {SelectedPaper.Title}. {SelectedPaper.Venue}. {(SelectedPaper.Doi != null ? "https://doi.org/" + SelectedPaper.Doi : SelectedPaper.Url)}";
            
            // The clipboard is reached through the desktop main window; outside a classic desktop
            // lifetime, or with no window, nothing is copied and no notice is shown.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var clipboard = desktop.MainWindow?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(citation);
                    _notificationService.Show("Copied", "Citation copied to clipboard.", NotificationType.Success);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to copy citation to clipboard.", ex);
            _notificationService.Show("Copy Error", "Failed to copy citation.", NotificationType.Error);
        }
    }
}
