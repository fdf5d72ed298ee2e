// Stand-in for Prism.Commands.DelegateCommand and DelegateCommand<T> (Prism.Core, not served
// here): ICommands that run a delegate. The apps never pass a can-execute condition, so the
// commands can always execute and their CanExecuteChanged is never raised.
using System.Windows.Input;

namespace Prism.Commands;

public class DelegateCommand : ICommand
{
	private readonly Action m_execute;

	public DelegateCommand(Action executeMethod)
	{
		m_execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
	}

	/// <summary>Never raised: without a condition the command's state does not change.</summary>
	public event EventHandler? CanExecuteChanged { add { } remove { } }

	public bool CanExecute(object? parameter) => true;

	public void Execute(object? parameter) => m_execute();
}

public class DelegateCommand<T> : ICommand
{
	private readonly Action<T> m_execute;

	public DelegateCommand(Action<T> executeMethod)
	{
		m_execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
	}

	/// <summary>Never raised: without a condition the command's state does not change.</summary>
	public event EventHandler? CanExecuteChanged { add { } remove { } }

	public bool CanExecute(object? parameter) => true;

	/// <summary>The parameter is handed on as T (null for a reference or nullable T).</summary>
	public void Execute(object? parameter) => m_execute((T)parameter!);
}
