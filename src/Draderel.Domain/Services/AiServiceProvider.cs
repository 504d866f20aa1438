using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;

namespace Draderel.Domain.Services;

/// <summary>
/// The IAiService the app uses: it hands every call to the local Ollama service, or in cloud mode
/// to an OpenAI-compatible service set up from the active configuration.
/// </summary>
public class AiServiceProvider : IAiService
{
    private readonly OllamaAiService _localService;
    private readonly IServiceProvider _services;
    private readonly IWorkspaceRepository _repository;
    private readonly IEncryptionService _encryptionService;
    private readonly ILoggerService _logger;
    private IAiService _activeService;

    public AiServiceProvider(OllamaAiService localService, IServiceProvider services, IWorkspaceRepository repository, IEncryptionService encryptionService, ILoggerService logger)
    {
        _localService = localService;
        _services = services;
        _repository = repository;
        _encryptionService = encryptionService;
        _logger = logger;
        _activeService = localService;
    }

    public string CurrentModel
    {
        get => _activeService.CurrentModel;
        set => _activeService.CurrentModel = value;
    }

    public string PreferredLanguage
    {
        get => _activeService.PreferredLanguage;
        set => _activeService.PreferredLanguage = value;
    }

    /// <summary>
    /// Reads the active configuration: an id that names a stored configuration means cloud mode,
    /// anything else local mode.
    /// </summary>
    public async Task InitializeAsync()
    {
        var activeId = await _repository.GetActiveAiConfigurationIdAsync();
        var config = string.IsNullOrEmpty(activeId)
            ? null
            : (await _repository.GetAiConfigurationsAsync()).FirstOrDefault(c => c.Id == activeId);

        if (config != null) SetCloudMode(config);
        else SetLocalMode();
    }

    public void SetLocalMode()
    {
        _localService.PreferredLanguage = _activeService.PreferredLanguage;
        _activeService = _localService;
        _logger.LogInfo("AI provider: local Ollama.");
    }

    /// <summary>
    /// Every switch takes a fresh OpenAI-compatible service with its own client.
    /// </summary>
    public void SetCloudMode(AiConfiguration config)
    {
        var cloudService = (OpenAiCompatibleService)_services.GetService(typeof(OpenAiCompatibleService))!;
        var apiKey = string.IsNullOrEmpty(config.ApiKey) ? string.Empty : _encryptionService.Decrypt(config.ApiKey);
        // Relative paths such as "models" only resolve under the base URL when it ends with '/'.
        var baseUrl = string.IsNullOrWhiteSpace(config.BaseUrl) ? string.Empty : config.BaseUrl.Trim().TrimEnd('/') + "/";
        cloudService.Configure(apiKey, baseUrl);
        if (!string.IsNullOrEmpty(config.DefaultModel)) cloudService.CurrentModel = config.DefaultModel;
        cloudService.PreferredLanguage = _activeService.PreferredLanguage;
        _activeService = cloudService;
        _logger.LogInfo($"AI provider: {config.Name} ({config.ProviderType}).");
    }

    public Task<bool> IsAvailableAsync() => _activeService.IsAvailableAsync();
    public Task<bool> IsOllamaInstalledAsync() => _activeService.IsOllamaInstalledAsync();
    public Task<bool> IsModelInstalledAsync(string modelName) => _activeService.IsModelInstalledAsync(modelName);
    public Task InstallModelAsync(string modelName) => _activeService.InstallModelAsync(modelName);
    // The settings' local model list comes from the local server in either mode.
    public Task<List<string>> GetInstalledModelsAsync() => _localService.GetInstalledModelsAsync();
    public Task<string> SummarizeAsync(string text) => _activeService.SummarizeAsync(text);
    public Task<(string Summary, string Findings, string Methodology)> AnalyzePaperAsync(string text) => _activeService.AnalyzePaperAsync(text);
    public Task<ChatMessage> ChatWithToolsAsync(IEnumerable<ChatMessage> messages, IEnumerable<ToolDefinition>? tools = null) => _activeService.ChatWithToolsAsync(messages, tools);
    public Task<string> SynthesizeFindingsAsync(IEnumerable<Paper> papers) => _activeService.SynthesizeFindingsAsync(papers);
    public Task<string> SummarizeCollectionAsync(IEnumerable<Paper> papers) => _activeService.SummarizeCollectionAsync(papers);
    public Task<string> AnalyzeCommonalitiesAsync(IEnumerable<Paper> papers) => _activeService.AnalyzeCommonalitiesAsync(papers);
    public Task<string> GenerateAsync(string prompt) => _activeService.GenerateAsync(prompt);
    public IAsyncEnumerable<string> PeerReviewAsync(string text) => _activeService.PeerReviewAsync(text);
    public IAsyncEnumerable<string> ParaphraseAsync(string text) => _activeService.ParaphraseAsync(text);
    public IAsyncEnumerable<string> GrammarCheckAsync(string text) => _activeService.GrammarCheckAsync(text);
}
