// Stand-in for ToastNotifications.Notifier and the clear strategies of the package
// ToastNotifications (not served here). The project only ever clears through a Notifier and shows
// nothing with it (its toasts go through Notifications.Wpf.Core), so this notifier never holds a
// message and clearing finds none to remove.
using ToastNotifications.Lifetime.Clear;

namespace ToastNotifications
{
	public class Notifier
	{
		/// <summary>Removes the shown messages the strategy picks; none are shown by this notifier</summary>
		public void ClearMessages(IClearStrategy clearStrategy) { }
	}
}

namespace ToastNotifications.Lifetime.Clear
{
	/// <summary>Picks which shown messages a Notifier removes</summary>
	public interface IClearStrategy { }

	/// <summary>Removes every shown message</summary>
	public class ClearAll : IClearStrategy { }
}
