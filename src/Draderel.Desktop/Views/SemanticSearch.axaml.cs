/*
 * Code-behind that builds this user control by loading its paired XAML markup when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Draderel.Desktop.Views;

public partial class SemanticSearch : UserControl
{
    public SemanticSearch()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
