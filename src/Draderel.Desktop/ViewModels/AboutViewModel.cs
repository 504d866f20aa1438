/*
 * View model with no state or commands; its constructor does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Draderel.Desktop.ViewModels;

public partial class AboutViewModel: ObservableObject
{
    public AboutViewModel()
    {
    }
}
