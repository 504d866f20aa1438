/*
 * Builds the main Avalonia window from its markup and lets a pointer press start an
 * operating-system window move.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Draderel.Desktop.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            BeginMoveDrag(e);
        }
    }
}
