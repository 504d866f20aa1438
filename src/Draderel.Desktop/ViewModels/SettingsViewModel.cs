/*
 * Settings screen for choosing between local mode and a stored cloud AI provider, along with
 * language, theme and model. InitializeAsync has to run first: it reads the stored choices, fills
 * the theme list, loads provider configurations and installed models, then sets the status text.
 * SaveAsync writes the choices back to the repository and applies them to the running AI and theme
 * services. Adding or deleting a provider goes through the dialog and repository, then reloads the
 * list. StatusMessage is rebuilt whenever the mode, model or provider changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Services;
using Draderel.Desktop.Services;
using Draderel.Domain.Models;

namespace Draderel.Desktop.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly IAiService _aiService;
    private readonly IWorkspaceRepository _repository;
    private readonly IThemeService _themeService;
    private readonly IEncryptionService _encryptionService;
    private readonly IDialogService _dialogService;

    /// <summary>
    /// Fixed language codes; SelectedLanguage stays "EN" until InitializeAsync reads the stored
    /// preference.
    /// </summary>
    public ObservableCollection<string> Languages { get; } = new() { "EN", "TR" };
    /// <summary>
    /// Filled from the theme service in InitializeAsync.
    /// </summary>
    public ObservableCollection<string> Themes { get; } = new();

    [ObservableProperty]
    private SettingsCategory currentCategory;

    [ObservableProperty]
    private ObservableCollection<string> installedModels = new();

    [ObservableProperty]
    private string? selectedModel;

    [ObservableProperty]
    private string statusMessage = "Ready";
    
    [ObservableProperty]
    private string selectedLanguage = "EN";

    [ObservableProperty]
    private string selectedTheme = "Insomnia";

    /// <summary>
    /// True when no cloud configuration is active; it decides what SaveAsync stores and what the
    /// status line shows.
    /// </summary>
    [ObservableProperty]
    private bool isLocalMode = true;

    [ObservableProperty]
    private ObservableCollection<AiConfiguration> aiConfigurations = new();

    [ObservableProperty]
    private AiConfiguration? selectedConfig;

    public SettingsViewModel(
        IAiService aiService, 
        IWorkspaceRepository repository,
        IThemeService themeService,
        IEncryptionService encryptionService,
        IDialogService dialogService)
    {
        _aiService = aiService;
        _repository = repository;
        _themeService = themeService;
        _encryptionService = encryptionService;
        _dialogService = dialogService;
    }

    public async Task InitializeAsync()
    {
        var activeConfigId = await _repository.GetActiveAiConfigurationIdAsync();
        // A null or empty active configuration id means local mode.
        IsLocalMode = string.IsNullOrEmpty(activeConfigId);

        var activeModel = await _repository.GetActiveModelAsync();
        // The model is only set when a local one is stored (in cloud mode it is the provider's), so
        // RefreshModelsAsync can fall back to the first installed model.
        if (IsLocalMode && !string.IsNullOrEmpty(activeModel)) SelectedModel = activeModel;

        SelectedLanguage = await _repository.GetPreferredLanguageAsync();

        Themes.Clear();
        foreach (var theme in _themeService.GetAvailableThemes()) Themes.Add(theme);
        SelectedTheme = _themeService.CurrentTheme;

        // Configurations load before models. The model refresh leaves a count message, so
        // RefreshStatus runs last to put the mode summary back.
        await LoadAiConfigsAsync();
        await RefreshModelsAsync();
        RefreshStatus();
    }

    private async Task LoadAiConfigsAsync()
    {
        var configs = await _repository.GetAiConfigurationsAsync();
        AiConfigurations.Clear();
        foreach (var c in configs)
        {
            AiConfigurations.Add(c);
            // If several configurations are flagged active, the last one wins; if none is,
            // SelectedConfig keeps its previous value.
            if (c.IsActive) SelectedConfig = c;
        }
    }

    [RelayCommand]
    private async Task RefreshModelsAsync()
    {
        StatusMessage = "Fetching models...";
        var models = await _aiService.GetInstalledModelsAsync();
        // Clearing the list clears a bound combo box's selection, so the chosen model is put back.
        var selected = SelectedModel;
        InstalledModels.Clear();
        foreach (var model in models) InstalledModels.Add(model);
        SelectedModel = selected;
        
        // Example: with no stored model and models "a" and "b" installed, "a" is selected.
        if (string.IsNullOrEmpty(SelectedModel) && InstalledModels.Any())
            SelectedModel = InstalledModels.First();

        // Ends on the model count, replacing any mode summary that setting SelectedModel wrote in
        // the meantime.
        StatusMessage = $"{models.Count} models found.";
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // A configuration already flagged active in the list takes precedence; the user's pick is
        // used only when none is flagged.
        SelectedConfig = AiConfigurations.FirstOrDefault(c => c.IsActive) ?? SelectedConfig;
        if (IsLocalMode)
        {
            // Clearing the active configuration id is what InitializeAsync later reads as local
            // mode.
            await _repository.SetActiveAiConfigurationAsync(null);
            if (!string.IsNullOrEmpty(SelectedModel))
                await _repository.SetActiveModelAsync(SelectedModel);
        }
        else if (SelectedConfig != null)
        {
            await _repository.SetActiveAiConfigurationAsync(SelectedConfig.Id);
            if (!string.IsNullOrEmpty(SelectedConfig.DefaultModel))
                await _repository.SetActiveModelAsync(SelectedConfig.DefaultModel);
        }

        _aiService.PreferredLanguage = SelectedLanguage;
        // Applies the language and model to the running service as well as to storage.
        if (!string.IsNullOrEmpty(SelectedModel)) _aiService.CurrentModel = SelectedModel;

        await _repository.SetPreferredLanguageAsync(SelectedLanguage);
        await _themeService.SetThemeAsync(SelectedTheme);
        
        // An AiServiceProvider is switched between local and cloud in place; any other
        // implementation has InitializeAsync called instead.
        if (_aiService is AiServiceProvider provider)
        {
            if (IsLocalMode) provider.SetLocalMode();
            else if (SelectedConfig != null) provider.SetCloudMode(SelectedConfig);
        }
        else
        {
            await _aiService.InitializeAsync();
        }

        StatusMessage = "Settings Saved";
    }

    [RelayCommand]
    private async Task AddApiConfigAsync()
    {
        var config = await _dialogService.ShowAddAiProviderAsync();
        if (config == null) return;

        // The API key is encrypted before it is stored; an empty key is stored as given.
        if (!string.IsNullOrEmpty(config.ApiKey)) config.ApiKey = _encryptionService.Encrypt(config.ApiKey);
        await _repository.AddAiConfigurationAsync(config);
        await LoadAiConfigsAsync();
        // The new provider is selected and cloud mode is turned on, but nothing becomes the stored
        // active configuration until SaveAsync.
        SelectedConfig = config;
        IsLocalMode = false;
    }

    [RelayCommand]
    private async Task DeleteConfigAsync(AiConfiguration config)
    {
        if (config == null) return;
        // A deleted provider stays chosen no longer, so a save cannot make it active again.
        if (SelectedConfig?.Id == config.Id) SelectedConfig = null;
        await _repository.DeleteAiConfigurationAsync(config.Id);
        // The reload selects whichever remaining configuration is flagged active, if there is one.
        await LoadAiConfigsAsync();
    }

    /// <summary>
    /// Each generated change hook rebuilds the status line.
    /// </summary>
    partial void OnSelectedModelChanged(string? value) => RefreshStatus();
    partial void OnIsLocalModeChanged(bool value) => RefreshStatus();
    partial void OnSelectedConfigChanged(AiConfiguration? value) => RefreshStatus();

    private void RefreshStatus()
    {
        // Example: local mode with no model gives "Local Mode Active: Ollama (No Model)".
        if (IsLocalMode)
            StatusMessage = $"Local Mode Active: Ollama ({(string.IsNullOrEmpty(SelectedModel) ? "No Model" : SelectedModel)})";
        else
            StatusMessage = SelectedConfig != null 
                ? $"Cloud Mode Active: {SelectedConfig.Name} ({SelectedConfig.DefaultModel})"
                : $"Cloud Mode Active: No Provider Selected";
    }
}
