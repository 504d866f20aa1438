using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Headless.XUnit;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Draderel.Desktop.Converters;
using Draderel.Desktop.Services;
using Draderel.Desktop.ViewModels;
using Draderel.Desktop.Views;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Draderel.Domain.Services;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Velopack;

namespace Draderel.Tests;

/// <summary>
/// Review, logger, settings (theme, language, local models, cloud providers), about and update,
/// run through the program's own services and view models against the stand-ins.
/// </summary>
public class ReviewSettingsJobTests
{
    /// <summary>
    /// Text goes into a PDF and must come back unchanged as InputText, so it is one run of plain
    /// text. Its phrase "alpine soil nitrogen" is searched for later in replies that quote the
    /// input.
    /// </summary>
    private const string Text = "The study measured alpine soil nitrogen with repeated sampling over three seasons and found " +
        "that experimental warming increased nitrogen mineralization by twenty percent in every plot that was tested.";

    [AvaloniaFact]
    public async Task Review_fills_the_input_from_a_pdf_streams_each_mode_into_its_pane_copies_resets_and_chats()
    {
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();
        // Waits for IsModelConnected before any analysis, so no command runs before the model
        // connection has been reported.
        await TestData.Until(() => vm.IsModelConnected);
        var main = TestData.ShowMainWindow(vm);
        var review = vm.ResearchReview;
        var builder = new PdfDocumentBuilder();
        // Puts Text as a single run on one page of 595 by 842 points, in 8-point Helvetica at (20,
        // 700). The next assertion expects the extracted text to equal Text exactly.
        builder.AddPage(595, 842).AddText(Text, 8, new UglyToad.PdfPig.Core.PdfPoint(20, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        var pdf = Path.Combine(TestData.Root, "review.pdf");
        File.WriteAllBytes(pdf, builder.Build());

        // The Picker proxy takes the storage provider's place, so UploadPdfCommand gets the file
        // without any dialog. TryGetFileFromPathAsync turns the written path into the IStorageFile
        // that the picker hands back.
        await review.UploadPdfCommand.ExecuteAsync(Picker.Returning((await main.StorageProvider.TryGetFileFromPathAsync(new Uri(pdf)))!));
        Assert.Equal(Text, review.InputText);

        var peerReviewChanges = 0;
        // Counts PropertyChanged events for PeerReviewResult only. The other two modes write their
        // own result properties, so their runs add nothing to this count.
        review.PropertyChanged += (_, e) => peerReviewChanges += e.PropertyName == nameof(review.PeerReviewResult) ? 1 : 0;
        // The first run sets no mode flag, and the test expects peer review output from it. Before
        // each later run, the previous flag is cleared and the next one is set in a single tuple
        // assignment.
        await review.AnalyzeCommand.ExecuteAsync(null);
        (review.IsPeerReviewMode, review.IsParaphraseMode) = (false, true);
        await review.AnalyzeCommand.ExecuteAsync(null);
        (review.IsParaphraseMode, review.IsGrammarMode) = (false, true);
        await review.AnalyzeCommand.ExecuteAsync(null);

        // Cleared, more than one streamed chunk, then the formatted whole.
        Assert.True(peerReviewChanges > 3);
        Assert.Contains("Peer review", review.PeerReviewResult);
        Assert.Contains("Paraphrase", review.ParaphraseResult);
        Assert.Contains("Checked text", review.GrammarResult);
        // CopyCommand takes the text as its parameter. The clipboard, read back through the main
        // window, must hold exactly that text.
        await review.CopyCommand.ExecuteAsync(review.GrammarResult);
        Assert.Equal(review.GrammarResult, await main.Clipboard!.GetTextAsync());

        review.ChatInput = "Summarize this text";
        // As in the document chat test, the reply must start with "Based on the tool result" and
        // must quote the input. This shows that a tool was given the input text before the answer.
        await review.SendChatCommand.ExecuteAsync(null);
        Assert.StartsWith("Based on the tool result", review.ChatMessages.Last().Content);
        Assert.Contains("alpine soil nitrogen", review.ChatMessages.Last().Content);

        // Reset empties the three result panes and the chat but keeps InputText. Only
        // ClearInputCommand empties the input.
        review.ResetCommand.Execute(null);
        Assert.Equal("", review.PeerReviewResult + review.ParaphraseResult + review.GrammarResult);
        Assert.Empty(review.ChatMessages);
        Assert.Equal(Text, review.InputText);
        review.ClearInputCommand.Execute(null);
        Assert.Equal("", review.InputText);
    }

    [AvaloniaFact]
    public async Task Logger_keeps_the_newest_ten_agent_thoughts_and_tails_the_log_file()
    {
        var services = TestData.StartApp();
        var logger = services.GetRequiredService<MainViewModel>().LoggerVM;

        // Eleven thoughts are logged. Enumerable.Range(2, 10) yields Thought 2 through Thought 11,
        // so the first one must have been dropped once the list held more than ten.
        for (var i = 1; i <= 11; i++) services.GetRequiredService<ILoggerService>().LogAgentThought($"Thought {i}");

        Assert.Equal(Enumerable.Range(2, 10).Select(i => $"Thought {i}"), logger.AgentThoughts);
        // The log file tail is filled asynchronously, so the test polls until the newest thought
        // appears with its "[AGENT]" prefix.
        await TestData.Until(() => logger.SystemLogTail.Contains("[AGENT] Thought 11"));
    }

    [AvaloniaFact]
    public async Task Settings_apply_the_theme_at_once_keep_theme_and_language_and_make_the_chosen_server_model_active()
    {
        // Asks the local server to pull llama3.2:1b before the app starts, so that the model is in
        // the installed list. The HTTP response is not checked.
        await new HttpClient().PostAsync("http://127.0.0.1:11434/api/pull", new StringContent("{\"model\":\"llama3.2:1b\"}"));
        var services = TestData.StartApp();
        var vm = services.GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.IsModelConnected);
        TestData.ShowMainWindow(vm);

        var settings = await OpenSettings(vm);
        Assert.Contains("llama3.2:1b", settings.InstalledModels);
        // On a fresh data folder, qwen3:8b must be the selected model before any change is made.
        Assert.Equal("qwen3:8b", settings.SelectedModel);
        // The open window's combo box loses its selection while the list is refilled.
        await settings.RefreshModelsCommand.ExecuteAsync(null);
        Assert.Equal("qwen3:8b", settings.SelectedModel);
        (settings.SelectedModel, settings.SelectedTheme, settings.SelectedLanguage) = ("llama3.2:1b", "Emerald", "TR");
        // SaveAndClose returns only after OpenSettingsCommand has finished, so every assertion
        // below sees settings that the main view model has already applied.
        await SaveAndClose(vm);

        // The RoyalGold resource must hold this colour right after the save with Emerald chosen,
        // without a restart.
        Assert.Equal(Color.Parse("#FFC125"), ((ISolidColorBrush)Application.Current!.FindResource("RoyalGold")!).Color);
        Assert.Equal("llama3.2:1b", vm.ActiveModelName);
        // The AI service itself, and not only the view model, must carry the chosen model and
        // language.
        Assert.Equal(("llama3.2:1b", "TR"), (services.GetRequiredService<IAiService>().CurrentModel, services.GetRequiredService<IAiService>().PreferredLanguage));

        // A second container over the same DataFolder reads what the first one saved. The theme
        // service is initialized by hand here, and the model and language are polled until they
        // show the saved values.
        var restarted = TestData.StartApp(TestData.DataFolder);
        var restartedVm = restarted.GetRequiredService<MainViewModel>();
        await restarted.GetRequiredService<IThemeService>().InitializeAsync();
        await TestData.Until(() => restartedVm.ActiveModelName == "llama3.2:1b" && restarted.GetRequiredService<IAiService>().PreferredLanguage == "TR");
        Assert.Equal("Emerald", restarted.GetRequiredService<IThemeService>().CurrentTheme);
    }

    [AvaloniaFact]
    public async Task A_cloud_provider_added_in_settings_takes_chat_and_prompts_until_local_mode_is_saved()
    {
        // The using declaration closes the listener when the test ends, including when an
        // assertion fails.
        using var cloud = new CloudEndpoint();
        var services = TestData.StartApp();
        var vm = services.GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.IsModelConnected);
        TestData.ShowMainWindow(vm);

        var settings = await OpenSettings(vm);
        // The command is not awaited yet, because it stays open until the dialog closes. The
        // dialog is filled first and the task is awaited afterwards.
        var add = settings.AddApiConfigCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<AddAiProviderWindow>(w =>
        {
            var provider = (AddAiProviderViewModel)w.DataContext!;
            (provider.Name, provider.ApiKey) = ("", "sk-secret");
            ClickButton(w, "Add Provider");
            (provider.Name, provider.ApiKey) = ("Recorder", " ");
            ClickButton(w, "Add Provider");
            Assert.True(w.IsVisible);
            (provider.ApiKey, provider.SelectedProviderType) = ("sk-secret", AiProviderType.OpenAI);
            (provider.SelectedModel, provider.BaseUrl) = ("gpt-4o-mini", cloud.BaseUrl);
            ClickButton(w, "Add Provider");
        });
        await add;
        add = settings.AddApiConfigCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<AddAiProviderWindow>(w =>
        {
            var provider = (AddAiProviderViewModel)w.DataContext!;
            (provider.Name, provider.ApiKey, provider.BaseUrl) = ("Spare", "sk-spare", "http://127.0.0.1:11434/v1");
            ClickButton(w, "Add Provider");
        });
        await add;
        var stored = (await services.GetRequiredService<IWorkspaceRepository>().GetAiConfigurationsAsync()).Single(c => c.Name == "Recorder");
        // The repository holds the key in encrypted form: the stored value differs from the plain
        // key, and the encryption service turns it back into "sk-secret".
        Assert.NotEqual("sk-secret", stored.ApiKey);
        Assert.Equal("sk-secret", services.GetRequiredService<IEncryptionService>().Decrypt(stored.ApiKey!));
        // The provider row's radio, while the dialog's last provider is the selected one.
        settings.AiConfigurations.Single(c => c.Name == "Recorder").IsActive = true;
        // TR is checked later as the language instruction in the prompt that is sent to the cloud.
        settings.SelectedLanguage = "TR";
        await SaveAndClose(vm);

        vm.ResearchReview.InputText = Text;
        // With Recorder active, both the analysis and the chat go to CloudEndpoint, which answers
        // "Cloud reply" to each.
        await vm.ResearchReview.AnalyzeCommand.ExecuteAsync(null);
        vm.ResearchReview.ChatInput = "Hello";
        await vm.ResearchReview.SendChatCommand.ExecuteAsync(null);
        Assert.Contains("Cloud reply", vm.ResearchReview.PeerReviewResult);
        Assert.Equal("Cloud reply", vm.ResearchReview.ChatMessages.Last().Content);
        // Requests are recorded as "path authorization body", so this prefix picks the chat
        // completions sent with the decrypted key as a Bearer token. Exactly two are expected: the
        // analysis first and the chat second.
        var chats = cloud.Requests.Where(r => r.StartsWith("/v1/chat/completions Bearer sk-secret ")).ToList();
        Assert.Equal(2, chats.Count);
        // The analysis request must carry the language instruction and the model, and the chat
        // request a tools array.
        Assert.Contains("Give your response in TR.", chats[0]);
        Assert.Contains("\"model\":\"gpt-4o-mini\"", chats[0]);
        Assert.Contains("\"tools\":[", chats[1]);

        // The local model list still comes from the local server, not from the cloud provider.
        settings = await OpenSettings(vm);
        Assert.Contains("qwen3:8b", settings.InstalledModels);
        Assert.DoesNotContain("gpt-4o-mini", settings.InstalledModels.Append(settings.SelectedModel));
        // Deleting Recorder leaves only Spare. Saving with IsLocalMode set must then stop all
        // cloud chat requests.
        await settings.DeleteConfigCommand.ExecuteAsync(settings.AiConfigurations.Single(c => c.Name == "Recorder"));
        Assert.Equal("Spare", settings.AiConfigurations.Single().Name);
        settings.IsLocalMode = true;
        await SaveAndClose(vm);

        // The number of chat requests is taken before the analysis and must be the same after it.
        // This shows that the reply quoting the input did not come from CloudEndpoint.
        var cloudRequests = cloud.Requests.Count(r => r.StartsWith("/v1/chat"));
        await vm.ResearchReview.AnalyzeCommand.ExecuteAsync(null);
        Assert.Contains("alpine soil nitrogen", vm.ResearchReview.PeerReviewResult);
        Assert.Equal(cloudRequests, cloud.Requests.Count(r => r.StartsWith("/v1/chat")));
        Assert.Equal("Spare", (await services.GetRequiredService<IWorkspaceRepository>().GetAiConfigurationsAsync()).Single().Name);

        // A provider added and removed again is not made active by a save in cloud mode.
        settings = await OpenSettings(vm);
        add = settings.AddApiConfigCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<AddAiProviderWindow>(w =>
        {
            var provider = (AddAiProviderViewModel)w.DataContext!;
            (provider.Name, provider.ApiKey, provider.BaseUrl) = ("Mistake", "sk-mistake", cloud.BaseUrl);
            ClickButton(w, "Add Provider");
        });
        await add;
        await settings.DeleteConfigCommand.ExecuteAsync(settings.AiConfigurations.Single(c => c.Name == "Mistake"));
        await SaveAndClose(vm);
        // After Mistake is added, deleted and the settings saved, the stored active configuration
        // id must be empty. A further analysis must send no cloud chat request.
        Assert.Empty((await services.GetRequiredService<IWorkspaceRepository>().GetActiveAiConfigurationIdAsync())!);
        await vm.ResearchReview.AnalyzeCommand.ExecuteAsync(null);
        Assert.Equal(cloudRequests, cloud.Requests.Count(r => r.StartsWith("/v1/chat")));
    }

