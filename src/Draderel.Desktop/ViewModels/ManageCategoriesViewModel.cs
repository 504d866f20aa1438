/*
 * Loads one workspace's document categories from the repository and lets the user add, rename or
 * delete them through dialog prompts. LoadDataAsync fills two collections: Categories with the raw
 * entities, and DisplayCategories with each entity paired to its full ancestor path. Each command
 * changes storage and then calls LoadDataAsync again, so both collections are rebuilt after every
 * change. Adding uses ParentCategory as the new category's parent, while renaming and deleting act
 * on SelectedDisplayCategory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Draderel.Desktop.ViewModels;

public partial class ManageCategoriesViewModel(
    Guid workspaceId,
    IStorageRepository repository,
    IDialogService dialogService) : ObservableObject
{
    private readonly IStorageRepository _repository = repository;
    private readonly IDialogService _dialogService = dialogService;
    private readonly Guid _workspaceId = workspaceId;

    public ObservableCollection<DocumentCategory> Categories { get; } = [];
    public ObservableCollection<CategoryDisplayItem> DisplayCategories { get; } = [];

    [ObservableProperty]
    private DocumentCategory? _selectedCategory;

    [ObservableProperty]
    private DocumentCategory? _parentCategory;

    [ObservableProperty]
    private CategoryDisplayItem? _selectedDisplayCategory;

    public class CategoryDisplayItem : ObservableObject
    {
        public DocumentCategory Category { get; }
        public string DisplayName { get; }

        public CategoryDisplayItem(DocumentCategory category, string displayName)
        {
            Category = category;
            DisplayName = displayName;
        }
    }

    public async Task LoadDataAsync()
    {
        // Both collections are cleared before fetching, so a reload replaces the previous contents
        // instead of appending to them.
        DisplayCategories.Clear();
        Categories.Clear();
        List<DocumentCategory> cats = (await _repository.GetCategoriesByWorkspaceAsync(_workspaceId)).ToList();

        foreach (var cat in cats)
        {
            Categories.Add(cat);

            // Calculate hierarchy path for display
            string path = cat.Name;
            var parentId = cat.ParentId;
            // The loop climbs ParentId links through the loaded list and stops at a null parent id
            // or at an id not in the list; for example, "Tax" whose parent is "Finance" (with no
            // parent) becomes "Finance > Tax".
            while (parentId.HasValue && cats.FirstOrDefault(x => x.Id == parentId.Value) is { } parent)
            {
                path = $"{parent.Name} > {path}";
                parentId = parent.ParentId;
            }

            DisplayCategories.Add(new CategoryDisplayItem(cat, path));
        }
    }

    /// <summary>
    /// This exposes the same collection instance as Categories, so it shows the same entries.
    /// </summary>
    public ObservableCollection<DocumentCategory> PossibleParents => Categories;

    [RelayCommand]
    private async Task AddCategoryAsync()
    {
        string? name = await _dialogService.ShowInputAsync("New Category", "Enter category name:", "");
        // A null, empty or whitespace-only answer leaves storage unchanged.
        if (!string.IsNullOrWhiteSpace(name))
        {
            var cat = new DocumentCategory
            {
                WorkspaceId = _workspaceId,
                Name = name,
                ParentId = ParentCategory?.Id
            };
            await _repository.AddCategoryAsync(cat);
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task RenameCategoryAsync()
    {
        if (SelectedDisplayCategory is null) return;

        var cat = SelectedDisplayCategory.Category;
        string? name = await _dialogService.ShowInputAsync("Rename Category", "Enter new name:", cat.Name);
        // Entering the current name again skips the update and the reload.
        if (!string.IsNullOrWhiteSpace(name) && name != cat.Name)
        {
            // The loaded entity is changed in place before it is passed to the repository.
            cat.Name = name;
            await _repository.UpdateCategoryAsync(cat);
            await LoadDataAsync();
        }
    }

    [RelayCommand]
    private async Task DeleteCategoryAsync()
    {
        if (SelectedDisplayCategory is null) return;

        var cat = SelectedDisplayCategory.Category;
        // The repository delete runs only when the user confirms.
        if (await _dialogService.ShowConfirmationAsync("Delete Category", $"Delete '{cat.Name}'? Documents inside will be uncategorized."))
        {
            await _repository.DeleteCategoryAsync(cat.Id);
            await LoadDataAsync();
        }
    }
}
