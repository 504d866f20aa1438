/*
 * Builds the dependency-injection container once Avalonia finishes framework initialization, then
 * uses it to open the main window. OnFrameworkInitializationCompleted first registers every
 * service through ConfigureServices. It then builds the provider and stores it in Services, which
 * stays null until that point. Under a classic desktop lifetime it resolves the singleton
 * MainViewModel and the theme service, starts theme initialization, and sets a new MainWindow
 * bound to that view model.
 */
using System;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Draderel.Desktop.Services;
using Draderel.Desktop.ViewModels;
using Draderel.Desktop.Views;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Draderel.Desktop;

/// <summary>
/// Main application class for Draderel.Desktop.
/// Handles dependency injection setup and application lifecycle.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Gets the service provider for dependency injection.
    /// </summary>
    public IServiceProvider? Services { get; private set; }

    /// <inheritdoc/>
    public override void Initialize()
    {
        // Loads the markup paired with this class, so its resources and styles exist before any
        // window is created.
        AvaloniaXamlLoader.Load(this);
    }

    /// <inheritdoc/>
    public override void OnFrameworkInitializationCompleted()
    {
        // Configure services
        var services = new ServiceCollection();
        ConfigureServices(services);
        // All registrations must be added before this call, because the built provider does not
        // see later changes to the collection.
        Services = services.BuildServiceProvider();

        // Other lifetimes still get a built provider, but this method creates no main window for
        // them.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainViewModel = Services.GetRequiredService<MainViewModel>();

            // Initialize theme service
            var themeService = Services.GetRequiredService<IThemeService>();
            // The returned task is discarded, so the window is created without waiting for the
            // theme to finish initializing.
            _ = themeService.InitializeAsync();

            desktop.MainWindow = new MainWindow
            {
                DataContext = mainViewModel
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Configures the dependency injection container.
    /// </summary>
    private void ConfigureServices(IServiceCollection services)
    {
        // Core Services
        services.AddSingleton<ILoggerService, FileLoggerService>();
        services.AddSingleton<ToastNotificationService>(); // Registration for ToastNotificationService
        // The factory forwards to the concrete registration, so INotificationService and
        // ToastNotificationService resolve to one shared instance.
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<ToastNotificationService>());
        services.AddSingleton<IWorkspaceRepository, SqliteWorkspaceRepository>();
        services.AddSingleton<IStorageRepository, SqliteStorageRepository>();
        services.AddSingleton<IStorageService, FileSystemStorageService>();
        services.AddSingleton<IInputSanitizer, InputSanitizer>();
        services.AddSingleton<IEncryptionService, AesEncryptionService>();
        services.AddTransient<ISearchService, SemanticScholarService>();
        services.AddTransient<IPdfService, PdfService>();
        services.AddSingleton<IResponseFormatterService, ResponseFormatterService>();

        // HttpClients
        services.AddHttpClient<OllamaAiService>();
        services.AddHttpClient<OpenAiCompatibleService>();
        // This typed-client registration adds ISearchService again, after the transient
        // registration above. Resolving a single ISearchService takes the last registration, so
        // that instance receives an HttpClient from the client factory.
        services.AddHttpClient<ISearchService, SemanticScholarService>();

        // AI Services with Strategy Pattern for local/remote switching
        services.AddSingleton<IAiService, AiServiceProvider>();

        // Agent Tools
        services.AddTransient<IAgentTool, Domain.Tools.SearchPapersTool>();
        // Each tool is added under the same interface, so resolving IEnumerable<IAgentTool> yields
        // one new instance of every tool, in registration order.
        services.AddTransient<IAgentTool, Domain.Tools.ListPapersTool>();
        services.AddTransient<IAgentTool, Domain.Tools.AddPaperToWorkspaceTool>();
        services.AddTransient<IAgentTool, Domain.Tools.ReadDocumentTool>();
        services.AddTransient<IAgentTool, Domain.Tools.SynthesizePapersTool>();
        services.AddTransient<IAgentTool, Domain.Tools.SummarizePapersTool>();
        services.AddTransient<IAgentTool, Domain.Tools.AnalyzePatternsTool>();
        services.AddTransient<IAgentTool, Domain.Tools.AnalyzeTextTool>();
        services.AddTransient<IAgentTool, Domain.Tools.DeepAnalyzePaperTool>();

        // Scholar Agent (Singleton to maintain memory context)
        services.AddSingleton<IScholarAgent, ScholarAgent>();

        // Services - IDialogService (Avalonia-specific)
        services.AddSingleton<IDialogService, DialogService>();

        // Update Service
        services.AddSingleton<IUpdateService, UpdateService>();

        // Theme Service
        services.AddSingleton<IThemeService, ThemeService>();

        // ViewModels
        services.AddSingleton<MainViewModel>();
        // Unlike the singleton MainViewModel, this is transient, so each resolution creates a
        // fresh view model.
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AboutViewModel>();
        services.AddTransient<StorageViewModel>();

        // Typed HttpClients
        services.AddHttpClient<ISearchService, SemanticScholarService>();
    }
}
