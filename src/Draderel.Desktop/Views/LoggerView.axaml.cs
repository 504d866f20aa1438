/*
 * Avalonia user control that gets all its content from XAML loaded in the constructor.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Draderel.Desktop.Views;

public partial class LoggerView : UserControl
{
    public LoggerView()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
