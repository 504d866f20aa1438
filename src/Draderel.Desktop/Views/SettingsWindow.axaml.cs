/*
 * Settings window code-behind: closing runs the view model's save command first, and pressing the
 * pointer drags the window.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Draderel.Desktop.ViewModels;

namespace Draderel.Desktop.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        // Without a SettingsViewModel data context, the window still closes but nothing is saved.
        if (DataContext is SettingsViewModel vm)
        {
            vm.SaveCommand.Execute(null);
        }
        Close();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        BeginMoveDrag(e);
    }
}
