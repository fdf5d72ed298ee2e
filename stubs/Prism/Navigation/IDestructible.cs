// Stand-in for Prism.Navigation.IDestructible (Prism.Core, not served here): a view or view model
// that frees its resources when it leaves its region for good (see Prism.Regions.Region).
namespace Prism.Navigation;

public interface IDestructible
{
	void Destroy();
}
