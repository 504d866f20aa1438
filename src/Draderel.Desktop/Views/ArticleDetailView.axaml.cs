/*
 * Avalonia user control whose layout is built from its paired XAML.
 */
using Avalonia.Controls;

namespace Draderel.Desktop.Views;

public partial class ArticleDetailView : UserControl
{
    public ArticleDetailView()
    {
        // Loads the XAML-defined child controls; without this call the view renders empty.
        InitializeComponent();
    }
}
