/*
 * Prism event with no payload, published and received as a bare signal.
 */
using Prism.Events;

namespace dalviNo.Events
{
	public class ScreenShareSettingChangedEvent : PubSubEvent
	{
	}
}
