// Stand-in for Prism.Mvvm's view-model location (Prism.Wpf, not served here): a view navigated to
// or shown as a dialog without a DataContext gets the view model named after it by convention,
// built by the container: Views.XView -> ViewModels.XViewModel, Views.Dialogs.XView ->
// ViewModels.Dialogs.XViewModel, in the view's assembly.
using System.Windows;
using Prism.Ioc;

namespace Prism.Mvvm;

internal static class ViewModelLocator
{
	internal static void AutoWireViewModel(object view, IContainerProvider container)
	{
		if (view is not FrameworkElement element || element.DataContext != null)
			return;

		Type viewType = view.GetType();
		string? viewModelNamespace = viewType.Namespace?.Replace(".Views", ".ViewModels");
		string viewModelName = viewType.Name.EndsWith("View", StringComparison.Ordinal) ? viewType.Name + "Model" : viewType.Name + "ViewModel";
		Type? viewModelType = viewType.Assembly.GetType($"{viewModelNamespace}.{viewModelName}");

		// A view without a view model of that name keeps the DataContext it inherits.
		if (viewModelType != null)
			element.DataContext = container.Resolve(viewModelType);
	}
}
