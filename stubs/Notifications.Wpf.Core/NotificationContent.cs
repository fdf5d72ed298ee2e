// Stand-in for NotificationContent and NotificationType from the package Notifications.Wpf.Core
// (not served here): what one toast shows.
namespace Notifications.Wpf.Core;

public enum NotificationType
{
	Information,
	Success,
	Warning,
	Error
}

public class NotificationContent
{
	public string? Title { get; set; }

	public string? Message { get; set; }

	public NotificationType Type { get; set; }
}