    [AvaloniaFact]
    public async Task About_opens_and_closes_and_update_reports_none_outside_an_installed_release()
    {
        // Program.Main's first line, which UpdateManager needs.
        VelopackApp.Build().Run();
        var services = TestData.StartApp();
        var vm = services.GetRequiredService<MainViewModel>();
        var main = TestData.ShowMainWindow(vm);

        // The command stays open while the About window is shown and ends once its Close button is
        // clicked. After that, the main window must own no windows.
        var about = vm.OpenAboutCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<AboutWindow>(w => ClickButton(w, "Close"));
        await about;
        Assert.Empty(main.OwnedWindows);

        var update = services.GetRequiredService<IUpdateService>();
        // Outside an installed release, the check must report no update. UpdateAppAsync and
        // UpdateAppCommand must both complete without throwing, without setting IsUpdateAvailable
        // and without opening a window.
        Assert.False(await update.CheckForUpdatesAsync());
        await update.UpdateAppAsync();
        await vm.UpdateAppCommand.ExecuteAsync(null);
        Assert.False(vm.IsUpdateAvailable);
        Assert.Empty(main.OwnedWindows);
        // The log lives at DataFolder/Draderel/Logs/logs.txt. It must record the skipped check and
        // contain no "[ERROR]" entry.
        var log = File.ReadAllText(Path.Combine(TestData.DataFolder, "Draderel", "Logs", "logs.txt"));
        Assert.Contains("Update check skipped", log);
        Assert.DoesNotContain("[ERROR]", log);
    }

