/*
 * Boots the real App on Avalonia's headless platform, with one app shared by every test in the
 * assembly, and routes Avalonia's log into a sink that keeps binding and property warnings and
 * errors. It then fills the main view model's lists with one sample item each and raises a toast,
 * so that item templates are built. After that it shows the main window on each of six tabs, the
 * settings window in every category, and each dialog in turn. It finishes by asserting that the
 * sink collected nothing. Windows are laid out and dispatcher jobs are drained after each change,
 * so that late bindings report within the test.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Draderel.Desktop;
using Draderel.Desktop.Services;
using Draderel.Desktop.ViewModels;
using Draderel.Desktop.Views;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Microsoft.Extensions.DependencyInjection;

[assembly: AvaloniaTestApplication(typeof(Draderel.Tests.DesktopHeadlessTests))]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace Draderel.Tests;

/// <summary>
/// Starts the real App headless, shows the main window on every tab and opens every window,
/// failing on any binding or property error Avalonia logs.
/// </summary>
public class DesktopHeadlessTests
{
    /// <summary>
    /// The AvaloniaTestApplication attribute at the top points the headless test runner at this
    /// method to build the application.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            // Headless setup leaves no lifetime and refuses one afterwards; the dialogs need the
            // desktop one, so it is put in place the only way left.
            .AfterSetup(builder => typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .SetValue(builder.Instance, new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown }));

    /// <summary>
    /// Gathers every reported entry as one formatted line, so that a failure can show all errors
    /// together instead of stopping at the first.
    /// </summary>
    private sealed class ErrorSink : ILogSink
    {
        public List<string> Errors { get; } = new();
        /// <summary>
        /// LogEventLevel rises from Verbose to Fatal, so this keeps Warning, Error and Fatal, and
        /// only from the Binding and Property areas.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) =>
            level >= LogEventLevel.Warning && area is LogArea.Binding or LogArea.Property;
        /// <summary>
        /// Forwards with an empty value array, so entries without values pass the same filter.
        /// </summary>
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, Array.Empty<object?>());
        // A null link in a path (SelectedPaper.Title while nothing is selected) is expected and
        // logged as "Value is null."; everything else counts.
        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            // The filter is applied again here rather than trusting the caller to have asked
            // IsEnabled. Contains uses Equals, so only an argument that is exactly the string
            // "Value is null." is skipped.
            if (IsEnabled(level, area) && !propertyValues.Contains("Value is null."))
                Errors.Add($"{area}: {messageTemplate} [{string.Join(", ", propertyValues)}]");
        }
    }

    /// <summary>
    /// Layout forces measure and arrange, so controls and their bindings are created. RunJobs then
    /// runs work queued on the UI thread, so its errors reach the sink before the caller goes on.
    /// </summary>
    private static void Show(Window window)
    {
        window.Show();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task MainWindowTabsAndWindowsOpenWithoutBindingErrors()
    {
        var sink = new ErrorSink();
        // Logger.Sink is process-wide, so every Avalonia log entry from here on goes to this sink.
        Logger.Sink = sink;

        // App.OnFrameworkInitializationCompleted builds the services under any lifetime; the
        // window and theme are what the desktop lifetime adds, done here by hand.
        var services = ((App)Application.Current!).Services!;
        var vm = services.GetRequiredService<MainViewModel>();
        await services.GetRequiredService<IThemeService>().InitializeAsync();
        // Waits at most 500 rounds of 10 ms for a workspace to be selected, running dispatcher
        // jobs each round so that UI-thread work can finish. The assertion below fails if none was
        // selected by then.
        for (var i = 0; i < 500 && vm.SelectedWorkspace == null; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(10); }
        Assert.NotNull(vm.SelectedWorkspace);

        // One item in each list makes its item template render; an empty list would leave those
        // bindings untested.
        var paper = new Paper { Id = "p1", Title = "A paper", Authors = new[] { "Ada", "Bo" }, Year = 2024 };
        vm.SelectedWorkspace!.Papers.Add(paper);
        vm.Synthesis.SelectedSources.Add(paper);
        vm.Storage.FilteredDocuments.Add(new StoredDocument { FileName = "a.pdf" });
        vm.Storage.ChatHistory.Add(new ChatMessage { Role = "user", Content = "hi" });
        vm.ResearchReview.ChatMessages.Add(new ChatMessage { Role = "assistant", Content = "hello" });
        // A live toast makes the notification template render along with the main window.
        services.GetRequiredService<INotificationService>().Show("Toast", "shown");

        var main = new MainWindow { DataContext = vm };
        Show(main);
        // Tab indices 0 to 5 are shown in turn, each laid out and drained so that its content is
        // built and bound.
        for (var tab = 0; tab < 6; tab++)
        {
            vm.ActiveTabIndex = tab;
            main.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
        }

        var settings = services.GetRequiredService<SettingsViewModel>();
        await settings.InitializeAsync();
        // Gives the provider list one entry, so its item template is bound.
        settings.AiConfigurations.Add(new AiConfiguration { Name = "Cloud", DefaultModel = "m" });
        var settingsWindow = new SettingsWindow { DataContext = settings };
        Show(settingsWindow);
        // Every SettingsCategory value is shown and laid out, so each category's content binds at
        // least once.
        foreach (var category in Enum.GetValues<SettingsCategory>()) { settings.CurrentCategory = category; settingsWindow.UpdateLayout(); }
        // The window is laid out again after IsLocalMode turns false, so bindings that depend on
        // it are evaluated under that value too.
        settings.IsLocalMode = false;
        settingsWindow.UpdateLayout();

        var repository = services.GetRequiredService<IStorageRepository>();
        // The workspace id is held as a string; Guid.Parse throws if it is not in Guid form.
        var workspaceId = Guid.Parse(vm.SelectedWorkspace.Id);
        // A stored category gives the manage and assign dialogs a list item to render.
        await repository.AddCategoryAsync(new DocumentCategory { WorkspaceId = workspaceId, Name = "Cat" });
        var manage = new ManageCategoriesViewModel(workspaceId, repository, services.GetRequiredService<IDialogService>());
        await manage.LoadDataAsync();
        var assign = new AssignCategoryViewModel(workspaceId, repository);
        await assign.LoadDataAsync();
        var input = new InputWindow();
        input.SetContent("Title", "Message", "text");
        var confirmation = new ConfirmationWindow();
        confirmation.SetContent("Title", "Message");

        // Each dialog is shown and then closed, so only one dialog is open at a time; the settings
        // and main windows close afterwards.
        foreach (var window in new Window[]
        {
            new AboutWindow { DataContext = services.GetRequiredService<AboutViewModel>() },
            new AddAiProviderWindow { DataContext = new AddAiProviderViewModel() },
            input,
            confirmation,
            new ManageCategoriesWindow { DataContext = manage },
            new AssignCategoryWindow { DataContext = assign },
        })
        {
            Show(window);
            window.Close();
        }
        settingsWindow.Close();
        main.Close();

        // The message joins all collected errors line by line, so one failure reports every
        // binding problem.
        Assert.True(sink.Errors.Count == 0, string.Join("\n", sink.Errors));
    }
}
