/*
 * Bindable view model exposing one status string that raises change notifications through
 * SetProperty.
 */
using Prism.Mvvm;

namespace UpdateTool.ViewModels
{
	public class StatusViewModel : BindableBase
	{
		public string StatusText { get { return m_statusText; } set { SetProperty(ref m_statusText, value); } }

		private string m_statusText = string.Empty;

		public StatusViewModel()
		{
			// Placeholder text appears only in the designer; at runtime the status starts empty.
			if (System.ComponentModel.DesignerProperties.GetIsInDesignMode(new System.Windows.DependencyObject()))
			{
				StatusText = "Waiting for process to start...";
			}
		}
	}
}
