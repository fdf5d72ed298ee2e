// Stand-in for Prism.Events.EventBase, PubSubEvent and PubSubEvent<T> (Prism.Core, not served
// here): events with subscribe, unsubscribe and publish. Handlers run on the publishing thread, in
// the order they subscribed, and are held until they unsubscribe.
namespace Prism.Events;

public abstract class EventBase
{
	private readonly List<Delegate> m_subscriptions = new();

	private protected void AddSubscription(Delegate action)
	{
		ArgumentNullException.ThrowIfNull(action);
		lock (m_subscriptions)
			m_subscriptions.Add(action);
	}

	/// <summary>Removes one subscription of the same delegate (same method on the same target).</summary>
	private protected void RemoveSubscription(Delegate action)
	{
		lock (m_subscriptions)
			m_subscriptions.Remove(action);
	}

	/// <summary>
	/// A snapshot, so that a handler may subscribe or unsubscribe while the event is published.
	/// </summary>
	private protected Delegate[] GetSubscriptions()
	{
		lock (m_subscriptions)
			return m_subscriptions.ToArray();
	}
}

public class PubSubEvent : EventBase
{
	public void Subscribe(Action action) => AddSubscription(action);

	public void Unsubscribe(Action subscriber) => RemoveSubscription(subscriber);

	public void Publish()
	{
		foreach (Action action in GetSubscriptions())
			action();
	}
}

public class PubSubEvent<TPayload> : EventBase
{
	public void Subscribe(Action<TPayload> action) => AddSubscription(action);

	public void Unsubscribe(Action<TPayload> subscriber) => RemoveSubscription(subscriber);

	public void Publish(TPayload payload)
	{
		foreach (Action<TPayload> action in GetSubscriptions())
			action(payload);
	}
}
