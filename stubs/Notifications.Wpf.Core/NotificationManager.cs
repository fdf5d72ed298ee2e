// Stand-in for INotificationManager and NotificationManager from the package
// Notifications.Wpf.Core (not served here): shows toasts in the NotificationArea named, or, with
// no area name or none of that name loaded, in a small window at the bottom right of the screen;
// each closes when clicked, when its time runs out or on CloseAllAsync.
using System.Windows;
using System.Windows.Threading;
using Notifications.Wpf.Core.Controls;

namespace Notifications.Wpf.Core;

public interface INotificationManager
{
	/// <param name="areaName">Name of the NotificationArea to show in</param>
	/// <param name="expirationTime">How long the toast stays; 5 seconds when not given</param>
	Task ShowAsync(NotificationContent content, string areaName = "", TimeSpan? expirationTime = null);

	Task CloseAllAsync();
}

public class NotificationManager : INotificationManager
{
	private static readonly TimeSpan DefaultExpirationTime = TimeSpan.FromSeconds(5);

	private Window? m_overlayWindow;
	private NotificationArea? m_overlayArea;

	/// <summary>Shows the toast on the application's UI thread; completes once it is shown</summary>
	public Task ShowAsync(NotificationContent content, string areaName = "", TimeSpan? expirationTime = null)
	{
		Dispatcher? dispatcher = Application.Current?.Dispatcher;
		if (dispatcher == null)
		{
			return Task.CompletedTask;
		}
		return dispatcher.InvokeAsync(() =>
		{
			List<NotificationArea> areas = string.IsNullOrEmpty(areaName) ? [] : NotificationArea.LoadedAreas.Where(area => area.Name == areaName).ToList();
			if (areas.Count == 0)
			{
				areas.Add(GetOverlayArea());
			}
			TimeSpan expiration = expirationTime ?? DefaultExpirationTime;
			foreach (NotificationArea area in areas)
			{
				UIElement toast = area.Show(content);
				// Longer times than a timer can hold keep the toast until it is closed.
				if (expiration.TotalMilliseconds <= int.MaxValue)
				{
					DispatcherTimer timer = new() { Interval = expiration };
					timer.Tick += (_, _) =>
					{
						timer.Stop();
						area.Close(toast);
						CloseOverlayWhenEmpty();
					};
					timer.Start();
				}
			}
		}).Task;
	}

	/// <summary>Closes every toast shown in any area</summary>
	public Task CloseAllAsync()
	{
		Dispatcher? dispatcher = Application.Current?.Dispatcher;
		if (dispatcher == null)
		{
			return Task.CompletedTask;
		}
		return dispatcher.InvokeAsync(() =>
		{
			NotificationArea.LoadedAreas.ForEach(area => area.CloseAll());
			m_overlayArea?.CloseAll();
			CloseOverlayWhenEmpty();
		}).Task;
	}

	/// <summary>The area of the toast window, which is opened when needed</summary>
	private NotificationArea GetOverlayArea()
	{
		if (m_overlayWindow == null || m_overlayArea == null)
		{
			m_overlayArea = new NotificationArea();
			m_overlayArea.MouseLeftButtonUp += (_, _) => CloseOverlayWhenEmpty();
			m_overlayWindow = new Window
			{
				Content = m_overlayArea,
				WindowStyle = WindowStyle.None,
				AllowsTransparency = true,
				Background = null,
				ResizeMode = ResizeMode.NoResize,
				SizeToContent = SizeToContent.WidthAndHeight,
				ShowInTaskbar = false,
				ShowActivated = false,
				Topmost = true
			};
			m_overlayWindow.SizeChanged += (_, _) =>
			{
				Rect workArea = SystemParameters.WorkArea;
				m_overlayWindow.Left = workArea.Right - m_overlayWindow.ActualWidth;
				m_overlayWindow.Top = workArea.Bottom - m_overlayWindow.ActualHeight;
			};
			m_overlayWindow.Show();
		}
		return m_overlayArea;
	}

	/// <summary>Closes the toast window once it shows nothing, so it never keeps the application open</summary>
	private void CloseOverlayWhenEmpty()
	{
		if (m_overlayWindow != null && m_overlayArea != null && m_overlayArea.Items.Count == 0)
		{
			m_overlayWindow.Close();
			m_overlayWindow = null;
			m_overlayArea = null;
		}
	}
}
