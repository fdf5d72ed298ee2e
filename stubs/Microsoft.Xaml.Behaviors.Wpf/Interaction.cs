// Stand-in for Microsoft.Xaml.Behaviors' Interaction.Triggers, EventTrigger and InvokeCommandAction
// (package Microsoft.Xaml.Behaviors.Wpf, not served here): in XAML, an event of an element runs a
// command, with the event's args as its parameter when PassEventArgsToCommand is set.
// XAML namespace http://schemas.microsoft.com/xaml/behaviors.
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/xaml/behaviors", "Microsoft.Xaml.Behaviors")]

namespace Microsoft.Xaml.Behaviors;

public static class Interaction
{
	// Registered under another name than "Triggers", so XAML adds to the collection GetTriggers
	// creates instead of setting the property.
	private static readonly DependencyProperty TriggersProperty = DependencyProperty.RegisterAttached(
		"TriggerList", typeof(TriggerCollection), typeof(Interaction), new PropertyMetadata(null));

	/// <summary>The triggers of the element; each trigger added listens to the element's event.</summary>
	public static TriggerCollection GetTriggers(DependencyObject obj)
	{
		if (obj.GetValue(TriggersProperty) is not TriggerCollection triggers)
		{
			// As a property value of the element the collection (and the actions in it) takes the
			// element as inheritance context, so their bindings see its DataContext.
			triggers = new TriggerCollection();
			obj.SetValue(TriggersProperty, triggers);
			((INotifyCollectionChanged)triggers).CollectionChanged += (sender, e) =>
			{
				foreach (EventTrigger trigger in e.NewItems ?? Array.Empty<EventTrigger>())
				{
					trigger.Attach(obj);
				}
			};
		}
		return triggers;
	}
}

public class TriggerCollection : FreezableCollection<EventTrigger>
{
	protected override Freezable CreateInstanceCore() => new TriggerCollection();
}

/// <summary>Runs its actions when the element it is attached to raises the event named EventName.</summary>
[ContentProperty(nameof(Actions))]
public class EventTrigger : Freezable
{
	private static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(
		"ActionList", typeof(FreezableCollection<InvokeCommandAction>), typeof(EventTrigger));

	private DependencyObject? m_associatedObject;
	private string? m_eventName;

	public EventTrigger()
	{
		SetValue(ActionsProperty, new FreezableCollection<InvokeCommandAction>());
	}

	public string? EventName
	{
		get => m_eventName;
		set
		{
			m_eventName = value;
			Hook();
		}
	}

	public FreezableCollection<InvokeCommandAction> Actions => (FreezableCollection<InvokeCommandAction>)GetValue(ActionsProperty);

	internal void Attach(DependencyObject associatedObject)
	{
		m_associatedObject = associatedObject;
		Hook();
	}

	/// <summary>Subscribes once both the element and the event name are known.</summary>
	private void Hook()
	{
		if (m_associatedObject == null || string.IsNullOrEmpty(m_eventName))
			return;

		EventInfo eventInfo = m_associatedObject.GetType().GetEvent(m_eventName)
			?? throw new ArgumentException($"{m_associatedObject.GetType().Name} has no event '{m_eventName}'.");
		MethodInfo handler = typeof(EventTrigger).GetMethod(nameof(OnEvent), BindingFlags.NonPublic | BindingFlags.Instance)!;
		eventInfo.AddEventHandler(m_associatedObject, Delegate.CreateDelegate(eventInfo.EventHandlerType!, this, handler));
	}

	private void OnEvent(object sender, EventArgs e)
	{
		foreach (InvokeCommandAction action in Actions)
		{
			action.Invoke(e);
		}
	}

	protected override Freezable CreateInstanceCore() => new EventTrigger();
}

/// <summary>Executes Command with CommandParameter, or with the event's args when PassEventArgsToCommand is set.</summary>
public class InvokeCommandAction : Freezable
{
	public static readonly DependencyProperty CommandProperty = DependencyProperty.Register(
		nameof(Command), typeof(ICommand), typeof(InvokeCommandAction));

	public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register(
		nameof(CommandParameter), typeof(object), typeof(InvokeCommandAction));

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

	public bool PassEventArgsToCommand { get; set; }

	internal void Invoke(EventArgs e)
	{
		object? parameter = PassEventArgsToCommand ? e : CommandParameter;
		if (Command != null && Command.CanExecute(parameter))
		{
			Command.Execute(parameter);
		}
	}

	protected override Freezable CreateInstanceCore() => new InvokeCommandAction();
}
