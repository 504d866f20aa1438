/*
 * Avalonia window code-behind that loads its markup, closes itself from a click handler and starts
 * a window drag on pointer press.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;

namespace Draderel.Desktop.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void OnPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Passing the press event lets the platform move the window with the pointer until
        // release.
        this.BeginMoveDrag(e);
    }
}
