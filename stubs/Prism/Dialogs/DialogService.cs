// Stand-in for Prism.Services.Dialogs.IDialogService and DialogService (Prism.Wpf, not served
// here): shows a dialog view registered with RegisterDialog, by its name, in a new dialog window,
// hands the parameters to its view model and the result to the caller's callback.
using System.ComponentModel;
using System.Windows;
using Prism.Ioc;
using Prism.Mvvm;

namespace Prism.Services.Dialogs;

public interface IDialogService
{
	/// <summary>Shows the dialog without blocking.</summary>
	void Show(string name, IDialogParameters? parameters, Action<IDialogResult>? callback);

	/// <summary>Shows the dialog modally: returns once it is closed and the callback has run.</summary>
	void ShowDialog(string name, IDialogParameters? parameters, Action<IDialogResult>? callback);
}

public static class IDialogServiceExtensions
{
	public static void ShowDialog(this IDialogService dialogService, string name) => dialogService.ShowDialog(name, null, null);
}

public class DialogService : IDialogService
{
	private readonly IContainerProvider m_container;

	public DialogService(IContainerProvider container)
	{
		m_container = container;
	}

	public void Show(string name, IDialogParameters? parameters, Action<IDialogResult>? callback) => ShowDialogWindow(name, parameters, callback, false);

	public void ShowDialog(string name, IDialogParameters? parameters, Action<IDialogResult>? callback) => ShowDialogWindow(name, parameters, callback, true);

	/// <summary>
	/// The view model is told the dialog opened once the window is loaded. Its RequestClose closes
	/// the window with that result unless CanCloseDialog refuses; a window closed otherwise gives
	/// ButtonResult.None. On close the view model is told, then the callback gets the result.
	/// </summary>
	private void ShowDialogWindow(string name, IDialogParameters? parameters, Action<IDialogResult>? callback, bool isModal)
	{
		IDialogParameters dialogParameters = parameters ?? new DialogParameters();
		var window = (IDialogWindow)m_container.Resolve(typeof(IDialogWindow));
		object content = m_container.Resolve(typeof(object), name);
		ViewModelLocator.AutoWireViewModel(content, m_container);
		if ((content as FrameworkElement)?.DataContext is not IDialogAware viewModel)
			throw new InvalidOperationException($"The dialog '{name}' has no view model that implements IDialogAware.");

		window.Content = content;
		window.DataContext = viewModel;
		if (window.Owner == null)
		{
			Window? owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(candidate => candidate.IsActive) ?? Application.Current?.MainWindow;
			if (owner != null && !ReferenceEquals(owner, window) && owner.IsLoaded)
				window.Owner = owner;
		}

		Action<IDialogResult> requestClose = result =>
		{
			window.Result = result;
			window.Close();
		};
		CancelEventHandler closing = (sender, e) => e.Cancel = !viewModel.CanCloseDialog();
		RoutedEventHandler? loaded = null;
		loaded = (sender, e) =>
		{
			window.Loaded -= loaded;
			viewModel.OnDialogOpened(dialogParameters);
		};
		EventHandler? closed = null;
		closed = (sender, e) =>
		{
			window.Closed -= closed;
			window.Closing -= closing;
			viewModel.RequestClose -= requestClose;
			viewModel.OnDialogClosed();
			callback?.Invoke(window.Result ?? new DialogResult(ButtonResult.None));
			window.DataContext = null!;
			window.Content = null!;
		};

		viewModel.RequestClose += requestClose;
		window.Closing += closing;
		window.Loaded += loaded;
		window.Closed += closed;

		if (isModal)
			window.ShowDialog();
		else
			window.Show();
	}
}