    [AvaloniaFact]
    public async Task The_provider_switches_cloud_local_cloud_in_one_run_each_time_with_the_decrypted_key()
    {
        using var cloud = new CloudEndpoint();
        var services = TestData.StartApp();
        var vm = services.GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.IsModelConnected);
        // The registered IAiService is cast to AiServiceProvider so that SetCloudMode and
        // SetLocalMode can be called directly, without going through the settings window.
        var provider = (AiServiceProvider)services.GetRequiredService<IAiService>();
        // Configurations carry the encrypted key. The Bearer header checked below must hold the
        // plain "sk-one", so the provider decrypts the key before sending.
        var key = services.GetRequiredService<IEncryptionService>().Encrypt("sk-one");

        provider.SetCloudMode(new AiConfiguration { Name = "A", ApiKey = key, BaseUrl = cloud.BaseUrl, DefaultModel = "m-a" });
        Assert.Equal("Cloud reply", await provider.GenerateAsync("Describe soil nitrogen."));
        Assert.Contains("/v1/chat/completions Bearer sk-one ", cloud.Requests.Last());

        provider.SetLocalMode();
        // Local mode must return to qwen3:8b and answer from the local server with text that
        // quotes the prompt.
        Assert.Equal("qwen3:8b", provider.CurrentModel);
        Assert.Contains("soil nitrogen", await provider.GenerateAsync("Describe soil nitrogen."));

