// Stand-in for Prism.PrismApplicationBase (Prism.Wpf, not served here): on start-up it builds the
// container with Prism's services, lets the application register its own types, creates the shell
// and shows it.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Regions;
using Prism.Services.Dialogs;

namespace Prism;

public abstract class PrismApplicationBase : Application
{
	/// <summary>Null until start-up has built the container.</summary>
	public IContainerProvider? Container { get; private set; }

	protected override void OnStartup(StartupEventArgs e)
	{
		base.OnStartup(e);

		IContainerExtension container = CreateContainerExtension();
		Container = container;
		container.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
		container.RegisterSingleton(typeof(IRegionManager), typeof(RegionManager));
		container.RegisterSingleton(typeof(IDialogService), typeof(DialogService));
		RegisterTypes(container);

		// Regions declared in the shell's and the views' XAML register with this manager.
		RegionManager.ApplicationRegionManager = container.Resolve<IRegionManager>();

		Window shell = CreateShell();
		if (shell != null)
			InitializeShell(shell);
		OnInitialized();
	}

	protected abstract IContainerExtension CreateContainerExtension();

	protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

	protected abstract Window CreateShell();

	protected virtual void InitializeShell(Window shell)
	{
		MainWindow = shell;
	}

	protected virtual void OnInitialized()
	{
		MainWindow?.Show();
	}
}
