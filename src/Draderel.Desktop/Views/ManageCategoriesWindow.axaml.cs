/*
 * Code-behind for the category management window; its one action closes the window without
 * returning a result.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Draderel.Desktop.Views;

public partial class ManageCategoriesWindow : Window
{
    public ManageCategoriesWindow()
    {
        InitializeComponent();
    }

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
