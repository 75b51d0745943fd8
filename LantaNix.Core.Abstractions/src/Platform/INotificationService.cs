/*
 * Shows a notification made of a title and a message text.
 */
namespace LantaNix.Core.Abstractions.Platform;

public interface INotificationService
{
    void ShowNotification(string title, string message);
}
