// Stand-in for Prism.Unity.PrismApplication (Prism.Unity, not served here): the application base
// class whose container is Unity.
using Prism.Ioc;

namespace Prism.Unity;

public abstract class PrismApplication : PrismApplicationBase
{
	protected override IContainerExtension CreateContainerExtension() => new UnityContainerExtension();
}
