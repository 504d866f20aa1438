/*
 * Backs a document storage screen for one workspace. It loads categories and documents from the
 * repository and arranges the categories as a tree under a synthetic "All Documents" root. It
 * keeps a filtered, sorted copy of the document list in step with the selected category and the
 * search text. Commands import, move, delete, open and pin documents, then rerun the filter so the
 * list shows the change, and a chat command streams scholar agent replies into a shared history.
 * InitializeAsync must run first, since loading does nothing until a non-empty workspace id is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Desktop.ViewModels;

/// <summary>
/// Wraps a DocumentCategory for a tree view, exposing its name and id, holding its child nodes, and
/// raising change notifications for expanded and selected state through SetProperty; nodes start
/// expanded.
/// </summary>
public class DocumentCategoryNode : ObservableObject
{
    private bool _isExpanded = true;
    private bool _isSelected;

    public DocumentCategory Category { get; }
    public string Name => Category.Name;
    public Guid Id => Category.Id;
    public ObservableCollection<DocumentCategoryNode> Children { get; } = new();

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public DocumentCategoryNode(DocumentCategory category)
    {
        Category = category;
    }
}

public partial class StorageViewModel : ObservableObject
{
    private readonly IStorageService _storageService;
    private readonly IStorageRepository _storageRepository;
    private readonly IDialogService _dialogService;
    private readonly INotificationService _notificationService;
    private readonly IAiService _aiService;
    private readonly IPdfService _pdfService;
    private readonly IScholarAgent _scholarAgent;
    private readonly IInputSanitizer _sanitizer;
    private readonly ILoggerService _logger;

    private Guid _workspaceId;

    [ObservableProperty]
    private DocumentCategoryNode? _selectedCategory;

    [ObservableProperty]
    private StoredDocument? _selectedDocument;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private bool _isGridView;

    [ObservableProperty]
    private bool _isAnalyzing;

    [ObservableProperty]
    private string _chatInput = string.Empty;

    public ObservableCollection<ChatMessage> ChatHistory { get; } = new();
    public ObservableCollection<DocumentCategoryNode> CategoryTree { get; } = new();
    public ObservableCollection<StoredDocument> FilteredDocuments { get; } = new();
    /// <summary>
    /// Unfiltered master list of the workspace's documents; FilteredDocuments is rebuilt from it by
    /// ApplyFilter, so adds and removes must happen here before the filter runs.
    /// </summary>
    private ObservableCollection<StoredDocument> _allDocuments { get; } = new();

    public StorageViewModel(
        IStorageService storageService,
        IStorageRepository storageRepository,
        IDialogService dialogService,
        INotificationService notificationService,
        IAiService aiService,
        IPdfService pdfService,
        IScholarAgent scholarAgent,
        IInputSanitizer sanitizer,
        ILoggerService logger)
    {
        _storageService = storageService;
        _storageRepository = storageRepository;
        _dialogService = dialogService;
        _notificationService = notificationService;
        _aiService = aiService;
        _pdfService = pdfService;
        _scholarAgent = scholarAgent;
        _sanitizer = sanitizer;
        _logger = logger;
    }

    public async Task InitializeAsync(Guid workspaceId)
    {
        _workspaceId = workspaceId;
        await LoadDataAsync();
    }

    /// <summary>
    /// Clears and rebuilds both the tree and the master list, so it can run again after categories
    /// change. The root node uses Guid.Empty as its id, which ApplyFilter and ImportPdfAsync treat
    /// as no category.
    /// </summary>
    private async Task LoadDataAsync()
    {
        if (_workspaceId == Guid.Empty) return;

        CategoryTree.Clear();
        _allDocuments.Clear();

        var categories = await _storageRepository.GetCategoriesByWorkspaceAsync(_workspaceId);
        var rootNode = new DocumentCategoryNode(new DocumentCategory { Id = Guid.Empty, Name = "All Documents", WorkspaceId = _workspaceId });
        CategoryTree.Add(rootNode);

        var nodes = categories.Select(c => new DocumentCategoryNode(c)).ToList();
        // Only categories without a parent hang directly under the root, and AddChildren pulls in
        // their descendants; a category whose ParentId matches no loaded category is never placed
        // in the tree.
        foreach (var node in nodes.Where(n => !n.Category.ParentId.HasValue))
        {
            rootNode.Children.Add(node);
            AddChildren(node, nodes);
        }

        var docs = await _storageRepository.GetDocumentsByWorkspaceAsync(_workspaceId);
        foreach (var doc in docs)
        {
            _allDocuments.Add(doc);
        }

        ApplyFilter();
        // Setting the selection fires OnSelectedCategoryChanged, which filters the list again.
        SelectedCategory = rootNode;
    }

    /// <summary>
    /// Attaches, depth first, every node whose ParentId equals the parent's id, scanning the whole
    /// node list once for each node visited.
    /// </summary>
    private void AddChildren(DocumentCategoryNode parent, List<DocumentCategoryNode> allNodes)
    {
        var children = allNodes.Where(n => n.Category.ParentId == parent.Id);
        foreach (var child in children)
        {
            parent.Children.Add(child);
            AddChildren(child, allNodes);
        }
    }

    /// <summary>
    /// Filters in two stages, category first and then a case-insensitive substring match on the
    /// file name, so searching "rep" within category A keeps "Report.pdf" only if it sits in A or
    /// below.
    /// </summary>
    private void ApplyFilter()
    {
        FilteredDocuments.Clear();
        IEnumerable<StoredDocument> docs = _allDocuments.AsEnumerable();

        // No selection, or the root, shows every document including uncategorized ones; a real
        // category shows documents in it or any descendant and leaves out uncategorized ones.
        if (SelectedCategory != null && SelectedCategory.Id != Guid.Empty)
        {
            var allowedCategoryIds = GetCategoryIdsRecursive(SelectedCategory);
            docs = docs.Where(d => d.CategoryId.HasValue && allowedCategoryIds.Contains(d.CategoryId.Value));
        }

        if (!string.IsNullOrWhiteSpace(SearchQuery))
        {
            docs = docs.Where(d => d.FileName.Contains(SearchQuery, StringComparison.OrdinalIgnoreCase));
        }

        // Sticky documents come first, and each group is ordered newest first by CreatedAt.
        docs = docs.OrderByDescending(d => d.IsSticky).ThenByDescending(d => d.CreatedAt);

        foreach (var doc in docs)
        {
            FilteredDocuments.Add(doc);
        }
    }

    /// <summary>
    /// Returns the node's id plus the ids of all its descendants; selecting A with child B and
    /// grandchild C gives {A, B, C}.
    /// </summary>
    private HashSet<Guid> GetCategoryIdsRecursive(DocumentCategoryNode node)
    {
        var ids = new HashSet<Guid> { node.Id };
        foreach (var child in node.Children)
        {
            ids.UnionWith(GetCategoryIdsRecursive(child));
        }
        return ids;
    }

    partial void OnSelectedCategoryChanged(DocumentCategoryNode? value)
    {
        ApplyFilter();
    }

    partial void OnSearchQueryChanged(string value)
    {
        // Writing the sanitized text back raises this handler again only when the text changed,
        // because the generated setter ignores an equal value; the nested call ends once Sanitize
        // returns the same text.
        SearchQuery = _sanitizer.Sanitize(value);
        ApplyFilter();
    }

    /// <summary>
    /// Only the first chosen file is imported. It goes into the selected category, or into no
    /// category when the root is selected.
    /// </summary>
    [RelayCommand]
    private async Task ImportPdfAsync()
    {
        var files = await _dialogService.ShowOpenFileDialogAsync("Select PDF", new[] { "pdf" });
        if (files?.Any() == true)
        {
            var file = files.First();
            // With nothing selected, SelectedCategory?.Id is null, which is not Guid.Empty, so the
            // conditional returns that null as well.
            Guid? catId = SelectedCategory?.Id != Guid.Empty ? SelectedCategory?.Id : null;
            var doc = await _storageService.ImportFileAsync(_workspaceId, file, catId);
            _allDocuments.Add(doc);
            ApplyFilter();
            _notificationService.Show("PDF Imported", "Document added to storage.");
        }
    }

    [RelayCommand]
    private async Task OpenManageCategoriesAsync()
    {
        var vm = new ManageCategoriesViewModel(_workspaceId, _storageRepository, _dialogService);
        await vm.LoadDataAsync();
        await _dialogService.ShowManageCategoriesAsync(vm);
        // Reloads everything after the dialog closes because categories may have been added,
        // renamed or removed; this also resets the selection to the root.
        await LoadDataAsync();
    }

    [RelayCommand]
    private async Task MoveDocumentAsync(StoredDocument? doc)
    {
        if (doc == null) return;
        var vm = new AssignCategoryViewModel(_workspaceId, _storageRepository);
        await vm.LoadDataAsync();
        
        var selectedCatId = await _dialogService.ShowAssignCategoryAsync(vm);
        // A null result means the dialog was cancelled and nothing changes; Guid.Empty stands for
        // uncategorized and is stored as null.
        if (selectedCatId.HasValue)
        {
            doc.CategoryId = selectedCatId == Guid.Empty ? null : selectedCatId;
            await _storageRepository.UpdateDocumentAsync(doc);
            _notificationService.Show("Document Moved", "File category updated.");
            ApplyFilter();
        }
    }

    [RelayCommand]
    private async Task DeleteDocumentAsync(StoredDocument? doc)
    {
        if (doc == null) return;
        if (await _dialogService.ShowConfirmationAsync("Delete Document", $"Are you sure you want to delete '{doc.FileName}'?"))
        {
            await _storageService.DeleteFileAsync(doc);
            _allDocuments.Remove(doc);
            ApplyFilter();
        }
    }

    [RelayCommand]
    private async Task OpenDocumentAsync(StoredDocument? doc)
    {
        if (doc == null) return;
        await _storageService.OpenFileAsync(doc);
    }

    [RelayCommand]
    private async Task ShowInFolderAsync(StoredDocument? doc)
    {
        if (doc == null) return;
        await _storageService.ShowInFileExplorerAsync(doc);
    }

    [RelayCommand]
    private async Task ToggleStickyAsync(StoredDocument? doc)
    {
        if (doc == null) return;
        // The flag is flipped in memory before it is persisted, and ApplyFilter then moves the
        // document into or out of the top group.
        doc.IsSticky = !doc.IsSticky;
        await _storageRepository.UpdateDocumentAsync(doc);
        ApplyFilter();
    }

    [RelayCommand]
    private void ToggleViewMode()
    {
        IsGridView = !IsGridView;
    }

    [RelayCommand]
    private async Task SendChatActionAsync()
    {
        // Sanitizes the input, records it as a user message, and streams agent output back into
        // ChatHistory while IsAnalyzing is set.
        if (string.IsNullOrWhiteSpace(ChatInput)) return;

        var query = _sanitizer.SanitizeForAi(ChatInput);
        ChatInput = string.Empty;
        ChatHistory.Add(new ChatMessage { Role = "user", Content = query });
        IsAnalyzing = true;

        try
        {
            // The history passed to the agent leaves out the user message just added, since that
            // text goes in separately as the query; ToList hands over a snapshot, so later
            // additions to ChatHistory are not seen.
            await foreach (var msg in _scholarAgent.ExecuteTaskAsync(query, ChatHistory.SkipLast(1).ToList()))
            {
                // Tool messages are never shown. When the newest entry is already an assistant
                // message, its Content is replaced rather than appended, so the screen shows the
                // latest text received.
                if (msg.Role == "tool") continue;
                if (!string.IsNullOrEmpty(msg.Content))
                {
                    var lastMsg = ChatHistory.LastOrDefault();
                    if (lastMsg?.Role == "assistant")
                    {
                        lastMsg.Content = msg.Content;
                    }
                    else
                    {
                        // The first assistant message of a turn is added as it arrives, because
                        // the newest entry is still the user message at that point.
                        ChatHistory.Add(msg);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Storage chat request failed.", ex);
            // A failure appears as an assistant message in the history, and the finally block
            // clears IsAnalyzing whether the turn succeeds or fails.
            ChatHistory.Add(new ChatMessage { Role = "assistant", Content = $"Error analyzing document: {ex.Message}" });
        }
        finally
        {
            IsAnalyzing = false;
        }
    }
}
