/*
 * Code-behind for an Avalonia user control whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Draderel.Desktop.Views;

public partial class ResearchReviewView : UserControl
{
    public ResearchReviewView()
    {
        // Builds the child controls declared in the paired XAML file.
        InitializeComponent();
    }
}
