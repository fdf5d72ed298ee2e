// Stand-in for Prism.Regions.IRegionManager and RegionManager (Prism.Wpf, not served here): the
// regions the XAML declares with RegionManager.RegionName, and navigation of them by region name
// and the target view's registered name (see IContainerRegistryExtensions.RegisterForNavigation).
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Prism.Ioc;

[assembly: XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]

namespace Prism.Regions;

public interface IRegionManager
{
	IRegionCollection Regions { get; }

	void RequestNavigate(string regionName, Uri source);

	void RequestNavigate(string regionName, Uri source, NavigationParameters? navigationParameters);
}

public class RegionManager : IRegionManager
{
	private readonly IContainerProvider m_container;
	private readonly RegionCollection m_regions = new();

	public RegionManager(IContainerProvider container)
	{
		m_container = container;
	}

	/// <summary>
	/// The application's region manager (PrismApplicationBase sets it), which a region declared
	/// where no manager is attached registers with.
	/// </summary>
	internal static IRegionManager? ApplicationRegionManager { get; set; }

	public IRegionCollection Regions => m_regions;

	public void RequestNavigate(string regionName, Uri source) => RequestNavigate(regionName, source, null);

	/// <summary>
	/// Navigates at once, so the caller finds the target in the region when the call returns. A
	/// region that is not (or no longer) declared cannot be navigated: the request is dropped and
	/// traced.
	/// </summary>
	public void RequestNavigate(string regionName, Uri source, NavigationParameters? navigationParameters)
	{
		Region? region = regionName == null ? null : m_regions.Find(regionName);
		if (region == null)
		{
			Trace.TraceWarning($"RequestNavigate({regionName}, {source}): no such region");
			return;
		}
		region.RequestNavigate(source, navigationParameters, m_container);
	}

	public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
		"RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

	public static void SetRegionName(DependencyObject regionTarget, string regionName) => regionTarget.SetValue(RegionNameProperty, regionName);

	public static readonly DependencyProperty RegionManagerProperty = DependencyProperty.RegisterAttached(
		"RegionManager", typeof(IRegionManager), typeof(RegionManager), new PropertyMetadata(null));

	public static IRegionManager GetRegionManager(DependencyObject target) => (IRegionManager)target.GetValue(RegionManagerProperty);

	/// <summary>Regions declared on the element or inside it from now on register with this manager.</summary>
	public static void SetRegionManager(DependencyObject target, IRegionManager value) => target.SetValue(RegionManagerProperty, value);

	/// <summary>
	/// Declares the region: the ContentControl becomes its host, in the manager attached to it or
	/// to the nearest element above it, else in the application's.
	/// </summary>
	private static void OnRegionNameChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
	{
		if (e.NewValue is not string regionName || regionName.Length == 0)
			return;
		if (target is not ContentControl host)
			throw new InvalidOperationException($"Region '{regionName}': a region must be a ContentControl, not {target.GetType().Name}.");

		IRegionManager? manager = null;
		for (DependencyObject? element = host; element != null && manager == null; element = LogicalTreeHelper.GetParent(element))
			manager = GetRegionManager(element);
		manager ??= ApplicationRegionManager;

		if (manager is RegionManager regionManager)
			regionManager.m_regions.Add(new Region(regionName, host));
	}
}
