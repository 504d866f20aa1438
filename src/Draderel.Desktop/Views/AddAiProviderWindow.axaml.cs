/*
 * Dialog that closes with no result on cancel, or on save with the configuration its view model
 * builds.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Draderel.Domain.Models;
using Draderel.Desktop.ViewModels;

namespace Draderel.Desktop.Views;

public partial class AddAiProviderWindow : Window
{
    public AddAiProviderWindow()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // A null result tells the caller that nothing was added.
        Close(null);
    }

    private void Save_Click(object? sender, RoutedEventArgs e)
    {
        // Saving does nothing unless the data context is this view model.
        if (DataContext is AddAiProviderViewModel vm)
        {
            var config = vm.GetResult();
            // A null result leaves the window open.
            if (config != null)
            {
                Close(config);
            }
        }
    }
}
