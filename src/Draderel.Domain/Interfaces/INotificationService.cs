/*
 * Shows a titled message to the user; the kind defaults to Info.
 */
namespace Draderel.Domain.Interfaces;

public enum NotificationType
{
    Info,
    Success,
    Error
}

public interface INotificationService
{
    void Show(string title, string message, NotificationType type = NotificationType.Info);
}
