// Stand-in for Prism.Regions' navigation types (Prism.Wpf, not served here): the parameters of a
// RequestNavigate, the context handed to the views, and the interfaces through which views and
// view models take part in navigation.
using Prism.Common;

namespace Prism.Regions;

public class NavigationParameters : ParametersBase
{
}

public class NavigationContext
{
	internal NavigationContext(Uri uri, NavigationParameters parameters)
	{
		Uri = uri;
		Parameters = parameters;
	}

	/// <summary>The target the navigation was requested for.</summary>
	public Uri Uri { get; }

	/// <summary>The parameters passed to RequestNavigate; empty when none were passed.</summary>
	public NavigationParameters Parameters { get; }
}

public interface INavigationAware
{
	/// <summary>Asked of a view already in the region: may it take this navigation, or is a new one made?</summary>
	bool IsNavigationTarget(NavigationContext navigationContext);

	void OnNavigatedTo(NavigationContext navigationContext);

	void OnNavigatedFrom(NavigationContext navigationContext);
}

public interface IRegionMemberLifetime
{
	/// <summary>False: the view leaves the region (and is destroyed) once another view replaces it.</summary>
	bool KeepAlive { get; }
}
