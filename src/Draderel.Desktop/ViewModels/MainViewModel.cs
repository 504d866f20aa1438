/*
 * Drives the main window: it holds the list of research workspaces, which one is selected, the
 * child view models behind each tab, and the status of the local AI service and of app updates.
 * The constructor stores the injected services and builds the child view models. It then starts
 * workspace loading and model setup without waiting for them, and starts two timers. Whenever the
 * selection changes, OnSelectedWorkspaceChanged passes the chosen workspace to the Synthesis,
 * Verify and Storage children. Work that finishes on timer or event threads posts its property
 * changes to the Avalonia UI thread. Workspace commands write to the repository first and only
 * then change the bound collection.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Desktop.Services;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

using Avalonia.Threading;

using Microsoft.Extensions.DependencyInjection;

namespace Draderel.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Used for workspaces, the stored active model name and the preferred language.
    /// </summary>
    private readonly IWorkspaceRepository _repository;
    private readonly IAiService _aiService;
    private readonly ISearchService _searchService;
    private readonly IPdfService _pdfService;
    private readonly IDialogService _dialogService;
    /// <summary>
    /// Resolves StorageViewModel, AboutViewModel and SettingsViewModel at the moment they are
    /// needed, not in the constructor's parameter list.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly ILoggerService _logger;
    private readonly INotificationService _notificationService;
    private readonly IUpdateService _updateService;
    private readonly IScholarAgent _scholarAgent;
    private readonly IInputSanitizer _sanitizer;
    private readonly IResponseFormatterService _formatter;
    /// <summary>
    /// Six-hour timer created in StartStatusMonitoring that repeats the background update check.
    /// </summary>
    private System.Timers.Timer? _updateTimer;

    /// <summary>
    /// One view model per workspace, in the order loaded or created; CloseWorkspaceAsync relies on
    /// this order to choose a neighbour after removal.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<WorkspaceViewModel> workspaces = new();

    /// <summary>
    /// Setting this runs the generated OnSelectedWorkspaceChanged hook, which updates the child
    /// tabs.
    /// </summary>
    [ObservableProperty]
    private WorkspaceViewModel? selectedWorkspace;

    [ObservableProperty]
    private string statusMessage = "AI System Ready";

    [ObservableProperty]
    private string activeModelName = "Loading...";

    [ObservableProperty]
    private int activeTabIndex = 0;

    /// <summary>
    /// Written only by CheckModelStatusAsync, on the UI thread.
    /// </summary>
    [ObservableProperty]
    private bool isModelConnected = false;

    /// <summary>
    /// Set to true by the background check; UpdateAppAsync does nothing while it is false.
    /// </summary>
    [ObservableProperty]
    private bool isUpdateAvailable = false;

    [ObservableProperty]
    private SynthesisViewModel synthesis;

    [ObservableProperty]
    private VerifyViewModel verify;

    [ObservableProperty]
    private ResearchReviewViewModel researchReview;

    [ObservableProperty]
    private StorageViewModel storage;

    /// <summary>
    /// Replaced in the constructor with the toast service's own collection, so toasts it shows
    /// appear in this binding.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<NotificationViewModel> notifications = new();

    [ObservableProperty]
    private LoggerViewModel loggerVM;

    /// <summary>
    /// Fed by the logger's OnAgentThought event.
    /// </summary>
    [ObservableProperty]
    private string currentAgentThought = "Waiting for agent...";

    /// <summary>
    /// Five-second timer that polls whether the AI service is reachable.
    /// </summary>
    private System.Timers.Timer? _statusTimer;

    /// <summary>
    /// Takes the concrete ToastNotificationService because its Notifications collection is read
    /// here; it is stored behind the INotificationService interface.
    /// </summary>
    public MainViewModel(
        IWorkspaceRepository repository,
        IAiService aiService,
        ISearchService searchService,
        IPdfService pdfService,
        IDialogService dialogService,
        ILoggerService logger,
        ToastNotificationService notificationService,
        IUpdateService updateService,
        IScholarAgent scholarAgent,
        IInputSanitizer sanitizer,
        IResponseFormatterService formatter,
        IServiceProvider serviceProvider)
    {
        _repository = repository;
        _aiService = aiService;
        _searchService = searchService;
        _pdfService = pdfService;
        _dialogService = dialogService;
        _logger = logger;
        _notificationService = notificationService;
        _updateService = updateService;
        _scholarAgent = scholarAgent;
        _sanitizer = sanitizer;
        _formatter = formatter;
        _serviceProvider = serviceProvider;
        
        // Subscribe to agent thoughts
        _logger.OnAgentThought += (thought) =>
        {
            // The event can fire on any thread, so the assignment is queued on the UI thread,
            // where the bound property changes are raised.
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                CurrentAgentThought = thought;
            });
        };

        Notifications = notificationService.Notifications;
        
        // The child view models share the same service instances as this one; only Storage comes
        // from the container.
        Synthesis = new SynthesisViewModel(_searchService, _aiService, _repository, _logger, _notificationService, _scholarAgent, _sanitizer, _formatter);
        Verify = new VerifyViewModel(_aiService, _repository, _pdfService, _searchService, _logger, _notificationService, _scholarAgent, _sanitizer, _formatter);
        ResearchReview = new ResearchReviewViewModel(_aiService, _pdfService, _notificationService, _logger, _scholarAgent, _sanitizer, _formatter);
        Storage = _serviceProvider.GetRequiredService<StorageViewModel>();
        LoggerVM = new LoggerViewModel(_logger);
        
        // Load data on initialization
        LoadWorkspacesAsync();
        // These calls are not awaited, so the constructor goes on as soon as each one reaches its
        // first incomplete await.
        InitializeActiveModelAsync();
        StartStatusMonitoring();

        // SelectedWorkspace may still be null here, which passes null; the later selection made by
        // LoadWorkspacesAsync reaches the children through OnSelectedWorkspaceChanged.
        Synthesis.SetWorkspace(SelectedWorkspace?.Workspace);
        Verify.SetWorkspace(SelectedWorkspace?.Workspace);
    }

    [RelayCommand]
    private async Task OpenAboutAsync()
    {
        // GetService returns null when the type is not registered, and the pattern check then
        // skips the dialog.
        if (_serviceProvider.GetService(typeof(AboutViewModel)) is AboutViewModel vm)
        {
            await _dialogService.ShowAboutAsync(vm);
        }
    }

    [RelayCommand]
    private async Task UpdateAppAsync()
    {
        if (!IsUpdateAvailable) return;

        var confirm = await _dialogService.ShowConfirmationAsync("Update Available", "A new version of Draderel is available. Would you like to update and restart now?");
        if (confirm)
        {
            StatusMessage = "Downloading update...";
            try
            {
                // A failed download or apply shows up as an exception here and is turned into a
                // status message, a log entry and an error toast.
                await _updateService.UpdateAppAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = "Update failed.";
                _logger.LogError("Update failed", ex);
                _notificationService.Show("Update Failed", "Could not apply update.", NotificationType.Error);
            }
        }
    }

    /// <summary>
    /// Runs once at startup and then on every update-timer tick on a pool thread; failures are
    /// logged and swallowed so the timer handler does not throw.
    /// </summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            var hasUpdate = await _updateService.CheckForUpdatesAsync();
            if (hasUpdate)
            {
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    IsUpdateAvailable = true;
                    _notificationService.Show("New Update", "A new version of Draderel is ready to install.", NotificationType.Info);
                });
            }
        }
        catch (Exception ex)
        {
            _logger.LogError("Background update check failed", ex);
        }
    }

    private async Task LoadWorkspacesAsync()
    {
        try
        {
            StatusMessage = "Loading workspaces...";
            var repoWorkspaces = await _repository.GetAllWorkspacesAsync();
            foreach (var ws in repoWorkspaces)
            {
                // Each persisted workspace is wrapped in its own view model, in repository order.
                Workspaces.Add(CreateWorkspaceVM(ws));
            }

            // Ensure at least one workspace exists
            if (Workspaces.Count == 0)
            {
                // On first run, when nothing is stored, a default workspace is saved so the user
                // always has one to work in.
                var initial = new ResearchWorkspace { Name = "General Research" };
                await _repository.AddWorkspaceAsync(initial);
                Workspaces.Add(CreateWorkspaceVM(initial));
            }

            // Index 0 is valid here because the branch above ensures at least one entry.
            SelectedWorkspace = Workspaces[0];
            StatusMessage = "Ready";
        }
        catch (Exception ex)
        {
            StatusMessage = "Error loading workspaces";
            _logger.LogError("Critical error during workspace loading.", ex);

            // Failsafe: Ensure we always have at least one workspace to prevent app lockout
            if (Workspaces.Count == 0)
            {
                // This fallback is not saved to the repository; it exists only in memory so the UI
                // has something to select.
                var fallback = new ResearchWorkspace { Name = "Default Workspace" };
                Workspaces.Add(CreateWorkspaceVM(fallback));
                SelectedWorkspace = Workspaces[0];
            }
        }
    }

    /// <summary>
    /// Runs at startup and again after the settings dialog closes, so a changed model or language
    /// takes effect.
    /// </summary>
    private async Task InitializeActiveModelAsync()
    {
        try
        {
            await _aiService.InitializeAsync();
            var active = await _repository.GetActiveModelAsync();
            if (string.IsNullOrEmpty(active))
            {
                // Default model used when none is stored; it is saved so later starts read it
                // back.
                ActiveModelName = "qwen3:8b";
                await _repository.SetActiveModelAsync(ActiveModelName);
            }
            else
            {
                ActiveModelName = active;
            }
            // Passes the chosen model and the stored language to the AI service before any checks
            // or installs run.
            _aiService.CurrentModel = ActiveModelName;
            _aiService.PreferredLanguage = await _repository.GetPreferredLanguageAsync();
            await CheckAndFixModelAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError("Model initialization sequence failed.", ex);
        }
    }

    private void StartStatusMonitoring()
    {
        // Elapsed fires on a thread pool thread; CheckModelStatusAsync posts its UI changes back
        // to the dispatcher.
        _statusTimer = new System.Timers.Timer(5000); // Check every 5 seconds
        _statusTimer.Elapsed += async (s, e) => await CheckModelStatusAsync();
        _statusTimer.Start();

        // Background update check every 6 hours
        _updateTimer = new System.Timers.Timer(1000 * 60 * 60 * 6);
        // 1000 × 60 × 60 × 6 = 21,600,000 ms, which is six hours.
        _updateTimer.Elapsed += async (s, e) => await CheckForUpdatesInBackgroundAsync();
        _updateTimer.Start();

        // Initial check
        _ = CheckForUpdatesInBackgroundAsync();
    }

    private async Task CheckModelStatusAsync()
    {
        try
        {
            // Only the availability call runs off the UI thread; both properties are then set
            // together on it.
            bool status = await _aiService.IsAvailableAsync();
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                IsModelConnected = status;
                StatusMessage = status ? "AI Service Connected" : "Model Disconnected";
            });
        }
        catch (Exception ex)
        {
            _logger.LogError("Status monitoring task failed.", ex);
        }
    }

    /// <summary>
    /// Checks in order that Ollama is installed, that it is running, and that the active model is
    /// present, stopping at the first failure with a message that says what to do. A missing model
    /// is pulled and the call waits for the install to finish. The final status check refreshes
    /// IsModelConnected.
    /// </summary>
    private async Task CheckAndFixModelAsync()
    {
        StatusMessage = "Checking AI System...";
        if (!await _aiService.IsOllamaInstalledAsync())
        {
            StatusMessage = "Ollama not found. Please install Ollama.";
            _logger.LogWarning("Ollama installation check failed.");
            return;
        }

        if (!await _aiService.IsAvailableAsync())
        {
            StatusMessage = "Ollama is not running. Please start it.";
            _logger.LogWarning("Ollama is installed but service is not reachable.");
            return;
        }

        if (!await _aiService.IsModelInstalledAsync(ActiveModelName))
        {
            StatusMessage = $"Pulling model {ActiveModelName}...";
            _logger.LogInfo($"Initiating auto-install for model: {ActiveModelName}");
            // Awaits the full pull, so the "Model installed" message appears only after the
            // install has returned.
            await _aiService.InstallModelAsync(ActiveModelName);
            StatusMessage = "Model installed. Ready.";
        }
        else
        {
            StatusMessage = "Ready";
        }

        await CheckModelStatusAsync();
    }

    /// <summary>
    /// A null selection clears the workspace on Synthesis and Verify; Storage is only initialized
    /// for a non-null one, and that call is not awaited.
    /// </summary>
    partial void OnSelectedWorkspaceChanged(WorkspaceViewModel? value)
    {
        Synthesis.SetWorkspace(value?.Workspace);
        Verify.SetWorkspace(value?.Workspace);
        if (value != null)
        {
            // Guid.Parse throws FormatException if the workspace Id string is not a GUID.
            _ = Storage.InitializeAsync(System.Guid.Parse(value.Id));
        }
    }

    private WorkspaceViewModel CreateWorkspaceVM(ResearchWorkspace ws)
    {
        // Every workspace view model gets the same shared service instances.
        return new WorkspaceViewModel(ws, _searchService, _pdfService, _aiService, _repository, _logger, _notificationService, _scholarAgent, _sanitizer);
    }

    [RelayCommand]
    private async Task CreateNewWorkspaceAsync()
    {
        // The suggested and fallback name counts the existing workspaces: with 2 open, both are
        // "Workspace 3". A null dialog result falls back to that name, so a workspace is still
        // created, and the result is then sanitized.
        var newWs = new ResearchWorkspace { Name = _sanitizer.Sanitize(await _dialogService.ShowInputAsync("New Workspace", "Enter workspace name:", $"Workspace {Workspaces.Count + 1}") ?? $"Workspace {Workspaces.Count + 1}") };
        
        // Covers a name that the sanitizer reduced to empty or whitespace.
        if (string.IsNullOrWhiteSpace(newWs.Name)) newWs.Name = "Unnamed Workspace";

        // Saved before it is added and selected, so the Storage initialization triggered by the
        // selection sees a stored workspace.
        await _repository.AddWorkspaceAsync(newWs);
        
        var vm = CreateWorkspaceVM(newWs);
        Workspaces.Add(vm);
        SelectedWorkspace = vm;
        _logger.LogInfo($"New workspace created: {newWs.Name}");
    }

    [RelayCommand]
    private async Task RenameCurrentWorkspaceAsync()
    {
        if (SelectedWorkspace == null) return;

        // The input dialog is prefilled with the current title.
        string? resultName = await _dialogService.ShowInputAsync("Rename Workspace", "Enter new name for the workspace:", SelectedWorkspace.Title);
        var newName = _sanitizer.Sanitize(resultName);
        // A blank name or an unchanged name writes nothing and shows no toast.
        if (!string.IsNullOrWhiteSpace(newName) && newName != SelectedWorkspace.Title)
        {
            // The displayed title and the model name are both set before saving, so the view and
            // the repository match.
            SelectedWorkspace.Title = newName;
            SelectedWorkspace.Workspace.Name = newName;
            await _repository.UpdateWorkspaceAsync(SelectedWorkspace.Workspace);
            _notificationService.Show("Workspace Renamed", $"Renamed to '{newName}'.", NotificationType.Success);
        }
    }

    [RelayCommand]
    private async Task DeleteCurrentWorkspaceAsync()
    {
        if (SelectedWorkspace == null) return;

        bool confirm = await _dialogService.ShowConfirmationAsync(
            "Delete Workspace", 
            $"Are you sure you want to delete '{SelectedWorkspace.Title}'? This action cannot be undone.");

        if (confirm)
        {
            // Keeps the reference from before the await, because closing changes
            // SelectedWorkspace.
            var target = SelectedWorkspace;
            await CloseWorkspaceAsync(target);
            _notificationService.Show("Workspace Deleted", "The workspace has been removed permanently.", NotificationType.Success);
        }
    }

    [RelayCommand]
    private async Task CloseWorkspaceAsync(WorkspaceViewModel? ws)
    {
        if (ws == null) return;
        
        // Selection state and position are read before removal, because after Remove the index no
        // longer exists.
        bool wasSelected = SelectedWorkspace == ws;
        int index = Workspaces.IndexOf(ws);

        _logger.LogInfo($"Deleting workspace: {ws.Workspace.Name} ({ws.Id})");
        // Deleted from the repository before being taken out of the collection.
        await _repository.DeleteWorkspaceAsync(ws.Id);
        Workspaces.Remove(ws);
        
        if (Workspaces.Count == 0)
        {
            // Closing the last workspace goes through the create command, which asks for a name
            // and selects the new one.
            await CreateNewWorkspaceAsync();
        }
        else if (wasSelected || SelectedWorkspace == null)
        {
            // Select previous workspace or first one
            int nextIndex = Math.Max(0, index - 1);
            // Picks the entry before the removed one. Example: closing index 2 of 4 selects the
            // new index 1, and closing index 0 selects the new index 0.
            if (nextIndex < Workspaces.Count)
                SelectedWorkspace = Workspaces[nextIndex];
            else
                SelectedWorkspace = Workspaces.LastOrDefault();
        }
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        if (_serviceProvider.GetService(typeof(SettingsViewModel)) is SettingsViewModel vm)
        {
            // Settings are loaded before the dialog opens, and model setup runs again after the
            // dialog closes.
            await vm.InitializeAsync();
            await _dialogService.ShowSettingsAsync(vm);
            await InitializeActiveModelAsync();
        }
    }
}
