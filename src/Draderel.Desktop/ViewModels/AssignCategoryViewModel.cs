/*
 * Builds the category tree of one workspace for picking a category and holds the picked node.
 * LoadDataAsync clears the tree and adds a synthetic root with an empty id. It hangs every
 * top-level category under that root, then recursively attaches children by parent id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Draderel.Domain.Interfaces;

namespace Draderel.Desktop.ViewModels;

public partial class AssignCategoryViewModel : ObservableObject
{
    private readonly IStorageRepository _repository;
    private readonly Guid _workspaceId;

    public ObservableCollection<DocumentCategoryNode> CategoryTree { get; } = new();

    [ObservableProperty]
    private DocumentCategoryNode? _selectedCategory;

    public AssignCategoryViewModel(Guid workspaceId, IStorageRepository repository)
    {
        _workspaceId = workspaceId;
        _repository = repository;
    }

    /// <summary>
    /// A category whose ParentId names no loaded category is never placed in the tree.
    /// </summary>
    public async Task LoadDataAsync()
    {
        CategoryTree.Clear();
        var categories = await _repository.GetCategoriesByWorkspaceAsync(_workspaceId);

        // Add a "No Category" root node as a geeky fallback
        var rootNode = new DocumentCategoryNode(new Draderel.Domain.Models.DocumentCategory { Id = Guid.Empty, Name = "Root (No Category)", WorkspaceId = _workspaceId });
        CategoryTree.Add(rootNode);

        var allNodes = categories.Select(c => new DocumentCategoryNode(c)).ToList();
        var rootNodes = allNodes.Where(n => n.Category.ParentId == null).ToList();
        
        foreach (var node in rootNodes)
        {
            rootNode.Children.Add(node);
            AddChildren(node, allNodes);
        }
    }

    private void AddChildren(DocumentCategoryNode parent, System.Collections.Generic.List<DocumentCategoryNode> allNodes)
    {
        // Each call scans the whole list, so building the tree takes work that grows with the
        // square of the category count.
        var children = allNodes.Where(n => n.Category.ParentId == parent.Id).ToList();
        foreach (var child in children)
        {
            parent.Children.Add(child);
            AddChildren(child, allNodes);
        }
    }
}
