/*
 * Dialog that reports its outcome through the Close result: null on cancel, otherwise the Id of
 * the chosen category.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Draderel.Desktop.ViewModels;

namespace Draderel.Desktop.Views;

public partial class AssignCategoryWindow : Window
{
    public AssignCategoryWindow()
    {
        InitializeComponent();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        Close(null);
    }

    private void Confirm_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is AssignCategoryViewModel vm && vm.SelectedCategory != null)
        {
            Close(vm.SelectedCategory.Id);
        }
        else
        {
            // Confirming with no selection, or without an AssignCategoryViewModel as DataContext,
            // closes with Guid.Empty rather than null, so a caller can tell this apart from a
            // cancel.
            Close(Guid.Empty);
        }
    }
}
