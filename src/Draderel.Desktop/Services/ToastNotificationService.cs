/*
 * Holds the toasts bound by the UI, adds each new one on the UI thread and removes it five seconds
 * later.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using Draderel.Desktop.ViewModels;
using Draderel.Domain.Interfaces;

namespace Draderel.Desktop.Services;

public class ToastNotificationService : INotificationService
{
    public ObservableCollection<NotificationViewModel> Notifications { get; } = new();

    public void Show(string title, string message, NotificationType type = NotificationType.Info)
    {
        // Posting lets Show be called from any thread and keeps the bound collection changing only
        // on the UI thread. Show returns before the toast is added.
        Dispatcher.UIThread.Post(() =>
        {
            var notification = new NotificationViewModel(title, message, type);
            Notifications.Add(notification);

            // Auto-remove after 5 seconds
            Task.Delay(5000).ContinueWith(_ =>
            {
                // Removal is posted too, because the delay's continuation does not run on the UI
                // thread.
                Dispatcher.UIThread.Post(() => Notifications.Remove(notification));
            });
        });
    }
}
