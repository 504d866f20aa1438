using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Draderel.Desktop.ViewModels;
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
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();

        await TestData.Until(() => vm.SelectedWorkspace != null && vm.IsModelConnected);

        Assert.Equal("General Research", vm.SelectedWorkspace!.Title);
        Assert.Equal("AI Service Connected", vm.StatusMessage);
        // The stand-in starts with no model, so only the app's pull puts it on the list.
        Assert.Contains("qwen3:8b", await new HttpClient().GetStringAsync("http://127.0.0.1:11434/api/tags"));
    }

    [AvaloniaFact]
    public async Task Create_takes_its_name_from_the_input_dialog_and_survives_a_restart()
    {
        var vm = TestData.StartApp().GetRequiredService<MainViewModel>();
        await TestData.Until(() => vm.SelectedWorkspace != null);
        TestData.ShowMainWindow(vm);

        var create = vm.CreateNewWorkspaceCommand.ExecuteAsync(null);
        await TestData.AnswerDialog<Desktop.Views.InputWindow>(w =>
        {
            w.FindControl<TextBox>("InputBox")!.Text = "Soil studies";
            TestData.Click(w, "OkButton");
        });
        await create;

        Assert.Equal("Soil studies", vm.SelectedWorkspace!.Title);
        var restarted = TestData.StartApp(TestData.DataFolder).GetRequiredService<MainViewModel>();
        await TestData.Until(() => restarted.Workspaces.Count == 2);
        Assert.Contains(restarted.Workspaces, w => w.Title == "Soil studies");
    }
}
