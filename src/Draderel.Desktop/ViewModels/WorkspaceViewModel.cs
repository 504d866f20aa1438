/*
 * Wraps one research workspace for the searchable paper view. The constructor copies the
 * workspace's name and stored query, starts loading its saved papers without awaiting, and creates
 * an AnalysisViewModel with no paper yet. Searching goes through the base class, and a search that
 * leaves papers in the list stores its query on the workspace. Selecting a paper passes it to the
 * analysis view model and saves it to the workspace in the background.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Draderel.Domain.Constants;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Desktop.ViewModels;

public partial class WorkspaceViewModel : SearchableViewModel
{
    private readonly ResearchWorkspace _workspace;
    private readonly IPdfService _pdfService;
    private readonly IAiService _aiService;
    private readonly ILoggerService _logger;
    private readonly INotificationService _notificationService;

    [ObservableProperty]
    [NotNull]
    private string title;

    [ObservableProperty]
    private AnalysisViewModel analysis;

    public ResearchWorkspace Workspace => _workspace;

    public string Id => _workspace.Id;

    public WorkspaceViewModel(
        ResearchWorkspace workspace,
        ISearchService searchService,
        IPdfService pdfService,
        IAiService aiService,
        IWorkspaceRepository repository,
        ILoggerService logger,
        INotificationService notificationService,
    IScholarAgent scholarAgent, IInputSanitizer sanitizer)
        : base(searchService, repository, sanitizer)
    {
        _workspace = workspace;
        _pdfService = pdfService;
        _aiService = aiService;
        _logger = logger;
        _notificationService = notificationService;
        Title = workspace.Name;
        SearchQuery = workspace.SearchQuery;

        // Not awaited; LoadPapersAsync logs its own errors, and the list fills once the fetch
        // completes.
        _ = LoadPapersAsync();

        Analysis = new AnalysisViewModel(null, _workspace.Id, _aiService, _pdfService, SearchService, Repository, _logger, _notificationService, scholarAgent, sanitizer);
    }

    private async Task LoadPapersAsync()
    {
        IsSearching = true;
        try
        {
            var papers = await Repository.GetPapersForWorkspaceAsync(_workspace.Id);

            // Clearing after the await replaces whatever the list holds at that moment with the
            // stored papers.
            Papers.Clear();
            foreach (var p in papers)
            {
                Papers.Add(p);
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogError($"Failed to load papers for workspace: {_workspace.Id}", ex);
        }
        finally
        {
            IsSearching = false;
        }
    }

    public override async Task PerformSearchAsync()
    {
        try
        {
            await base.PerformSearchAsync();

            // Keep workspace metadata in sync with the latest query
            if (Papers.Count > 0)
            {
                // An empty result leaves the stored query unchanged; a failure in the search or
                // the update is logged and not rethrown.
                _workspace.SearchQuery = SearchQuery;
                await Repository.UpdateWorkspaceAsync(_workspace);
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogError($"Search execution failed in workspace: {_workspace.Id}", ex);
        }
    }

    protected override void OnPaperSelected(Draderel.Domain.Models.Paper paper)
    {
        // Bridge search selection to analysis engine
        if (Analysis != null)
        {
            Analysis.SelectedPaper = paper;
        }

        // Auto-save selection
        if (paper != null)
        {
            // Not awaited; SaveSelectedPaperAsync logs its own failures.
            _ = SaveSelectedPaperAsync(paper);
        }
    }

    private async Task SaveSelectedPaperAsync(Paper paper)
    {
        try
        {
            await Repository.SavePaperToWorkspaceAsync(_workspace.Id, paper);
        }
        catch (System.Exception ex)
        {
            _logger.LogError($"Auto-save for selected paper failed: {paper.Id}", ex);
        }
    }
}
