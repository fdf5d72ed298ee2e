/*
 * Carries the sender, action, result and optional capture source of a toolbar event as read-only
 * values set once in a constructor.
 */
using dalviNo.Interfaces;

namespace dalviNo.Events;

public class ToolBarEventArgs
{
	public ToolBarEventArgs(ToolBarSender sender, ToolBarAction action, ToolBarResult result, ICaptureSource source)
	{
		Sender = sender;
		Action = action;
		Result = result;
		Source = source;
	}
	
	/// <summary>
	/// Each enum gets its zero value and the source stays null.
	/// </summary>
	public ToolBarEventArgs() : this(0, 0, 0, null)
	{
	}

	public ToolBarEventArgs(ToolBarSender sender, ToolBarAction action, ToolBarResult result) : this(sender, action, result, null)
	{
	}

	public ToolBarSender Sender { get; }

	public ToolBarAction Action { get; }

	public ToolBarResult Result { get; }

    public ICaptureSource Source { get; }
}
