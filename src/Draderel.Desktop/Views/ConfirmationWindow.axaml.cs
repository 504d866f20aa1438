/*
 * Code-behind for a two-button dialog. The caller sets the title and message through SetContent
 * before showing it, and the Escape handler is attached in the constructor so it works from the
 * first key press.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Draderel.Desktop.Views;

/// <summary>
/// Closes with true for Yes and false for No or Escape.
/// </summary>
public partial class ConfirmationWindow : Window
{
    public ConfirmationWindow()
    {
        InitializeComponent();
        KeyDown += (s, e) =>
        {
            if (e.Key == Key.Escape) Close(false);
        };
    }

    public void SetContent(string title, string message)
    {
        TitleText.Text = title;
        MessageText.Text = message;
    }

    private void Yes_Click(object? sender, RoutedEventArgs e) => Close(true);

    private void No_Click(object? sender, RoutedEventArgs e) => Close(false);
}
