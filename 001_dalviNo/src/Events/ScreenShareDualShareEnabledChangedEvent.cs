/*
 * Prism event with no payload, so subscribers receive only the signal.
 */
using Prism.Events;

namespace dalviNo.Events
{
	public class ScreenShareDualShareEnabledChangedEvent : PubSubEvent
	{
	}
}
