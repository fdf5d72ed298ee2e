/*
 * Shows the imprint page in a web view by loading a URL taken from the resources once navigation
 * has reached it.
 */
using System;

using Prism.Regions;

using dalviNo.Interfaces;
using dalviNo.Properties;
using dalviNo.ViewParameters;

namespace dalviNo.ViewModels
{
  public class ImprintViewModel : WebViewViewModelBase<ClosableViewParameters>
  {
    [Obsolete("Use only for DesignInstance", true)]
    public ImprintViewModel() : base(null, null)
    {
      var _ = System.ComponentModel.LicenseManager.UsageMode;
    }

    public ImprintViewModel(IRegionManager regionManager, ITitleBarService titleBarService) : base(regionManager, titleBarService)
    {
    }

    /// <summary>
    /// Because this is async void, navigation returns before the page has loaded, and no caller can
    /// observe an exception from the load.
    /// </summary>
    public override async void OnNavigatedTo(NavigationContext navigationContext)
    {
      base.OnNavigatedTo(navigationContext);

      await CreateBrowserAndLoadUrlAsync(Resources.url_imprint);
    }
  }
}
