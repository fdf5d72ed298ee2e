// Stand-in for Prism.Services.Dialogs' parameter, result and participant types (Prism.Wpf, not
// served here).
using System.ComponentModel;
using System.Windows;
using Prism.Common;

namespace Prism.Services.Dialogs;

public interface IDialogParameters
{
	int Count { get; }

	bool ContainsKey(string key);

	T GetValue<T>(string key);
}

public class DialogParameters : ParametersBase, IDialogParameters
{
}

/// <summary>The button a dialog was closed with; None when it was closed without one.</summary>
public enum ButtonResult
{
	None,
	OK,
	Cancel,
	Abort,
	Yes,
	No
}

public interface IDialogResult
{
	ButtonResult Result { get; }

	IDialogParameters Parameters { get; }
}

public class DialogResult : IDialogResult
{
	public DialogResult(ButtonResult result) : this(result, new DialogParameters())
	{
	}

	public DialogResult(ButtonResult result, IDialogParameters parameters)
	{
		Result = result;
		Parameters = parameters;
	}

	public ButtonResult Result { get; }

	public IDialogParameters Parameters { get; }
}

/// <summary>The view model of a dialog view.</summary>
public interface IDialogAware
{
	string Title { get; }

	/// <summary>Raised by the view model to close its dialog with the given result.</summary>
	event Action<IDialogResult> RequestClose;

	bool CanCloseDialog();

	void OnDialogClosed();

	void OnDialogOpened(IDialogParameters parameters);
}

/// <summary>The window a dialog view is shown in (registered with RegisterDialogWindow); a Window has all but Result.</summary>
public interface IDialogWindow
{
	object Content { get; set; }

	Window Owner { get; set; }

	object DataContext { get; set; }

	IDialogResult Result { get; set; }

	event RoutedEventHandler Loaded;

	event CancelEventHandler Closing;

	event EventHandler Closed;

	void Close();

	void Show();

	bool? ShowDialog();
}
