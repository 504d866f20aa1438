/*
 * Runs the Storage tab end to end through the program's services, views and dialogs. StartAsync
 * switches to managed file dialogs, starts the app, waits until the storage view model has a
 * selected category, moves to the tab and shows the main window. Data comes either through the UI
 * (PDF import through the managed file chooser, and dialogs answered by Type, Confirm and Assign)
 * or straight into IStorageRepository, followed by InitializeAsync so the tab reloads. Answer
 * starts a dialog-opening command, answers the dialog, then awaits the command. Row, Shown and
 * Click find rendered rows in the laid-out window to check and press what a user would see.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Dialogs;
using Avalonia.Dialogs.Internal;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Draderel.Desktop.ViewModels;
using Draderel.Desktop.Views;
using Draderel.Domain.Interfaces;
using Draderel.Domain.Models;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig.Writer;

namespace Draderel.Tests;

/// <summary>
/// The Storage tab, run through the program's own services, view models, views and dialogs.
/// </summary>
public class StorageJobTests
{
    [AvaloniaFact]
    public async Task Import_copies_the_picked_pdf_into_the_workspace_folder_and_lists_it_with_its_date_in_the_selected_category()
    {
        var (services, vm, main) = await StartAsync();
        var category = await AddCategoryAsync(services, vm, "Soils");
        // CategoryTree[0] is the root node, and its children are the top-level categories; Soils
        // is the only one here.
        vm.Storage.SelectedCategory = vm.Storage.CategoryTree[0].Children.Single();

        var pdf = NewPdf("soil-report.pdf");
        // The import must copy the file into Draderel/Storage/<workspace id> under DataFolder,
        // byte for byte, with the selected category set.
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(pdf));

        var doc = Assert.Single(vm.Storage.FilteredDocuments);
        Assert.Equal(("soil-report.pdf", category.Id), (doc.FileName, doc.CategoryId));
        Assert.Equal(Path.Combine(TestData.DataFolder, "Draderel", "Storage", vm.SelectedWorkspace!.Id), Path.GetDirectoryName(doc.FilePath));
        Assert.Equal(File.ReadAllBytes(pdf), File.ReadAllBytes(doc.FilePath));
        // The row must show today's date in the current culture's short date format.
        Assert.Contains(DateTime.Now.ToString("d"), Row(main, doc).GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task Manage_categories_adds_with_and_without_a_parent_renames_and_deletes_after_asking_and_the_tree_shows_the_hierarchy()
    {
        var (services, vm, main) = await StartAsync();
        await ManageAsync(vm, async dialog =>
        {
            await Answer(dialog.AddCategoryCommand.ExecuteAsync(null), Type("Geology"));
            // Only Geology exists at this point, so Single picks it as the parent for Soils.
            dialog.ParentCategory = dialog.Categories.Single();
            await Answer(dialog.AddCategoryCommand.ExecuteAsync(null), Type("Soils"));
            // The reload empties the parent box, as the window shows it.
            await Answer(dialog.AddCategoryCommand.ExecuteAsync(null), Type("Hydrology"));
            dialog.SelectedDisplayCategory = dialog.DisplayCategories.Single(c => c.DisplayName == "Hydrology");
            await Answer(dialog.RenameCategoryCommand.ExecuteAsync(null), Type("Water"));
            // DisplayName joins a child to its parent with " > ", and the entries come out in this
            // order.
            Assert.Equal(new[] { "Geology", "Geology > Soils", "Water" }, dialog.DisplayCategories.Select(c => c.DisplayName));

            var water = dialog.SelectedDisplayCategory = dialog.DisplayCategories.Single(c => c.DisplayName == "Water");
            // A document is put into Water before the delete, so after the delete it must be left
            // with no category.
            await AddDocumentsAsync(services, vm, Doc("river.pdf", water.Category));
            await Answer(dialog.DeleteCategoryCommand.ExecuteAsync(null), Confirm(true));
        });

        var geology = vm.Storage.CategoryTree[0].Children.Single();
        Assert.Equal("Soils", geology.Children.Single().Name);
        // The root lists all documents, so the single entry is river.pdf, and its CategoryId must
        // now be null.
        Assert.Null(Assert.Single(vm.Storage.FilteredDocuments).CategoryId);
        // The tree in the view shows every level without the user opening it.
        Assert.Contains(Shown<TreeViewItem>(main), i => i.DataContext == geology.Children[0]);
    }

    [AvaloniaFact]
    public async Task Filtering_by_category_takes_in_subcategories_and_by_file_name_ignores_case_and_the_view_switches_to_a_grid()
    {
        var (services, vm, main) = await StartAsync();
        var geology = await AddCategoryAsync(services, vm, "Geology");
        var soils = await AddCategoryAsync(services, vm, "Soils", geology);
        await AddDocumentsAsync(services, vm, Doc("geology-overview.pdf", geology), Doc("soil-report.pdf", soils), Doc("river-notes.pdf"));

        // Selecting Geology must list its own document and Soils' document, but not the
        // uncategorized river notes.
        vm.Storage.SelectedCategory = vm.Storage.CategoryTree[0].Children.Single();
        Assert.Equal(new[] { "geology-overview.pdf", "soil-report.pdf" }, vm.Storage.FilteredDocuments.Select(d => d.FileName).Order());
        // "SOIL" matches soil-report.pdf, so the search ignores case, and it narrows the list for
        // the selected category.
        vm.Storage.SearchQuery = "SOIL";
        Assert.Equal("soil-report.pdf", Assert.Single(vm.Storage.FilteredDocuments).FileName);

        // Grid mode places the rows in a WrapPanel, and a second toggle moves them out of it
        // again.
        vm.Storage.ToggleViewModeCommand.Execute(null);
        Assert.IsType<WrapPanel>(Row(main, vm.Storage.FilteredDocuments[0]).GetVisualParent());
        vm.Storage.ToggleViewModeCommand.Execute(null);
        Assert.IsNotType<WrapPanel>(Row(main, vm.Storage.FilteredDocuments[0]).GetVisualParent());
    }

    [AvaloniaFact]
    public async Task The_assign_dialog_moves_a_document_uncategorizes_it_when_nothing_is_chosen_and_cancel_changes_nothing()
    {
        var (services, vm, _) = await StartAsync();
        var geology = await AddCategoryAsync(services, vm, "Geology");
        // AddDocumentsAsync returns the object the tab holds, which is what MoveDocumentCommand is
        // given.
        var doc = (await AddDocumentsAsync(services, vm, Doc("a.pdf")))[0];

        await Answer(vm.Storage.MoveDocumentCommand.ExecuteAsync(doc), Assign(geology.Id, "Assign"));
        Assert.Equal(geology.Id, await StoredCategoryAsync(services, doc));
        // Cancel leaves the stored category as it was, whatever was chosen. Assign with nothing
        // chosen (null) stores no category at all.
        await Answer(vm.Storage.MoveDocumentCommand.ExecuteAsync(doc), Assign(Guid.Empty, "Cancel"));
        Assert.Equal(geology.Id, await StoredCategoryAsync(services, doc));
        await Answer(vm.Storage.MoveDocumentCommand.ExecuteAsync(doc), Assign(null, "Assign"));
        Assert.Null(await StoredCategoryAsync(services, doc));
    }

    [AvaloniaFact]
    public async Task The_row_pins_with_one_click_opens_and_shows_the_file_through_the_opener_and_deletes_it_after_asking()
    {
        var (services, vm, main) = await StartAsync();
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(NewPdf("older.pdf")));
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(NewPdf("newer.pdf")));
        var older = vm.Storage.FilteredDocuments.Single(d => d.FileName == "older.pdf");

        // The pin is the row's ToggleButton. Pinning must move older, imported first, above newer,
        // and the repository must store IsSticky true.
        Click(main, older, c => c is ToggleButton);
        await TestData.Until(() => vm.Storage.FilteredDocuments[0] == older);
        Assert.True((await services.GetRequiredService<IStorageRepository>().GetDocumentsByWorkspaceAsync(older.WorkspaceId)).Single(d => d.Id == older.Id).IsSticky);
        Click(main, older, c => c is ToggleButton);
        // Unpinning puts newer back in first place and clears IsSticky on the listed object
        // itself.
        await TestData.Until(() => vm.Storage.FilteredDocuments[0] != older);
        Assert.False(older.IsSticky);

        // Open and Locate go through the opener that TestData provides, which writes each path it
        // gets to OpenerLog. Locate must pass the file's folder and Open the file itself.
        Click(main, older, c => ToolTip.GetTip(c) is "Open");
        Click(main, older, c => ToolTip.GetTip(c) is "Locate");
        await TestData.Until(() => File.Exists(TestData.OpenerLog) && File.ReadAllLines(TestData.OpenerLog).Contains(Path.GetDirectoryName(older.FilePath)));
        Assert.Contains(older.FilePath, File.ReadAllLines(TestData.OpenerLog));

        // The trash button opens a confirmation. Yes must remove the row, the copied file and the
        // repository entry, leaving only newer.
        Click(main, older, c => c is Button { Content: "🗑" });
        await TestData.AnswerDialog<ConfirmationWindow>(w => TestData.Click(w, "YesButton"));
        await TestData.Until(() => !vm.Storage.FilteredDocuments.Contains(older));
        Assert.False(File.Exists(older.FilePath));
        Assert.Single(await services.GetRequiredService<IStorageRepository>().GetDocumentsByWorkspaceAsync(older.WorkspaceId));
    }

    [AvaloniaFact]
    public async Task The_document_chat_answers_through_the_agent()
    {
        var (_, vm, _) = await StartAsync();

        vm.Storage.ChatInput = "Summarize the key findings";
        // The chat must add the user's message and one assistant reply, and must clear IsAnalyzing
        // once it is done.
        await vm.Storage.SendChatActionCommand.ExecuteAsync(null);

        Assert.Equal(new[] { "user", "assistant" }, vm.Storage.ChatHistory.Select(m => m.Role));
        // The stand-in answers this way only after the agent ran the tool it asked for.
        Assert.StartsWith("Based on the tool result", vm.Storage.ChatHistory[1].Content);
        Assert.False(vm.Storage.IsAnalyzing);
    }

    [AvaloniaFact]
    public async Task Documents_and_categories_belong_to_their_workspace_and_survive_a_restart()
    {
        var (services, vm, _) = await StartAsync();
        await AddCategoryAsync(services, vm, "Soils");
        // The first workspace gets Soils, then an import into Soils that is pinned. Creating
        // "Second" switches workspace, and the tab must then show neither the category nor the
        // document.
        vm.Storage.SelectedCategory = vm.Storage.CategoryTree[0].Children[0];
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(NewPdf("first.pdf")));
        await vm.Storage.ToggleStickyCommand.ExecuteAsync(vm.Storage.FilteredDocuments[0]);
        await Answer(vm.CreateNewWorkspaceCommand.ExecuteAsync(null), Type("Second"));
        await TestData.Until(() => vm.Storage.CategoryTree[0].Children.Count == 0 && vm.Storage.FilteredDocuments.Count == 0);
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(NewPdf("second.pdf")));

        // The restart reads the same DataFolder. Each workspace must list only its own document,
        // with its pin state, its category count and its file on disk kept.
        var (_, restarted, _) = await StartAsync(TestData.DataFolder);
        foreach (var (title, file, pinned, categories) in new[] { ("General Research", "first.pdf", true, 1), ("Second", "second.pdf", false, 0) })
        {
            restarted.SelectedWorkspace = restarted.Workspaces.Single(w => w.Title == title);
            await TestData.Until(() => restarted.Storage.FilteredDocuments.Select(d => d.FileName).SequenceEqual(new[] { file }));
            var doc = restarted.Storage.FilteredDocuments[0];
            Assert.Equal((pinned, categories, true), (doc.IsSticky, restarted.Storage.CategoryTree[0].Children.Count, File.Exists(doc.FilePath)));
        }
    }

    [AvaloniaFact]
    public async Task Filtering_takes_the_whole_subtree_leaves_uncategorized_documents_to_All_Documents_and_puts_pinned_then_newest_first()
    {
        var (services, vm, _) = await StartAsync();
        var a = await AddCategoryAsync(services, vm, "A");
        var b = await AddCategoryAsync(services, vm, "B", a);
        var c = await AddCategoryAsync(services, vm, "C", b);
        // Ages in days: a-old 9, c-pinned-oldest 10 (pinned), c-new 1, none-pinned 5 (pinned, no
        // category). At the root, pinned come first with the newer one leading, then c-new, then
        // a-old; A takes all of A, B and C.
        await AddDocumentsAsync(services, vm, Doc("a-old", a, daysAgo: 9), Doc("c-pinned-oldest", c, true, 10), Doc("c-new", c, daysAgo: 1), Doc("none-pinned", null, true, 5));

        var nodeA = vm.Storage.CategoryTree[0].Children.Single();
        string[] Listed(DocumentCategoryNode node)
        {
            // The list is read right after the selection is set, so filtering must take effect
            // without any waiting.
            vm.Storage.SelectedCategory = node;
            return vm.Storage.FilteredDocuments.Select(d => d.FileName).ToArray();
        }
        Assert.Equal(new[] { "none-pinned", "c-pinned-oldest", "c-new", "a-old" }, Listed(vm.Storage.CategoryTree[0]));
        Assert.Equal(new[] { "c-pinned-oldest", "c-new", "a-old" }, Listed(nodeA));
        Assert.Equal(new[] { "c-pinned-oldest", "c-new" }, Listed(nodeA.Children.Single()));
    }

    [AvaloniaFact]
    public async Task Import_under_All_Documents_leaves_the_document_uncategorized_and_a_cancelled_picker_imports_nothing()
    {
        var (services, vm, _) = await StartAsync();
        await AddCategoryAsync(services, vm, "Soils");

        // A cancelled picker imports nothing. An import with the root selected stores no category,
        // so the Soils node must not list that document.
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(null));
        Assert.Empty(vm.Storage.FilteredDocuments);
        await Answer(vm.Storage.ImportPdfCommand.ExecuteAsync(null), PickFile(NewPdf("root.pdf")));

        Assert.Null(Assert.Single(vm.Storage.FilteredDocuments).CategoryId);
        vm.Storage.SelectedCategory = vm.Storage.CategoryTree[0].Children.Single();
        Assert.Empty(vm.Storage.FilteredDocuments);
    }

    [AvaloniaFact]
    public async Task Deleting_a_category_asks_first_and_lifts_its_subcategories_with_their_documents_to_its_parent()
    {
        var (services, vm, _) = await StartAsync();
        var geology = await AddCategoryAsync(services, vm, "Geology");
        var soils = await AddCategoryAsync(services, vm, "Soils", geology);
        var clay = await AddCategoryAsync(services, vm, "Clay", soils);
        await AddDocumentsAsync(services, vm, Doc("clay.pdf", clay));

        // The first pass answers No, so Soils stays under Geology. The second answers Yes, so Clay
        // moves up to Geology. In both passes Geology must still list clay.pdf through its
        // subtree.
        foreach (var yes in new[] { false, true })
        {
            await ManageAsync(vm, dialog =>
            {
                dialog.SelectedDisplayCategory = dialog.DisplayCategories.Single(d => d.Category.Id == soils.Id);
                return Answer(dialog.DeleteCategoryCommand.ExecuteAsync(null), Confirm(yes));
            });
            var geologyNode = vm.Storage.CategoryTree[0].Children.Single();
            Assert.Equal(yes ? "Clay" : "Soils", geologyNode.Children.Single().Name);
            vm.Storage.SelectedCategory = geologyNode;
            Assert.Equal("clay.pdf", Assert.Single(vm.Storage.FilteredDocuments).FileName);
        }
    }

    private static async Task<(IServiceProvider Services, MainViewModel Main, Window Window)> StartAsync(string? dataFolder = null)
    {
        // The headless platform has no file picker; Avalonia's managed one, which the app shows
        // on a desktop without a GTK or portal picker, takes its place and is answered like any
        // dialog.
        var builder = AppBuilder.Configure<Application>().UseManagedSystemDialogs();
        // The builder is never started. Its after-setup callback is run directly on the headless
        // application that is already running.
        builder.AfterSetupCallback(builder);
        var services = TestData.StartApp(dataFolder);
        var vm = services.GetRequiredService<MainViewModel>();
        // SelectedCategory being set marks the storage view model as loaded, so the tests do not
        // act on an empty tab.
        await TestData.Until(() => vm.Storage.SelectedCategory != null);
        // Index 1 selects the Storage tab, so its rows exist in the laid-out window that Row and
        // Click search.
        vm.ActiveTabIndex = 1;
        return (services, vm, TestData.ShowMainWindow(vm));
    }

    private static async Task<DocumentCategory> AddCategoryAsync(IServiceProvider services, MainViewModel vm, string name, DocumentCategory? parent = null)
    {
        // The workspace id is a string on the view model but a Guid on categories, so it is parsed
        // here.
        var category = new DocumentCategory { WorkspaceId = Guid.Parse(vm.SelectedWorkspace!.Id), Name = name, ParentId = parent?.Id };
        await services.GetRequiredService<IStorageRepository>().AddCategoryAsync(category);
        // InitializeAsync reloads the tab, so the category just stored appears in CategoryTree.
        await vm.Storage.InitializeAsync(category.WorkspaceId);
        return category;
    }

    private static StoredDocument Doc(string name, DocumentCategory? category = null, bool pinned = false, int daysAgo = 0) =>
        new() { CategoryId = category?.Id, FileName = name, FilePath = "/nowhere/" + name, IsSticky = pinned, CreatedAt = DateTime.Now.AddDays(-daysAgo) };

    /// <summary>Stores the documents in the selected workspace and returns them as the tab loads them.</summary>
    private static async Task<StoredDocument[]> AddDocumentsAsync(IServiceProvider services, MainViewModel vm, params StoredDocument[] docs)
    {
        foreach (var doc in docs)
        {
            doc.WorkspaceId = Guid.Parse(vm.SelectedWorkspace!.Id);
            await services.GetRequiredService<IStorageRepository>().AddDocumentAsync(doc);
        }
        // docs[0] requires at least one document; an empty call throws IndexOutOfRangeException
        // here.
        await vm.Storage.InitializeAsync(docs[0].WorkspaceId);
        // Documents are returned as the tab holds them, matched by Id. Single throws unless the
        // selected category lists each of them exactly once.
        return docs.Select(doc => vm.Storage.FilteredDocuments.Single(d => d.Id == doc.Id)).ToArray();
    }

    private static async Task<Guid?> StoredCategoryAsync(IServiceProvider services, StoredDocument doc) =>
        (await services.GetRequiredService<IStorageRepository>().GetDocumentsByWorkspaceAsync(doc.WorkspaceId)).Single(d => d.Id == doc.Id).CategoryId;

    private static string NewPdf(string name)
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(595, 842);
        // Each PDF goes into its own new temporary folder, so names never clash and the chooser
        // shows only that folder's file.
        var path = Path.Combine(Directory.CreateTempSubdirectory("draderel-pdf-").FullName, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>Runs a command that opens a dialog, answers the dialog, and waits for the command.</summary>
    private static async Task Answer(Task command, Func<Task> answer)
    {
        // The answer has to come first, because the command waits until its dialog is closed.
        await answer();
        await command;
    }

    private static Func<Task> PickFile(string? path) => () => TestData.AnswerDialog<Window>(w =>
    {
        var picker = (ManagedFileChooserViewModel)w.DataContext!;
        // A null path cancels the chooser, which is how a test picks nothing.
        if (path == null)
        {
            picker.Cancel();
            return;
        }
        // The chooser navigates to the file's folder, then the item whose Path equals the file is
        // selected and confirmed.
        picker.Navigate(Path.GetDirectoryName(path)!);
        picker.SelectedItems.Add(picker.Items.Single(i => i.Path == path));
        picker.Ok();
    });

    private static Func<Task> Type(string text) => () => TestData.AnswerDialog<InputWindow>(w =>
    {
        // The text is written into InputBox, then OkButton is pressed.
        w.FindControl<TextBox>("InputBox")!.Text = text;
        TestData.Click(w, "OkButton");
    });

    private static Func<Task> Confirm(bool yes) => () => TestData.AnswerDialog<ConfirmationWindow>(w => TestData.Click(w, yes ? "YesButton" : "NoButton"));

    /// <summary>Chooses the category (none when null) in the assign dialog's tree and presses one of its buttons.</summary>
    private static Func<Task> Assign(Guid? categoryId, string button) => () => TestData.AnswerDialog<AssignCategoryWindow>(w =>
    {
        // All flattens the tree, each node coming before its descendants, so a category at any
        // depth can be found by Id.
        IEnumerable<DocumentCategoryNode> All(IEnumerable<DocumentCategoryNode> nodes) => nodes.SelectMany(n => All(n.Children).Prepend(n));
        if (categoryId != null)
            w.GetVisualDescendants().OfType<TreeView>().Single().SelectedItem = All(((AssignCategoryViewModel)w.DataContext!).CategoryTree).Single(n => n.Id == categoryId);
        // The button is found by its Content text, and Single requires exactly one match.
        w.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == button).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    });

    /// <summary>Opens the category dialog from the tab, works in it, then closes it.</summary>
    private static async Task ManageAsync(MainViewModel vm, Func<ManageCategoriesViewModel, Task> work)
    {
        var open = vm.Storage.OpenManageCategoriesCommand.ExecuteAsync(null);
        ManageCategoriesWindow window = null!;
        await TestData.AnswerDialog<ManageCategoriesWindow>(w => window = w);
        await work((ManageCategoriesViewModel)window.DataContext!);
        // Closing the window lets OpenManageCategoriesCommand finish, and that command is awaited
        // only after work is done.
        window.Close();
        await open;
    }

    /// <summary>The controls of the type that the laid-out main window shows.</summary>
    private static IEnumerable<T> Shown<T>(Window main) where T : Control
    {
        // Pending UI jobs and layout run first, so templates and bindings have produced the
        // controls before they are searched.
        Dispatcher.UIThread.RunJobs();
        main.UpdateLayout();
        return main.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);
    }

    /// <summary>
    /// Single requires exactly one visible row bound to the document.
    /// </summary>
    private static ListBoxItem Row(Window main, StoredDocument doc) => Shown<ListBoxItem>(main).Single(i => i.DataContext == doc);

    /// <summary>Clicks, with the pointer, the control in the document's row that the condition picks.</summary>
    private static void Click(Window main, StoredDocument doc, Func<Control, bool> which)
    {
        var control = Row(main, doc).GetVisualDescendants().OfType<Control>().First(which);
        // The control's centre is converted into main-window coordinates. TranslatePoint returns
        // null when the control is not in that window, and .Value then throws.
        var center = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), main)!.Value;
        // A real pointer press and release are sent, so hit-testing picks the control the way a
        // user click would.
        main.MouseDown(center, MouseButton.Left);
        main.MouseUp(center, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }
}
