/*
 * Prism event whose subscribers receive a ToolBarEventArgs payload on each publish.
 */
using Prism.Events;

namespace dalviNo.Events
{
	public class ToolBarEvent : PubSubEvent<ToolBarEventArgs>
	{
	}
}
