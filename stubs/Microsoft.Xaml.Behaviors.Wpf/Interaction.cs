// Stand-in for Microsoft.Xaml.Behaviors.Interaction, EventTrigger, TriggerAction and
// InvokeCommandAction (package Microsoft.Xaml.Behaviors.Wpf, not served here): an event of the
// element the triggers are attached to runs the actions, e.g. a command with the event's args.
// The triggers and actions are Freezables in Freezable collections held by a property of the
// element, so bindings inside them see the element's DataContext.
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
	private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
		"ShadowTriggers", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null));

	/// <summary>The element's triggers, made on first use (XAML adds its triggers to this collection).</summary>
	public static TriggerCollection GetTriggers(DependencyObject obj)
	{
		var triggers = (TriggerCollection?)obj.GetValue(TriggersProperty);
		if (triggers == null)
		{
			triggers = new TriggerCollection(obj);
			obj.SetValue(TriggersProperty, triggers);
		}
		return triggers;
	}
}

public class TriggerCollection : FreezableCollection<EventTrigger>
{
	private readonly DependencyObject? m_associatedObject;

	internal TriggerCollection(DependencyObject? associatedObject)
	{
		m_associatedObject = associatedObject;
		((INotifyCollectionChanged)this).CollectionChanged += OnCollectionChanged;
	}

	private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
	{
		foreach (EventTrigger trigger in e.OldItems ?? Array.Empty<EventTrigger>())
			trigger.Detach();
		foreach (EventTrigger trigger in e.NewItems ?? Array.Empty<EventTrigger>())
			if (m_associatedObject != null)
				trigger.Attach(m_associatedObject);
	}

	protected override Freezable CreateInstanceCore() => new TriggerCollection(null);
}

[ContentProperty(nameof(Actions))]
public class EventTrigger : Freezable
{
	private static readonly DependencyPropertyKey ActionsPropertyKey = DependencyProperty.RegisterReadOnly(
		nameof(Actions), typeof(FreezableCollection<TriggerAction>), typeof(EventTrigger), new PropertyMetadata(null));

	public static readonly DependencyProperty ActionsProperty = ActionsPropertyKey.DependencyProperty;

	private object? m_source;
	private EventInfo? m_event;
	private Delegate? m_handler;

	public EventTrigger()
	{
		SetValue(ActionsPropertyKey, new FreezableCollection<TriggerAction>());
	}

	public EventTrigger(string eventName) : this()
	{
		EventName = eventName;
	}

	/// <summary>The name of the element's event that runs the actions (default Loaded).</summary>
	public string EventName { get; set; } = "Loaded";

	public FreezableCollection<TriggerAction> Actions => (FreezableCollection<TriggerAction>)GetValue(ActionsProperty);

	internal void Attach(DependencyObject associatedObject)
	{
		Detach();
		m_event = associatedObject.GetType().GetEvent(EventName)
			?? throw new ArgumentException($"{associatedObject.GetType().Name} has no event {EventName}.");
		MethodInfo onEvent = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.Instance | BindingFlags.NonPublic)!;
		m_handler = Delegate.CreateDelegate(m_event.EventHandlerType!, this, onEvent);
		m_source = associatedObject;
		m_event.AddEventHandler(associatedObject, m_handler);
	}

	internal void Detach()
	{
		if (m_source != null && m_event != null && m_handler != null)
			m_event.RemoveEventHandler(m_source, m_handler);
		m_source = null;
		m_event = null;
		m_handler = null;
	}

	private void OnEvent(object sender, EventArgs eventArgs)
	{
		foreach (TriggerAction action in Actions)
			action.Invoke(eventArgs);
	}

	protected override Freezable CreateInstanceCore() => new EventTrigger();
}

public abstract class TriggerAction : Freezable
{
	protected internal abstract void Invoke(object parameter);
}

/// <summary>Runs the command with CommandParameter, or with the event's args when PassEventArgsToCommand is set.</summary>
public class InvokeCommandAction : TriggerAction
{
	public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
		nameof(Command), typeof(ICommand), typeof(InvokeCommandAction), new PropertyMetadata(null));

	public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
		nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction), new PropertyMetadata(null));

	public static readonly DependencyProperty PassEventArgsToCommandProperty = DependencyProperty.Register(
		nameof(PassEventArgsToCommand), typeof(bool), typeof(InvokeCommandAction), new PropertyMetadata(false));

	public ICommand? Command
	{
		get => (ICommand?)GetValue(CommandProperty);
		set => SetValue(CommandProperty, value);
	}

	public object? CommandParameter
	{
		get => GetValue(CommandParameterProperty);
		set => SetValue(CommandParameterProperty, value);
	}

	public bool PassEventArgsToCommand
	{
		get => (bool)GetValue(PassEventArgsToCommandProperty);
		set => SetValue(PassEventArgsToCommandProperty, value);
	}

	protected internal override void Invoke(object parameter)
	{
		object? commandParameter = CommandParameter ?? (PassEventArgsToCommand ? parameter : null);
		if (Command != null && Command.CanExecute(commandParameter))
			Command.Execute(commandParameter);
	}

	protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
}
