/*
 * Drives synthesis and claim verification end to end. Each test builds services with
 * TestData.StartApp and either reaches the view models through MainViewModel or constructs
 * SynthesisViewModel and VerifyViewModel directly. It then issues commands and checks view-model
 * state, the workspace repository and, in places, the visual tree or the log file. Persistence is
 * checked two ways: by switching workspaces, and by building a second service provider over
 * TestData.DataFolder and comparing restored values with values captured earlier. The Answering
 * proxy turns a lambda into an IAiService, ISearchService or IScholarAgent, so each call's reply
 * can be scripted from the method name and arguments.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Draderel.Desktop.ViewModels;
using Draderel.Desktop.Views;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Draderel.Tests;

/// <summary>
/// Synthesis and claim verification, run through the program's own services, view models and views
/// against the stand-ins; then the rules they rest on.
/// </summary>
public class SynthesisVerifyJobTests
{
    [AvaloniaFact]
    public async Task Synthesis_runs_each_tool_on_the_chosen_papers_and_keeps_them_per_workspace()
    {
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.SelectedWorkspace != null);
        var window = TestData.ShowMainWindow(vm);
        // Index 2 brings up the tab whose result rows carry the add buttons that AddButtons walks
        // the visual tree for.
        vm.ActiveTabIndex = 2;
        var s = vm.Synthesis;
        s.SearchQuery = "microplastics soil";
        await s.PerformSearchCommand.ExecuteAsync(null);

        // The add buttons shown in the Synthesis tab's result rows.
        Button[] AddButtons() => window.GetVisualDescendants().OfType<Button>()
            .Where(b => ToolTip.GetTip(b) is "Add to Synthesis Basket" && b.IsEffectivelyVisible).ToArray();
        // Busy looks for a visible "AI is thinking..." text block. Sampling it right after a
        // command starts and again after it completes checks that the indicator is raised and then
        // cleared.
        bool Busy() => window.GetVisualDescendants().OfType<TextBlock>().Any(t => t.Text == "AI is thinking..." && t.IsEffectivelyVisible);
        // The buttons exist only once the search results are rendered, so the test polls until at
        // least three appear instead of reading them at once.
        await TestData.Until(() => AddButtons().Length >= 3);
        // Each button's own command runs with its own parameter, so the paper bound to that row is
        // what gets added. The count is awaited afterwards because adding can finish later.
        foreach (var add in AddButtons().Take(3)) add.Command!.Execute(add.CommandParameter);
        await TestData.Until(() => s.SelectedSources.Count == 3);
        // Removing the middle source leaves two titles in kept. Every result must then mention
        // both kept titles and never the removed one.
        var removed = s.SelectedSources[1];
        await s.RemoveFromSynthesisCommand.ExecuteAsync(removed);
        var kept = s.SelectedSources.Select(p => p.Title).ToList();

        // Each pair ties a command to the agent tool it must log. The last "Agent calling tool"
        // line in logs.txt has to end with that name.
        foreach (var (command, tool) in new[] { (s.GenerateSynthesisCommand, "synthesize_papers"),
                     (s.GenerateSummaryCommand, "summarize_papers"), (s.AnalyzeCommonalitiesCommand, "analyze_patterns") })
        {
            // The command is started without awaiting so that Busy can be sampled while the run is
            // still pending.
            var run = command.ExecuteAsync(null);
            Assert.True(Busy());
            await run;
            Assert.False(Busy());
            var log = File.ReadAllLines(Path.Combine(TestData.DataFolder, "Draderel", "Logs", "logs.txt"));
            Assert.EndsWith("Agent calling tool: " + tool, log.Last(l => l.Contains("Agent calling tool")));
            Assert.All(kept, title => Assert.Contains(title, s.SynthesisResult));
            Assert.DoesNotContain(removed.Title, s.SynthesisResult);
            // The result must carry no "##", the markdown heading marker.
            Assert.DoesNotContain("##", s.SynthesisResult);
        }
        // The output of the last command, analyze_patterns, is kept as the report expected back
        // after switching workspaces and after restarting.
        var report = s.SynthesisResult;

        s.ChatInput = "What do these papers say about soil water retention?";
        await s.SendChatActionCommand.ExecuteAsync(null);
        // One send appends exactly one user message and one assistant message, and the reply must
        // mention the question's topic.
        Assert.Equal(["user", "assistant"], s.ChatHistory.Select(m => m.Role));
        Assert.Contains("soil water retention", s.ChatHistory[1].Content);

        // Creating a workspace opens an InputWindow, so the dialog is answered while the command
        // is still pending and only then awaited. The empty sources afterwards show that the new
        // workspace became current.
        var create = vm.CreateNewWorkspaceCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<InputWindow>(w => TestData.Click(w, "OkButton"));
        await create;
        Assert.Empty(s.SelectedSources);
        // Workspaces[0] is the original workspace; selecting it again must reload its two sources
        // and the same report.
        vm.SelectedWorkspace = vm.Workspaces[0];
        await TestData.Until(() => s.SelectedSources.Count == 2);
        Assert.Equal(report, s.SynthesisResult);

        // A second provider over the same data folder can only show what was stored, so this
        // checks that the sources, their order and the report were persisted.
        var services = TestData.StartApp(TestData.DataFolder);
        var restarted = services.GetRequiredService<MainViewModel>();
        await TestData.Until(() => restarted.Workspaces.Count == 2);
        restarted.SelectedWorkspace = restarted.Workspaces.Single(w => w.Title == "General Research");
        await TestData.Until(() => restarted.Synthesis.SelectedSources.Count == 2);
        Assert.Equal(kept, restarted.Synthesis.SelectedSources.Select(p => p.Title));
        Assert.Equal(report, restarted.Synthesis.SynthesisResult);

        // Reset must clear both the view model and the stored row. The id list is stored as the
        // JSON empty array "[]" and the report as an empty string.
        await restarted.Synthesis.ResetSynthesisCommand.ExecuteAsync(null);
        Assert.Empty(restarted.Synthesis.SelectedSources);
        Assert.Empty(restarted.Synthesis.SynthesisResult);
        var stored = (await services.GetRequiredService<IWorkspaceRepository>().GetAllWorkspacesAsync()).Single(w => w.Name == "General Research");
        Assert.Equal(("", "[]"), (stored.SynthesisReport, stored.SynthesisSelectedPaperIds));
    }

    [AvaloniaFact]
    public async Task Verify_seeds_a_thin_workspace_sorts_papers_by_verdict_and_keeps_them_per_workspace()
    {
        var services = TestData.StartApp();
        var vm = services.GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.SelectedWorkspace != null);
        var window = TestData.ShowMainWindow(vm);
        // Index 3 is the tab that holds the VerifyView searched for by DetailShown.
        vm.ActiveTabIndex = 3;
        var v = vm.Verify;

        // A claim of only whitespace is ignored: no history entry is added.
        v.ClaimInput = "   ";
        await v.VerifyClaimCommand.ExecuteAsync(null);
        Assert.Empty(v.ChatHistory);

        // The workspace starts with few papers, so verifying seeds it. The expected result is six
        // saved papers plus the two named titles, each in its verdict list.
        v.ClaimInput = "Microplastics reduce wheat yield in soil";
        await v.VerifyClaimCommand.ExecuteAsync(null);
        var repository = services.GetRequiredService<IWorkspaceRepository>();
        Assert.Equal(6, (await repository.GetPapersForWorkspaceAsync(vm.SelectedWorkspace!.Id)).Count());
        Assert.Contains(v.SupportingPapers, p => p.Title == "Microplastics Alter Soil Water Retention and Aggregate Stability");
        Assert.Contains(v.RefutingPapers, p => p.Title == "No Detectable Effect of Microplastics on Wheat Yield in a Three-Year Field Trial");
        // The final synthesis is built from one audit line per paper, labelled by its verdict.
        Assert.Equal(["user", "assistant"], v.ChatHistory.Select(m => m.Role));
        // The assistant message and VerificationResult are the same text, and that text heads each
        // list with its count.
        Assert.Equal(v.VerificationResult, v.ChatHistory[1].Content);
        Assert.Contains($"Supporting papers ({v.SupportingPapers.Count})", v.VerificationResult);
        Assert.Contains($"Refuting papers ({v.RefutingPapers.Count})", v.VerificationResult);

        // DetailShown looks inside the single VerifyView for a visible AnalysisView whose view
        // model holds the first refuting paper. It is polled once for the flyout opening and once
        // for it closing.
        bool DetailShown() => window.GetVisualDescendants().OfType<VerifyView>().Single().GetVisualDescendants()
            .OfType<AnalysisView>().Any(a => a.IsEffectivelyVisible && a.DataContext is AnalysisViewModel d && d.SelectedPaper == v.RefutingPapers[0]);
        v.OpenPaperDetailCommand.Execute(v.RefutingPapers[0]);
        await TestData.Until(DetailShown);
        v.CloseFlyoutCommand.Execute(null);
        await TestData.Until(() => !DetailShown());

        // History contents and paper ids are captured as plain values because a restart loads new
        // objects, which can only be compared by value.
        var history = v.ChatHistory.Select(m => m.Content).ToList();
        var supporting = v.SupportingPapers.Select(p => p.Id).ToList();
        var refuting = v.RefutingPapers.Select(p => p.Id).ToList();
        var create = vm.CreateNewWorkspaceCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<InputWindow>(w => TestData.Click(w, "OkButton"));
        await create;
        Assert.Empty(v.ChatHistory);
        Assert.Empty(v.SupportingPapers);

        var restarted = TestData.StartApp(TestData.DataFolder).GetRequiredService<MainViewModel>();
        await TestData.Until(() => restarted.Workspaces.Count == 2);
        restarted.SelectedWorkspace = restarted.Workspaces.Single(w => w.Title == "General Research");
        var r = restarted.Verify;
        // Restoring finishes some time after the selection changes, so the test polls on the
        // history count.
        await TestData.Until(() => r.ChatHistory.Count == 2);
        Assert.Equal(history, r.ChatHistory.Select(m => m.Content));
        Assert.Equal(supporting, r.SupportingPapers.Select(p => p.Id));
        Assert.Equal(refuting, r.RefutingPapers.Select(p => p.Id));

        await r.ResetVerificationCommand.ExecuteAsync(null);
        Assert.Empty(r.ChatHistory);
        Assert.Empty(r.SupportingPapers);
        Assert.Empty(r.RefutingPapers);
        var stored = (await repository.GetAllWorkspacesAsync()).Single(w => w.Name == "General Research");
        // Both verify fields reset to empty strings, whereas the synthesis id list resets to "[]".
        Assert.Equal(("", ""), (stored.ClaimHistoryJson, stored.LastVerificationResultsJson));
    }

    [AvaloniaFact]
    public async Task A_run_still_going_when_another_workspace_is_selected_leaves_that_workspace_as_it_was()
    {
        var services = TestData.StartApp();
        var repository = services.GetRequiredService<IWorkspaceRepository>();
        var (search, logger, notifications) = (services.GetRequiredService<ISearchService>(), services.GetRequiredService<ILoggerService>(), services.GetRequiredService<INotificationService>());
        var (sanitizer, formatter) = (services.GetRequiredService<IInputSanitizer>(), services.GetRequiredService<IResponseFormatterService>());
        // The agent and the AI answer once the gate opens.
        var gate = new TaskCompletionSource();
        async IAsyncEnumerable<ChatMessage> Report()
        {
            await gate.Task;
            yield return new ChatMessage { Role = "assistant", Content = "Report on the first" };
        }
        // For ignores the method name and arguments here. Every agent call gets a new Report
        // stream, and every AI call gets a task that finishes with a SUPPORT verdict once the gate
        // opens.
        var agent = Answering.For<IScholarAgent>((_, _) => Report());
        var ai = Answering.For<IAiService>((_, _) => gate.Task.ContinueWith(_ => "VERDICT: SUPPORT"));
        // Built by hand rather than taken from the provider, so these gated agent and AI services
        // are used while every other dependency is the app's own.
        var synthesis = new SynthesisViewModel(search, ai, repository, logger, notifications, agent, sanitizer, formatter);
        var verify = new VerifyViewModel(ai, repository, services.GetRequiredService<IPdfService>(), search, logger, notifications, agent, sanitizer, formatter);
        var first = new ResearchWorkspace { Name = "First" };
        var second = new ResearchWorkspace { Name = "Second", SynthesisReport = "Report on the second" };
        await repository.AddWorkspaceAsync(first);
        await repository.AddWorkspaceAsync(second);
        // Both view models are bound to First before the papers are added, so the three sources
        // and both runs belong to First.
        await synthesis.SetWorkspace(first);
        await verify.SetWorkspace(first);
        foreach (var name in new[] { "one", "two", "three" })
            await synthesis.AddToSynthesisCommand.ExecuteAsync(new Paper { Id = name, Title = "Paper " + name, Abstract = "abstract-" + name });

        // Both runs start on First and are left pending. Both models switch to Second before
        // SetResult, so every reply arrives after the switch.
        var synthesisRun = synthesis.GenerateSynthesisCommand.ExecuteAsync(null);
        verify.ClaimInput = "Aptamers bind lead";
        var verifyRun = verify.VerifyClaimCommand.ExecuteAsync(null);
        await synthesis.SetWorkspace(second);
        await verify.SetWorkspace(second);
        gate.SetResult();
        await Task.WhenAll(synthesisRun, verifyRun);

        // Second keeps its own report and empty verify state, both in memory and in storage, while
        // the late synthesis report is stored on First.
        Assert.Equal("Report on the second", synthesis.SynthesisResult);
        Assert.Empty(verify.SupportingPapers);
        Assert.Empty(verify.ChatHistory);
        var stored = (await repository.GetAllWorkspacesAsync()).ToDictionary(w => w.Name);
        Assert.Equal(("Report on the second", "", ""), (stored["Second"].SynthesisReport, stored["Second"].ClaimHistoryJson, stored["Second"].LastVerificationResultsJson));
        Assert.Equal("Report on the first", stored["First"].SynthesisReport);
    }

    [AvaloniaFact]
    public async Task Sources_match_by_id_and_a_restore_keeps_saved_order_dropping_unknown_ids()
    {
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.SelectedWorkspace != null);
        var s = vm.Synthesis;

        // Adding "a" a second time under a new title leaves the first entry in place, so
        // duplicates are detected by Id rather than by title.
        await s.AddToSynthesisCommand.ExecuteAsync(new Paper { Id = "a", Title = "A" });
        await s.AddToSynthesisCommand.ExecuteAsync(new Paper { Id = "b", Title = "B" });
        await s.AddToSynthesisCommand.ExecuteAsync(new Paper { Id = "a", Title = "A again" });
        Assert.Equal(["A", "B"], s.SelectedSources.Select(p => p.Title));
        // A fresh Paper carrying only the id is enough to remove the entry, again because matching
        // is by Id.
        await s.RemoveFromSynthesisCommand.ExecuteAsync(new Paper { Id = "a" });
        Assert.Equal(["B"], s.SelectedSources.Select(p => p.Title));

        var workspace = vm.SelectedWorkspace!.Workspace;
        // The field holds a JSON array of ids. A restore follows the saved order, giving B then A,
        // and drops "gone", which matches no paper.
        workspace.SynthesisSelectedPaperIds = """["b","gone","a"]""";
        await s.SetWorkspace(workspace);
        Assert.Equal(["B", "A"], s.SelectedSources.Select(p => p.Title));
    }

    [AvaloniaFact]
    public async Task A_verdict_is_read_case_blind_with_support_ahead_of_refute_and_anything_else_neutral()
    {
        var prompts = new List<string>();
        // Each reply is keyed by a fragment of one paper's abstract. Paper one's reply contains
        // both REFUTE and a lowercase support, yet it lands in supporting, so support is checked
        // first and without regard to case. Two has only a lowercase refute, and three's NEUTRAL
        // counts as neither.
        var replies = new Dictionary<string, string>
        {
            ["abstract-one"] = "VERDICT: REFUTE\nverdict: support",
            ["abstract-two"] = "The paper disagrees. verdict: refute",
            ["abstract-three"] = "VERDICT: NEUTRAL",
        };
        var ai = Answering.For<IAiService>((_, args) =>
        {
            var prompt = (string)args[0]!;
            prompts.Add(prompt);
            // A prompt that contains none of the keys, such as the final synthesis prompt, gets
            // "final".
            return Task.FromResult(replies.FirstOrDefault(r => prompt.Contains(r.Key)).Value ?? "final");
        });
        // Any search call throws, so the verdicts can come only from the three papers saved below.
        var (verify, repository, workspace) = await VerifyWith(ai, Answering.For<ISearchService>((_, _) => throw new InvalidOperationException("no search")));
        foreach (var name in new[] { "one", "two", "three" })
            await repository.SavePaperToWorkspaceAsync(workspace.Id, new Paper { Id = name, Title = "Paper " + name, Abstract = "abstract-" + name });

        verify.ClaimInput = "Aptamers bind lead";
        await verify.VerifyClaimCommand.ExecuteAsync(null);

        Assert.Equal(["one"], verify.SupportingPapers.Select(p => p.Id));
        Assert.Equal(["two"], verify.RefutingPapers.Select(p => p.Id));
        Assert.Equal("final", verify.VerificationResult);
        // prompts[^1] is the last prompt sent to the AI, the final synthesis one. It must list
        // every paper behind its verdict label in brackets.
        Assert.Contains("[SUPPORT] Paper one", prompts[^1]);
        Assert.Contains("[REFUTE] Paper two", prompts[^1]);
        Assert.Contains("[NEUTRAL] Paper three", prompts[^1]);
    }

    [AvaloniaFact]
    public async Task Seeding_searches_claim_and_counter_claim_and_keeps_six_keyword_titles_first()
    {
        // Records each query and limit in call order. The first call returns eight papers; every
        // later call returns p1 again plus p9.
        var searches = new List<(string Query, int Limit)>();
        var found = Enumerable.Range(1, 6).Select(i => new Paper { Id = $"p{i}", Title = $"Plain paper {i}" })
            .Append(new Paper { Id = "p7", Title = "An Aptamer probe" }).Append(new Paper { Id = "p8", Title = "APTASENSOR chip" }).ToList();
        var search = Answering.For<ISearchService>((_, args) =>
        {
            searches.Add(((string)args[0]!, (int)args[1]!));
            // The counter-claim search finds one paper again and one more.
            IEnumerable<Paper> papers = searches.Count == 1 ? found : [found[0], new Paper { Id = "p9", Title = "Other lead work" }];
            return Task.FromResult(papers);
        });
        var ai = Answering.For<IAiService>((_, _) => Task.FromResult("VERDICT: NEUTRAL"));
        var (verify, repository, workspace) = await VerifyWith(ai, search);

        verify.ClaimInput = "Aptasensor does not bind lead";
        await verify.VerifyClaimCommand.ExecuteAsync(null);

        // The claim contains "not" and does not quote the keyword. So the first query puts the
        // quoted lowercase keyword "aptasensor" in front, and the counter-claim drops "not",
        // leaving a double space. Both searches ask for 10 results.
        Assert.Equal([("\"aptasensor\" Aptasensor does not bind lead", 10), ("Aptasensor does  bind lead", 10)], searches);
        // The ids are sorted before comparison, so only membership is checked. Six of the nine
        // papers found are kept: p7 and p8, the keyword-related titles, plus p1 to p4; p9 from the
        // counter search is left out.
        var seeded = (await repository.GetPapersForWorkspaceAsync(workspace.Id)).Select(p => p.Id).Order();
        Assert.Equal(["p1", "p2", "p3", "p4", "p7", "p8"], seeded);

        // A claim without "not" is opposed by "lack of"; one that quotes the keyword is searched as typed.
        searches.Clear();
        var other = new ResearchWorkspace { Name = "Other" };
        await repository.AddWorkspaceAsync(other);
        await verify.SetWorkspace(other);
        verify.ClaimInput = "\"aptasensor\" chips bind lead";
        await verify.VerifyClaimCommand.ExecuteAsync(null);
        // The keyword is already quoted in this claim, so the claim is searched unchanged, and the
        // counter query, lacking a "not", puts "lack of " in front.
        Assert.Equal(["\"aptasensor\" chips bind lead", "lack of \"aptasensor\" chips bind lead"], searches.Select(x => x.Query));
    }

    /// <summary>
    /// A verify view model on the program's own services over a fresh data folder, with the given AI
    /// and search services, pointed at a new empty workspace.
    /// </summary>
    private static async Task<(VerifyViewModel, IWorkspaceRepository, ResearchWorkspace)> VerifyWith(IAiService ai, ISearchService search)
    {
        // Mirrors the app's own wiring but uses the given AI and search services, so each rule
        // test controls those replies. The new workspace starts with no papers.
        var services = TestData.StartApp();
        var repository = services.GetRequiredService<IWorkspaceRepository>();
        var verify = new VerifyViewModel(ai, repository, services.GetRequiredService<IPdfService>(), search,
            services.GetRequiredService<ILoggerService>(), services.GetRequiredService<INotificationService>(),
            services.GetRequiredService<IScholarAgent>(), services.GetRequiredService<IInputSanitizer>(),
            services.GetRequiredService<IResponseFormatterService>());
        var workspace = new ResearchWorkspace { Name = "Rules" };
        await repository.AddWorkspaceAsync(workspace);
        await verify.SetWorkspace(workspace);
        return (verify, repository, workspace);
    }
}

/// <summary>
/// Implements an interface by handing each call's method name and arguments to one function.
/// </summary>
public class Answering : DispatchProxy
{
    /// <summary>
    /// Set by For right after the proxy is created; Invoke calls it for every method of the
    /// interface.
    /// </summary>
    private Func<string, object?[], object?> _answer = null!;

    /// <summary>
    /// Create&lt;T, Answering&gt; returns the proxy typed as T, and casting through object reaches
    /// the Answering instance so the function can be stored on it. The function's return must fit
    /// each method's return type, for example a Task&lt;string&gt; for an async method returning
    /// string.
    /// </summary>
    public static T For<T>(Func<string, object?[], object?> answer) where T : class
    {
        var proxy = Create<T, Answering>();
        ((Answering)(object)proxy)._answer = answer;
        return proxy;
    }

    /// <summary>
    /// Only the method's name is passed on, so overloads sharing a name get the same answer unless
    /// the function tells them apart by their arguments.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) => _answer(method!.Name, args!);
}
