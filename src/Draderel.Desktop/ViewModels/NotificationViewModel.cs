/*
 * Holds a notification's title, message and type as observable properties, which the constructor
 * sets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Draderel.Domain.Interfaces;

namespace Draderel.Desktop.ViewModels;

public partial class NotificationViewModel : ObservableObject
{
    [ObservableProperty]
    private string title;

    [ObservableProperty]
    private string message;

    [ObservableProperty]
    private NotificationType type;

    public NotificationViewModel(string title, string message, NotificationType type)
    {
        Title = title;
        Message = message;
        Type = type;
    }
}
