/*
 * Bindable item holding a name, icon, brush, click command and enabled flag for a bound list
 * entry. Each setter goes through SetProperty, so bound views are notified only when a value
 * actually changes.
 */
using Prism.Mvvm;
using System.Windows.Input;
using System.Windows.Media;
using dalviNo.Common;

namespace dalviNo.ViewModels
{
    public class MelnotroWindowCbItem : BindableBase
    {
        private string m_name = null!;
        public string Name
        {
            get { return m_name; }
            set { SetProperty(ref m_name, value); }
        }

        /// <summary>
        /// Starts as Icons.icon_circle_active rather than null, so a new item shows that icon until
        /// Icon is assigned.
        /// </summary>
        private string m_icon = Icons.icon_circle_active;
        public string Icon
        {
            get { return m_icon; }
            set { SetProperty(ref m_icon, value); }
        }

        private Brush? m_color;
        public Brush? Color
        {
            get { return m_color; }
            set { SetProperty(ref m_color, value); }
        }

        private ICommand? m_clickCommand;
        public ICommand? ClickCommand
        {
            get { return m_clickCommand; }
            set { SetProperty(ref m_clickCommand, value); }
        }

        /// <summary>
        /// Defaults to false, so an item stays disabled until IsEnabled is set.
        /// </summary>
        private bool m_isEnabled;
        public bool IsEnabled
        {
            get { return m_isEnabled; }
            set { SetProperty(ref m_isEnabled, value); }
        }
    }
}
