// Stand-in for Prism.Events.IEventAggregator and EventAggregator (Prism.Core, not served here):
// hands out one shared instance of each event type, so publishers and subscribers meet on it.
namespace Prism.Events;

public interface IEventAggregator
{
	TEventType GetEvent<TEventType>() where TEventType : EventBase, new();
}

public class EventAggregator : IEventAggregator
{
	private readonly Dictionary<Type, EventBase> m_events = new();

	public TEventType GetEvent<TEventType>() where TEventType : EventBase, new()
	{
		lock (m_events)
		{
			if (!m_events.TryGetValue(typeof(TEventType), out EventBase? existing))
			{
				existing = new TEventType();
				m_events.Add(typeof(TEventType), existing);
			}
			return (TEventType)existing;
		}
	}
}
