/*
 * Base view model for screens that search papers and page through the results. PerformSearchAsync
 * sanitizes the box text, fetches the first ten results, replaces Papers and records the query.
 * LoadMoreResultsAsync then appends further pages of ten for that recorded query, advancing
 * SearchOffset. IsBusy and IsSearching are raised for each request and lowered in finally blocks,
 * even when the search throws. Selection changes are passed to the overridable OnPaperSelected
 * hook.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Desktop.ViewModels;

public abstract partial class SearchableViewModel : ObservableObject
{
    /// <summary>
    /// Services handed in by the derived view model; they are protected, so subclasses can call
    /// them too.
    /// </summary>
    protected readonly IWorkspaceRepository Repository;
    protected readonly IInputSanitizer Sanitizer;
    protected readonly ISearchService SearchService;

    /// <summary>
    /// Bound result list: PerformSearchAsync replaces its contents and LoadMoreResultsAsync appends
    /// to it.
    /// </summary>
    public ObservableCollection<Paper> Papers { get; } = [];

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isSearching;

    [ObservableProperty]
    private string searchQuery = string.Empty;

    [ObservableProperty]
    private Paper? selectedPaper;

    /// <summary>
    /// Offset of the last page fetched; a new search resets it to 0 and each loaded page raises it
    /// by 10.
    /// </summary>
    [ObservableProperty]
    private int searchOffset = 0;

    [ObservableProperty]
    private int searchType = 0;

    /// <summary>
    /// True when the last request returned at least one paper, so an empty page turns further
    /// paging off.
    /// </summary>
    [ObservableProperty]
    private bool canLoadMore = false;

    // The query whose results are listed; later pages continue it even if the box is edited.
    private string _searchedQuery = string.Empty;

    protected SearchableViewModel(ISearchService searchService, IWorkspaceRepository repository, IInputSanitizer sanitizer)
    {
        SearchService = searchService;
        Repository = repository;
        Sanitizer = sanitizer;
    }

    [RelayCommand]
    public virtual async Task PerformSearchAsync()
    {
        // The sanitized text is written back to the bound property, and blank input returns before
        // any flag or list changes.
        SearchQuery = Sanitizer.Sanitize(SearchQuery);
        if (string.IsNullOrWhiteSpace(SearchQuery))
            return;

        IsBusy = true;
        IsSearching = true;
        SearchOffset = 0;
        
        try
        {
            var query = SearchQuery;
            var results = await SearchService.SearchAsync(query, limit: 10, offset: 0);
            // The old list is cleared only after the request succeeds, so a failed search leaves
            // the earlier results in place.
            Papers.Clear();
            // LoadMoreResultsAsync pages this stored query rather than the box's current text.
            _searchedQuery = query;
            int count = 0;
            foreach (var paper in results)
            {
                Papers.Add(paper);
                count++;
            }
            CanLoadMore = count > 0;
        }
        finally
        {
            IsBusy = false;
            IsSearching = false;
        }
    }

    [RelayCommand]
    public virtual async Task LoadMoreResultsAsync()
    {
        SearchQuery = Sanitizer.Sanitize(SearchQuery);
        // The IsBusy check drops a request made while another is still running.
        if (string.IsNullOrWhiteSpace(SearchQuery) || IsBusy)
            return;

        IsBusy = true;
        IsSearching = true;

        try
        {
            // The offset moves once the page has come back, so a failed request is asked again on
            // retry. Successive calls fetch offsets 10, 20, 30 and so on.
            var results = await SearchService.SearchAsync(_searchedQuery, limit: 10, offset: SearchOffset + 10);
            SearchOffset += 10;
            int count = 0;
            foreach (var paper in results)
            {
                Papers.Add(paper);
                count++;
            }
            CanLoadMore = count > 0;
        }
        finally
        {
            IsBusy = false;
            IsSearching = false;
        }
    }

    /// <summary>
    /// Generated hook run by the SelectedPaper setter; it passes the new value, which may be null,
    /// on to the overridable handler.
    /// </summary>
    partial void OnSelectedPaperChanged(Paper? value)
    {
        OnPaperSelected(value);
    }

    /// <summary>
    /// Does nothing by default; subclasses override it to react to a selection.
    /// </summary>
    protected virtual void OnPaperSelected(Paper? paper)
    {
    }
}
