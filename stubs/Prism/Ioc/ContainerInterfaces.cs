// Stand-in for Prism.Ioc (Prism.Core and Prism.Wpf, not served here): the container interfaces
// the apps register with and resolve from, and the registrations for navigation and dialogs. The
// container behind them is Unity (Prism.Unity.UnityContainerExtension).
using Prism.Services.Dialogs;

namespace Prism.Ioc;

public interface IContainerProvider
{
	object Resolve(Type type);

	object Resolve(Type type, string name);
}

public interface IContainerRegistry
{
	/// <summary>A new instance of <paramref name="to"/> on each resolve, under the given name.</summary>
	IContainerRegistry Register(Type from, Type to, string name);

	IContainerRegistry Register(Type from, Type to);

	/// <summary>One instance of <paramref name="to"/>, made on the first resolve.</summary>
	IContainerRegistry RegisterSingleton(Type from, Type to);

	IContainerRegistry RegisterInstance(Type type, object instance);
}

public interface IContainerExtension : IContainerProvider, IContainerRegistry
{
}

public static class IContainerRegistryExtensions
{
	public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry containerRegistry) where TTo : TFrom
		=> containerRegistry.RegisterSingleton(typeof(TFrom), typeof(TTo));

	public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry containerRegistry)
		=> containerRegistry.RegisterSingleton(typeof(T), typeof(T));

	public static IContainerRegistry RegisterInstance<TInterface>(this IContainerRegistry containerRegistry, TInterface instance)
		=> containerRegistry.RegisterInstance(typeof(TInterface), instance!);

	/// <summary>
	/// Registers the view under its class name, the name RequestNavigate resolves a target Uri by.
	/// </summary>
	public static void RegisterForNavigation<TView>(this IContainerRegistry containerRegistry)
		=> containerRegistry.Register(typeof(object), typeof(TView), typeof(TView).Name);

	/// <summary>Registers the dialog view under its class name, the name IDialogService shows it by.</summary>
	public static void RegisterDialog<TView>(this IContainerRegistry containerRegistry)
		=> containerRegistry.Register(typeof(object), typeof(TView), typeof(TView).Name);

	/// <summary>The window every dialog is shown in: a new one for each dialog.</summary>
	public static void RegisterDialogWindow<TWindow>(this IContainerRegistry containerRegistry) where TWindow : IDialogWindow
		=> containerRegistry.Register(typeof(IDialogWindow), typeof(TWindow));
}

public static class IContainerProviderExtensions
{
	public static T Resolve<T>(this IContainerProvider containerProvider) => (T)containerProvider.Resolve(typeof(T));
}