        // Another base URL after the first one's requests, and a model the local server lacks.
        var count = cloud.Requests.Count;
        // Configuration B points at the local server's /v1 path with gpt-4o-mini. The reply must
        // quote the prompt, CurrentModel must report gpt-4o-mini, and CloudEndpoint must receive
        // nothing more, so A's base URL is not reused.
        provider.SetCloudMode(new AiConfiguration { Name = "B", ApiKey = key, BaseUrl = "http://127.0.0.1:11434/v1", DefaultModel = "gpt-4o-mini" });
        Assert.Contains("soil nitrogen", await provider.GenerateAsync("Describe soil nitrogen."));
        Assert.Equal("gpt-4o-mini", provider.CurrentModel);
        Assert.Equal(count, cloud.Requests.Count);
        // A configuration without an ApiKey must make the provider report that it is unavailable.
        provider.SetCloudMode(new AiConfiguration { Name = "No key", BaseUrl = cloud.BaseUrl });
        Assert.False(await provider.IsAvailableAsync());

        // An endpoint's error status is a failure with its reply, not a result.
        provider.SetCloudMode(new AiConfiguration { Name = "Wrong URL", ApiKey = key, BaseUrl = "http://127.0.0.1:8765/v1" });
        // A request to port 8765 is expected to fail with a 404. The HttpRequestException message
        // must carry that status, and the tool chat must fail with the same exception type.
        Assert.Contains("404", (await Assert.ThrowsAsync<HttpRequestException>(() => provider.GenerateAsync("Describe soil nitrogen."))).Message);
        await Assert.ThrowsAsync<HttpRequestException>(() => provider.ChatWithToolsAsync([new ChatMessage { Role = "user", Content = "Hi" }]));
        // One service set up again after its requests takes the new endpoint.
        var service = services.GetRequiredService<OpenAiCompatibleService>();
        // The same service instance is reconfigured after it has already sent requests, each time
        // with a base URL ending in a slash. The next request must go to the new endpoint.
        service.Configure("sk-one", cloud.BaseUrl + "/");
        Assert.Equal("Cloud reply", await service.GenerateAsync("Describe soil nitrogen."));
        service.Configure("sk-one", "http://127.0.0.1:11434/v1/");
        Assert.Contains("soil nitrogen", await service.GenerateAsync("Describe soil nitrogen."));
    }

    [AvaloniaFact]
    public void Converters_cover_each_branch()
    {
        var c = CultureInfo.InvariantCulture;
        Assert.Equal(HorizontalAlignment.Right, RoleToAlignmentConverter.Instance.Convert("User", typeof(object), null, c));
        Assert.Equal(HorizontalAlignment.Left, RoleToAlignmentConverter.Instance.Convert("assistant", typeof(object), null, c));
        // EnumToBoolConverter is true only when the value equals the parameter. ConvertBack gives
        // the parameter back for true and BindingOperations.DoNothing for false, so a cleared
        // radio writes nothing to the source.
        Assert.Equal(true, EnumToBoolConverter.Instance.Convert(SettingsCategory.General, typeof(bool), SettingsCategory.General, c));
        Assert.Equal(false, EnumToBoolConverter.Instance.Convert(SettingsCategory.Appearance, typeof(bool), SettingsCategory.General, c));
        Assert.Equal(SettingsCategory.General, EnumToBoolConverter.Instance.ConvertBack(true, typeof(object), SettingsCategory.General, c));
        Assert.Equal(BindingOperations.DoNothing, EnumToBoolConverter.Instance.ConvertBack(false, typeof(object), SettingsCategory.General, c));
        // Null counts as not true: InverseBoolConverter turns null into true, and
        // BoolToOpacityConverter below turns null into 0.3.
        Assert.Equal(new object?[] { false, true, true, false }, new object?[]
        {
            InverseBoolConverter.Instance.Convert(true, typeof(bool), null, c), InverseBoolConverter.Instance.Convert(null, typeof(bool), null, c),
            InverseBoolConverter.Instance.ConvertBack(false, typeof(bool), null, c), InverseBoolConverter.Instance.ConvertBack(true, typeof(bool), null, c),
        });
        Assert.Equal((1.0, 0.3), (BoolToOpacityConverter.Instance.Convert(true, typeof(double), null, c), BoolToOpacityConverter.Instance.Convert(null, typeof(double), null, c)));
        // An array of strings is joined with ", ". Any other value, such as 7, comes back
        // unchanged.
        Assert.Equal("Ada, Bo", StringJoinConverter.Instance.Convert(new[] { "Ada", "Bo" }, typeof(string), null, c));
        Assert.Equal(7, StringJoinConverter.Instance.Convert(7, typeof(string), null, c));

        var color = new BoolToColorConverter();
        // TrueBrush is returned only for true. Both false and null give FalseBrush.
        Assert.Equal(new[] { color.TrueBrush, color.FalseBrush, color.FalseBrush }, new[] { true, false, (object?)null }.Select(v => color.Convert(v, typeof(IBrush), null, c)));
        var brush = new BoolToBrushConverter();
        // With the parameter "UpdateIcon", true and false give fixed colours. With any other
        // parameter, only a true bool gives Red, while false or a non-bool such as "yes" gives
        // Transparent.
        Assert.Equal(Color.Parse("#00FF00"), ((ISolidColorBrush)brush.Convert(true, typeof(IBrush), "UpdateIcon", c)!).Color);
        Assert.Equal(Color.Parse("#80FFFFFF"), ((ISolidColorBrush)brush.Convert(false, typeof(IBrush), "UpdateIcon", c)!).Color);
        Assert.Equal(new[] { Brushes.Red, Brushes.Transparent, Brushes.Transparent }, new[] { true, false, (object?)"yes" }.Select(v => brush.Convert(v, typeof(IBrush), "Other", c)));
        var index = new IntToBoolConverter();
        // The result is true when an int value is in the parameter's comma-separated list, with
        // spaces after commas allowed: (2, "0, 2") is true and (1, "0,2") is false. A string value
        // "0" or an int parameter gives false.
        Assert.Equal(new object?[] { true, false, true, false, false, false }, new (object?, object?)[] { (0, "0"), (1, "0"), (2, "0, 2"), (1, "0,2"), ("0", "0"), (0, 0) }
            .Select(p => index.Convert(p.Item1, typeof(bool), p.Item2, c)));
    }

    private static async Task<SettingsViewModel> OpenSettings(MainViewModel vm)
    {
        // The command is discarded rather than awaited because it runs for as long as the window
        // is open. SaveAndClose later waits for it to finish.
        _ = vm.OpenSettingsCommand.ExecuteAsync(null);
        SettingsWindow window = null!;
        await TestData.AnswerDialog<SettingsWindow>(w => window = w);
        // The window's DataContext is the SettingsViewModel that the command created for this
        // session.
        return (SettingsViewModel)window.DataContext!;
    }

    /// <summary>
    /// Clicks the settings window's save button, then waits until the main view model has taken up
    /// the saved settings.
    /// </summary>
    private static async Task SaveAndClose(MainViewModel vm)
    {
        // The settings window is looked up among the main window's owned windows, and Single
        // requires exactly one to be open.
        var main = ((Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).MainWindow!;
        ClickButton(main.OwnedWindows.OfType<SettingsWindow>().Single(), "Save All Changes");
        // OpenSettingsCommand stops running once the settings window has closed, which marks the
        // save as taken up.
        await TestData.Until(() => vm.OpenSettingsCommand.IsRunning == false);
    }

    /// <summary>
    /// Raises Click on the first button whose Content equals the given text, without any pointer
    /// input. First throws if no button matches.
    /// </summary>
    private static void ClickButton(Window window, string content) =>
        window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A storage provider whose file picker returns the given file.
    /// </summary>
    public class Picker : DispatchProxy
    {
        /// <summary>
        /// Set by Returning right after the proxy is created.
        /// </summary>
        private IStorageFile _file = null!;

        public static IStorageProvider Returning(IStorageFile file)
        {
            // DispatchProxy.Create builds an IStorageProvider whose every call goes to Invoke. The
            // cast reaches the Picker instance so that the file can be stored in it.
            var picker = Create<IStorageProvider, Picker>();
            ((Picker)(object)picker)._file = file;
            return picker;
        }

        /// <summary>
        /// Only OpenFilePickerAsync is answered, each time with a one-element list. Any other
        /// member throws NotSupportedException with the member's name.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name == nameof(IStorageProvider.OpenFilePickerAsync)
            ? Task.FromResult<IReadOnlyList<IStorageFile>>(new[] { _file })
            : throw new NotSupportedException(method.Name);
    }

    /// <summary>
    /// A cloud provider's OpenAI-compatible endpoint: records each request as "path authorization
    /// body" and answers every one with the same chat completion.
    /// </summary>
    private sealed class CloudEndpoint : IDisposable
    {
        private readonly HttpListener _listener = new();
        private readonly List<string> _requests = new();
        public List<string> Requests { get { lock (_requests) return _requests.ToList(); } }
        public string BaseUrl { get; }

        public CloudEndpoint()
        {
            // Binding to port 0 lets the operating system choose a free port, which is read and
            // then released so that HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/v1";
            probe.Stop();
            // HttpListener prefixes must end with "/", and "/v1/" covers every path under it, such
            // as /v1/chat/completions.
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // A background loop serves requests one at a time until the listener stops. Its task
            // is not kept.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    // The lock is needed because the test thread reads Requests while this loop
                    // adds to the list. Requests returns a copy taken under the same lock.
                    lock (_requests) _requests.Add($"{context.Request.Url!.AbsolutePath} {context.Request.Headers["Authorization"]} {body}");
                    context.Response.ContentType = "application/json";
                    // Every request, whatever its path, gets this completion, whose message
                    // content is "Cloud reply".
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"Cloud reply\"}}]}"));
                    context.Response.Close();
                }
            });
        }

        /// <summary>
        /// Closing the listener ends IsListening, which lets the serving loop stop.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
