// Stand-in for Prism.Regions.IRegion, Region and the region collection (Prism.Wpf, not served
// here). A region is a named ContentControl in the XAML; navigating it puts the target view into
// the control and runs the navigation lifecycle of the views and their view models.
using System.Windows;
using System.Windows.Controls;
using Prism.Ioc;
using Prism.Mvvm;
using Prism.Navigation;

namespace Prism.Regions;

public interface IRegion
{
	/// <summary>The views the region holds: the shown one and those kept alive.</summary>
	IEnumerable<object> Views { get; }

	/// <summary>The view shown in the region, if any.</summary>
	IEnumerable<object> ActiveViews { get; }

	/// <summary>Takes the view out of the region (and out of its control when shown) and destroys it.</summary>
	void Remove(object view);
}

public class Region : IRegion
{
	private readonly ContentControl m_host;
	// Each view with the name it was created under, which later navigations look it up by.
	private readonly List<KeyValuePair<string, object>> m_views = new();
	private object? m_activeView;

	internal Region(string name, ContentControl host)
	{
		Name = name;
		m_host = host;
	}

	public string Name { get; }

	public IEnumerable<object> Views => m_views.Select(entry => entry.Value).ToArray();

	public IEnumerable<object> ActiveViews => m_activeView == null ? Array.Empty<object>() : new[] { m_activeView };

	public void Remove(object view)
	{
		int index = m_views.FindIndex(entry => ReferenceEquals(entry.Value, view));
		if (index < 0)
			return;

		m_views.RemoveAt(index);
		if (ReferenceEquals(m_activeView, view))
		{
			m_activeView = null;
			m_host.Content = null;
		}
		ForViewAndViewModel<IDestructible>(view, destructible => destructible.Destroy());
	}

	/// <summary>
	/// Shows the view registered under the target's name: a view of that name already in the region
	/// when it agrees to be the target, else a new one from the container. The shown view is told
	/// it is navigated from, the target that it is navigated to; the one replaced leaves the region
	/// unless it is kept alive.
	/// </summary>
	internal void RequestNavigate(Uri target, NavigationParameters? parameters, IContainerProvider container)
	{
		string viewName = target.OriginalString;
		var context = new NavigationContext(target, parameters ?? new NavigationParameters());

		object? view = m_views.Where(entry => entry.Key == viewName).Select(entry => entry.Value).FirstOrDefault(candidate => IsNavigationTarget(candidate, context));
		if (view == null)
		{
			view = container.Resolve(typeof(object), viewName);
			ViewModelLocator.AutoWireViewModel(view, container);
			m_views.Add(new KeyValuePair<string, object>(viewName, view));
		}

		object? previous = m_activeView;
		if (previous != null)
			ForViewAndViewModel<INavigationAware>(previous, aware => aware.OnNavigatedFrom(context));

		m_activeView = view;
		m_host.Content = view;

		if (previous != null && !ReferenceEquals(previous, view) && !KeepAlive(previous))
			Remove(previous);

		ForViewAndViewModel<INavigationAware>(view, aware => aware.OnNavigatedTo(context));
	}

	private static bool IsNavigationTarget(object view, NavigationContext context)
	{
		bool isTarget = true;
		ForViewAndViewModel<INavigationAware>(view, aware => isTarget &= aware.IsNavigationTarget(context));
		return isTarget;
	}

	private static bool KeepAlive(object view)
	{
		bool keepAlive = true;
		ForViewAndViewModel<IRegionMemberLifetime>(view, lifetime => keepAlive &= lifetime.KeepAlive);
		return keepAlive;
	}

	/// <summary>Runs the action on the view and on its view model (its DataContext) where they implement T.</summary>
	private static void ForViewAndViewModel<T>(object view, Action<T> action) where T : class
	{
		if (view is T viewPart)
			action(viewPart);
		if (view is FrameworkElement element && !ReferenceEquals(element.DataContext, view) && element.DataContext is T viewModelPart)
			action(viewModelPart);
	}
}

public interface IRegionCollection
{
	IRegion this[string regionName] { get; }

	bool ContainsRegionWithName(string regionName);

	/// <summary>Forgets the region; the views it holds are left as they are.</summary>
	bool Remove(string regionName);
}

internal class RegionCollection : IRegionCollection
{
	private readonly Dictionary<string, Region> m_regions = new();

	public IRegion this[string regionName] => m_regions.TryGetValue(regionName, out Region? region)
		? region
		: throw new KeyNotFoundException($"The region manager does not contain the region '{regionName}'.");

	public bool ContainsRegionWithName(string regionName) => m_regions.ContainsKey(regionName);

	public bool Remove(string regionName) => m_regions.Remove(regionName);

	/// <summary>A region declared again (its view made anew) replaces the one of the same name.</summary>
	internal void Add(Region region) => m_regions[region.Name] = region;

	internal Region? Find(string regionName) => m_regions.GetValueOrDefault(regionName);
}
