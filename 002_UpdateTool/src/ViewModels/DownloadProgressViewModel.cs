/*
 * Bindable view model with no properties or logic; its constructor does nothing.
 */
using Prism.Mvvm;
using System.Windows.Controls;

namespace UpdateTool.ViewModels
{
	public class DownloadProgressViewModel : BindableBase
	{
		public DownloadProgressViewModel()
		{
		}
	}
}
