/*
 * Backs the research review screen. Text comes from typing or from a picked PDF, is sanitized, and
 * then goes either to one of three streaming AI modes or to the Scholar Agent as chat. The mode
 * flags pick both the stream that runs and the result property that receives it. IsBusy is shared
 * by upload, analysis and chat, and analysis and chat return at once while it is set. Errors are
 * logged and then shown as a notification or as an assistant chat message.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Desktop.ViewModels;

/// <summary>
/// Reviews a pasted or uploaded text: peer review, paraphrase or grammar check, each streamed into
/// its own result, plus a chat with the Scholar Agent about the text.
/// </summary>
public partial class ResearchReviewViewModel : ObservableObject
{
    private readonly IAiService _aiService;
    private readonly IPdfService _pdfService;
    private readonly INotificationService _notificationService;
    private readonly ILoggerService _logger;
    private readonly IScholarAgent _scholarAgent;
    private readonly IInputSanitizer _sanitizer;
    private readonly IResponseFormatterService _formatter;

    [ObservableProperty]
    private string inputText = string.Empty;

    /// <summary>
    /// AnalyzeAsync tests paraphrase first, then grammar, and falls back to peer review. So if
    /// several flags are true paraphrase wins, and if none are true peer review runs.
    /// </summary>
    [ObservableProperty]
    private bool isPeerReviewMode = true;

    [ObservableProperty]
    private bool isParaphraseMode;

    [ObservableProperty]
    private bool isGrammarMode;

    [ObservableProperty]
    private string peerReviewResult = string.Empty;

    [ObservableProperty]
    private string paraphraseResult = string.Empty;

    [ObservableProperty]
    private string grammarResult = string.Empty;

    /// <summary>
    /// Set for the whole of an upload, analysis or chat request and cleared in each finally block;
    /// analysis and chat refuse to start while it is true.
    /// </summary>
    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string chatInput = string.Empty;

    /// <summary>
    /// SendChatAsync adds the user turn here, then adds or overwrites a single assistant turn as
    /// the agent streams.
    /// </summary>
    public ObservableCollection<ChatMessage> ChatMessages { get; } = new();

    public ResearchReviewViewModel(
        IAiService aiService,
        IPdfService pdfService,
        INotificationService notificationService,
        ILoggerService logger,
        IScholarAgent scholarAgent,
        IInputSanitizer sanitizer,
        IResponseFormatterService formatter)
    {
        _aiService = aiService;
        _pdfService = pdfService;
        _notificationService = notificationService;
        _logger = logger;
        _scholarAgent = scholarAgent;
        _sanitizer = sanitizer;
        _formatter = formatter;
    }

    /// <summary>
    /// The view passes its TopLevel's storage provider; the PDF's text replaces the input.
    /// </summary>
    [RelayCommand]
    private async Task UploadPdfAsync(IStorageProvider? storageProvider)
    {
        // Without a provider no picker can open, so the command ends quietly.
        if (storageProvider == null) return;

        var files = await storageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Select PDF",
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType("PDF") { Patterns = new[] { "*.pdf" } } }
        });
        // Only the first picked file is used; a cancelled picker or a file with no local path
        // gives null, and the input stays untouched.
        var path = files.FirstOrDefault()?.TryGetLocalPath();
        if (path == null) return;

        IsBusy = true;
        try
        {
            // Replaces the input entirely; results produced from the earlier text are not cleared.
            InputText = await _pdfService.ExtractTextAsync(path);
            _notificationService.Show("PDF Loaded", "Text extracted from the PDF.", NotificationType.Success);
        }
        catch (Exception ex)
        {
            // On failure the input keeps its previous text.
            _logger.LogError($"Failed to read PDF: {path}", ex);
            _notificationService.Show("PDF Error", "Could not read the PDF.", NotificationType.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ClearInput()
    {
        InputText = string.Empty;
    }

    /// <summary>
    /// Streams the chosen mode's reply into that mode's result, chunk by chunk; the other results
    /// are left as they are.
    /// </summary>
    [RelayCommand]
    private async Task AnalyzeAsync()
    {
        // Blank input, or a request already running, ends the command before anything is sent.
        if (string.IsNullOrWhiteSpace(InputText) || IsBusy) return;

        // The AI sees the sanitized copy; InputText itself stays as typed.
        var text = _sanitizer.SanitizeForAi(InputText);
        IsBusy = true;
        try
        {
            var stream = IsParaphraseMode ? _aiService.ParaphraseAsync(text)
                : IsGrammarMode ? _aiService.GrammarCheckAsync(text)
                : _aiService.PeerReviewAsync(text);
            // Uses the same test as the stream, so chunks land in the result of the mode that was
            // requested.
            Action<string> show = IsParaphraseMode ? r => ParaphraseResult = r
                : IsGrammarMode ? r => GrammarResult = r
                : r => PeerReviewResult = r;

            // The chosen result is blanked first, so an earlier run's text is not shown while the
            // new stream starts.
            var result = string.Empty;
            show(result);
            // Each chunk is appended and the whole text so far is pushed to the property; for
            // example, chunks "Go" and "od" show "Go" and then "Good".
            await foreach (var chunk in stream) show(result += chunk);
            // After the stream ends, the raw text is replaced by its formatted form.
            show(_formatter.Format(result));
        }
        catch (Exception ex)
        {
            // A failure mid-stream leaves the partial, unformatted text in the result.
            _logger.LogError("Research review failed.", ex);
            _notificationService.Show("Review Failed", "AI error during review.", NotificationType.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CopyAsync(string? text)
    {
        // Null or empty text is ignored, with no notification.
        if (string.IsNullOrEmpty(text)) return;
        try
        {
            // Copying needs the classic desktop lifetime and a main window with a clipboard;
            // without them nothing is copied and nothing is shown.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                var clipboard = desktop.MainWindow?.Clipboard;
                if (clipboard != null)
                {
                    await clipboard.SetTextAsync(text);
                    _notificationService.Show("Copied", "Result copied to clipboard.", NotificationType.Success);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Failed to copy review result to clipboard.", ex);
            _notificationService.Show("Copy Error", "Failed to copy result.", NotificationType.Error);
        }
    }

    /// <summary>
    /// Clears the three results and the chat; the input text stays.
    /// </summary>
    [RelayCommand]
    private void Reset()
    {
        PeerReviewResult = string.Empty;
        ParaphraseResult = string.Empty;
        GrammarResult = string.Empty;
        ChatMessages.Clear();
        ChatInput = string.Empty;
    }

    [RelayCommand]
    private async Task SendChatAsync()
    {
        if (string.IsNullOrWhiteSpace(ChatInput) || IsBusy) return;

        // The input box is emptied as soon as the question is taken.
        var query = _sanitizer.SanitizeForAi(ChatInput);
        ChatInput = string.Empty;
        // The shown user turn holds the sanitized question, not the raw input.
        ChatMessages.Add(new ChatMessage { Role = "user", Content = query });
        IsBusy = true;

        try
        {
            // The text under review goes with the question, not into the shown history.
            var prompt = string.IsNullOrWhiteSpace(InputText)
                ? query
                : $"{query}\n\nText under review:\n{_sanitizer.SanitizeForAi(InputText)}";

            // SkipLast(1) leaves out the user message just added, which goes as the prompt.
            await foreach (var msg in _scholarAgent.ExecuteTaskAsync(prompt, ChatMessages.SkipLast(1).ToList()))
            {
                // Tool messages from the agent are never shown.
                if (msg.Role == "tool") continue;
                if (!string.IsNullOrEmpty(msg.Content))
                {
                    // The user's message is last when streaming begins, so the first non-empty
                    // reply is added and each later one overwrites it.
                    var lastMsg = ChatMessages.LastOrDefault();
                    // One reply per turn: later streamed content replaces the assistant message.
                    if (lastMsg?.Role == "assistant")
                    {
                        lastMsg.Content = msg.Content;
                    }
                    else
                    {
                        ChatMessages.Add(msg);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Research review chat request failed.", ex);
            // The error is shown as an assistant turn; if part of a reply already streamed, this
            // follows it.
            ChatMessages.Add(new ChatMessage { Role = "assistant", Content = $"Error processing your request: {ex.Message}" });
        }
        finally
        {
            IsBusy = false;
        }
    }
}
