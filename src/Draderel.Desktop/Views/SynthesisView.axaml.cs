/*
 * Code-behind for an Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace Draderel.Desktop.Views;

public partial class SynthesisView : UserControl
{
    public SynthesisView()
    {
        // Must run first: it builds the controls declared in the markup.
        InitializeComponent();
    }
}
