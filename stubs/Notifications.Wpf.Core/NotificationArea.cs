// Stand-in for Notifications.Wpf.Core.Controls.NotificationArea from the package
// Notifications.Wpf.Core (not served here): a place in a view, found by its x:Name, where toasts
// stack. Use in XAML with
// xmlns:notifications="clr-namespace:Notifications.Wpf.Core.Controls;assembly=Notifications.Wpf.Core".
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Notifications.Wpf.Core;

namespace Notifications.Wpf.Core.Controls;

/// <summary>Stacks the toasts shown in it; known to NotificationManager by Name while loaded</summary>
public class NotificationArea : ItemsControl
{
	internal static readonly List<NotificationArea> LoadedAreas = [];

	public NotificationArea()
	{
		Loaded += (_, _) =>
		{
			if (!LoadedAreas.Contains(this))
			{
				LoadedAreas.Add(this);
			}
		};
		Unloaded += (_, _) => LoadedAreas.Remove(this);
	}

	/// <summary>Adds a toast that closes when clicked; returns it so it can be closed later</summary>
	internal UIElement Show(NotificationContent content)
	{
		StackPanel text = new();
		if (!string.IsNullOrEmpty(content.Title))
		{
			text.Children.Add(new TextBlock { Text = content.Title, FontWeight = FontWeights.Bold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
		}
		text.Children.Add(new TextBlock { Text = content.Message, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap });
		Border toast = new()
		{
			Child = text,
			Background = new SolidColorBrush(content.Type switch
			{
				NotificationType.Success => Color.FromRgb(0x4C, 0xAF, 0x50),
				NotificationType.Warning => Color.FromRgb(0xFF, 0x98, 0x00),
				NotificationType.Error => Color.FromRgb(0xF4, 0x43, 0x36),
				_ => Color.FromRgb(0x21, 0x96, 0xF3)
			}),
			CornerRadius = new CornerRadius(4),
			Padding = new Thickness(12, 8, 12, 8),
			Margin = new Thickness(4),
			MaxWidth = 400,
			Cursor = System.Windows.Input.Cursors.Hand
		};
		toast.MouseLeftButtonUp += (_, _) => Close(toast);
		Items.Add(toast);
		return toast;
	}

	internal void Close(UIElement toast) => Items.Remove(toast);

	internal void CloseAll() => Items.Clear();
}
