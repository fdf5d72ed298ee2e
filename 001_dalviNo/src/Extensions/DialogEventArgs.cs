using System;
using Prism.Services.Dialogs;

namespace dalviNo.Extensions
{
	/// <summary>
	/// The dialog DialogServiceExtensions opens or closed: its view name and parameters.
	/// </summary>
	public class DialogEventArgs : EventArgs
	{
		public string ViewName { get; set; }
		public DialogParameters Parameters { get; set; }
	}
}
