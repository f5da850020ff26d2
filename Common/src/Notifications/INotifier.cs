/*
 * Declares three notification severity levels and a notifier that exposes its latest notification.
 */
using Common.Services;

namespace Common.Notifications
{
    public enum NotificationSeverity
    {
        Notification,
        Warning,
        Error
    }
    
    public interface INotifier
    {
        Notification LastNotification { get; }
    }
}
