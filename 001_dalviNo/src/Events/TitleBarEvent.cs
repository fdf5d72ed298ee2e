/*
 * Prism event carrying a sender and an action that cannot be changed, both set once by the only
 * constructor.
 */
using Prism.Events;

namespace dalviNo.Events
{
	public class TitleBarEvent : PubSubEvent<TitleBarEventArgs>
	{
	}

	public class TitleBarEventArgs
	{
		public TitleBarEventArgs(TitleBarSender sender, TitleBarAction action)
		{
			Sender = sender;
			Action = action;
		}

		// Properties
		public TitleBarSender Sender { get; }
		public TitleBarAction Action { get; }
	}
}
