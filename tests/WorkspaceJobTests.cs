/*
 * Runs the app's real services and view models, started by TestData.StartApp against the local
 * model server on port 11434 and the paper-search server on port 8765, and checks workspaces,
 * search paging, saving, analysis parsing, chat, citations and link opening. Each test first waits
 * for the main view model to select a workspace, then drives commands and checks view-model state,
 * the repository, the clipboard or the opener log. Restarts pass TestData.DataFolder back to
 * StartApp, so the new services read what the first start saved. Dialog-driven commands are
 * started without being awaited, answered through TestData.AnswerDialog, and only then awaited.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Draderel.Desktop.ViewModels;
using Draderel.Desktop.Views;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Draderel.Domain.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Draderel.Tests;

/// <summary>
/// Workspaces, paper search and paper analysis, run through the program's own services and view
/// models against the stand-ins.
/// </summary>
public class WorkspaceJobTests
{
    [AvaloniaFact]
    public async Task A_first_start_creates_General_Research_and_connects_after_pulling_the_model()
    {
        // A fresh data folder, so nothing from earlier tests is loaded and the default workspace
        // must be created.
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();

        // Until pumps the UI dispatcher every 10 ms for at most 1000 rounds before failing.
        await TestData.Until(() => vm.SelectedWorkspace != null && vm.IsModelConnected);

        Assert.Equal("General Research", vm.SelectedWorkspace!.Title);
        Assert.Equal("AI Service Connected", vm.StatusMessage);
        // The stand-in starts with no model, so only the app's pull puts it on the list.
        Assert.Contains("qwen3:8b", await new HttpClient().GetStringAsync("http://127.0.0.1:11434/api/tags"));

        // With the API down the command's list decides, by whole name.
        var offline = new OllamaAiService(new HttpClient(new SocketsHttpHandler { ConnectCallback = (_, _) => throw new HttpRequestException("down") }), new FileLoggerService());
        // The ConnectCallback throws on every connection, so no HTTP request can succeed; "qwen3"
        // must not match "qwen3:8b" as a prefix.
        Assert.True(await offline.IsModelInstalledAsync("qwen3:8b"));
        Assert.False(await offline.IsModelInstalledAsync("qwen3"));
        // A pull that prints more progress than a pipe holds still finishes.
        var bin = Directory.CreateTempSubdirectory().FullName;
        // The script fills both stdout and stderr with 300000 bytes each, so the install has to
        // keep both streams drained to see the process end.
        File.WriteAllText(Path.Combine(bin, "ollama"), "#!/bin/sh\nyes 'pulling 42%' | head -c 300000\nyes 'pulling' | head -c 300000 >&2\n");
        // 0b111_101_101 is mode 755: the owner may read, write and run the script, everyone else
        // may read and run it.
        File.SetUnixFileMode(Path.Combine(bin, "ollama"), (UnixFileMode)0b111_101_101);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");
        // WaitAsync makes a hung install fail with a TimeoutException after 20 seconds; the
        // finally restores PATH because later tests, run one after another, share this process's
        // environment.
        try { await offline.InstallModelAsync("big").WaitAsync(TimeSpan.FromSeconds(20)); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task Create_takes_its_name_from_the_input_dialog_and_survives_a_restart()
    {
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.SelectedWorkspace != null);
        TestData.ShowMainWindow(vm);

        // Not awaited here: the command waits for the input dialog, so it is answered below and
        // only awaited afterwards.
        var create = vm.CreateNewWorkspaceCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<Desktop.Views.InputWindow>(w =>
        {
            w.FindControl<TextBox>("InputBox")!.Text = "Soil studies";
            TestData.Click(w, "OkButton");
        });
        await create;

        Assert.Equal("Soil studies", vm.SelectedWorkspace!.Title);
        // Restarting over the same data folder checks persistence; two workspaces means the
        // default one plus "Soil studies".
        var restarted = TestData.StartApp(TestData.DataFolder).GetRequiredService<MainViewModel>();
        await TestData.Until(() => restarted.Workspaces.Count == 2);
        Assert.Contains(restarted.Workspaces, w => w.Title == "Soil studies");
    }

    [AvaloniaFact]
    public async Task Rename_delete_after_confirmation_and_switch_from_the_top_bar_survive_a_restart()
    {
        var vm = await StartAsync(TestData.StartApp());
        var main = TestData.ShowMainWindow(vm);
        var general = vm.SelectedWorkspace!;

        // A name of only spaces falls back to "Unnamed Workspace", which is then renamed to "Lake
        // sediments".
        await AnswerInput(vm.CreateNewWorkspaceCommand.ExecuteAsync(null), "   ");
        Assert.Equal("Unnamed Workspace", vm.SelectedWorkspace!.Title);
        await AnswerInput(vm.RenameCurrentWorkspaceCommand.ExecuteAsync(null), "Lake sediments");
        await AnswerInput(vm.CreateNewWorkspaceCommand.ExecuteAsync(null), "Doomed");
        // Declining keeps everything: General Research, Lake sediments and Doomed make three.
        await AnswerConfirmation(vm.DeleteCurrentWorkspaceCommand.ExecuteAsync(null), "NoButton");
        Assert.Equal(3, vm.Workspaces.Count);
        // Delete acts on the selected workspace, which is Doomed because it was created last.
        await AnswerConfirmation(vm.DeleteCurrentWorkspaceCommand.ExecuteAsync(null), "YesButton");
        Assert.DoesNotContain(vm.Workspaces, w => w.Title == "Doomed");

        // The top bar's combo box switches, and the workspace panel follows it.
        main.GetVisualDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == vm.Workspaces).SelectedItem = general;
        // Lets the binding from the combo box reach the view model before the checks.
        Dispatcher.UIThread.RunJobs();
        Assert.Same(general, vm.SelectedWorkspace);
        // The SemanticSearch view must now be bound to the same workspace view model instance.
        Assert.Same(general, main.GetVisualDescendants().OfType<SemanticSearch>().Single().DataContext);

        var restarted = TestData.StartApp(TestData.DataFolder).GetRequiredService<MainViewModel>();
        await TestData.Until(() => restarted.Workspaces.Count == 2);
        // Order() sorts the titles, so the check does not depend on the order the repository
        // returns them.
        Assert.Equal(["General Research", "Lake sediments"], restarted.Workspaces.Select(w => w.Title).Order());
    }

    [AvaloniaFact]
    public async Task Keyword_search_shows_a_page_show_more_appends_the_next_and_a_blank_query_keeps_the_list()
    {
        var services = TestData.StartApp();
        var vm = await StartAsync(services);
        var main = TestData.ShowMainWindow(vm);
        var ws = await SearchAsync(vm, "aptasensor");
        var firstPage = ws.Papers.ToList();
        // The first search returns one page of ten papers.
        Assert.Equal(10, firstPage.Count);

        // The box edited after the search: the next page is still the searched query's.
        ws.SearchQuery = "microplastics soil";
        await ws.LoadMoreResultsCommand.ExecuteAsync(null);
        // Loading more appends and leaves the first ten papers in place and in order.
        Assert.Equal(firstPage, ws.Papers.Take(10));
        // Fetched straight from the search service as the reference for the second page of ten.
        var secondPage = await services.GetRequiredService<ISearchService>().SearchAsync("aptasensor", 10, 10);
        Assert.Equal(secondPage.Select(p => p.Id), ws.Papers.Skip(10).Select(p => p.Id));
        await ws.LoadMoreResultsCommand.ExecuteAsync(null);
        // The second page was short, so no further page is offered.
        Assert.False(ws.CanLoadMore);

        ws.SearchQuery = "  ";
        await ws.PerformSearchCommand.ExecuteAsync(null);
        // 10 from the first page plus 4 from the second page: a blank query is ignored instead of
        // clearing the list.
        Assert.Equal(14, ws.Papers.Count);

        // Runs pending layout and template work so the result list's text blocks exist.
        Dispatcher.UIThread.RunJobs();
        var shown = main.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains(firstPage[0].Title, shown);
        Assert.Contains("Ilse Varnholt, Tomek Brelik, Amara Oduya", shown);
        Assert.Contains("2019", shown);
        Assert.Contains("Journal of Applied Electroanalysis", shown);
        Assert.Contains("Cite: 142", shown);
        // Guards against the authors array being shown through its default ToString.
        Assert.DoesNotContain("System.String[]", shown);
    }

    [AvaloniaFact]
    public async Task Selecting_a_result_saves_it_to_the_workspace_and_shows_it_for_analysis()
    {
        var vm = await StartAsync(TestData.StartApp());
        var ws = await SearchAsync(vm, "lead ions drinking water");

        ws.SelectedPaper = ws.Papers[0];

        // Selecting in the search list also sets the analysis panel's paper.
        Assert.Same(ws.Papers[0], ws.Analysis.SelectedPaper);
        var restarted = TestData.StartApp(TestData.DataFolder).GetRequiredService<MainViewModel>();
        // After the restart the selected workspace holds exactly the one saved paper.
        await TestData.Until(() => restarted.SelectedWorkspace?.Papers.Count == 1);
        Assert.Equal(ws.Papers[0].Title, restarted.SelectedWorkspace!.Papers[0].Title);
    }

    [AvaloniaFact]
    public async Task Start_analysis_fills_summary_methodology_and_findings_from_the_abstract_and_saves_them()
    {
        var services = TestData.StartApp();
        var ws = await SearchAsync(await StartAsync(services), "lead ions drinking water");
        ws.SelectedPaper = ws.Papers[0];

        await ws.Analysis.AnalyzePaperCommand.ExecuteAsync(null);

        Assert.NotEmpty(ws.Analysis.AnalysisSummary);
        Assert.Contains("immobilized on a gold electrode", ws.Analysis.Methodology);
        Assert.Contains("detection limit of 0.4 nM", ws.Analysis.Findings);
        // Assert.Single also checks that analyzing did not add a second copy of the paper.
        var saved = Assert.Single(await services.GetRequiredService<IWorkspaceRepository>().GetPapersForWorkspaceAsync(ws.Id));
        Assert.True(saved.IsAnalyzed);
        // Comparing tuples checks that all three saved sections match what is shown.
        Assert.Equal((ws.Analysis.AnalysisSummary, ws.Analysis.Methodology, ws.Analysis.Findings), (saved.Summary, saved.Methodology, saved.Findings));
    }

    [AvaloniaFact]
    public async Task The_paper_chat_answers_through_the_agent_and_its_tools()
    {
        var ws = await SearchAsync(await StartAsync(TestData.StartApp()), "lead ions drinking water");
        ws.SelectedPaper = ws.Papers[0];

        ws.Analysis.ChatInput = "Search papers on microplastics in agricultural soils";
        await ws.Analysis.SendChatActionCommand.ExecuteAsync(null);

        // Exactly one user message and one assistant reply, in that order.
        Assert.Equal(["user", "assistant"], ws.Analysis.ChatHistory.Select(m => m.Role));
        // The title in the reply comes from the paper-search server, so the agent must have called
        // its search tool.
        Assert.Contains("Microplastic Accumulation in Agricultural Soils", ws.Analysis.ChatHistory[1].Content);
    }

    [AvaloniaFact]
    public async Task Copy_APA_puts_the_citation_on_the_clipboard()
    {
        var vm = await StartAsync(TestData.StartApp());
        var main = TestData.ShowMainWindow(vm);
        var ws = await SearchAsync(vm, "lead ions drinking water");
        ws.SelectedPaper = ws.Papers[0];

        await ws.Analysis.CopyApaCitationCommand.ExecuteAsync(null);

        // Authors (year). Title. Venue. followed by the DOI link.
        Assert.Equal("Ilse Varnholt, Tomek Brelik, Amara Oduya (2019). A Gold-Nanoparticle Aptasensor for Rapid Detection of Lead Ions in Drinking Water. " +
                     "Journal of Applied Electroanalysis. https://doi.org/10.5555/jae.2019.0417", await main.Clipboard!.TryGetTextAsync());
    }

    [AvaloniaFact]
    public async Task Open_hands_the_PDF_link_else_the_URL_to_the_desktop_opener()
    {
        var ws = await SearchAsync(await StartAsync(TestData.StartApp()), "aptasensor");

        // A link that is a local path, not a web address, is not handed on.
        ws.Analysis.SelectedPaper = new Paper { Title = "Local", Url = "/usr/bin/env" };
        // Opened first so that its absence from the log can be checked at the end.
        ws.Analysis.OpenUrlCommand.Execute(null);
        foreach (var paper in ws.Papers.Take(2))
        {
            ws.SelectedPaper = paper;
            ws.Analysis.OpenUrlCommand.Execute(null);
        }

        // The first paper has an open-access PDF, the second only its landing page.
        Assert.Null(ws.Papers[1].PdfUrl);
        // The PDF link for the first paper, the plain URL for the second.
        string[] expected = ["https://papers.example.org/pdf/9dfc7b57a281b801cd176776d27cc39a1a8a1b37.pdf", ws.Papers[1].Url!];
        // The opener runs as a separate process that appends to the log, so the test polls until
        // both lines arrive.
        await TestData.Until(() => File.Exists(TestData.OpenerLog) && expected.All(File.ReadAllLines(TestData.OpenerLog).Contains));
        Assert.DoesNotContain("/usr/bin/env", File.ReadAllLines(TestData.OpenerLog));
    }

    [AvaloniaFact]
    public async Task Search_rules_DOIs_are_cleaned_and_have_one_page_and_papers_without_abstract_are_dropped()
    {
        var search = TestData.StartApp().GetRequiredService<ISearchService>();

        foreach (var query in new[] { "10.5555/jae.2019.0417", " https://doi.org/10.5555/jae.2019.0417 ", "doi.org/10.5555/jae.2019.0417" })
            Assert.Equal("10.5555/jae.2019.0417", Assert.Single(await search.SearchAsync(query)).Doi);
        // A DOI lookup has only one page, so offset 10 returns nothing.
        Assert.Empty(await search.SearchAsync("10.5555/jae.2019.0417", offset: 10));
        Assert.Empty(await search.SearchAsync("10.5555/no.such.paper"));

        // The stand-in's second page holds five papers, one of them without an abstract.
        var secondPage = (await search.SearchAsync("aptasensor", 10, 10)).ToList();
        // Five papers on the second page minus the one without an abstract leaves four.
        Assert.Equal(4, secondPage.Count);
        Assert.DoesNotContain(secondPage, p => p.Id == "d082f6ac4656a2ddc87c244374def1ebcb3c4c46");
    }

    [AvaloniaFact]
    public async Task Analysis_sections_are_cut_at_the_nearest_other_marker_and_an_unmarked_reply_is_the_summary()
    {
        var services = TestData.StartApp();
        var vm = await StartAsync(services);
        var ai = new FakeAiService();
        var logger = services.GetRequiredService<ILoggerService>();
        var analysis = new AnalysisViewModel(new Paper { Id = "p1", Title = "T" }, vm.SelectedWorkspace!.Id, ai,
            services.GetRequiredService<IPdfService>(), services.GetRequiredService<ISearchService>(), services.GetRequiredService<IWorkspaceRepository>(),
            logger, services.GetRequiredService<INotificationService>(), new ScholarAgent(ai, [], logger), services.GetRequiredService<IInputSanitizer>());

        // Queues one assistant reply on the fake AI service, runs the analysis command and returns
        // the three parsed sections.
        async Task<(string, string, string)> Analyze(string reply)
        {
            ai.ChatReplies.Enqueue(new ChatMessage { Role = "assistant", Content = reply });
            await analysis.AnalyzePaperCommand.ExecuteAsync(null);
            return (analysis.AnalysisSummary, analysis.Methodology, analysis.Findings);
        }

        // Markers are matched regardless of case and order, and each section ends at the nearest
        // following marker: "f1" stops at "summary:", "s1" at "METHODOLOGY:", and "m1" runs to the
        // end, each trimmed.
        Assert.Equal(("s1", "m1", "f1"), await Analyze("FINDINGS: f1\nsummary: s1 METHODOLOGY:\nm1"));
        // Sections whose marker is missing come back empty.
        Assert.Equal(("only this", "", ""), await Analyze("SUMMARY: only this"));
        // A reply with no marker at all becomes the summary unchanged.
        Assert.Equal("No markers here.", (await Analyze("No markers here.")).Item1);
    }

    [AvaloniaFact]
    public async Task Citation_rule_lists_three_authors_then_et_al_or_Unknown_Author_and_prefers_the_DOI_link()
    {
        var vm = await StartAsync(TestData.StartApp());
        var main = TestData.ShowMainWindow(vm);
        var analysis = vm.SelectedWorkspace!.Analysis;

        // Sets a paper with a fixed title, year, venue and URL, copies its citation and reads it
        // back from the clipboard.
        async Task<string?> Cite(string[] authors, string? doi)
        {
            analysis.SelectedPaper = new Paper { Title = "T", Year = 2020, Venue = "V", Url = "https://u", Authors = authors, Doi = doi };
            await analysis.CopyApaCitationCommand.ExecuteAsync(null);
            return await main.Clipboard!.TryGetTextAsync();
        }

        // Five authors: the first three are listed, then "et al.", and with no DOI the URL ends
        // the citation.
        Assert.Equal("A, B, C et al. (2020). T. V. https://u", await Cite(["A", "B", "C", "D", "E"], null));
        // No authors gives "Unknown Author", and a DOI is turned into a doi.org link in place of
        // the URL.
        Assert.Equal("Unknown Author (2020). T. V. https://doi.org/10.1/x", await Cite([], "10.1/x"));
    }

    /// <summary>
    /// Resolves the main view model and waits until its first workspace is loaded and selected.
    /// </summary>
    private static async Task<MainViewModel> StartAsync(IServiceProvider services)
    {
        var vm = services.GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.SelectedWorkspace != null);
        return vm;
    }

    /// <summary>
    /// Runs the search in the selected workspace and returns that workspace for further checks.
    /// </summary>
    private static async Task<WorkspaceViewModel> SearchAsync(MainViewModel vm, string query)
    {
        var ws = vm.SelectedWorkspace!;
        ws.SearchQuery = query;
        await ws.PerformSearchCommand.ExecuteAsync(null);
        return ws;
    }

    /// <summary>
    /// Receives the command task already started, enters the text in the input dialog, presses OK,
    /// then waits for the command to finish.
    /// </summary>
    private static async Task AnswerInput(Task command, string text)
    {
        await TestData.AnswerDialog<InputWindow>(w =>
        {
            w.FindControl<TextBox>("InputBox")!.Text = text;
            TestData.Click(w, "OkButton");
        });
        await command;
    }

    /// <summary>
    /// Presses the named button in the confirmation dialog, then waits for the command to finish.
    /// </summary>
    private static async Task AnswerConfirmation(Task command, string button)
    {
        await TestData.AnswerDialog<ConfirmationWindow>(w => TestData.Click(w, button));
        await command;
    }
}
