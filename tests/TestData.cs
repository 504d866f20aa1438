using System.Diagnostics;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Draderel.Desktop;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Draderel.Tests;

/// <summary>
/// Test data and the running program: the local application data folder (XDG_DATA_HOME on Linux)
/// points at a temp folder, the stand-ins in stubs/ serve the LLM and paper-search routes, and a
/// fake desktop opener records what the app hands it.
/// </summary>
internal static class TestData
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "draderel-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string OpenerLog = Path.Combine(Root, "opened.txt");
    private static readonly string RepositoryRoot = FindRepositoryRoot();
    private static readonly List<Process> StandIns = new();

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        Environment.SetEnvironmentVariable("DRADEREL_S2_URL", "http://127.0.0.1:8765/graph/v1");
        // The desktop opener (xdg-open) becomes a script that writes its argument to OpenerLog.
        var bin = Path.Combine(Root, "bin");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{OpenerLog}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        var ollama = Path.Combine(RepositoryRoot, "stubs", "llm-server", "bin");
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{ollama}:{Environment.GetEnvironmentVariable("PATH")}");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StandIns.ForEach(p => p.Kill());
    }

    /// <summary>
    /// Starts the program's services as App joins them, over a fresh data folder or, to restart,
    /// over the folder of an earlier start.
    /// </summary>
    public static IServiceProvider StartApp(string? dataFolder = null)
    {
        StartStandIn("llm-server", 11434);
        StartStandIn("paper-search", 8765);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder ?? Directory.CreateTempSubdirectory("draderel-data-").FullName);
        var app = new App();
        app.OnFrameworkInitializationCompleted();
        return app.Services!;
    }

    public static string DataFolder => Environment.GetEnvironmentVariable("XDG_DATA_HOME")!;

    /// <summary>
    /// Shows a main window for the view model, so that dialogs and the clipboard have an owner.
    /// </summary>
    public static Window ShowMainWindow(object viewModel)
    {
        var main = new Desktop.Views.MainWindow { DataContext = viewModel };
        ((ClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow = main;
        main.Show();
        return main;
    }

    /// <summary>
    /// Waits for the dialog of the given type to open over the main window, then lets the test answer it.
    /// </summary>
    public static async Task AnswerDialog<TWindow>(Action<TWindow> answer) where TWindow : Window
    {
        var main = ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;
        await Until(() => main.OwnedWindows.OfType<TWindow>().Any());
        answer(main.OwnedWindows.OfType<TWindow>().First());
        Dispatcher.UIThread.RunJobs();
    }

    public static void Click(Window window, string buttonName) =>
        window.FindControl<Button>(buttonName)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Runs the UI thread's queued work until the condition holds, failing after ten seconds.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 1000 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(condition(), "condition not reached in time");
    }

    private static void StartStandIn(string name, int port)
    {
        if (Answers(port)) return;
        var dll = Path.Combine(RepositoryRoot, "stubs", name, "bin", "Debug", "net10.0", name + ".dll");
        StandIns.Add(Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { dll, "--urls", $"http://127.0.0.1:{port}" }, RedirectStandardOutput = true })!);
        for (var i = 0; i < 100 && !Answers(port); i++) Thread.Sleep(100);
    }

    private static bool Answers(int port)
    {
        try
        {
            using var client = new TcpClient("127.0.0.1", port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string FindRepositoryRoot()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "Draderel.sln"))) folder = folder.Parent!;
        return folder.FullName;
    }
}
