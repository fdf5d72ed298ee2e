// Stand-in for Prism.Unity.UnityContainerExtension (Prism.Unity, not served here): Prism's
// container interfaces over the served Unity container.
using Prism.Ioc;
using Unity;

namespace Prism.Unity;

public class UnityContainerExtension : IContainerExtension
{
	private readonly IUnityContainer m_container = new UnityContainer();

	public UnityContainerExtension()
	{
		// Prism's own services (RegionManager, DialogService) take the container to build views.
		m_container.RegisterInstance<IContainerProvider>(this);
	}

	public IContainerRegistry Register(Type from, Type to, string name)
	{
		m_container.RegisterType(from, to, name);
		return this;
	}

	public IContainerRegistry Register(Type from, Type to)
	{
		m_container.RegisterType(from, to);
		return this;
	}

	public IContainerRegistry RegisterSingleton(Type from, Type to)
	{
		m_container.RegisterSingleton(from, to);
		return this;
	}

	public IContainerRegistry RegisterInstance(Type type, object instance)
	{
		m_container.RegisterInstance(type, instance);
		return this;
	}

	public object Resolve(Type type) => m_container.Resolve(type);

	/// <summary>
	/// Unity would build a plain instance for a name nothing is registered under; a view or dialog
	/// name that was never registered is a fault, so it throws instead.
	/// </summary>
	public object Resolve(Type type, string name)
	{
		if (!m_container.IsRegistered(type, name))
			throw new InvalidOperationException($"Nothing is registered as {type.Name} under the name '{name}'.");
		return m_container.Resolve(type, name);
	}
}
