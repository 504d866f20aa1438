/*
 * Avalonia user control whose constructor builds its layout from paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Draderel.Desktop.Views;

public partial class AnalysisView : UserControl
{
    public AnalysisView()
    {
        InitializeComponent();
    }
}
