/*
 * Code-behind for a user control that only loads its markup.
 */
using Avalonia.Controls;

namespace Draderel.Desktop.Views
{
    public partial class WorkspacesView: UserControl
    {
        public WorkspacesView()
        {
            InitializeComponent();
        }
    }
}
