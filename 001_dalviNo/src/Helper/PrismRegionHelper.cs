using System.Linq;
using System.Windows;
using Prism.Regions;

namespace dalviNo.Helper
{
    /// <summary>
    /// Region operations by region name; a region the region manager does not know is left alone
    /// (and gives no view).
    /// </summary>
    public static class PrismRegionHelper
    {
        /// <summary>
        /// Removes the views and then the region itself, so a view declaring a region of the same
        /// name can register it again (e.g. the settings dialog opened once more).
        /// </summary>
        public static void RemoveRegion(IRegionManager regionManager, string regionName)
        {
            RemoveAllViewsFromRegion(regionManager, regionName);
            regionManager.Regions.Remove(regionName);
        }

        public static void RemoveAllViewsFromRegion(IRegionManager regionManager, string regionName)
        {
            if (regionManager.Regions.ContainsRegionWithName(regionName))
            {
                IRegion region = regionManager.Regions[regionName];
                foreach (object view in region.Views.ToList())
                {
                    region.Remove(view);
                }
            }
        }

        public static object GetActiveViewForRegion(IRegionManager regionManager, string regionName)
        {
            return regionManager.Regions.ContainsRegionWithName(regionName)
                ? regionManager.Regions[regionName].ActiveViews.FirstOrDefault()
                : null;
        }

        /// <summary>
        /// The view model is the DataContext of the active view.
        /// </summary>
        public static object GetViewModelForRegion(IRegionManager regionManager, string regionName)
        {
            return (GetActiveViewForRegion(regionManager, regionName) as FrameworkElement)?.DataContext;
        }
    }
}
