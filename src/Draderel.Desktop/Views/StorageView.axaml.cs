/*
 * Avalonia user control whose constructor loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace Draderel.Desktop.Views;

public partial class StorageView : UserControl
{
    public StorageView()
    {
        // Builds the controls declared in the paired markup.
        InitializeComponent();
    }
}
