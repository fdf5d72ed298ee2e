/*
 * Holds an available height that raises property change notifications through Prism's
 * BindableBase, so bindings can follow it.
 */
using Prism.Mvvm;

namespace dalviNo.ViewParameters
{
    public class WindowInfo : BindableBase
    {
        double m_availableHeight;
        public double AvailableHeight
        {
            get => m_availableHeight;
            // SetProperty stores the value and raises the notification only when it differs from
            // the current one.
            set => SetProperty(ref m_availableHeight, value);
        }

        public WindowInfo()
        {



        }
    }
}
